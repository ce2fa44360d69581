/*
 * Central view model for the main window. It loads saved sites from the repository into
 * search-filtered, alphabetically grouped tree items; opens and closes browsing, terminal and
 * server-to-server sessions; and applies settings changes. Saving, deleting and importing sites
 * each write through the repository and then call ReloadSitesAsync, which rebuilds SiteGroups from
 * a fresh read under a one-slot semaphore. Opening or closing a session, and any State or
 * StatusText change on a session it opened, recomputes ConnectionSummary. Settings updates replace
 * Settings, push the new values to the queue and to clock formatting, save them, and then raise
 * ThemeChanged and SettingsChanged.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using UnderFTP.App.Services;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Data;
using UnderFTP.Transfer;
using UnderFTP.App.Helpers;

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

    [ObservableProperty] public partial SiteItemViewModel? SelectedSite { get; set; }
    [ObservableProperty] public partial IWorkspaceSession? SelectedSession { get; set; }
    [ObservableProperty] public partial bool HasSessions { get; set; }

    /// <summary>
    /// Lets only one reload run at a time. Search edits start reloads without awaiting them, so
    /// overlapping calls wait here instead of interleaving Clear and Add on SiteGroups.
    /// </summary>
    private readonly SemaphoreSlim _reloadGate = new(1, 1);
    /// <summary>
    /// Unfiltered list from the latest reload. Import name handling and GetGroups read it, so they
    /// see the sites as of the last reload, not the repository's current state.
    /// </summary>
    private List<SiteProfile> _allSites = new();

    public ObservableCollection<SiteGroupViewModel> SiteGroups { get; } = new();
    public ObservableCollection<IWorkspaceSession> Sessions { get; } = new();
    public IReadOnlyList<SiteProfile> AllSites => _allSites;

    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty] public partial bool IsSidebarVisible { get; set; } = true;
    [ObservableProperty] public partial bool IsTransferPanelVisible { get; set; } = true;
    [ObservableProperty] public partial string StatusMessage { get; set; } = "Ready";
    [ObservableProperty] public partial string ConnectionSummary { get; set; } = "No connections";
    [ObservableProperty] public partial string SiteCountText { get; set; } = "0 saved sites";
    [ObservableProperty] public partial string ActiveTransferText { get; set; } = "No transfers";

    public TransferQueueViewModel Transfers { get; }

    public AppSettings Settings { get; private set; }
    public AppPaths Paths { get; }
    public ISettingsService SettingsService => _settingsService;
    public ICredentialStore Vault => _vault;
    public IAppLogger Logger => _logger;
    public IUserInteraction Dialogs => _dialogs;
    public TransferQueue Queue => _queue;
    /// <summary>
    /// ToString(3) gives major.minor.build. The fixed string is used only when the assembly carries
    /// no version.
    /// </summary>
    public string Version => typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.2.0";
    public string DataDirectory => Paths.DataDirectory;

    public event EventHandler<ElementTheme>? ThemeChanged;
    public event EventHandler<AppSettings>? SettingsChanged;

    public MainViewModel(ISiteRepository sites, ISettingsService settingsService,
        IRemoteFileSystemFactory factory, ISshTerminalFactory terminalFactory, TransferQueue queue,
        IUserInteraction dialogs, ICredentialStore vault, IAppLogger logger, AppPaths paths)
    {
        _sites = sites; _settingsService = settingsService; _factory = factory; _terminalFactory = terminalFactory;
        _queue = queue; _dialogs = dialogs; _vault = vault; _logger = logger; Paths = paths;
        Settings = settingsService.Current;

        // The dispatcher is taken from whichever thread runs this constructor, and Transfers
        // receives that queue.
        Transfers = new TransferQueueViewModel(queue, DispatcherQueue.GetForCurrentThread(), dialogs);
        // Mirrors Summary into ActiveTransferText as it changes. UpdateConnectionSummary also
        // copies it whenever sessions change.
        Transfers.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TransferQueueViewModel.Summary))
                ActiveTransferText = Transfers.Summary;
        };
    }

    public async Task InitializeAsync()
    {
        // Sites load first. Transfers.Start and the summary refresh run only after the reload
        // completes.
        await ReloadSitesAsync();
        Transfers.Start();
        UpdateConnectionSummary();
        // The startup update check runs in the background and speaks only when there is news.
        if (Settings.CheckForUpdatesOnStartup) _ = NotifyIfUpdateAvailableAsync();
    }

    private async Task NotifyIfUpdateAvailableAsync()
    {
        var result = await Helpers.UpdateChecker.CheckAsync(Helpers.UpdateChecker.CurrentVersion);
        if (result.Status == Helpers.UpdateCheckStatus.UpdateAvailable)
            await _dialogs.ShowMessageAsync("Update available",
                $"UnderFTP {Helpers.UpdateChecker.FormatVersion(result.LatestVersion)} is available; you have {Helpers.UpdateChecker.FormatVersion(result.CurrentVersion)}.");
    }

    public async Task ReloadSitesAsync()
    {
        await _reloadGate.WaitAsync();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the SiteGroups edits below
            // stay on the thread that started the reload.
            var sites = await _sites.GetAllAsync().ConfigureAwait(true);
            _allSites = sites.ToList();

            IEnumerable<SiteProfile> filtered = _allSites;
            // A non-blank term matches as a case-insensitive substring of name, host, group name
            // or username. For example, "prod" matches a site whose group is "Production". An
            // empty or whitespace-only term shows every site.
            var term = SearchText?.Trim() ?? string.Empty;
            if (term.Length > 0)
                filtered = filtered.Where(s =>
                    s.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.Host.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.GroupName.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    s.Username.Contains(term, StringComparison.CurrentCultureIgnoreCase));

            // Materialize the snapshot before rebinding so async awaits during rebuild can't
            // leave the TreeView bound to a collection that's mid-clear.
            var groups = filtered
                .GroupBy(s => string.IsNullOrWhiteSpace(s.GroupName) ? "Sites" : s.GroupName)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new SiteGroupViewModel(g.Key, g.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).Select(s => new SiteItemViewModel(s))))
                .ToList();

            // Blank or whitespace group names were gathered under "Sites". Group keys and the
            // sites inside each group are sorted case-insensitively.
            SiteGroups.Clear();
            foreach (var g in groups) SiteGroups.Add(g);

            // Uses the unfiltered total, so a search that narrows the tree leaves this text
            // unchanged. A count of 1 gives "1 saved site"; 0 gives "0 saved sites".
            SiteCountText = _allSites.Count == 1 ? "1 saved site" : $"{_allSites.Count} saved sites";
            // After every reload, selection resets to the first visible site, or to null when the
            // filter matches nothing.
            SelectedSite = SiteGroups.SelectMany(g => g.Items).FirstOrDefault();
        }
        finally { _reloadGate.Release(); }
    }

    /// <summary>
    /// If a browsing session for the same site Id is already open, it is only selected. Otherwise
    /// the new session is added and selected before ConnectAsync is awaited, so it is listed while
    /// connecting and its state changes feed the summary.
    /// </summary>
    public async Task<SessionViewModel> OpenSessionAsync(SiteProfile site)
    {
        var existing = Sessions.OfType<SessionViewModel>().FirstOrDefault(s => s.Site.Id == site.Id);
        if (existing is not null) { SelectedSession = existing; return existing; }

        var session = new SessionViewModel(site, _factory, _queue, _dialogs, _vault, _logger, Settings, EditWorkspace.Root(Paths.DataDirectory));
        // Recomputes the summary whenever State or StatusText changes, including while the awaited
        // connect is still running.
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SessionViewModel.State) or nameof(SessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync();
        UpdateConnectionSummary();
        return session;
    }

    /// <summary>Opens an interactive SSH terminal for a saved site, reusing an existing one. Only
    /// available for SFTP/SCP sites; other protocols raise a notice instead.</summary>
    public async Task<TerminalSessionViewModel?> OpenTerminalSessionAsync(SiteProfile site)
    {
        if (!site.Protocol.UsesSsh())
        {
            await _dialogs.ShowMessageAsync("Terminal requires SFTP or SCP",
                $"{site.Name} uses {site.Protocol.DisplayName()}. An interactive SSH terminal is only available for SFTP and SCP sites because FTP and FTPS do not provide a shell.", "OK");
            return null;
        }

        // Only terminal sessions are searched, so one site can have a browsing session and a
        // terminal session open side by side.
        var existing = Sessions.OfType<TerminalSessionViewModel>().FirstOrDefault(s => s.Site.Id == site.Id);
        if (existing is not null) { SelectedSession = existing; return existing; }

        // As with Transfers, the terminal is given the dispatcher of the thread calling this
        // method.
        var session = new TerminalSessionViewModel(site, _terminalFactory, _logger,
            DispatcherQueue.GetForCurrentThread());
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(TerminalSessionViewModel.State) or nameof(TerminalSessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync();
        UpdateConnectionSummary();
        return session;
    }

    /// <summary>Opens a server-to-server workspace for two saved sites. Unlike
    /// <see cref="OpenSessionAsync"/> this is always a fresh session (never reused).</summary>
    public async Task<ServerToServerSessionViewModel> OpenServerToServerSessionAsync(
        SiteProfile source, string sourcePath, SiteProfile destination, string destinationPath)
    {
        // No lookup happens here, so repeated calls with the same pair of sites add separate
        // sessions.
        var session = new ServerToServerSessionViewModel(source, sourcePath, destination, destinationPath,
            _factory, _queue, _dialogs, _logger, Settings);
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ServerToServerSessionViewModel.State) or nameof(ServerToServerSessionViewModel.StatusText))
                UpdateConnectionSummary();
        };
        Sessions.Add(session);
        HasSessions = true;
        SelectedSession = session;
        await session.ConnectAsync();
        UpdateConnectionSummary();
        return session;
    }

    public async Task CloseSessionAsync(IWorkspaceSession session)
    {
        // The session is removed before disposal, so HasSessions and the selection change first.
        // Selection falls back to the last remaining session, or to null.
        Sessions.Remove(session);
        HasSessions = Sessions.Count > 0;
        if (SelectedSession == session) SelectedSession = Sessions.LastOrDefault();
        await session.DisposeAsync();
        // Recomputed after disposal, once the session has left Sessions.
        UpdateConnectionSummary();
    }

    public async Task SaveSiteAsync(SiteProfile site, string? plaintextPassword, string? plaintextPassphrase,
        string? plaintextProxyPassword = null, string? plaintextClientCertificatePassword = null)
    {
        // Each non-null plaintext secret is replaced by its vault-protected form. A null argument
        // leaves the stored protected value as it is.
        if (plaintextPassword is not null) site.ProtectedPassword = _vault.Protect(plaintextPassword);
        if (plaintextPassphrase is not null) site.ProtectedKeyPassphrase = _vault.Protect(plaintextPassphrase);
        if (plaintextProxyPassword is not null) site.ProtectedProxyPassword = _vault.Protect(plaintextProxyPassword);
        if (plaintextClientCertificatePassword is not null) site.ProtectedClientCertificatePassword = _vault.Protect(plaintextClientCertificatePassword);
        // After the upsert, the full reload refreshes SiteGroups, _allSites and the count text,
        // and resets SelectedSite to the first visible site.
        await _sites.UpsertAsync(site);
        await ReloadSitesAsync();
        _logger.Info($"Site saved: {site.Name} ({site.DisplayTarget})");
    }

    public async Task DeleteSiteAsync(SiteProfile site)
    {
        // Deletion is by Id; the reload then drops the site from the tree and the count.
        await _sites.DeleteAsync(site.Id);
        await ReloadSitesAsync();
        _logger.Info($"Site deleted: {site.Name}");
    }

    /// <summary>Merges sites from a FileZilla <c>sitemanager.xml</c> or UnderFTP JSON export into
    /// the repository, taking the names of existing sites into account. Returns what was imported.</summary>
    public async Task<SiteImportSummary> ImportSitesAsync(string path, CancellationToken cancellationToken = default)
    {
        var contents = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(true);
        // The file name is passed to Parse together with the contents. The parse result's warnings
        // seed the list that is returned.
        var result = SiteInterchange.Parse(Path.GetFileName(path), contents);
        var warnings = new List<string>(result.Warnings);

        // Existing names come from _allSites as of the last reload, and the vault's Protect method
        // is passed in for Materialize to use.
        var materialized = SiteInterchange.Materialize(result,
            _allSites.Select(s => s.Name), _vault.Protect);

        var imported = 0;
        foreach (var item in materialized)
        {
            // Cancellation is checked between upserts. Sites written before a cancel stay saved,
            // and the reload and log line are skipped.
            cancellationToken.ThrowIfCancellationRequested();
            var site = item.Site;
            // Per-site warnings are added after the parse warnings.
            if (item.Warning is not null) warnings.Add(item.Warning);
            await _sites.UpsertAsync(site, cancellationToken).ConfigureAwait(true);
            imported++;
        }

        // The reload runs even when nothing was imported.
        await ReloadSitesAsync().ConfigureAwait(true);
        _logger.Info($"Imported {imported} site(s) from {Path.GetFileName(path)} ({result.Format}).");
        return new SiteImportSummary(result.Format, imported, warnings);
    }

    public sealed record SiteImportSummary(string Format, int Imported, IReadOnlyList<string> Warnings);

    /// <summary>Writes the saved sites to <paramref name="path"/> as FileZilla XML, or as UnderFTP
    /// JSON when <paramref name="encryptedJson"/> is set.</summary>
    public async Task<SiteExportSummary> ExportSitesAsync(string path, bool encryptedJson, CancellationToken cancellationToken = default)
    {
        // Reads the repository directly rather than _allSites, so the export includes every site
        // regardless of the current search.
        var sites = await _sites.GetAllAsync(cancellationToken).ConfigureAwait(true);
        // The flag alone picks the format, and the returned Format string below follows the same
        // choice.
        var contents = encryptedJson
            ? SiteInterchange.BuildUnderFtpJson(sites)
            : SiteInterchange.BuildFileZillaXml(sites);
        await File.WriteAllTextAsync(path, contents, cancellationToken).ConfigureAwait(true);

        var format = encryptedJson ? "UnderFTP JSON" : "FileZilla XML";
        _logger.Info($"Exported {sites.Count} site(s) to {Path.GetFileName(path)} ({format}).");
        return new SiteExportSummary(format, sites.Count);
    }

    public sealed record SiteExportSummary(string Format, int Count);

    /// <summary>
    /// Distinct non-blank group names from the last reload, deduplicated case-insensitively. For
    /// example, "Work" and "work" yield one entry, spelled as it first appears.
    /// </summary>
    public IReadOnlyList<string> GetGroups() => _allSites
        .Select(s => s.GroupName)
        .Where(g => !string.IsNullOrWhiteSpace(g))
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    public async Task UpdateSettingsAsync(AppSettings updated)
    {
        // Settings, the clock flag and the queue change before the save. If SaveAsync throws, they
        // keep the new values, but no events are raised and nothing is logged.
        Settings = updated;
        Format.Use24HourClock = updated.Use24HourClock;
        _queue.ApplySettings(updated);
        await _settingsService.SaveAsync(updated);
        // CurrentTheme is already computed from the new Settings when the event fires.
        ThemeChanged?.Invoke(this, CurrentTheme);
        SettingsChanged?.Invoke(this, updated);
        OnPropertyChanged(nameof(CurrentTheme));
        OnPropertyChanged(nameof(Settings));
        _logger.Info("Settings saved.");
    }

    /// <summary>
    /// Any preference other than Light or Dark maps to Default, which follows the system theme.
    /// </summary>
    public ElementTheme CurrentTheme => Settings.Theme switch
    {
        ThemePreference.Light => ElementTheme.Light,
        ThemePreference.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default
    };

    /// <summary>Persists one of the "Appearance & view" toggles without going through the
    /// Settings dialog.</summary>
    private async Task UpdatePreferenceAsync(Action<AppSettings> apply)
    {
        // Cloning keeps the live Settings unchanged until UpdateSettingsAsync swaps in the edited
        // copy.
        var updated = Settings.Clone();
        apply(updated);
        await UpdateSettingsAsync(updated);
    }

    /// <summary>
    /// An unchanged value returns a completed task and skips the save and the events; the other
    /// boolean setters below do the same.
    /// </summary>
    public Task SetShowHiddenFilesAsync(bool showHidden)
        => Settings.ShowHiddenFiles == showHidden ? Task.CompletedTask : UpdatePreferenceAsync(s => s.ShowHiddenFiles = showHidden);

    public Task SetSidebarCollapsedAsync(bool collapsed)
        => Settings.SidebarCollapsed == collapsed ? Task.CompletedTask : UpdatePreferenceAsync(s => s.SidebarCollapsed = collapsed);

    /// <summary>
    /// No equality check is made here; the width is clamped to 200–460. For example, 150 becomes
    /// 200, 500 becomes 460, and 300 stays 300.
    /// </summary>
    public Task SetSidebarWidthAsync(double width)
        => UpdatePreferenceAsync(s => s.SidebarWidth = Math.Clamp(width, 200, 460));

    public Task SetTransfersCollapsedAsync(bool collapsed)
        => Settings.TransfersCollapsed == collapsed ? Task.CompletedTask : UpdatePreferenceAsync(s => s.TransfersCollapsed = collapsed);

    public Task SetUse24HourClockAsync(bool use24Hour)
        => Settings.Use24HourClock == use24Hour ? Task.CompletedTask : UpdatePreferenceAsync(s => s.Use24HourClock = use24Hour);

    /// <summary>
    /// Unlike the other setters, this one edits the live Settings in place, passes that same
    /// instance, and saves even when the theme is unchanged.
    /// </summary>
    public async Task SetThemeAsync(ThemePreference theme) { Settings.Theme = theme; await UpdateSettingsAsync(Settings); }

    public void SetStatus(string message) => StatusMessage = message;

    /// <summary>
    /// Each edit starts a reload without awaiting it; _reloadGate serializes the overlapping
    /// reloads.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = ReloadSitesAsync();
    /// <summary>
    /// Selection changes refresh the summary text.
    /// </summary>
    partial void OnSelectedSessionChanged(IWorkspaceSession? value) => UpdateConnectionSummary();

    private void UpdateConnectionSummary()
    {
        // With three sessions and two connected, the text is "2 of 3 connected". With one
        // connected session it is "1 connection". With none it is "No connections".
        var connected = Sessions.Count(s => s.State == SessionState.Connected);
        ConnectionSummary = Sessions.Count == 0 ? "No connections"
            : connected == Sessions.Count ? $"{Sessions.Count} connection{(Sessions.Count == 1 ? "" : "s")}"
            : $"{connected} of {Sessions.Count} connected";
        // Also refreshes the transfer text, keeping it current alongside session changes.
        ActiveTransferText = Transfers.Summary;
    }
}
