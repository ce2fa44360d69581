/*
 * Hosts one remote pane of a server-to-server session and sends its menu, keyboard, double-tap and
 * drag-and-drop actions to that session. Initialize must run before any session-backed action does
 * anything, because each one returns early while no session is set. Drags between this view and
 * its sibling pass through the shared static TransferDragContext.Current. It is set when a drag
 * starts here and cleared when the drag completes or a drop is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using UnderFTP.App.Helpers;
using UnderFTP.App.Services;
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace UnderFTP.App.Views;

public sealed partial class RemoteBrowserView : UserControl
{
    /// <summary>
    /// A placeholder pane that lets the view bind before Initialize swaps in the real pane from the
    /// session.
    /// </summary>
    public RemotePaneViewModel Pane { get; private set; } = new RemotePaneViewModel("REMOTE", false);

    /// <summary>
    /// Stays null until Initialize runs. Every method that needs the session checks for null and
    /// quietly does nothing while it is unset.
    /// </summary>
    private ServerToServerSessionViewModel? _session;
    /// <summary>
    /// Chooses the transfer menu label and the automation ids, so the source and destination lists
    /// can be told apart.
    /// </summary>
    private bool _isSource;

    public RemoteBrowserView() => InitializeComponent();

    public void Initialize(ServerToServerSessionViewModel session, RemotePaneViewModel pane, bool isSource)
    {
        _session = session;
        _isSource = isSource;
        Pane = pane;

        var site = session.SiteFor(pane);
        SiteNameText.Text = $"{site.Name} · {site.DisplayTarget}";
        AutomationProperties.SetAutomationId(ItemsList, isSource ? "SourceRemoteFileList" : "DestinationRemoteFileList");
        AutomationProperties.SetAutomationId(PathBox, isSource ? "SourceRemotePathBox" : "DestinationRemotePathBox");
        // Pane is a plain property without change notification, so the compiled bindings are
        // refreshed by hand after it is replaced.
        Bindings.Update();
        // Built only after _isSource is set, because TransferLabel reads it while the menu is
        // created.
        ItemsList.ContextFlyout = BuildContextMenu();
    }

    private string TransferLabel => _isSource ? "Transfer to destination" : "Transfer to source";

    private MenuFlyout BuildContextMenu()
    {
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Open", Icon = new FontIcon { Glyph = "\uE8B7" } };
        open.Click += async (_, _) => await OpenSelectedAsync();
        menu.Items.Add(open);

        var transfer = new MenuFlyoutItem { Text = TransferLabel, Icon = new FontIcon { Glyph = "\uE8AB" } };
        transfer.Click += async (_, _) => await TransferSelectedAsync();
        menu.Items.Add(transfer);

        menu.Items.Add(new MenuFlyoutSeparator());

        var newFolder = new MenuFlyoutItem { Text = "New folder…", Icon = new FontIcon { Glyph = "\uE8F4" } };
        newFolder.Click += async (_, _) => await CreateFolderAsync();
        menu.Items.Add(newFolder);

        var newFile = new MenuFlyoutItem { Text = "New file…", Icon = new FontIcon { Glyph = "\uE8A5" } };
        newFile.Click += async (_, _) => await CreateFileAsync();
        menu.Items.Add(newFile);

        var rename = new MenuFlyoutItem { Text = "Rename…", Icon = new FontIcon { Glyph = "\uE8AC" } };
        rename.KeyboardAcceleratorTextOverride = "F2";
        rename.Click += async (_, _) => await RenameSelectedAsync();
        menu.Items.Add(rename);

        var delete = new MenuFlyoutItem { Text = "Delete", Icon = new FontIcon { Glyph = "\uE74D" } };
        delete.KeyboardAcceleratorTextOverride = "Del";
        delete.Click += async (_, _) => await DeleteSelectedAsync();
        menu.Items.Add(delete);

        menu.Items.Add(new MenuFlyoutSeparator());

        var refresh = new MenuFlyoutItem { Text = "Refresh", Icon = new FontIcon { Glyph = "\uE72C" } };
        refresh.KeyboardAcceleratorTextOverride = "F5";
        refresh.Click += async (_, _) => await Pane.RefreshAsync();
        menu.Items.Add(refresh);

        var copyPath = new MenuFlyoutItem { Text = "Copy path", Icon = new FontIcon { Glyph = "\uE8C8" } };
        copyPath.Click += (_, _) => CopySelectedPath();
        menu.Items.Add(copyPath);

        var copyUrl = new MenuFlyoutItem { Text = "Copy URL", Icon = new FontIcon { Glyph = "\uE71B" } };
        copyUrl.Click += (_, _) => CopySelectedUrl();
        menu.Items.Add(copyUrl);
        return menu;
    }

    private List<FileEntry> SelectedEntries() =>
        ItemsList.SelectedItems.OfType<FileEntry>().ToList();

    /// <summary>
    /// Only Enter is handled. Focus then moves to the list, so the Delete, F2, F5 and Enter
    /// shortcuts in ItemsList_KeyDown work at once.
    /// </summary>
    private async void PathBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        await Pane.NavigateToInputAsync();
        ItemsList.Focus(FocusState.Programmatic);
    }

    private async void Up_Click(object sender, RoutedEventArgs e) => await Pane.GoUpAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Pane.RefreshAsync();

    private async void NewFolder_Click(object sender, RoutedEventArgs e) => await CreateFolderAsync();

    private void ErrorBar_CloseClick(InfoBar sender, object args) => Pane.ErrorMessage = null;

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        Pane.UpdateSelection(ItemsList.SelectedItems.OfType<FileEntry>());

    /// <summary>
    /// Prefers the row under the pointer. It falls back to the selected item when the tap did not
    /// land inside a ListViewItem.
    /// </summary>
    private async void ItemsList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        FileEntry? entry = null;
        if (FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject) is { } item)
            entry = item.Content as FileEntry;
        entry ??= ItemsList.SelectedItem as FileEntry;
        if (entry is not null)
            await Pane.ActivateAsync(entry);
    }

    /// <summary>
    /// Keys other than the four listed are left unhandled and keep routing.
    /// </summary>
    private async void ItemsList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Delete:
                e.Handled = true;
                await DeleteSelectedAsync();
                break;
            case VirtualKey.F2:
                e.Handled = true;
                await RenameSelectedAsync();
                break;
            case VirtualKey.F5:
                e.Handled = true;
                await Pane.RefreshAsync();
                break;
            case VirtualKey.Enter:
                e.Handled = true;
                await OpenSelectedAsync();
                break;
        }
    }

    private async Task OpenSelectedAsync()
    {
        // Opens only the first selected entry. SelectedItem is a fallback for when SelectedItems
        // yields no FileEntry.
        var entry = SelectedEntries().FirstOrDefault() ?? ItemsList.SelectedItem as FileEntry;
        if (entry is not null)
            await Pane.ActivateAsync(entry);
    }

    private async Task TransferSelectedAsync()
    {
        if (_session is null) return;
        // OtherPane may return null, and then nothing is transferred.
        var target = _session.OtherPane(Pane);
        if (target is null) return;
        await _session.TransferSelectedAsync(Pane, target);
    }

    private async Task CreateFolderAsync()
    {
        if (_session is null) return;
        // A blank or whitespace-only answer cancels the action. Otherwise the name is trimmed
        // before it reaches the session.
        var name = await Dialogs.PromptTextAsync("New folder", "Folder name", string.Empty, "New folder", "Create");
        if (string.IsNullOrWhiteSpace(name)) return;
        await _session.CreateFolderAsync(Pane, name.Trim());
    }

    private async Task CreateFileAsync()
    {
        if (_session is null) return;
        var name = await Dialogs.PromptTextAsync("New file", "File name", string.Empty, "notes.txt", "Create");
        if (string.IsNullOrWhiteSpace(name)) return;
        await _session.CreateFileAsync(Pane, name.Trim());
    }

    private async Task RenameSelectedAsync()
    {
        if (_session is null) return;
        // Only the first selected entry is renamed, even when several are selected.
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null) return;
        var name = await Dialogs.PromptTextAsync("Rename", "New name", entry.Name, "Name", "Rename");
        // The comparison is ordinal and case-sensitive, so changing "a.txt" to "A.txt" still
        // counts as a rename.
        if (string.IsNullOrWhiteSpace(name) || string.Equals(name, entry.Name, StringComparison.Ordinal)) return;
        await _session.RenameAsync(Pane, entry, name.Trim());
    }

    private async Task DeleteSelectedAsync()
    {
        if (_session is null) return;
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        await _session.DeleteAsync(Pane, entries);
    }

    private void CopySelectedPath()
    {
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        var package = new DataPackage();
        package.SetText(string.Join(Environment.NewLine, entries.Select(e => e.FullPath)));
        Clipboard.SetContent(package);
    }

    private void CopySelectedUrl()
    {
        if (_session is null) return;
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        // Any exception from building a URL is shown in a dialog, and the clipboard is left
        // unchanged.
        try
        {
            var site = _session.SiteFor(Pane);
            var urls = entries.Select(entry => RemoteUrl.ForSite(site, entry.FullPath));
            var package = new DataPackage();
            package.SetText(string.Join(Environment.NewLine, urls));
            Clipboard.SetContent(package);
        }
        catch (Exception ex)
        {
            // Discarded rather than awaited, because this handler is synchronous.
            _ = Dialogs.ShowMessageAsync("Could not build URL", ex.Message, "OK");
        }
    }

    private void ItemsList_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // The drag is cancelled when no FileEntry is dragged or the view has no session. Without a
        // session, no drop target could act on the recorded context.
        var entries = e.Items.OfType<FileEntry>().ToList();
        if (entries.Count == 0 || _session is null)
        {
            e.Cancel = true;
            return;
        }
        // Records the source session, pane and entries, so the other pane's Drop handler can run a
        // server-to-server transfer.
        TransferDragContext.Current = new TransferDragContext
        {
            SourceHost = _session,
            SourcePane = Pane,
            SourceIsRemote = true,
            RemoteEntries = entries.ToArray(),
        };
        // Plain-text paths, one per line, go on the data package for targets outside the app that
        // cannot read the shared context.
        e.Data.SetText(string.Join(Environment.NewLine, entries.Select(x => x.FullPath)));
        e.Data.RequestedOperation = DataPackageOperation.Copy;
    }

    /// <summary>
    /// A drag that ends, dropped or cancelled, clears the shared context, so a later drop from
    /// outside the app never reads it.
    /// </summary>
    private void ItemsList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args) => TransferDragContext.Current = null;

    private void ItemsList_DragOver(object sender, DragEventArgs e)
    {
        var ctx = TransferDragContext.Current;
        // A cross-server drop needs a remote drag from the same session that started in a
        // different pane. Dragging within one pane only qualifies if it also carries storage
        // items.
        var isCrossServer = ctx is { SourceIsRemote: true, SourcePane: not null } && ctx.SourceHost == _session &&
                            !ReferenceEquals(ctx.SourcePane, Pane);
        // Storage items come from drags outside the app, such as local files or folders.
        var isExternal = e.DataView.Contains(StandardDataFormats.StorageItems);
        var allowed = isCrossServer || isExternal;
        e.AcceptedOperation = allowed ? DataPackageOperation.Copy : DataPackageOperation.None;
        if (!allowed) return;
        // Null only when Initialize has not run. The caption then falls back to the word "server".
        var site = _session?.SiteFor(Pane);
        e.DragUIOverride.Caption = isCrossServer ? "Transfer to this server" : $"Upload to {site?.Name ?? "server"}";
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.IsGlyphVisible = true;
    }

    private async void ItemsList_Drop(object sender, DragEventArgs e)
    {
        if (_session is null) return;

        var ctx = TransferDragContext.Current;
        try
        {
            // Repeats the DragOver test. If the context is absent or does not match, the drop is
            // treated only as a possible local upload.
            if (ctx is { SourceIsRemote: true, SourcePane: not null } && ctx.SourceHost == _session &&
                !ReferenceEquals(ctx.SourcePane, Pane))
            {
                await _session.TransferAsync((RemotePaneViewModel)ctx.SourcePane!, Pane, ctx.RemoteEntries);
                return;
            }

            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Keeps only paths that exist on the local disk. For example, dropping two files
                // where one has no file-system path uploads just the other, and nothing is
                // uploaded when none remain.
                var paths = items.Select(i => i.Path).Where(p => Directory.Exists(p) || File.Exists(p)).ToList();
                if (paths.Count > 0)
                    await _session.UploadLocalAsync(Pane, paths);
            }
        }
        finally
        {
            // Clears the context even when the transfer or upload throws, so a failed drop leaves
            // no stale source behind.
            TransferDragContext.Current = null;
        }
    }

    /// <summary>
    /// Fails loudly when application services are not ready, instead of returning a null dialog
    /// service.
    /// </summary>
    private static IUserInteraction Dialogs =>
        App.Services?.Dialogs ?? throw new InvalidOperationException("Application services are not initialized.");

    /// <summary>
    /// Starts at the element itself and walks up the visual tree. It returns the first T it finds,
    /// or null when it reaches the root without one.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null && element is not T)
            element = VisualTreeHelper.GetParent(element);
        return element as T;
    }
}
