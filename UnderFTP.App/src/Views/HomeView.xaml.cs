/*
 * Shows a local file pane and a remote file pane side by side, wiring each one to its view model.
 * When the remote pane raises its empty-state action, the control passes it on as a request for a
 * new connection. On the first Loaded event it navigates the local pane to its current path. The
 * splitter's pointer handlers widen and tint the divider while the pointer is over it, then put
 * back the saved brush.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using UnderFTP.App.ViewModels;

namespace UnderFTP.App.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Makes the initial navigation run once, since Loaded can fire again when the control is
    /// re-added to the visual tree.
    /// </summary>
    bool _loaded;
    Brush? _dividerBrush;

    public HomeView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public event EventHandler? NewConnectionRequested;

    public void Initialize(LocalPaneViewModel local, RemotePaneViewModel remote)
    {
        LocalPaneView.Initialize(local, false, null);
        RemotePaneView.Initialize(remote, true, null);
        RemotePaneView.EmptyActionRequested += (_, _) => NewConnectionRequested?.Invoke(this, EventArgs.Empty);
    }

    public FilePaneViewModel LocalPane => LocalPaneView.ViewModel;

    public async Task RefreshAsync()
    {
        await LocalPaneView.ViewModel.RefreshAsync();
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        _dividerBrush = PaneDivider.Background;
        await LocalPaneView.ViewModel.NavigateAsync(LocalPaneView.ViewModel.CurrentPath);
    }

    void PaneSplitter_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Saves the original brush if the pointer enters before OnLoaded has stored it, so
        // PointerExited restores that brush rather than leaving the divider blue.
        _dividerBrush ??= PaneDivider.Background;
        PaneDivider.Width = 3;
        PaneDivider.Background = new SolidColorBrush(global::Microsoft.UI.Colors.DodgerBlue);
        PaneDivider.Opacity = 0.55;
    }

    void PaneSplitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Reverses each change made on enter: the width goes from 3 back to 1 and the opacity from
        // 0.55 back to 1.
        PaneDivider.Width = 1;
        if (_dividerBrush is not null)
            PaneDivider.Background = _dividerBrush;
        PaneDivider.Opacity = 1;
    }
}
