/*
 * Shows a local and a remote file pane side by side for one session view model and turns toolbar
 * clicks into operations on that session. Both panes are initialized with the shared session after
 * the XAML is loaded. Hovering the splitter widens and tints the divider, and leaving it restores
 * the saved background. Upload and download read the selection of the matching pane and show a
 * message instead when it is empty. Compare runs only while connected.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Models;
using Microsoft.UI.Xaml.Media;

namespace UnderFTP.App.Views;

public sealed partial class DualPaneView : UserControl
{
    /// <summary>
    /// The divider's own background, kept so the pointer-exit handler can put it back after the
    /// hover tint replaces it.
    /// </summary>
    private Brush? _dividerBrush;

    public DualPaneView(SessionViewModel viewModel)
    {
        ViewModel = viewModel;
        // Must run before the pane and divider calls below, because those named elements are
        // created here.
        InitializeComponent();
        LocalPaneView.Initialize(viewModel.Local, isRemote: false, viewModel);
        RemotePaneView.Initialize(viewModel.Remote, isRemote: true, viewModel);
        // The remote pane's "Connect..." button connects this tab's session.
        RemotePaneView.EmptyActionRequested += async (_, _) => await ViewModel.ConnectAsync();
        _dividerBrush = PaneDivider.Background;
    }

    public SessionViewModel ViewModel { get; }

    private void PaneSplitter_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // If no brush was saved at construction, it is taken now, before the tint overwrites it.
        _dividerBrush ??= PaneDivider.Background;

        PaneDivider.Width = 3;
        PaneDivider.Background = new SolidColorBrush(Colors.DodgerBlue);
        PaneDivider.Opacity = 0.55;
    }

    private void PaneSplitter_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        PaneDivider.Width = 1;
        if (_dividerBrush is not null)
        {
            PaneDivider.Background = _dividerBrush;
        }
        PaneDivider.Opacity = 1;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
        => await ViewModel.ConnectAsync();

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
        => await ViewModel.DisconnectAsync();

    private async void Reconnect_Click(object sender, RoutedEventArgs e)
    {
        // Connect waits until the disconnect has finished, so the new connection starts from a
        // closed session.
        await ViewModel.DisconnectAsync();
        await ViewModel.ConnectAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await ViewModel.RefreshAsync();

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // Uploads take their selection from the local pane, and downloads take theirs from the
        // remote pane.
        var items = LocalPaneView.ViewModel.SelectedItems;
        if (items.Count == 0)
        {
            await App.Services.Dialogs.ShowMessageAsync("Nothing selected", "Select one or more files or folders in the local pane first.", "OK");
            return;
        }
        await ViewModel.UploadAsync(items);
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        var items = RemotePaneView.ViewModel.SelectedItems;
        if (items.Count == 0)
        {
            await App.Services.Dialogs.ShowMessageAsync("Nothing selected", "Select one or more files or folders in the remote pane first.", "OK");
            return;
        }
        await ViewModel.DownloadAsync(items, null);
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        // A comparison needs a connected session and a remote file system, so the user gets a
        // message instead.
        if (ViewModel.State != SessionState.Connected || ViewModel.Remote.FileSystem is null)
        {
            await App.Services.Dialogs.ShowMessageAsync("Not connected", "Connect to a server before comparing folders.", "OK");
            return;
        }

        // The comparison method is passed as a delegate, so the dialog builds the comparison
        // itself.
        var dialog = new CompareDialog(
            ViewModel.Local.CurrentPath,
            ViewModel.Remote.CurrentPath,
            ViewModel.CreateComparisonAsync,
            ViewModel.Site.Id,
            App.Services?.SyncProfiles)
        {
            XamlRoot = XamlRoot
        };

        // Changes are applied only when the primary button closes the dialog and a result exists.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.Result is not null)
        {
            await ViewModel.ApplyComparisonAsync(dialog.Result.Result, dialog.Result.Options);
        }
    }

    private async void Terminal_Click(object sender, RoutedEventArgs e)
    {
        var session = await App.Services.Main.OpenTerminalSessionAsync(ViewModel.Site);
        // A null session means no terminal opened, so focus stays where it is.
        if (session is not null)
        {
            App.Shell?.FocusSession(session);
        }
    }
}
