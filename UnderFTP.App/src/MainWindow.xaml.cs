/*
 * Drives the main window: it connects the shared view model to the saved-sites sidebar, the tab
 * strip of open sessions, the home workspace shown when no session is open, and the collapsible
 * transfer queue. Events from the view model flow inward and trigger rebuilds. Site group changes
 * rebuild the flat SiteRows list, session changes resync tabs against ViewModel.Sessions, and
 * settings changes re-apply sidebar, queue and clock format only when a value differs from the
 * last one applied. Layout changes made in the window flow outward through the view model's
 * Set...Async calls. ApplySavedLayout must run before the queue may auto-open, which is what
 * _transfersInitialized records.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Animation;
using UnderFTP.App.Helpers;
using UnderFTP.App.Views;
using UnderFTP.Core.Models;
using UnderFTP.App.ViewModels;
using WinRT.Interop;
using Windows.System;
using Microsoft.UI;
using System.ComponentModel;
using System.Diagnostics;

namespace UnderFTP.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Sidebar width in device-independent pixels. 240 is used only until ApplySavedLayout replaces
    /// it with the saved setting clamped to 200–460.
    /// </summary>
    private double _sidebarWidth = 240;
    /// <summary>
    /// Set by ConfigureWindow. It stays null if window setup threw, and ApplyTheme then skips the
    /// caption button colours.
    /// </summary>
    private AppWindow? _appWindow;
    /// <summary>
    /// Groups the user has toggled, keyed by name ignoring case, with true meaning collapsed. It
    /// lets RebuildSiteRows re-apply the user's choice over the view model's IsExpanded. It is
    /// private and is never written to settings, so it lasts only as long as the window.
    /// </summary>
    private readonly Dictionary<string, bool> _collapsedGroups = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// Set while SyncTabs edits the tab strip. Re-entrant SyncTabs calls return at once, and the
    /// selection changes raised by those edits are not written back to ViewModel.SelectedSession.
    /// </summary>
    private bool _syncingTabs;
    private bool _sidebarCollapsed;
    /// <summary>
    /// Stays false until ApplySavedLayout has applied the saved queue state, so ItemCount changes
    /// during startup cannot pop the queue open early.
    /// </summary>
    private bool _transfersInitialized;
    /// <summary>
    /// Last applied clock format, compared in OnSettingsChanged so that panes are refreshed only
    /// when the setting really flips.
    /// </summary>
    private bool _lastUse24Hour;
    /// <summary>
    /// Last applied queue setting. A queue opened automatically for new transfers does not change
    /// it, so the saved preference is still what gets compared.
    /// </summary>
    private bool _lastTransfersCollapsed;

    /// <summary>
    /// Sidebar rows as one flat list. Each SiteGroupViewModel header is followed by its
    /// SiteItemViewModel rows when expanded, which is why the element type is object.
    /// </summary>
    public ObservableCollection<object> SiteRows { get; } = new();

    public MainWindow(MainViewModel viewModel)
    {
        // Assigned before InitializeComponent, so the view model is already present when the
        // markup's elements and bindings are created.
        ViewModel = viewModel;
        InitializeComponent();
        Title = "UnderFTP by MisaRa";
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        // The first art choice follows the application theme. After that, ActualThemeChanged on
        // the root follows element-level theme changes, including those made by ApplyTheme.
        UpdateBrandArt(Application.Current.RequestedTheme == ApplicationTheme.Dark);
        RootGrid.ActualThemeChanged += (_, _) => UpdateBrandArt(RootGrid.ActualTheme == ElementTheme.Dark);

        // The static Format flag must be set before any pane formats timestamps. The copy in
        // _lastUse24Hour lets a later flip be detected.
        Format.Use24HourClock = viewModel.Settings.Use24HourClock;
        _lastUse24Hour = viewModel.Settings.Use24HourClock;

        ConfigureWindow();
        // The queue view model is attached before the CollapsedChanged and PropertyChanged
        // handlers are hooked up, and before ApplySavedLayout reads ItemCount.
        TransfersView.ViewModel = viewModel.Transfers;
        ViewModel.Sessions.CollectionChanged += OnSessionsChanged;
        ViewModel.SiteGroups.CollectionChanged += OnSiteGroupsChanged;
        ViewModel.SettingsChanged += OnSettingsChanged;
        ViewModel.Transfers.PropertyChanged += OnTransferViewModelChanged;
        TransfersView.CollapsedChanged += OnTransfersCollapsedChanged;
        RebuildSiteRows();
        UpdateEmptyState();

        // A blank setting, or a configured folder that no longer exists, falls back to the user
        // profile folder, so the local pane does not start on a missing directory.
        var localRoot = string.IsNullOrWhiteSpace(viewModel.Settings.DefaultLocalPath) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : viewModel.Settings.DefaultLocalPath;
        if (!Directory.Exists(localRoot)) localRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The home workspace gets its own local pane and a sessionless remote pane labelled
        // "REMOTE". Both follow the hidden-files setting.
        HomeWorkspace.Initialize(new LocalPaneViewModel(localRoot, viewModel.Settings.ShowHiddenFiles), new RemotePaneViewModel("REMOTE", viewModel.Settings.ShowHiddenFiles));
        HomeWorkspace.NewConnectionRequested += async (_, _) => await ShowSiteDialogAsync(null);
        // Runs after the settings and queue handlers are subscribed, and it is what sets
        // _transfersInitialized.
        ApplySavedLayout();
        Closed += OnWindowClosed;

        // Ctrl+, opens settings; VirtualKey has no named member for VK_OEM_COMMA (188).
        var settingsAccelerator = new KeyboardAccelerator { Key = (VirtualKey)188, Modifiers = VirtualKeyModifiers.Control };
        settingsAccelerator.Invoked += SettingsAccelerator_Invoked;
        RootGrid.KeyboardAccelerators.Add(settingsAccelerator);
    }

    public MainViewModel ViewModel { get; }

    private void UpdateBrandArt(bool dark)
    {
        // Each wordmark has a dark and a light asset, picked by the flag.
        SetWordmark(BrandWordmark, dark ? "UnderFTP-Logo-Dark.png" : "UnderFTP-Logo-Light.png");
        SetWordmark(SidebarBrandWordmark, dark ? "MisaRa-Logo-Dark.png" : "MisaRa-Logo-Light.png");
    }

    private static void SetWordmark(Image image, string assetName)
    {
        var uri = new Uri($"ms-appx:///Assets/{assetName}");
        // Skips reassignment when the image already shows the same asset URI (compared ignoring
        // case), so repeated theme events do not build and load a new BitmapImage.
        if (image.Source is BitmapImage current && string.Equals(current.UriSource?.OriginalString, uri.OriginalString, StringComparison.OrdinalIgnoreCase)) return;
        image.Source = new BitmapImage(uri);
    }

    public void ApplyTheme(ElementTheme theme)
    {
        RootGrid.RequestedTheme = theme;
        // Default resolves through the application's requested theme, so Default under a dark app
        // counts as dark for the art and the caption buttons.
        var isDark = theme == ElementTheme.Dark || (theme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark);
        UpdateBrandArt(isDark);

        // Fix caption button colours for the active theme
        if (_appWindow is null) return;
        var titleBar = _appWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        // Hover and pressed states are faint overlays: alpha 24 and 40 out of 255 (about 9% and
        // 16%), white on dark or black on light, over a transparent button background.
        titleBar.ButtonHoverBackgroundColor = isDark ? Windows.UI.Color.FromArgb(24, 255, 255, 255) : Windows.UI.Color.FromArgb(24, 0, 0, 0);
        titleBar.ButtonPressedBackgroundColor = isDark ? Windows.UI.Color.FromArgb(40, 255, 255, 255) : Windows.UI.Color.FromArgb(40, 0, 0, 0);
        titleBar.ButtonForegroundColor = isDark ? Colors.White : Colors.Black;
        titleBar.ButtonInactiveForegroundColor = isDark ? Colors.Gray : Colors.DimGray;
    }

    private void ConfigureWindow()
    {
        // Any failure while getting the AppWindow, resizing or setting the icon is logged as a
        // warning, and the window still opens at its default size.
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            _appWindow = AppWindow.GetFromWindowId(windowId);
            _appWindow.Title = Title;

            // GetDpiForWindow reports 96 at 100% scaling, so this is the scale factor. For
            // example, 144 DPI gives 1.5, which turns 1380×880 into 2070×1320, because
            // AppWindow.Resize works in physical pixels.
            var dpi = GetDpiForWindow(hwnd) / 96.0;
            _appWindow.Resize(new Windows.Graphics.SizeInt32((int)(1380 * dpi), (int)(880 * dpi)));

            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "UnderFTP.ico");
            // The icon is applied only when the file is present next to the executable.
            if (File.Exists(iconPath)) _appWindow.SetIcon(iconPath);
        }
        catch (Exception ex) { App.Services?.Logger.Warn("Window setup warning: " + ex.Message); }
    }

    /// <summary>
    /// Closed is a synchronous event, so session disposal is started without awaiting it. Its
    /// exceptions are caught inside CloseAllSessionsAsync.
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args) { TransfersView.ViewModel?.Stop(); _ = CloseAllSessionsAsync(); }

    private async Task CloseAllSessionsAsync()
    {
        // Iterates a snapshot, so the loop does not depend on Sessions staying unchanged while
        // sessions are disposed. A failing disposal is ignored and does not stop the rest.
        foreach (var session in ViewModel.Sessions.ToList())
        {
            try { await session.DisposeAsync(); } catch { }
        }
        // The shared queue is disposed only after every session has been attempted.
        try { await ViewModel.Queue.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Tabs are resynced, and then the home workspace and tab strip swap visibility based on the
    /// new count.
    /// </summary>
    private void OnSessionsChanged(object? sender, NotifyCollectionChangedEventArgs e) { SyncTabs(); UpdateEmptyState(); }
    /// <summary>
    /// Posted to the window's dispatcher queue, so the rebuild runs on the UI thread after the
    /// change notification returns. Several rapid changes each queue their own rebuild.
    /// </summary>
    private void OnSiteGroupsChanged(object? sender, NotifyCollectionChangedEventArgs e) => DispatcherQueue.TryEnqueue(RebuildSiteRows);

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        // Tracked separately from width because collapsing must apply even when the width is
        // unchanged.
        if (settings.SidebarCollapsed != _sidebarCollapsed)
        {
            _sidebarCollapsed = settings.SidebarCollapsed;
            ApplySidebarState();
        }
        // Width is applied only while the sidebar is expanded. The 0.5 threshold ignores rounding
        // noise: 240.3 against 240 does nothing, while 250 applies. Clamping happens in
        // ApplySidebarState.
        if (!_sidebarCollapsed && Math.Abs(settings.SidebarWidth - _sidebarWidth) > 0.5)
        {
            _sidebarWidth = settings.SidebarWidth;
            ApplySidebarState();
        }
        // Only a change of the setting is applied, so a queue opened for a new transfer stays open.
        if (settings.TransfersCollapsed != _lastTransfersCollapsed)
        {
            _lastTransfersCollapsed = settings.TransfersCollapsed;
            ApplyTransfersState(settings.TransfersCollapsed, fromUser: false);
        }
        // The flag is updated before the refresh starts, and the refresh runs in the background so
        // this handler returns at once.
        if (settings.Use24HourClock != _lastUse24Hour)
        {
            _lastUse24Hour = settings.Use24HourClock;
            Format.Use24HourClock = settings.Use24HourClock;
            _ = RefreshPanesForTimeFormatAsync();
        }
    }

    private async Task RefreshPanesForTimeFormatAsync()
    {
        // Cached file rows keep their preformatted timestamps; rebuild them so
        // the new clock format takes effect without needing a manual F5.
        foreach (var session in ViewModel.Sessions.ToList())
        {
            // One session failing to refresh does not keep the others or the home workspace from
            // refreshing.
            try { await session.RefreshAsync(); } catch { }
        }
        try { await HomeWorkspace.RefreshAsync(); } catch { }
    }

    private void RebuildSiteRows()
    {
        // The selected site's Id is captured before Clear, because clearing the rows also clears
        // the list selection.
        var selectedId = ViewModel.SelectedSite?.Site.Id;
        SiteRows.Clear();
        foreach (var group in ViewModel.SiteGroups)
        {
            // The user's remembered choice overrides the group's own IsExpanded. Groups never
            // toggled keep whatever the view model set.
            if (_collapsedGroups.TryGetValue(group.Name, out var collapsed)) group.IsExpanded = !collapsed;
            SiteRows.Add(group);
            if (group.IsExpanded) foreach (var item in group.Items) SiteRows.Add(item);
        }
        // Based on SiteGroups rather than SiteRows, so the empty state does not appear just
        // because every group is collapsed.
        SiteEmptyState.Visibility = ViewModel.SiteGroups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reselection is queued so it runs after the list has taken in the new rows. It matches by
        // Id because rows may be new view model instances.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (selectedId is null) return;
            var match = SiteRows.OfType<SiteItemViewModel>().FirstOrDefault(i => i.Site.Id == selectedId);
            // Assigns only when the selection differs, which avoids a redundant SelectionChanged.
            if (match is not null && !ReferenceEquals(SiteList.SelectedItem, match)) SiteList.SelectedItem = match;
        });
    }

    /// <summary>
    /// Reconciles the tab strip with ViewModel.Sessions by reference, using each tab's Tag. Tabs
    /// whose session is gone are removed, new sessions get a tab, and the view model's selected
    /// session is then selected.
    /// </summary>
    private void SyncTabs()
    {
        if (_syncingTabs) return;
        _syncingTabs = true;
        try
        {
            // Runs backwards so RemoveAt does not shift the indices still to be visited.
            for (var i = SessionsTabView.TabItems.Count - 1; i >= 0; i--)
            {
                if (SessionsTabView.TabItems[i] is not TabViewItem tab) continue;
                // Only tabs tagged with a session are candidates for removal. Other items are left
                // in place.
                if (tab.Tag is IWorkspaceSession removedSession && !ViewModel.Sessions.Contains(removedSession))
                    SessionsTabView.TabItems.RemoveAt(i);
            }

            foreach (var session in ViewModel.Sessions)
            {
                // A session that already has a tab is skipped, so repeated calls never duplicate
                // tabs.
                if (SessionsTabView.TabItems.OfType<TabViewItem>().Any(t => ReferenceEquals(t.Tag, session))) continue;
                // Header holds the session for the SessionTabHeader template, and Tag holds the
                // same object for every reference lookup in this class.
                SessionsTabView.TabItems.Add(new TabViewItem
                {
                    Header = session,
                    HeaderTemplate = (DataTemplate)RootGrid.Resources["SessionTabHeader"],
                    Content = CreateWorkspaceContent(session),
                    Tag = session,
                    IsClosable = true
                });
            }

            // Selects only when needed. Because _syncingTabs is still set, the resulting
            // SelectionChanged does not echo back into the view model.
            if (ViewModel.SelectedSession is { } selectedSession &&
                SessionsTabView.TabItems.OfType<TabViewItem>().FirstOrDefault(t => ReferenceEquals(t.Tag, selectedSession)) is { } selectedItem &&
                !ReferenceEquals(SessionsTabView.SelectedItem, selectedItem))
                    SessionsTabView.SelectedItem = selectedItem;
        }
        finally { _syncingTabs = false; }
    }

    /// <summary>
    /// Each session type maps to its own view. Any other type throws, and the exception leaves
    /// SyncTabs after its finally has cleared _syncingTabs.
    /// </summary>
    private static UIElement CreateWorkspaceContent(IWorkspaceSession session) => session switch
    {
        SessionViewModel file => new DualPaneView(file),
        ServerToServerSessionViewModel transfer => new ServerToServerView(transfer),
        TerminalSessionViewModel terminal => new TerminalView(terminal),
        _ => throw new InvalidOperationException($"Unsupported workspace type {session.GetType().Name}.")
    };

    private void UpdateEmptyState()
    {
        HomeWorkspace.Visibility = ViewModel.Sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SessionsTabView.Visibility = ViewModel.Sessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // HasSessions mirrors the same count into the view model.
        ViewModel.HasSessions = ViewModel.Sessions.Count > 0;
    }

    private async Task ConnectSiteAsync(SiteProfile site)
    {
        // SyncTabs is called both before and after awaiting, so the strip matches Sessions while
        // the connection is pending and again once it has finished.
        var task = ViewModel.OpenSessionAsync(site);
        SyncTabs();
        await task;
        SyncTabs();
        // After connecting, the tab of the view model's selected session is brought to the front.
        if (ViewModel.SelectedSession is { } session && SessionsTabView.TabItems.OfType<TabViewItem>().FirstOrDefault(t => ReferenceEquals(t.Tag, session)) is { } tab) SessionsTabView.SelectedItem = tab;
    }

    private async Task ShowSiteDialogAsync(SiteProfile? site)
    {
        // Only a brand-new site can connect after saving. Editing an existing site never connects,
        // whatever the dialog's option says.
        var connectAfterSave = site is null;
        var dialog = new SiteDialog(site, ViewModel.GetGroups()) { XamlRoot = RootGrid.XamlRoot };
        var result = await dialog.ShowAsync();
        // Both Primary and Secondary count as save. Any other result, or a missing Result, leaves
        // everything unchanged.
        if (result is not (ContentDialogResult.Primary or ContentDialogResult.Secondary) || dialog.Result is null) return;
        var saved = dialog.Result;
        // Secrets are handed to the view model separately from the profile.
        await ViewModel.SaveSiteAsync(saved.Site, saved.Password, saved.Passphrase, saved.ProxyPassword, saved.ClientCertificatePassword);
        RebuildSiteRows();
        if (connectAfterSave && dialog.ConnectAfterSave) await ConnectSiteAsync(saved.Site);
    }

    private async Task ShowServerToServerDialogAsync(SiteProfile? sourcePreset)
    {
        // The chosen site, if any, is preset as the source.
        var dialog = new ServerToServerDialog(ViewModel.AllSites, sourcePreset) { XamlRoot = RootGrid.XamlRoot };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || dialog.Result is null) return;
        var request = dialog.Result;
        var session = await ViewModel.OpenServerToServerSessionAsync(request.Source, request.SourcePath, request.Destination, request.DestinationPath);
        SyncTabs();
        // The new session's tab is focused after SyncTabs has created it.
        FocusSession(session);
    }

    public void FocusSession(IWorkspaceSession session)
    {
        // Does nothing when the session has no tab.
        if (SessionsTabView.TabItems.OfType<TabViewItem>().FirstOrDefault(t => ReferenceEquals(t.Tag, session)) is { } tab) SessionsTabView.SelectedItem = tab;
    }

    private async Task ShowSettingsAsync()
    {
        var dialog = new SettingsDialog(ViewModel.Settings, ViewModel.Paths, ViewModel.Vault) { XamlRoot = RootGrid.XamlRoot };
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary || dialog.Result is null) return;
        // Saving goes through UpdateSettingsAsync, and any resulting SettingsChanged is handled by
        // OnSettingsChanged.
        await ViewModel.UpdateSettingsAsync(dialog.Result);
        App.Services?.Logger.Info("Settings updated from dialog.");
    }

    private void ApplySavedLayout()
    {
        // The saved width is clamped, so 600 becomes 460 and 150 becomes 200.
        _sidebarWidth = Math.Clamp(ViewModel.Settings.SidebarWidth, 200, 460);
        _sidebarCollapsed = ViewModel.Settings.SidebarCollapsed;
        ApplySidebarState();
        _lastTransfersCollapsed = ViewModel.Settings.TransfersCollapsed;
        ApplyTransfersState(ViewModel.Settings.TransfersCollapsed, fromUser: false);
        _transfersInitialized = true;
        // Open the queue if transfers are already pending while it is collapsed
        if (ViewModel.Transfers.ItemCount > 0 && TransfersView.IsCollapsed)
            ApplyTransfersState(false, fromUser: false);
    }

    private void ApplySidebarState()
    {
        if (_sidebarCollapsed)
        {
            // MinWidth is zeroed as well, because the expanded MinWidth of 200 would otherwise
            // keep the column from shrinking to 0.
            SidebarColumn.MinWidth = 0;
            SidebarColumn.Width = new GridLength(0);
            SidebarSplitter.Visibility = Visibility.Collapsed;
        }
        else
        {
            SidebarColumn.MinWidth = 200;
            // Clamped again, because _sidebarWidth can come unclamped from OnSettingsChanged or
            // the splitter.
            SidebarColumn.Width = new GridLength(Math.Clamp(_sidebarWidth, 200, 460));
            SidebarSplitter.Visibility = Visibility.Visible;
        }
    }

    private void ApplyTransfersState(bool collapsed, bool fromUser)
    {
        TransfersView.SetCollapsed(collapsed, false);
        // When collapsed, shrink the row and hide the splitter so the file panes
        // get the freed vertical space instead of leaving a gap.
        TransferRow.Height = new GridLength(collapsed ? 36 : 204);
        TransferRow.MinHeight = collapsed ? 36 : 120;
        TransferRow.MaxHeight = collapsed ? 36 : 460;
        TransferSplitterRow.Height = new GridLength(collapsed ? 0 : 6);
        TransferSplitter.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnTransfersCollapsedChanged(object? sender, bool collapsed)
    {
        ApplyTransfersState(collapsed, fromUser: false);
        // Persisted in the background; _lastTransfersCollapsed is not updated here.
        _ = ViewModel.SetTransfersCollapsedAsync(collapsed);
    }

    private void OnTransferViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_transfersInitialized) return;
        // First transfer queued? Pop the queue open so the user sees the new row.
        if (e.PropertyName == nameof(TransferQueueViewModel.ItemCount)
            && ViewModel.Transfers.ItemCount > 0
            && TransfersView.IsCollapsed)
            ApplyTransfersState(collapsed: false, fromUser: false);
    }

    private void SiteSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    { if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput) ViewModel.SearchText = sender.Text; }

    private void SiteList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (SiteList.SelectedItem is SiteItemViewModel site) ViewModel.SelectedSite = site; }

    private void SiteGroupHeader_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SiteGroupViewModel group) return;
        // The new state is both applied and remembered in _collapsedGroups, so the next rebuild
        // keeps it.
        group.IsExpanded = !group.IsExpanded;
        _collapsedGroups[group.Name] = !group.IsExpanded;
        RebuildSiteRows();
    }

    private async void SiteList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Only treat this as a row double-tap when the tap landed on a row, not on the list surface.
        if (FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject) is null) return;
        // Connects whatever is selected, which the tap normally just made the site in that row.
        if (SiteList.SelectedItem is SiteItemViewModel site) await ConnectSiteAsync(site.Site);
    }

    private async void SiteList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Space toggles a group in the same way as a header click. Setting Handled stops the
        // list's own handling of the key.
        if (e.Key == VirtualKey.Space && SiteList.SelectedItem is SiteGroupViewModel groupOnSpace) { e.Handled = true; groupOnSpace.IsExpanded = !groupOnSpace.IsExpanded; _collapsedGroups[groupOnSpace.Name] = !groupOnSpace.IsExpanded; RebuildSiteRows(); return; }
        if (e.Key != VirtualKey.Enter) return;
        // Enter connects a site or toggles a group. Any other key is left to the list.
        if (SiteList.SelectedItem is SiteItemViewModel site) { e.Handled = true; await ConnectSiteAsync(site.Site); }
        else if (SiteList.SelectedItem is SiteGroupViewModel group) { e.Handled = true; group.IsExpanded = !group.IsExpanded; _collapsedGroups[group.Name] = !group.IsExpanded; RebuildSiteRows(); }
    }

    private void SiteList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Keep the list selection in sync with the row the user right-clicked,
        // so the menu actions (Connect / Edit / Duplicate / Delete) apply to it.
        if (FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject) is { } item)
        {
            item.IsSelected = true;
            // ItemFromContainer maps the row container back to its data item, either a group or a
            // site.
            SiteList.SelectedItem = SiteList.ItemFromContainer(item);
        }
    }

    private void SiteRowFlyout_Opening(object sender, object e)
    {
        // Select the site whose row opened the flyout so the menu acts on it.
        if (sender is MenuFlyout mf
            && mf.Target is FrameworkElement fe
            && fe.DataContext is SiteItemViewModel site)
        {
            SiteList.SelectedItem = site;
            // Both the list and the view model are updated, because the menu handlers read
            // ViewModel.SelectedSite.
            ViewModel.SelectedSite = site;
        }
    }

    private async void ConnectSiteMenu_Click(object sender, RoutedEventArgs e)
    { if (ViewModel.SelectedSite is { } site) await ConnectSiteAsync(site.Site); }

    private async void ServerToServerSiteMenu_Click(object sender, RoutedEventArgs e)
    { if (ViewModel.SelectedSite is { } site) await ShowServerToServerDialogAsync(site.Site); }

    /// <summary>
    /// With nothing selected, the dialog opens with no preset source.
    /// </summary>
    private async void ServerToServer_Click(object sender, RoutedEventArgs e) => await ShowServerToServerDialogAsync(ViewModel.SelectedSite?.Site);

    private async void TerminalSiteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedSite is not { } site) return;
        var session = await ViewModel.OpenTerminalSessionAsync(site.Site);
        // A null session means none was opened, so there is nothing to focus.
        if (session is not null) FocusSession(session);
    }

    private async void NewSite_Click(object sender, RoutedEventArgs e) => await ShowSiteDialogAsync(null);
    private async void EditSiteMenu_Click(object sender, RoutedEventArgs e)
    { if (ViewModel.SelectedSite is { } site) await ShowSiteDialogAsync(site.Site); }

    private async void DuplicateSiteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedSite is not { } site) return;
        var copy = site.Site.Clone();
        // A new Id makes saving add a separate site rather than overwrite the original.
        copy.Id = Guid.NewGuid();
        copy.Name = site.Site.Name + " copy";
        copy.CreatedUtc = DateTime.UtcNow;
        copy.ModifiedUtc = DateTime.UtcNow;
        await ViewModel.SaveSiteAsync(copy, null, null);
        RebuildSiteRows();
    }

    private async void DeleteSiteMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedSite is not { } item) return;
        // Nothing is deleted unless the confirmation returns true.
        if (!await ViewModel.Dialogs.ConfirmAsync("Delete saved site?", $"Delete '{item.Name}' from UnderFTP? The server itself is not affected.", "Delete", "Cancel", true)) return;
        await ViewModel.DeleteSiteAsync(item.Site);
        RebuildSiteRows();
    }

    private async void ImportSites_Click(object sender, RoutedEventArgs e)
    {
        var path = await FilePickers.PickFileAsync(null);
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var summary = await ViewModel.ImportSitesAsync(path);
            RebuildSiteRows();
            // Pluralises the count: 1 gives "Imported 1 site from …", and 3 gives "Imported 3
            // sites from …".
            var message = summary.Imported == 0 ? "No sites were imported from " + summary.Format + "." : $"Imported {summary.Imported} site{(summary.Imported == 1 ? "" : "s")} from {summary.Format}.";
            // At most the first five warnings are appended, one per line.
            if (summary.Warnings.Count > 0) message += Environment.NewLine + string.Join(Environment.NewLine, summary.Warnings.Take(5));
            await ViewModel.Dialogs.ShowMessageAsync("Sites imported", message);
        }
        catch (Exception ex) { await ViewModel.Dialogs.ShowMessageAsync("Import failed", ex.Message); }
    }

    /// <summary>
    /// The flag passed to ExportSitesAsync selects the format: false writes .xml, and true writes
    /// encrypted .json.
    /// </summary>
    private async void ExportFileZillaSites_Click(object sender, RoutedEventArgs e) => await ExportSitesAsync(false, "underftp-sites", ".xml");
    private async void ExportJsonSites_Click(object sender, RoutedEventArgs e) => await ExportSitesAsync(true, "underftp-sites", ".json");

    private async Task ExportSitesAsync(bool encryptedJson, string suggestedName, string extension)
    {
        var path = await FilePickers.PickSaveFileAsync(suggestedName, extension);
        // A cancelled picker returns an empty path and nothing is exported.
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            var summary = await ViewModel.ExportSitesAsync(path, encryptedJson);
            await ViewModel.Dialogs.ShowMessageAsync("Sites exported", $"Exported {summary.Count} site{(summary.Count == 1 ? "" : "s")} to {summary.Format}.");
        }
        catch (Exception ex) { await ViewModel.Dialogs.ShowMessageAsync("Export failed", ex.Message); }
    }

    private async void QuickConnect_Click(object sender, RoutedEventArgs e) { await RunQuickConnectAsync(); }

    private async void QuickConnectBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Handled is set before awaiting, so Enter is not processed further by the box.
        e.Handled = true;
        await RunQuickConnectAsync();
    }

    // Turns a pasted one-liner into a transient (unsaved) site profile and opens
    // a tab straight away, so the user can hop servers without saving anything.
    // Accepts:  host   |   user@host   |   user:password@host[:port]
    private async Task RunQuickConnectAsync()
    {
        var text = QuickConnectBox.Text.Trim();
        // Blank input is ignored silently. Malformed input gets a message.
        if (text.Length == 0) return;
        if (!TryParseQuickConnect(text, out var site, out var password))
        {
            await ViewModel.Dialogs.ShowMessageAsync("Quick connect", "Enter a server as host, user@host, or user:password@host:port.");
            return;
        }
        if (password is not null)
        {
            var vault = App.Services?.Vault;
            // The password is stored only in vault-protected form. Without a vault service it is
            // dropped, and the site connects without a stored password.
            if (vault is not null) site.ProtectedPassword = vault.Protect(password);
        }
        // The box is cleared before connecting, so a slow connection does not leave the typed text
        // behind.
        QuickConnectBox.Text = string.Empty;
        await ConnectSiteAsync(site);
    }

    // Quick-connect one-liner parser.
    private static bool TryParseQuickConnect(string text, out SiteProfile site, out string? password)
    {
        site = new SiteProfile();
        password = null;
        var rest = text.Trim();
        var protocol = ProtocolKind.Ftp;
        // The scheme picks the protocol: sftp, ftps (explicit) or ftp. Without a scheme, FTP is
        // used.
        if (rest.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase)) { protocol = ProtocolKind.Sftp; rest = rest[7..]; }
        else if (rest.StartsWith("ftps://", StringComparison.OrdinalIgnoreCase)) { protocol = ProtocolKind.FtpsExplicit; rest = rest[7..]; }
        else if (rest.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase)) { protocol = ProtocolKind.Ftp; rest = rest[6..]; }
        var slash = rest.IndexOf('/');
        if (slash >= 0) rest = rest[..slash];
        if (rest.Length == 0) return false;
        var user = string.Empty;
        // The last '@' splits login from host, so '@' may appear inside the login. For example,
        // "a@b:p@host" gives user "a@b", password "p" and host "host".
        var at = rest.LastIndexOf('@');
        if (at >= 0)
        {
            var login = rest[..at];
            rest = rest[(at + 1)..];
            var colon = login.IndexOf(':');
            // The first ':' splits user from password, so the password may contain colons. For
            // example, "u:p:q@h" gives password "p:q".
            if (colon >= 0) { user = login[..colon]; password = login[(colon + 1)..]; }
            else user = login;
        }
        var host = rest;
        var port = 0;
        // Bracketed IPv6: "[::1]:2222" gives host "::1" and port 2222. A missing ']' fails the
        // parse, and a non-numeric port after the bracket is ignored.
        if (host.StartsWith('['))
        {
            var close = host.IndexOf(']');
            if (close <= 0) return false;
            if (close + 1 < host.Length && host[close + 1] == ':' && int.TryParse(host[(close + 2)..], out var bracketedPort)) port = bracketedPort;
            host = host[1..close];
        }
        else
        {
            var colon = host.LastIndexOf(':');
            // A numeric tail after the last colon becomes the port, as in "host:21". With a
            // non-numeric tail, such as "host:x", the colon stays in the host.
            if (colon > 0 && int.TryParse(host[(colon + 1)..], out var p)) { port = p; host = host[..colon]; }
        }
        host = host.Trim();
        if (host.Length == 0) return false;
        // Each call builds a fresh Id. The name is "user@host", or just the host when no user was
        // given.
        site = new SiteProfile
        {
            Id = Guid.NewGuid(),
            Name = user.Length == 0 ? host : user + "@" + host,
            GroupName = "Quick connect",
            Protocol = protocol,
            Host = host,
            Port = port is > 0 and <= 65535 ? port : protocol.DefaultPort(),
            Username = user,
            InitialRemotePath = "/",
        };
        return true;
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e) { ToggleSidebar(); }

    private void ToggleSidebar()
    {
        // Applied locally first, then persisted in the background.
        _sidebarCollapsed = !_sidebarCollapsed;
        ApplySidebarState();
        _ = ViewModel.SetSidebarCollapsedAsync(_sidebarCollapsed);
    }

    private void SidebarSplitter_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // While collapsed, the column is pinned at MinWidth=0/Width=0 — anything
        // measured here would be a drag leftover, not a real width change.
        if (_sidebarCollapsed) return;
        // When the splitter is released, the column's current width is what the drag produced.
        var width = SidebarColumn.Width.Value;
        // Widths under 200 are not saved. There is no upper bound here; ApplySidebarState and
        // ApplySavedLayout clamp to 460.
        if (width is < 200) return;
        _sidebarWidth = width;
        _ = ViewModel.SetSidebarWidthAsync(width);
    }

    private void SessionsTabView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (!_syncingTabs && SessionsTabView.SelectedItem is TabViewItem tab && tab.Tag is IWorkspaceSession session) ViewModel.SelectedSession = session; }

    private async void SessionsTabView_AddTabButtonClick(TabView sender, object args)
    {
        // Connects the selected site. When a group or nothing is selected, it opens the new-site
        // dialog instead.
        if (SiteList.SelectedItem is SiteItemViewModel site) await ConnectSiteAsync(site.Site);
        else await ShowSiteDialogAsync(null);
    }

    private async void SessionsTabView_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Tab?.Tag is not IWorkspaceSession session) return;
        // Closing goes through the view model first. Syncing afterwards removes the tab and
        // updates the empty state even if Sessions raised no change.
        await ViewModel.CloseSessionAsync(session);
        SyncTabs();
        UpdateEmptyState();
    }

    private async void Settings_Click(object sender, RoutedEventArgs e) => await ShowSettingsAsync();
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The path is quoted so folders containing spaces open correctly.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{ViewModel.Paths.DataDirectory}\"") { UseShellExecute = true });
        }
        catch (Exception ex) { App.Services?.Logger.Warn("Could not open data folder: " + ex.Message); }
    }
    /// <summary>
    /// The theme is only saved through the view model here; applying it to the window happens
    /// through ApplyTheme.
    /// </summary>
    private async void ThemeSystem_Click(object sender, RoutedEventArgs e) => await ViewModel.SetThemeAsync(ThemePreference.System);
    private async void ThemeLight_Click(object sender, RoutedEventArgs e) => await ViewModel.SetThemeAsync(ThemePreference.Light);
    private async void ThemeDark_Click(object sender, RoutedEventArgs e) => await ViewModel.SetThemeAsync(ThemePreference.Dark);
    private async void NewConnectionAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; await ShowSiteDialogAsync(null); }

    private async void CloseTabAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Unlike TabCloseRequested, no explicit SyncTabs follows, so removing the tab relies on
        // the Sessions change handler.
        if (SessionsTabView.SelectedItem is TabViewItem { Tag: IWorkspaceSession session }) await ViewModel.CloseSessionAsync(session);
    }

    private async void RefreshAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        // Refreshes only the selected session. The home workspace is not refreshed by this
        // shortcut.
        if (ViewModel.SelectedSession is { } session) await session.RefreshAsync();
    }

    private void ToggleSidebarAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        ToggleSidebar();
    }

    private async void SettingsAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { args.Handled = true; await ShowSettingsAsync(); }

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null && element is not T) element = VisualTreeHelper.GetParent(element);
        return element as T;
    }

    /// <summary>
    /// Win32 call giving the window's DPI. It feeds ConfigureWindow's physical-pixel sizing.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
}
