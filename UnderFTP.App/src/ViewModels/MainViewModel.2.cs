/*
 * Main window state for the app: it keeps the saved sites from the repository, filtered by the
 * search box and grouped for the sidebar, and it opens and closes the workspace sessions (file
 * browser, SSH terminal, server-to-server). Each session's State and StatusText changes feed
 * UpdateConnectionSummary, which rebuilds the status-bar texts. Site edits go through the
 * repository and are followed by a full reload. Settings changes all pass through
 * UpdateSettingsAsync, which applies, saves and announces them. InitializeAsync is expected to run
 * once before use so that the site list is loaded and the transfer queue is started.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using UnderFTP.App.Services;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Data;
using UnderFTP.Transfer;

namespace UnderFTP.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ISiteRepository _sites;
    private readonly ISettingsService _settingsService;
    private readonly IRemoteFileSystemFactory _factory;
    private readonly ISshTerminalFactory _terminalFactory;
    private readonly TransferQueue _queue;
    private readonly IUserInteraction _dialogs;
    private readonly ICredentialStore _vault;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Lets one reload run at a time, so overlapping calls (for example one per search keystroke)
    /// cannot interleave clearing and refilling SiteGroups.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    /// <summary>
    /// Unfiltered snapshot from the last reload; AllSites and GetGroups read it, and it stays empty
    /// until ReloadSitesAsync has run.
    /// </summary>
    private List<SiteProfile> _allSites = new();

    public ObservableCollection<SiteGroupViewModel> SiteGroups { get; } = new();
    public ObservableCollection<IWorkspaceSession> Sessions { get; } = new();
    public IReadOnlyList<SiteProfile> AllSites => _allSites;
    public TransferQueueViewModel Transfers { get; }

    /// <summary>
    /// The generated setter calls OnSearchTextChanged, so each edit of the search text starts a
    /// reload.
    /// </summary>
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private SiteItemViewModel? selectedSite;
    [ObservableProperty] private IWorkspaceSession? selectedSession;
    [ObservableProperty] private bool hasSessions;
    [ObservableProperty] private bool isSidebarVisible = true;
    [ObservableProperty] private bool isTransferPanelVisible = true;
    [ObservableProperty] private string statusMessage = "Ready";
    [ObservableProperty] private string connectionSummary = "No connections";
    [ObservableProperty] private string siteCountText = "0 saved sites";
    [ObservableProperty] private string activeTransferText = "No transfers";
    public AppSettings Settings { get; private set; }
    public AppPaths Paths { get; }
    public ISettingsService SettingsService => _settingsService;
    public ICredentialStore Vault => _vault;
    public IAppLogger Logger => _logger;
    public IUserInteraction Dialogs => _dialogs;
    public TransferQueue Queue => _queue;
    /// <summary>
    /// ToString(3) gives major.minor.build; the literal is used only when the assembly carries no
    /// version.
    /// </summary>
    public string Version => typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";
    public string DataDirectory => Paths.DataDirectory;
    /// <summary>
    /// Any preference other than Light or Dark maps to Default, which leaves the theme to the
    /// system.
    /// </summary>
    public ElementTheme CurrentTheme => Settings.Theme switch
    {
        ThemePreference.Light => ElementTheme.Light,
        ThemePreference.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default
    };

    public event EventHandler<ElementTheme>? ThemeChanged;
    public event EventHandler<AppSettings>? SettingsChanged;

    public MainViewModel(
        ISiteRepository sites,
        ISettingsService settingsService,
        IRemoteFileSystemFactory factory,
        ISshTerminalFactory terminalFactory,
        TransferQueue queue,
        IUserInteraction dialogs,
        ICredentialStore vault,
        IAppLogger logger,
        AppPaths paths)
    {
        _sites = sites;
        _settingsService = settingsService;
        _factory = factory;
        _terminalFactory = terminalFactory;
        _queue = queue;
        _dialogs = dialogs;
        _vault = vault;
        _logger = logger;
        Paths = paths;
        Settings = settingsService.Current;
        // GetForCurrentThread returns null on a thread without a dispatcher queue, so the view
        // model has to be built on the UI thread for the transfer view model to get one.
        Transfers = new TransferQueueViewModel(queue, DispatcherQueue.GetForCurrentThread(), dialogs);
        // Keep the transfer summary text live.
        Transfers.PropertyChanged += (_, args) =>
        {
            // Only the Summary property is mirrored; other transfer property changes are ignored
            // here.
            if (args.PropertyName == nameof(TransferQueueViewModel.Summary))
                ActiveTransferText = Transfers.Summary;
        };
    }

    public async Task InitializeAsync()
    {
        // Sites load first, then the queue starts, then the summary texts are filled from the
        // empty session list.
        await ReloadSitesAsync().ConfigureAwait(true);
        Transfers.Start();
        UpdateConnectionSummary();
    }

    public async Task ReloadSitesAsync()
    {
        // ConfigureAwait(true) keeps every continuation on the UI thread, which is needed because
        // the bound SiteGroups collection is changed below.
        await _reloadGate.WaitAsync().ConfigureAwait(true);
        try
        {
            var all = await _sites.GetAllAsync().ConfigureAwait(true);
            _allSites = all.ToList();
            // Whitespace-only search text trims to empty, and then every site is shown.
            var term = SearchText?.Trim() ?? string.Empty;
            IEnumerable<SiteProfile> filtered = _allSites;
            // A site matches when the term is a case-insensitive substring of its name, host,
            // group or username; for example "prod" matches a site whose group is "Production".
            if (term.Length > 0)
                filtered = filtered.Where(s =>
                    s.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.Host.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.GroupName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.Username.Contains(term, StringComparison.CurrentCultureIgnoreCase));

            // Sites with a blank group land in "Sites", which also merges them with a real group
            // of that name; groups and the sites inside each are sorted by name, ignoring case.
            var groups = filtered
                .GroupBy(s => string.IsNullOrWhiteSpace(s.GroupName) ? "Sites" : s.GroupName)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new SiteGroupViewModel(g.Key, g.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(s => new SiteItemViewModel(s)))).ToList();

            // The collection is cleared and refilled rather than diffed, so every group and item
            // view model is new after each reload.
            SiteGroups.Clear();
            foreach (var g in groups) SiteGroups.Add(g);

            // The count is of all saved sites, not the filtered ones: 0 gives "0 saved sites" and
            // 1 gives "1 saved site".
            SiteCountText = _allSites.Count == 1 ? "1 saved site" : $"{_allSites.Count} saved sites";
            // Selection resets to the first site of the first group, or null when nothing matches,
            // so the previous selection is not kept.
            SelectedSite = SiteGroups.SelectMany(g => g.Items).FirstOrDefault();
        }
        finally
        {
            _reloadGate.Release();
        }
    }

    partial void OnSearchTextChanged(string value) => _ = ReloadSitesAsync();

    /// <summary>Connects a session. Switches to an existing session for the same site instead of duplicating.</summary>
    public async Task<SessionViewModel> OpenSessionAsync(SiteProfile site)
    {
        // Duplicates are looked for by site Id only among file-browser sessions; an open terminal
        // for the same site does not count.
        var existing = Sessions.OfType<SessionViewModel>().FirstOrDefault(s => s.Site.Id == site.Id);
        if (existing != null)
        {
            SelectedSession = existing;
            return existing;
        }

        // The session gets the Settings object current at this moment and an edit workspace rooted
        // in the data directory.
        var session = new SessionViewModel(site, _factory, _queue, _dialogs, _vault, _logger, Settings, EditWorkspace.Root(Paths.DataDirectory));
        session.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SessionViewModel.State) or nameof(SessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        // The session is added and selected before connecting so its tab shows during the connect;
        // the summary is refreshed again once ConnectAsync finishes.
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync().ConfigureAwait(true);
        UpdateConnectionSummary();
        return session;
    }

    /// <summary>Opens an interactive SSH terminal for an SFTP site. Switches to an existing terminal for the same site if one is open.</summary>
    public async Task<TerminalSessionViewModel?> OpenTerminalSessionAsync(SiteProfile site)
    {
        // Only SFTP sites can open a shell; other protocols get a message and a null result.
        if (site.Protocol != ProtocolKind.Sftp)
        {
            await _dialogs.ShowMessageAsync("Terminal requires SFTP",
                $"{site.Name} uses {site.Protocol.DisplayName()}. An interactive SSH terminal is only available for SFTP sites because FTP and FTPS do not provide a shell.", "OK").ConfigureAwait(true);
            return null;
        }
        // Only terminal sessions are checked, so a site can have both a browser and a terminal tab
        // open.
        var existing = Sessions.OfType<TerminalSessionViewModel>().FirstOrDefault(s => s.Site.Id == site.Id);
        if (existing != null)
        {
            SelectedSession = existing;
            return existing;
        }
        var session = new TerminalSessionViewModel(site, _terminalFactory, _logger, DispatcherQueue.GetForCurrentThread());
        session.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(TerminalSessionViewModel.State) or nameof(TerminalSessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync().ConfigureAwait(true);
        UpdateConnectionSummary();
        return session;
    }

    /// <summary>
    /// Opens a session that connects a source and a destination server.
    /// </summary>
    public async Task<ServerToServerSessionViewModel> OpenServerToServerSessionAsync(
        SiteProfile source, string sourcePath, SiteProfile destination, string destinationPath)
    {
        // There is no duplicate check here: every call creates and connects a new session.
        var session = new ServerToServerSessionViewModel(source, sourcePath, destination, destinationPath,
            _factory, _queue, _dialogs, _logger, Settings);
        session.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(ServerToServerSessionViewModel.State) or nameof(ServerToServerSessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync().ConfigureAwait(true);
        UpdateConnectionSummary();
        return session;
    }

    public async Task CloseSessionAsync(IWorkspaceSession session)
    {
        // The session is removed before disposal, and selection falls back to the last remaining
        // session, or null when none are left.
        Sessions.Remove(session);
        HasSessions = Sessions.Count > 0;
        if (SelectedSession == session)
            SelectedSession = Sessions.LastOrDefault();
        await session.DisposeAsync().ConfigureAwait(true);
        UpdateConnectionSummary();
    }

    public async Task SaveSiteAsync(SiteProfile site, string? plaintextPassword, string? plaintextPassphrase)
    {
        // Only secrets that are passed in are protected and stored; a null argument leaves the
        // stored value on the site unchanged.
        if (plaintextPassword != null) site.ProtectedPassword = _vault.Protect(plaintextPassword);
        if (plaintextPassphrase != null) site.ProtectedKeyPassphrase = _vault.Protect(plaintextPassphrase);
        if (site.AuthMethod == AuthenticationMethod.Password && plaintextPassword == null && site.ProtectedPassword == null)
            site.ProtectedPassword = null;
        // The save is followed by a reload so the sidebar shows the new or renamed site.
        await _sites.UpsertAsync(site).ConfigureAwait(true);
        await ReloadSitesAsync().ConfigureAwait(true);
        _logger.Info($"Site saved: {site.Name} ({site.DisplayTarget})");
    }

    public async Task DeleteSiteAsync(SiteProfile site)
    {
        // Open sessions for the deleted site are left as they are; only the repository and the
        // sidebar change.
        await _sites.DeleteAsync(site.Id).ConfigureAwait(true);
        await ReloadSitesAsync().ConfigureAwait(true);
        _logger.Info($"Site deleted: {site.Name}");
    }

    /// <summary>
    /// Outcome of importing a site manager file.
    /// </summary>
    public sealed record SiteImportSummary(string Format, int Imported, IReadOnlyList<string> Warnings);

    /// <summary>Outcome of exporting the site list.</summary>
    public sealed record SiteExportSummary(string Format, int Count);

    /// <summary>
    /// Exports every saved site to <paramref name="path"/> as UnderFTP JSON or FileZilla sitemanager.xml.
    /// </summary>
    public async Task<SiteExportSummary> ExportSitesAsync(string path, bool encryptedJson, CancellationToken cancellationToken = default)
    {
        // Sites are read from the repository rather than _allSites, so the export ignores the
        // current search filter.
        var sites = await _sites.GetAllAsync(cancellationToken).ConfigureAwait(true);
        // True picks the UnderFTP JSON format and false picks FileZilla XML.
        var text = encryptedJson
            ? SiteInterchange.BuildUnderFtpJson(sites)
            : SiteInterchange.BuildFileZillaXml(sites);
        // WriteAllTextAsync replaces any existing file at the path.
        await File.WriteAllTextAsync(path, text, cancellationToken).ConfigureAwait(true);

        var format = encryptedJson ? "UnderFTP JSON" : "FileZilla XML";
        _logger.Info($"Exported {sites.Count} site(s) to {Path.GetFileName(path)} ({format}).");
        return new SiteExportSummary(format, sites.Count);
    }

    /// <summary>
    /// Group names come from the last reload, blanks are dropped, and names that differ only in
    /// case collapse to the first one seen.
    /// </summary>
    public IReadOnlyList<string> GetGroups() => _allSites
        .Select(s => s.GroupName)
        .Where(g => !string.IsNullOrWhiteSpace(g))
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    public async Task UpdateSettingsAsync(AppSettings updated)
    {
        // The in-memory settings, the clock format and the queue are updated before the save, so
        // if SaveAsync throws they keep the new values but no events are raised.
        Settings = updated;
        UnderFTP.App.Helpers.Format.Use24HourClock = updated.Use24HourClock;
        _queue.ApplySettings(updated);
        await _settingsService.SaveAsync(updated).ConfigureAwait(true);
        ThemeChanged?.Invoke(this, CurrentTheme);
        SettingsChanged?.Invoke(this, updated);
        OnPropertyChanged(nameof(CurrentTheme));
        OnPropertyChanged(nameof(Settings));
        _logger.Info("Settings saved.");
    }

    /// <summary>
    /// Applies a single preference change to a copy of the settings and saves it.
    /// </summary>
    private async Task UpdatePreferenceAsync(Action<AppSettings> apply)
    {
        // Changes are made on a clone so that Settings is replaced as a whole by
        // UpdateSettingsAsync rather than edited in place.
        var updated = Settings.Clone();
        apply(updated);
        await UpdateSettingsAsync(updated).ConfigureAwait(true);
    }

    /// <summary>
    /// Like the other boolean setters, this returns without saving when the value is unchanged.
    /// </summary>
    public Task SetShowHiddenFilesAsync(bool showHidden) =>
        Settings.ShowHiddenFiles == showHidden
            ? Task.CompletedTask
            : UpdatePreferenceAsync(settings => settings.ShowHiddenFiles = showHidden);

    public Task SetSidebarCollapsedAsync(bool collapsed) =>
        Settings.SidebarCollapsed == collapsed
            ? Task.CompletedTask
            : UpdatePreferenceAsync(settings => settings.SidebarCollapsed = collapsed);

    /// <summary>
    /// Width is clamped to 200–460 (150 becomes 200, 500 becomes 460), and every call saves, even
    /// when the width is unchanged.
    /// </summary>
    public Task SetSidebarWidthAsync(double width) =>
        UpdatePreferenceAsync(settings => settings.SidebarWidth = Math.Clamp(width, 200, 460));

    public Task SetTransfersCollapsedAsync(bool collapsed) =>
        Settings.TransfersCollapsed == collapsed
            ? Task.CompletedTask
            : UpdatePreferenceAsync(settings => settings.TransfersCollapsed = collapsed);

    public Task SetUse24HourClockAsync(bool use24Hour) =>
        Settings.Use24HourClock == use24Hour
            ? Task.CompletedTask
            : UpdatePreferenceAsync(settings => settings.Use24HourClock = use24Hour);

    public async Task SetThemeAsync(ThemePreference theme)
    {
        // Unlike the clone-based setters, this changes the live Settings object and passes that
        // same instance to UpdateSettingsAsync.
        Settings.Theme = theme;
        await UpdateSettingsAsync(Settings).ConfigureAwait(true);
    }

    public void SetStatus(string message) => StatusMessage = message;

    private void UpdateConnectionSummary()
    {
        // With 3 sessions and 2 connected the text is "2 of 3 connected"; when all are connected
        // it is "1 connection" or "3 connections".
        var connected = Sessions.Count(s => s.State == SessionState.Connected);
        ConnectionSummary = Sessions.Count == 0 ? "No connections" :
            connected == Sessions.Count ? $"{Sessions.Count} connection{(Sessions.Count == 1 ? "" : "s")}" :
            $"{connected} of {Sessions.Count} connected";
        // The transfer text is refreshed here as well, alongside the Summary change handler set up
        // in the constructor.
        ActiveTransferText = Transfers.Summary;
    }

    /// <summary>
    /// Selecting a session, including through OpenSessionAsync or CloseSessionAsync, refreshes both
    /// summary texts.
    /// </summary>
    partial void OnSelectedSessionChanged(IWorkspaceSession? value) => UpdateConnectionSummary();
}
