/*
 * Drives one file-list pane for either the local disk or a remote server session. It wires the
 * toolbar, path bar, context menu, keyboard shortcuts and drag-and-drop to a FilePaneViewModel,
 * and for remote work to a SessionViewModel. Initialize must run first: it fixes the mode, builds
 * the context menu and attaches, and after that Loaded and Unloaded attach and detach the
 * subscriptions. Local create, rename and delete go straight through System.IO and then refresh
 * the pane, while remote actions go to the session. Drags between panes pass their items through
 * the static TransferDragContext.Current, which each drag completion or drop clears.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using UnderFTP.App.Services;
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Views;

public sealed partial class FilePaneView : UserControl
{
    /// <summary>
    /// Null for a pane without a session; most remote actions and every transfer return early while
    /// it is null.
    /// </summary>
    private SessionViewModel? _session;
    private bool _isRemote;
    /// <summary>
    /// The null-forgiving initializer leaves this null until Initialize assigns it, which is why
    /// many handlers still test it for null.
    /// </summary>
    private FilePaneViewModel _viewModel = null!;
    /// <summary>
    /// True while PathBox is shown in place of the breadcrumbs; BeginPathEdit and EndPathEdit check
    /// it so each runs at most once per edit.
    /// </summary>
    private bool _editingPath;
    /// <summary>
    /// Raised only around code that writes IsChecked itself; HiddenFilesToggle_Click returns while
    /// it is set, so a sync from the settings is not taken as a user choice.
    /// </summary>
    private bool _syncingHiddenToggle;
    /// <summary>
    /// Starts false, so the wide templates apply until a measured width under 420 switches to the
    /// compact ones.
    /// </summary>
    private bool _compactLayout;
    /// <summary>
    /// Initialize and every Loaded event both call Attach, and this flag keeps the subscriptions
    /// from being added twice.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// The delegate instance is kept so OnPaneUnloaded removes exactly the handler that Attach
    /// added.
    /// </summary>
    private EventHandler<AppSettings>? _settingsChangedHandler;

    public FilePaneView()
    {
        InitializeComponent();
        // UpdateCompactLayout returns at once unless the compact state flips, so ordinary resizes
        // only compare two booleans.
        SizeChanged += (_, _) => UpdateCompactLayout();
    }

    /// <summary>
    /// Handlers that read this property instead of the field skip the null check and depend on
    /// Initialize having run.
    /// </summary>
    public FilePaneViewModel ViewModel => _viewModel;
    public bool IsLocal => !_isRemote;
    /// <summary>
    /// Raised only by EmptyConnect_Click, so the host decides what the empty-pane button does.
    /// </summary>
    public event EventHandler? EmptyActionRequested;

    /// <summary>
    /// Must run before the pane is used. A remote pane shows Edit, Search, Properties, Copy to,
    /// Move to and Batch rename, and a local pane shows only Home. Automation ids get a Remote or
    /// Local prefix so both panes can be told apart.
    /// </summary>
    public void Initialize(FilePaneViewModel viewModel, bool isRemote, SessionViewModel? session)
    {
        _viewModel = viewModel;
        _isRemote = isRemote;
        _session = session;
        HomeButton.Visibility = isRemote ? Visibility.Collapsed : Visibility.Visible;
        EditButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        SearchButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        PropertiesButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        CopyToButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        MoveToButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        BatchRenameButton.Visibility = isRemote ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetAutomationId(ItemsList, isRemote ? "RemoteFileList" : "LocalFileList");
        AutomationProperties.SetAutomationId(PathBox, isRemote ? "RemotePathBox" : "LocalPathBox");
        AutomationProperties.SetAutomationId(BreadcrumbScroll, isRemote ? "RemoteBreadcrumbPath" : "LocalBreadcrumbPath");
        AutomationProperties.SetAutomationId(BookmarksButton, isRemote ? "RemoteBookmarksButton" : "LocalBookmarksButton");
        AutomationProperties.SetAutomationId(HiddenFilesToggleButton, isRemote ? "RemoteHiddenFilesToggleButton" : "LocalHiddenFilesToggleButton");
        // A tab that is selected again loads its content again, so the pane attaches then too.
        Loaded += (_, _) => Attach();
        Unloaded += OnPaneUnloaded;
        // Bindings.Update refreshes the compiled bindings now that the view model is set, before
        // the menu is built and the pane attaches.
        Bindings.Update();
        // The menu is built once, after _isRemote and _session are set, because BuildContextMenu
        // reads both to choose its items.
        ItemsList.ContextFlyout = BuildContextMenu();
        // The direct call and the Loaded handler can both reach Attach; the _attached flag turns
        // the second call into a no-op.
        Attach();
        UpdateCompactLayout();
    }

    /// <summary>
    /// Subscribes to the pane and the shared settings, at most once while the view is in the tree,
    /// and brings the toggle and the breadcrumb up to date with what changed while it was not.
    /// </summary>
    private void Attach()
    {
        if (_attached || _viewModel is null)
            return;
        _attached = true;
        _viewModel.PropertyChanged += OnPanePropertyChanged;
        if (App.Services?.Main is { } mainViewModel)
        {
            _settingsChangedHandler = OnSharedSettingsChanged;
            mainViewModel.SettingsChanged += _settingsChangedHandler;
            // A shared setting that differs from the pane's current value is applied through the
            // same handler, which queues the change on the dispatcher.
            if (mainViewModel.Settings.ShowHiddenFiles != _viewModel.ShowHidden)
                OnSharedSettingsChanged(this, mainViewModel.Settings);
        }
        // The toggle first shows the pane's current value; a change queued just above sets it
        // again once it has run.
        _syncingHiddenToggle = true;
        HiddenFilesToggleButton.IsChecked = _viewModel.ShowHidden;
        _syncingHiddenToggle = false;
        // The path may have changed while the view was out of the tree, so the breadcrumbs are
        // rebuilt on every attach.
        RebuildBreadcrumbs();
    }

    private void UpdateCompactLayout()
    {
        // A zero width means the control has not been measured yet, so it stays wide. At a width
        // of 400 the list switches to FileRowCompact, with size, modified and type columns of 58,
        // 96 and 0 and the type header hidden. At 500 it uses FileRowWide with 70, 118 and 54.
        var compact = ActualWidth > 0 && ActualWidth < 420;
        if (compact == _compactLayout)
            return;
        _compactLayout = compact;
        // Both row templates are looked up by key in this control's resources, so a renamed key
        // fails at the first switch.
        ItemsList.ItemTemplate = (DataTemplate)Resources[compact ? "FileRowCompact" : "FileRowWide"];
        SizeHeaderColumn.Width = new GridLength(compact ? 58 : 70);
        ModifiedHeaderColumn.Width = new GridLength(compact ? 96 : 118);
        TypeHeaderColumn.Width = new GridLength(compact ? 0 : 54);
        TypeHeaderText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Unsubscribes both events so the view model and the main view model don't keep this view
    /// alive after it leaves the tree; Attach subscribes again when it is loaded again.
    /// </summary>
    private void OnPaneUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= OnPanePropertyChanged;
        // Only a handler that Attach actually stored is removed; without app services none was
        // added.
        if (_settingsChangedHandler is not null && App.Services?.Main is { } mainViewModel)
            mainViewModel.SettingsChanged -= _settingsChangedHandler;
        // Clearing both fields lets the next Loaded event run Attach in full and subscribe again.
        _settingsChangedHandler = null;
        _attached = false;
    }

    private void OnPanePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a CurrentPath change redraws the breadcrumbs; any other property is left to the
        // bindings.
        if (e.PropertyName == nameof(FilePaneViewModel.CurrentPath))
            RebuildBreadcrumbs();
    }

    private void OnSharedSettingsChanged(object? sender, AppSettings settings)
    {
        // The work is queued on this view's dispatcher queue, so the pane and the toggle are
        // updated on the UI thread whichever thread raised the event.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (_viewModel is null)
                return;
            // The pane is awaited first, and only then does the toggle move, with the sync flag
            // raised so the toggle handler ignores it.
            await _viewModel.SetShowHiddenAsync(settings.ShowHiddenFiles);
            _syncingHiddenToggle = true;
            HiddenFilesToggleButton.IsChecked = settings.ShowHiddenFiles;
            _syncingHiddenToggle = false;
        });
    }

    /// <summary>
    /// Builds the menu once per pane. Items that need a session or a remote pane are added only
    /// when those hold at build time. The KeyboardAcceleratorTextOverride values are only labels;
    /// the real keys are handled in ItemsList_KeyDown.
    /// </summary>
    private MenuFlyout BuildContextMenu()
    {
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Open", Icon = new FontIcon { Glyph = "\uE8B7" } };
        open.Click += async (_, _) => await OpenSelectedAsync();
        menu.Items.Add(open);
        var transfer = new MenuFlyoutItem
        {
            Text = _isRemote ? "Download to local pane" : "Upload to server",
            Icon = new FontIcon { Glyph = _isRemote ? "\uE896" : "\uE898" },
        };
        // A remote pane downloads the selection, passing null as the destination to the session; a
        // local pane uploads it. An empty selection does nothing.
        transfer.Click += async (_, _) =>
        {
            var entries = SelectedEntries();
            if (entries.Count == 0 || _session is null)
                return;
            if (_isRemote)
                await _session.DownloadAsync(entries, null);
            else
                await _session.UploadAsync(entries);
        };
        if (_session is not null)
            menu.Items.Add(transfer);
        if (_isRemote && _session is not null)
        {
            var edit = new MenuFlyoutItem { Text = "Edit locally…", Icon = new FontIcon { Glyph = "\uE70F" } };
            AutomationProperties.SetAutomationId(edit, "RemoteEditMenuItem");
            // Edit uses only the first selected entry and ignores a folder silently, whereas
            // Edit_Click shows a message for the same case.
            edit.Click += async (_, _) =>
            {
                var entry = SelectedEntries().FirstOrDefault();
                if (entry is null || entry.IsDirectory)
                    return;
                await _session.EditRemoteFileAsync(entry);
            };
            menu.Items.Add(edit);

            var copy = new MenuFlyoutItem { Text = "Copy", Icon = new FontIcon { Glyph = "\uE8C8" }, KeyboardAcceleratorTextOverride = "Ctrl+C" };
            AutomationProperties.SetAutomationId(copy, "RemoteCopyMenuItem");
            copy.Click += (_, _) => SetRemoteClipboard(false);
            menu.Items.Add(copy);
            var cut = new MenuFlyoutItem { Text = "Cut", Icon = new FontIcon { Glyph = "\uE8C6" }, KeyboardAcceleratorTextOverride = "Ctrl+X" };
            AutomationProperties.SetAutomationId(cut, "RemoteCutMenuItem");
            cut.Click += (_, _) => SetRemoteClipboard(true);
            menu.Items.Add(cut);
            var paste = new MenuFlyoutItem { Text = "Paste", Icon = new FontIcon { Glyph = "\uE77F" }, KeyboardAcceleratorTextOverride = "Ctrl+V" };
            AutomationProperties.SetAutomationId(paste, "RemotePasteMenuItem");
            paste.Click += async (_, _) => await PasteRemoteAsync();
            menu.Items.Add(paste);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var folder = new MenuFlyoutItem { Text = "New folder…", Icon = new FontIcon { Glyph = "\uE8F4" } };
        folder.Click += async (_, _) => await CreateFolderAsync();
        menu.Items.Add(folder);
        var file = new MenuFlyoutItem { Text = "New file…", Icon = new FontIcon { Glyph = "\uE8A5" } };
        file.Click += async (_, _) => await CreateFileAsync();
        menu.Items.Add(file);
        var rename = new MenuFlyoutItem { Text = "Rename…", Icon = new FontIcon { Glyph = "\uE8AC" }, KeyboardAcceleratorTextOverride = "F2" };
        rename.Click += async (_, _) => await RenameSelectedAsync();
        menu.Items.Add(rename);
        if (_isRemote && _session is not null)
        {
            var copyTo = new MenuFlyoutItem { Text = "Copy to folder…", Icon = new FontIcon { Glyph = "\uE8B7" } };
            AutomationProperties.SetAutomationId(copyTo, "RemoteCopyToMenuItem");
            copyTo.Click += async (_, _) => await CopyToFolderAsync(false);
            menu.Items.Add(copyTo);
            var moveTo = new MenuFlyoutItem { Text = "Move to folder…", Icon = new FontIcon { Glyph = "\uE8DE" } };
            AutomationProperties.SetAutomationId(moveTo, "RemoteMoveToMenuItem");
            moveTo.Click += async (_, _) => await CopyToFolderAsync(true);
            menu.Items.Add(moveTo);
            var batch = new MenuFlyoutItem { Text = "Batch rename…", Icon = new FontIcon { Glyph = "\uE8AC" } };
            AutomationProperties.SetAutomationId(batch, "RemoteBatchRenameMenuItem");
            batch.Click += async (_, _) => await ShowBatchRenameAsync(SelectedEntries());
            menu.Items.Add(batch);
        }
        var delete = new MenuFlyoutItem { Text = "Delete", Icon = new FontIcon { Glyph = "\uE74D" }, KeyboardAcceleratorTextOverride = "Del" };
        delete.Click += async (_, _) => await DeleteSelectedAsync();
        menu.Items.Add(delete);
        menu.Items.Add(new MenuFlyoutSeparator());
        var refresh = new MenuFlyoutItem { Text = "Refresh", Icon = new FontIcon { Glyph = "\uE72C" }, KeyboardAcceleratorTextOverride = "F5" };
        // Refresh goes through ViewModel rather than the field, with no null check.
        refresh.Click += async (_, _) => await ViewModel.RefreshAsync();
        menu.Items.Add(refresh);
        var copyPath = new MenuFlyoutItem { Text = "Copy path", Icon = new FontIcon { Glyph = "\uE8C8" } };
        copyPath.Click += (_, _) => CopySelectedPath();
        menu.Items.Add(copyPath);
        // These items are added for any remote pane, with or without a session;
        // ShowPropertiesAsync and CopySelectedUrl return early when the session is null.
        if (_isRemote)
        {
            var properties = new MenuFlyoutItem { Text = "Properties…", Icon = new FontIcon { Glyph = "\uE946" } };
            AutomationProperties.SetAutomationId(properties, "RemotePropertiesMenuItem");
            properties.Click += async (_, _) => await ShowPropertiesAsync();
            menu.Items.Add(properties);
            var permissions = new MenuFlyoutItem { Text = "Permissions of folder contents…", Icon = new FontIcon { Glyph = "\uE72E" } };
            AutomationProperties.SetAutomationId(permissions, "RemoteRecursivePermissionsMenuItem");
            permissions.Click += async (_, _) => await ShowRecursivePermissionsAsync();
            menu.Items.Add(permissions);
            var url = new MenuFlyoutItem { Text = "Copy URL", Icon = new FontIcon { Glyph = "\uE71B" } };
            url.Click += (_, _) => CopySelectedUrl();
            menu.Items.Add(url);
        }
        return menu;
    }

    /// <summary>
    /// Takes a snapshot list of the selected FileEntry items and drops any other item type, so
    /// later selection changes during an await leave the list as it was.
    /// </summary>
    private List<FileEntry> SelectedEntries() => ItemsList.SelectedItems.OfType<FileEntry>().ToList();

    /// <summary>
    /// Escape puts PathInput back to CurrentPath and leaves edit mode. Enter navigates to the typed
    /// input, ends the edit and returns focus to the list, and every other key passes through.
    /// </summary>
    private async void PathBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_viewModel is null)
            return;
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            _viewModel.PathInput = _viewModel.CurrentPath;
            EndPathEdit();
            return;
        }
        if (e.Key != VirtualKey.Enter)
            return;
        e.Handled = true;
        // Navigation is awaited before EndPathEdit, so the breadcrumbs it rebuilds show where
        // navigation actually landed.
        await ViewModel.NavigateToInputAsync();
        EndPathEdit();
        // EndPathEdit has already cleared _editingPath, so the LostFocus caused by moving focus
        // here returns without doing anything.
        ItemsList.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Losing focus ends the edit without navigating, so text that was typed but not confirmed with
    /// Enter is discarded.
    /// </summary>
    private void PathBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!_editingPath)
            return;
        EndPathEdit();
    }

    private void PathEditArea_Click(object sender, RoutedEventArgs e) => BeginPathEdit();

    private void BeginPathEdit()
    {
        // Editing starts only on an available pane that is not already being edited.
        if (_viewModel is null || !_viewModel.IsAvailable || _editingPath)
            return;
        _editingPath = true;
        PathBox.Text = _viewModel.CurrentPath;
        BreadcrumbScroll.Visibility = Visibility.Collapsed;
        PathEditAreaButton.Visibility = Visibility.Collapsed;
        PathBox.Visibility = Visibility.Visible;
        PathBox.Focus(FocusState.Programmatic);
        // The whole current path is selected, so typing replaces it rather than appending to it.
        PathBox.SelectAll();
    }

    private void EndPathEdit()
    {
        if (!_editingPath)
            return;
        _editingPath = false;
        PathBox.Visibility = Visibility.Collapsed;
        BreadcrumbScroll.Visibility = Visibility.Visible;
        PathEditAreaButton.Visibility = Visibility.Visible;
        RebuildBreadcrumbs();
    }

    /// <summary>
    /// Clears the bar first, so an empty or whitespace path leaves it blank. The remote path
    /// /var/www/ gives Server root (/), var (/var) and www (/var/www). The local path C:\Users\me
    /// gives C: (C:\), Users (C:\Users) and me (C:\Users\me). A path without a root starts at This
    /// PC with an empty target, and docs\a then gives docs and docs\a.
    /// </summary>
    private void RebuildBreadcrumbs()
    {
        BreadcrumbPanel.Children.Clear();
        if (_viewModel is null || string.IsNullOrWhiteSpace(_viewModel.CurrentPath))
            return;
        var path = _viewModel.CurrentPath;
        var segments = new List<(string Label, string Path)>();
        if (_isRemote)
        {
            segments.Add(("Server root", "/"));
            var current = path.Trim('/');
            if (current.Length > 0)
            {
                var built = string.Empty;
                foreach (var part in current.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    built += "/" + part;
                    segments.Add((part, built));
                }
            }
        }
        else
        {
            var root = Path.GetPathRoot(path) ?? string.Empty;
            segments.Add((string.IsNullOrEmpty(root) ? "This PC" : root.TrimEnd('\\'), root));
            // Backslashes left after the root are trimmed, so a trailing separator adds no empty
            // segment.
            var rest = root.Length > 0 ? path[root.Length..].Trim('\\') : path.Trim('\\');
            var built = root;
            foreach (var part in rest.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                built = Path.Combine(built, part);
                segments.Add((part, built));
            }
        }
        for (var index = 0; index < segments.Count; index++)
        {
            // A separator icon goes before every segment except the first.
            if (index > 0)
                BreadcrumbPanel.Children.Add(new FontIcon
                {
                    Glyph = "\uE76C",
                    FontSize = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(1, 0, 1, 0),
                });
            var (label, target) = segments[index];
            var button = new HyperlinkButton
            {
                Content = label,
                Tag = target,
                FontSize = 12,
                Padding = new Thickness(4, 1, 4, 1),
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 0,
            };
            ToolTipService.SetToolTip(button, target);
            AutomationProperties.SetName(button, "Open " + target);
            // The target is read back from the button's Tag at click time, so each button opens
            // its own segment's path.
            button.Click += async (_, _) => await ViewModel.NavigateAsync((string)button.Tag);
            BreadcrumbPanel.Children.Add(button);
        }
        // Queued so it runs after layout has measured the new buttons; the bar then scrolls to its
        // right end and keeps the deepest folder in view.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (BreadcrumbScroll.ScrollableWidth > 0)
                BreadcrumbScroll.ChangeView(BreadcrumbScroll.ScrollableWidth, null, null);
        });
    }

    /// <summary>
    /// When the shared setting already matches the new value, only this pane changes. Otherwise the
    /// value goes to the main view model's shared setting and the pane is not set in this branch.
    /// Without app services, only the pane changes.
    /// </summary>
    private async void HiddenFilesToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingHiddenToggle || _viewModel is null)
            return;
        var showHidden = HiddenFilesToggleButton.IsChecked == true;
        if (App.Services?.Main is { } mainViewModel)
        {
            if (mainViewModel.Settings.ShowHiddenFiles == showHidden)
                await _viewModel.SetShowHiddenAsync(showHidden);
            else
                await mainViewModel.SetShowHiddenFilesAsync(showHidden);
            return;
        }
        await _viewModel.SetShowHiddenAsync(showHidden);
    }

    private void EmptyConnect_Click(object sender, RoutedEventArgs e) => EmptyActionRequested?.Invoke(this, EventArgs.Empty);

    private async void Up_Click(object sender, RoutedEventArgs e) => await ViewModel.GoUpAsync();
    private async void Back_Click(object sender, RoutedEventArgs e) => await ViewModel.GoBackCommand.ExecuteAsync(null);
    private async void Forward_Click(object sender, RoutedEventArgs e) => await ViewModel.GoForwardCommand.ExecuteAsync(null);
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshAsync();
    /// <summary>
    /// Home is visible only in the local pane and opens the user profile folder.
    /// </summary>
    private async void Home_Click(object sender, RoutedEventArgs e) => await ViewModel.NavigateAsync(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    private async void NewFolder_Click(object sender, RoutedEventArgs e) => await CreateFolderAsync();

    /// <summary>
    /// Reached only from the remote toolbar; a missing selection or a selected folder gets a
    /// message instead of an edit.
    /// </summary>
    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (!_isRemote || _session is null)
            return;
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null || entry.IsDirectory)
        {
            await Dialogs.ShowMessageAsync("Select a file", "Select one remote file to edit.", "OK");
            return;
        }
        await _session.EditRemoteFileAsync(entry);
    }

    private async void Properties_Click(object sender, RoutedEventArgs e) => await ShowPropertiesAsync();
    private async void CopyTo_Click(object sender, RoutedEventArgs e) => await CopyToFolderAsync(false);
    private async void MoveTo_Click(object sender, RoutedEventArgs e) => await CopyToFolderAsync(true);
    private async void BatchRename_Click(object sender, RoutedEventArgs e) => await ShowBatchRenameAsync(SelectedEntries());

    /// <summary>
    /// Loads the site's bookmarks for a remote pane, an empty list for a remote pane without a
    /// session, or the local bookmarks. A load failure shows its message and no menu. The menu is
    /// rebuilt on every click, so added or removed bookmarks show the next time it opens.
    /// </summary>
    private async void Bookmarks_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null || App.Services?.Bookmarks is not { } store)
            return;
        IReadOnlyList<Bookmark> items;
        try
        {
            items = _isRemote
                ? _session is null ? Array.Empty<Bookmark>() : await store.GetForSiteAsync(_session.Site.Id)
                : await store.GetLocalAsync();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync("Could not load bookmarks", ex.Message, "OK");
            return;
        }
        var menu = new MenuFlyout();
        foreach (var bookmark in items)
        {
            var item = new MenuFlyoutItem
            {
                Text = bookmark.Name,
                Icon = new FontIcon { Glyph = "\uE8B7" },
                Tag = bookmark.Path,
            };
            ToolTipService.SetToolTip(item, bookmark.Path);
            // The foreach variable is a fresh one on each pass, so each item navigates to its own
            // bookmark's path.
            item.Click += async (_, _) => await ViewModel.NavigateAsync(bookmark.Path);
            menu.Items.Add(item);
        }
        // The separator appears only when there are bookmarks above the two fixed items.
        if (items.Count > 0)
            menu.Items.Add(new MenuFlyoutSeparator());
        var add = new MenuFlyoutItem { Text = "Add current folder…", Icon = new FontIcon { Glyph = "\uE710" } };
        AutomationProperties.SetAutomationId(add, "BookmarkCurrentFolderItem");
        add.Click += async (_, _) => await AddBookmarkAsync();
        menu.Items.Add(add);
        var manage = new MenuFlyoutItem { Text = "Manage bookmarks…", Icon = new FontIcon { Glyph = "\uE713" } };
        AutomationProperties.SetAutomationId(manage, "ManageBookmarksItem");
        manage.Click += async (_, _) => await ManageBookmarksAsync();
        menu.Items.Add(manage);
        menu.ShowAt(BookmarksButton);
    }

    private async Task AddBookmarkAsync()
    {
        if (_viewModel is null || App.Services?.Bookmarks is not { } store)
            return;
        if (_isRemote && _session is null)
        {
            await Dialogs.ShowMessageAsync("Not connected", "Connect to a server before bookmarking a folder.", "OK");
            return;
        }
        var path = _viewModel.CurrentPath;
        // The prompt is pre-filled from DefaultBookmarkName, and a blank answer cancels.
        var name = await Dialogs.PromptTextAsync("Add bookmark", "Bookmark name", DefaultBookmarkName(path), "Folder name", "Add");
        if (string.IsNullOrWhiteSpace(name))
            return;
        try
        {
            // The check above means the session is set whenever _isRemote is true here.
            var existing = _isRemote ? await store.GetForSiteAsync(_session!.Site.Id) : await store.GetLocalAsync();
            // Paths are compared ignoring case, so /Var and /var count as the same bookmark.
            if (existing.Any(bookmark => string.Equals(bookmark.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                await Dialogs.ShowMessageAsync("Already bookmarked", path + " is already in the bookmark list.", "OK");
                return;
            }
            await store.SaveAsync(new Bookmark
            {
                Name = name.Trim(),
                Path = path,
                IsLocal = !_isRemote,
                SiteId = _isRemote ? _session!.Site.Id : null,
            });
            // The status line is set only when the pane has a session, whether the pane is local
            // or remote.
            if (_session is not null)
                _session.StatusText = "Bookmarked " + name.Trim();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync("Could not add bookmark", ex.Message, "OK");
        }
    }

    private async Task ManageBookmarksAsync()
    {
        if (App.Services?.Bookmarks is not { } store)
            return;
        // Unlike AddBookmarkAsync, a remote pane without a session returns here with no message.
        if (_isRemote && _session is null)
            return;
        try
        {
            var items = _isRemote ? await store.GetForSiteAsync(_session!.Site.Id) : await store.GetLocalAsync();
            var dialog = new BookmarksDialog(_isRemote ? "Bookmarks for " + _session!.Site.Name : "Local bookmarks", store, items) { XamlRoot = XamlRoot };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync("Could not load bookmarks", ex.Message, "OK");
        }
    }

    /// <summary>
    /// A remote root gives Server root, and any other remote path gives its last segment.
    /// C:\Users\me\ is trimmed to C:\Users\me and gives me. C:\ is trimmed to C:, for which
    /// Path.GetFileName returns an empty string, so the trimmed C: is used.
    /// </summary>
    private string DefaultBookmarkName(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        if (_isRemote)
            return RemotePath.IsRoot(path) ? "Server root" : RemotePath.FileName(trimmed);
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }

    /// <summary>
    /// Only a remote pane with a session searches; the dialog runs RemoteSearch over the session's
    /// file system, starting from its current path.
    /// </summary>
    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        if (_isRemote && _session is not null)
        {
            var fileSystem = _session.Remote.FileSystem;
            if (fileSystem is null)
            {
                await Dialogs.ShowMessageAsync("Not connected", "Connect to a server before searching.", "OK");
                return;
            }
            var dialog = new SearchDialog(
                _session.Remote.CurrentPath,
                (options, progress, cancellation) => RemoteSearch.RunAsync(fileSystem, options, progress, cancellation))
            { XamlRoot = XamlRoot };
            await dialog.ShowAsync();
            var result = dialog.SelectedMatch;
            if (result is not null)
            {
                // The view navigates to the match's parent folder, then selects the entry whose
                // FullPath equals the match exactly; if none does, the selection is left alone.
                await ViewModel.NavigateAsync(RemotePath.Parent(result.Entry.FullPath));
                var entry = ViewModel.Entries.FirstOrDefault(candidate => string.Equals(candidate.FullPath, result.Entry.FullPath, StringComparison.Ordinal));
                if (entry is not null)
                {
                    ItemsList.SelectedItem = entry;
                    ItemsList.ScrollIntoView(entry);
                    ItemsList.Focus(FocusState.Programmatic);
                }
            }
        }
    }

    private async Task ShowPropertiesAsync()
    {
        if (!_isRemote || _session is null)
            return;
        var entry = SelectedEntries().FirstOrDefault();
        if (entry is null)
            return;
        var dialog = new RemotePropertiesDialog(entry) { XamlRoot = XamlRoot };
        // Permissions change only when the dialog closes with the primary button and returns a
        // mode.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && dialog.NewMode is { } mode)
            await _session.SetRemotePermissionsAsync(entry, mode);
    }

    /// <summary>Sets folder and file modes through the whole tree of the selected remote folder.</summary>
    private async Task ShowRecursivePermissionsAsync()
    {
        var entry = SelectedEntries().FirstOrDefault();
        // A missing session or file system, an empty selection or a selected file all return
        // silently.
        if (_session?.Remote.FileSystem is not { } fileSystem || entry is null || !entry.IsDirectory)
            return;
        // The dialog gets counting and applying as delegates bound to this folder and file system,
        // so it runs both itself; the list refreshes only if it reports that it applied them.
        var dialog = new RecursivePermissionsDialog(entry,
            cancellationToken => RemotePermissions.CountAsync(fileSystem, entry, cancellationToken),
            (folderMode, fileMode, progress, cancellationToken) => RemotePermissions.ApplyAsync(fileSystem, entry, folderMode, fileMode, progress, cancellationToken))
        { XamlRoot = XamlRoot };
        await dialog.ShowAsync();
        if (dialog.WasApplied)
            await ViewModel.RefreshAsync();
    }

    /// <summary>
    /// Closing the bar clears the error message in the view model.
    /// </summary>
    private void ErrorBar_CloseClick(InfoBar sender, object args) { if (_viewModel is not null) _viewModel.ErrorMessage = null; }

    private void ItemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _viewModel?.UpdateSelection(ItemsList.SelectedItems.OfType<FileEntry>());

    /// <summary>
    /// The tapped row is found by walking up from the tap's source to its ListViewItem; a tap that
    /// is not on a row falls back to the selected item.
    /// </summary>
    private async void ItemsList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        var entry = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject)?.Content as FileEntry
                    ?? ItemsList.SelectedItem as FileEntry;
        if (entry is not null && _viewModel is not null)
            await ViewModel.ActivateAsync(entry);
    }

    /// <summary>
    /// Delete, F2, F5 and Enter work in both panes. Ctrl+C, Ctrl+X and Ctrl+V are handled only in a
    /// remote pane; a local pane leaves them unhandled, so default handling still sees them.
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
                await ViewModel.RefreshAsync();
                break;
            case VirtualKey.Enter:
                e.Handled = true;
                await OpenSelectedAsync();
                break;
            case VirtualKey.C when IsControlDown():
                if (!_isRemote)
                    break;
                e.Handled = true;
                SetRemoteClipboard(false);
                break;
            case VirtualKey.X when IsControlDown():
                if (!_isRemote)
                    break;
                e.Handled = true;
                SetRemoteClipboard(true);
                break;
            case VirtualKey.V when IsControlDown():
                if (!_isRemote)
                    break;
                e.Handled = true;
                await PasteRemoteAsync();
                break;
        }
    }

    /// <summary>
    /// Reads the Ctrl key state for the current thread at the moment the key event is handled.
    /// </summary>
    private static bool IsControlDown()
        => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);

    private void SetRemoteClipboard(bool cut)
    {
        if (!_isRemote || _session is null)
            return;
        var entries = SelectedEntries();
        if (entries.Count == 0)
            return;
        // The site id is stored with the entries, so PasteRemoteAsync can refuse a paste into
        // another server's pane.
        RemoteClipboard.Set(_session.Site.Id, entries, cut);
        // One item gives "Cut 1 remote item"; three copied items give "Copied 3 remote items".
        _session.StatusText = cut ? $"Cut {entries.Count} remote item{(entries.Count == 1 ? "" : "s")}" : $"Copied {entries.Count} remote item{(entries.Count == 1 ? "" : "s")}";
    }

    private async Task PasteRemoteAsync()
    {
        if (!_isRemote || _session is null || _viewModel is null)
            return;
        if (!RemoteClipboard.HasItems)
        {
            await Dialogs.ShowMessageAsync("Nothing to paste", "Copy or cut remote items first.", "OK");
            return;
        }
        if (RemoteClipboard.SiteId != _session.Site.Id)
        {
            await Dialogs.ShowMessageAsync("Different server", "The copied items belong to another server. Paste them into that server's pane.", "OK");
            return;
        }
        // The entries and the cut flag are read before Clear is called.
        var entries = RemoteClipboard.Entries;
        var cut = RemoteClipboard.Cut;
        // A cut clears the shared clipboard before the move so it can be pasted only once, while a
        // copy stays available for further pastes.
        if (cut)
            RemoteClipboard.Clear();
        if (cut)
            await _session.MoveRemoteAsync(entries, _viewModel.CurrentPath);
        else
            await _session.CopyRemoteAsync(entries, _viewModel.CurrentPath);
    }

    private async Task CopyToFolderAsync(bool move)
    {
        if (!_isRemote || _session is null || _viewModel is null)
            return;
        var entries = SelectedEntries();
        if (entries.Count == 0)
            return;
        // The current folder is the default destination; a blank answer cancels, and the text is
        // passed on as typed.
        var destination = await Dialogs.PromptTextAsync(move ? "Move to folder" : "Copy to folder", "Destination folder on the server", _viewModel.CurrentPath, "/path/on/server", move ? "Move" : "Copy");
        if (string.IsNullOrWhiteSpace(destination))
            return;
        if (move)
            await _session.MoveRemoteAsync(entries, destination);
        else
            await _session.CopyRemoteAsync(entries, destination);
    }

    private async Task OpenSelectedAsync()
    {
        // Uses the first selected entry, or else the list's SelectedItem, and does nothing when
        // neither is a FileEntry.
        if ((SelectedEntries().FirstOrDefault() ?? ItemsList.SelectedItem as FileEntry) is { } entry && _viewModel is not null)
            await ViewModel.ActivateAsync(entry);
    }

    private async Task CreateFolderAsync()
    {
        if (_viewModel is null || (_isRemote && _session is null)) return;
        // Dialogs throws InvalidOperationException when application services are missing; the
        // instance is read once and reused for the prompt and the error message.
        var dialogs = Dialogs;
        var name = await dialogs.PromptTextAsync("New folder", "Folder name", string.Empty, "New folder", "Create");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // Remote creation is left to the session, and its exceptions reach the same error
            // dialog as local ones.
            if (_isRemote && _session is not null) await _session.CreateRemoteFolderAsync(name);
            else
            {
                Directory.CreateDirectory(Path.Combine(_viewModel.CurrentPath, name));
                await _viewModel.RefreshAsync();
            }
        }
        catch (Exception ex) { await dialogs.ShowMessageAsync("Could not create folder", ex.Message, "OK"); }
    }

    private async Task CreateFileAsync()
    {
        if (_viewModel is null || (_isRemote && _session is null)) return;
        var dialogs = Dialogs;
        var name = await dialogs.PromptTextAsync("New file", "File name", string.Empty, "notes.txt", "Create");
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            if (_isRemote && _session is not null)
                await _session.CreateRemoteFileAsync(name);
            else
            {
                // The using disposal closes the new empty file's handle. CreateNew refuses a name
                // that exists, so no file is truncated. A failure here skips the refresh and goes
                // to the error dialog.
                await using var stream = new FileStream(Path.Combine(_viewModel.CurrentPath, name), FileMode.CreateNew);
                await _viewModel.RefreshAsync();
            }
        }
        catch (Exception ex) { await dialogs.ShowMessageAsync("Could not create file", ex.Message, "OK"); }
    }

    private async Task RenameSelectedAsync()
    {
        if (_viewModel is null || (_isRemote && _session is null)) return;
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        // Several selected remote entries go to batch rename; several local entries rename only
        // the first one.
        if (_isRemote && _session is not null && entries.Count > 1)
        {
            await ShowBatchRenameAsync(entries);
            return;
        }
        var entry = entries[0];
        var dialogs = Dialogs;
        var name = await dialogs.PromptTextAsync("Rename", "New name", entry.Name, "Name", "Rename");
        // A blank name or an unchanged name cancels; the comparison is ordinal, so a change of
        // case alone still renames.
        if (string.IsNullOrWhiteSpace(name) || string.Equals(name, entry.Name, StringComparison.Ordinal)) return;
        // A remote rename goes to the session and returns outside the try block, so the error
        // dialog below covers only local renames.
        if (_isRemote && _session is not null) { await _session.RenameRemoteAsync(entry, name); return; }
        try
        {
            // The new name stays in the entry's own folder; GetDirectoryName returns null for a
            // root path, and the current path is used then.
            var destination = Path.Combine(Path.GetDirectoryName(entry.FullPath) ?? _viewModel.CurrentPath, name);
            if (entry.IsDirectory) Directory.Move(entry.FullPath, destination);
            else File.Move(entry.FullPath, destination);
            await _viewModel.RefreshAsync();
        }
        catch (Exception ex) { await dialogs.ShowMessageAsync("Could not rename", ex.Message, "OK"); }
    }

    private async Task ShowBatchRenameAsync(List<FileEntry> entries)
    {
        if (!_isRemote || _session is null || _viewModel is null || entries.Count == 0) return;
        // The selected names are part of the batch, not names that a new one could clash with.
        var existingNames = _viewModel.Entries.Select(entry => entry.Name).Except(entries.Select(entry => entry.Name)).ToList();
        var dialog = new BatchRenameDialog(entries, existingNames) { XamlRoot = XamlRoot };
        // Any result other than the primary button leaves the names unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        await _session.BatchRenameRemoteAsync(entries, dialog.Options);
    }

    private async Task DeleteSelectedAsync()
    {
        if (_viewModel is null || (_isRemote && _session is null)) return;
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        // Remote deletion goes to the session with no confirmation here; only local deletion asks
        // below.
        if (_isRemote && _session is not null) { await _session.DeleteRemoteAsync(entries); return; }
        var dialogs = Dialogs;
        // One item is named in the prompt, and several are counted, for example "3 items".
        var targetName = entries.Count == 1 ? entries[0].Name : $"{entries.Count} items";
        if (!await dialogs.ConfirmAsync("Delete local items?", $"Permanently delete {targetName}? Folders are deleted with all of their contents. This cannot be undone.", "Delete", "Cancel", true)) return;
        try
        {
            // Folders are deleted with their contents. The first failure stops the loop, and items
            // already deleted stay deleted, with the refresh skipped and the error shown.
            foreach (var entry in entries)
            {
                if (entry.IsDirectory) Directory.Delete(entry.FullPath, true);
                else File.Delete(entry.FullPath);
            }
            await _viewModel.RefreshAsync();
        }
        catch (Exception ex) { await dialogs.ShowMessageAsync("Could not delete", ex.Message, "OK"); }
    }

    private void CopySelectedPath()
    {
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        // Works in either pane and puts one full path per line on the system clipboard.
        var package = new DataPackage();
        package.SetText(string.Join(Environment.NewLine, entries.Select(e => e.FullPath)));
        Clipboard.SetContent(package);
    }

    private void CopySelectedUrl()
    {
        if (_session is null) return;
        var entries = SelectedEntries();
        if (entries.Count == 0) return;
        try
        {
            // RemoteUrl.ForSite builds each entry's URL from the session's site; an exception for
            // any entry copies nothing and shows its message.
            var text = string.Join(Environment.NewLine, entries.Select(entry => RemoteUrl.ForSite(_session.Site, entry.FullPath)));
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
        }
        catch (Exception ex) { _ = Dialogs.ShowMessageAsync("Could not build URL", ex.Message, "OK"); }
    }

    private void ItemsList_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        var entries = e.Items.OfType<FileEntry>().ToList();
        // A drag with no file entries or no session is cancelled before any context is set.
        if (entries.Count == 0 || _session is null) { e.Cancel = true; return; }
        // Records the source session and mode for the drop target; only one of the two item arrays
        // is filled, depending on the side.
        TransferDragContext.Current = new TransferDragContext
        {
            SourceSession = _session,
            SourceIsRemote = _isRemote,
            RemoteEntries = _isRemote ? entries.ToArray() : [],
            LocalPaths = _isRemote ? [] : [.. entries.Select(x => x.FullPath)],
        };
        // Do NOT move/rename the source here: the drop target performs and awaits the transfer.
        var text = string.Join(Environment.NewLine, entries.Select(x => x.FullPath));
        // The full paths are also set as plain text, so a target outside the app still receives
        // something, and Copy is the only operation offered.
        e.Data.SetText(text);
        e.Data.RequestedOperation = DataPackageOperation.Copy;
    }

    /// <summary>
    /// A drag that ends, dropped or cancelled, clears the shared context, so a later drop from
    /// outside the app never reads it.
    /// </summary>
    private void ItemsList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args) => TransferDragContext.Current = null;

    private void ItemsList_DragOver(object sender, DragEventArgs e)
    {
        // A remote pane accepts a drag from any local pane or from files outside the app. A local
        // pane accepts only remote items from its own session, so items dragged from another
        // server's pane are refused.
        var accepted = _isRemote
            ? TransferDragContext.Current is { SourceIsRemote: false } || e.DataView.Contains(StandardDataFormats.StorageItems)
            : TransferDragContext.Current is { SourceIsRemote: true } context && ReferenceEquals(context.SourceSession, _session);
        e.AcceptedOperation = accepted ? DataPackageOperation.Copy : DataPackageOperation.None;
        if (!accepted) return;
        e.DragUIOverride.Caption = _isRemote ? "Upload to server" : "Download to local folder";
        e.DragUIOverride.IsCaptionVisible = true;
        e.DragUIOverride.IsGlyphVisible = true;
    }

    private async void ItemsList_Drop(object sender, DragEventArgs e)
    {
        // The context is read before the try block, and the finally block clears it, so a drop
        // never leaves it behind.
        if (_session is null || _viewModel is null) return;
        var context = TransferDragContext.Current;
        try
        {
            if (_isRemote)
            {
                // Upload items dragged from the local pane or from the OS.
                List<string>? paths = context is { SourceIsRemote: false } ? [.. context.LocalPaths] : null;
                // Paths from the in-app context take priority; otherwise the dropped storage items
                // are used.
                if ((paths is null || paths.Count == 0) && e.DataView.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await e.DataView.GetStorageItemsAsync();
                    // Only paths that still exist as a file or a folder are uploaded.
                    paths = [.. items.Select(x => x.Path).Where(p => File.Exists(p) || Directory.Exists(p))];
                }
                if (paths is { Count: > 0 })
                    await _session.UploadPathsAsync(paths, _viewModel.CurrentPath);
            }
            else if (context is { SourceIsRemote: true } && ReferenceEquals(context.SourceSession, _session))
            {
                await _session.DownloadAsync(context.RemoteEntries, _viewModel.CurrentPath);
            }
        }
        finally { TransferDragContext.Current = null; }
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the application services are
    /// not set up.
    /// </summary>
    private static IUserInteraction Dialogs => (App.Services?.Dialogs) ?? throw new InvalidOperationException("Application services are not initialized.");

    /// <summary>
    /// Starts with the element itself and walks up the visual tree, returning the first T found, or
    /// null when the chain ends or the element is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null) { if (element is T typed) return typed; element = VisualTreeHelper.GetParent(element); }
        return null;
    }
}
