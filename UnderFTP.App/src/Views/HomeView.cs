/*
 * Shows the local and remote file panes side by side and passes the remote pane's empty-state
 * action on as NewConnectionRequested. On first load it navigates the local pane to its current
 * path. While the pointer is over the splitter, the divider is widened and tinted blue; on exit
 * its saved brush is restored.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using UnderFTP.App.ViewModels;
using Microsoft.UI;

namespace UnderFTP.App.Views;

public sealed partial class HomeView : UserControl
{
    public event EventHandler? NewConnectionRequested;
    public FilePaneViewModel LocalPane => LocalPaneView.ViewModel;

    private bool _loaded;
    private Brush? _dividerBrush;

    public HomeView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public void Initialize(LocalPaneViewModel local, RemotePaneViewModel remote)
    {
        LocalPaneView.Initialize(local, false, null);
        RemotePaneView.Initialize(remote, true, null);
        RemotePaneView.EmptyActionRequested += (_, _) =>
            NewConnectionRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task RefreshAsync()
    {
        await LocalPaneView.ViewModel.RefreshAsync();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the tree, so this flag limits the
        // initial navigation to one run.
        if (_loaded) return;
        _loaded = true;
        _dividerBrush = PaneDivider.Background;
        await LocalPaneView.ViewModel.NavigateAsync(LocalPaneView.ViewModel.CurrentPath);
    }

    private void PaneSplitter_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // The pointer may enter before Loaded has saved the theme brush, so it is captured here
        // and exit can restore it.
        _dividerBrush ??= PaneDivider.Background;
        PaneDivider.Width = 3;
        PaneDivider.Background = new SolidColorBrush(Colors.DodgerBlue);
        PaneDivider.Opacity = 0.55;
    }

    private void PaneSplitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        PaneDivider.Width = 1;
        if (_dividerBrush is not null) PaneDivider.Background = _dividerBrush;
        PaneDivider.Opacity = 1;
    }
}
