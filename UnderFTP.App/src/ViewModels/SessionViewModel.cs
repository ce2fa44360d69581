/*
 * View model for one site tab, pairing a local pane with a remote pane whose file system is
 * created per connection by the factory and attached to that pane. Connect and disconnect share a
 * one-slot gate, so only one of them runs at a time and an overlapping call returns at once.
 * Uploads, downloads and synchronization build plans through TransferPlanner and put them on the
 * shared queue. Remote create, rename, delete and permission changes use the attached file system
 * and then refresh the pane, while copy and move open their own connection. Editing downloads a
 * file to a working path and starts a background watcher for it; the watchers are kept in a locked
 * dictionary and all are cancelled on disconnect.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UnderFTP.App.Services;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Transfer;
using System.Diagnostics;

namespace UnderFTP.App.ViewModels;

/// <summary>
/// One open site workspace: local/remote panes, connection state lives on the
/// per-tab <see cref="IRemoteFileSystem"/> (each tab has its own connection).
/// </summary>
public sealed partial class SessionViewModel : ObservableObject, IWorkspaceSession
{
    /// <summary>
    /// Each connect creates a fresh file system from this factory, and each copy or move run
    /// creates another one that it owns and disposes.
    /// </summary>
    private readonly IRemoteFileSystemFactory _factory;
    /// <summary>
    /// Queue shared with other sessions; its current Items.Count is passed to every planner call
    /// before enqueueing.
    /// </summary>
    private readonly TransferQueue _queue;
    private readonly IUserInteraction _dialogs;
    private readonly IAppLogger _logger;
    private readonly AppSettings _settings;
    /// <summary>
    /// Root of the working copies used for editing; its parent folder also holds the
    /// temp/remote-copy staging folders.
    /// </summary>
    private readonly string _editRoot;
    /// <summary>
    /// One slot. ConnectAsync and DisconnectAsync try it with a zero timeout, so a second call that
    /// arrives while one holds it returns without waiting. Only DisposeAsync blocks on it.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// Maps each local working-copy path to the token source of its watcher. Case is ignored, so
    /// two spellings of one path share a single entry. Every access takes a lock on this
    /// dictionary.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _editWatchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The computed state properties below have no backing fields and are re-raised from
    /// OnStateChanged.
    /// </summary>
    [ObservableProperty] private SessionState state;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusText = "Disconnected";

    /// <summary>
    /// The local start folder falls back in turn: the site's own path, then the default setting,
    /// then the user profile. For example, an empty site path and a default that no longer exists
    /// both end at the user profile.
    /// </summary>
    public SessionViewModel(SiteProfile site, IRemoteFileSystemFactory factory, TransferQueue queue,
        IUserInteraction dialogs, ICredentialStore vault, IAppLogger logger, AppSettings settings, string editRoot)
    {
        Site = site; _factory = factory; _queue = queue; _dialogs = dialogs; _logger = logger;
        _settings = settings; _editRoot = editRoot;

        var localStart = !string.IsNullOrWhiteSpace(site.LocalStartPath) ? site.LocalStartPath : settings.DefaultLocalPath;
        if (string.IsNullOrWhiteSpace(localStart)) localStart = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Checked after the blank check so a configured folder that was removed does not leave the
        // pane on a missing path.
        if (!Directory.Exists(localStart)) localStart = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        Local = new LocalPaneViewModel(localStart, settings.ShowHiddenFiles);
        // The remote pane starts without a file system; Attach gives it one only after a connect
        // succeeds.
        Remote = new RemotePaneViewModel("REMOTE", settings.ShowHiddenFiles);
    }

    public SiteProfile Site { get; }
    public LocalPaneViewModel Local { get; }
    public RemotePaneViewModel Remote { get; }
    public string Title => Site.Name;
    public string ProtocolLabel => Site.Protocol.DisplayName();
    public bool SupportsTerminal => Site.Protocol.UsesSsh();
    public string Subtitle => string.IsNullOrWhiteSpace(Site.Username) ? Site.Endpoint : $"{Site.Username}@{Site.Endpoint}";
    /// <summary>
    /// Compares the protocol's short name with exact case; every other protocol gets the second
    /// glyph.
    /// </summary>
    public string ConnectionGlyph => Site.Protocol.ShortName() == "SFTP" ? "\uE72E" : "\uE774";
    public override string ToString() => Title;

    public bool IsConnected   => State == SessionState.Connected;
    public bool IsConnecting  => State == SessionState.Connecting;
    public bool HasError      => !string.IsNullOrEmpty(ErrorMessage);
    /// <summary>
    /// Both CanConnect and CanDisconnect are true in the Error state, so a failed tab can either
    /// retry or be reset.
    /// </summary>
    public bool CanConnect    => State is SessionState.Disconnected or SessionState.Error;
    public bool CanDisconnect => State is SessionState.Connected or SessionState.Error;

    public string StateBadge => State switch
    {
        SessionState.Connected     => "Connected",
        SessionState.Connecting    => "Connecting…",
        SessionState.Disconnecting => "Disconnecting…",
        SessionState.Error         => "Offline",
        _                          => "Not connected",
    };

    public string TabStatusGlyph => State switch
    {
        SessionState.Connected  => "\uE930", // StatusCircleCheckmark
        SessionState.Connecting => "\uE895", // SwitchUser
        SessionState.Error      => "\uEA39",
        _                       => "\uE8D8", // StatusCircleBlock2
    };

    /// <summary>
    /// Generated hook for State; the derived properties must be raised here or bound views keep
    /// showing the old state.
    /// </summary>
    partial void OnStateChanged(SessionState value)
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(StateBadge));
        OnPropertyChanged(nameof(TabStatusGlyph));
    }

    /// <summary>
    /// HasError depends only on ErrorMessage, so it is re-raised whenever the message changes.
    /// </summary>
    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    /// <summary>
    /// Refreshes the local pane, creates and connects a new remote file system, attaches it, then
    /// lists the starting folder. Failures end in the Error state with a message instead of
    /// throwing.
    /// </summary>
    public async Task ConnectAsync()
    {
        // A single WorkspacePage can turn Connect into a queue of deferred commands.
        // Gate the critical section so a double-click or queued second invocation
        // becomes a harmless no-op instead of running the same connect sequence twice.
        if (!await _connectionGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // Checked inside the gate: a call queued after a connect has finished finds Connected
            // here and does nothing.
            if (State is SessionState.Connecting or SessionState.Connected)
            {
                return;
            }

            State = SessionState.Connecting;
            StatusText = $"Connecting to {Site.Host}:{Site.Port}…";
            // A retry clears the banner of the previous failure before it starts.
            ErrorMessage = null;
            IsBusy = true;

            // Navigating to the current path reloads the local listing before the remote side
            // connects.
            await Local.NavigateAsync(Local.CurrentPath).ConfigureAwait(true);

            IRemoteFileSystem? fs = null;
            try
            {
                // A new instance is made on every attempt; an earlier one was disposed on failure
                // or on disconnect.
                fs = _factory.Create(Site);
                await fs.ConnectAsync().ConfigureAwait(true);
                Remote.Attach(fs);
                // State turns Connected before the first listing, so a folder that fails to list
                // does not undo the connection.
                State = SessionState.Connected;
                StatusText = $"Connected to {Site.Host}";

                // An empty initial path means the root "/"; "~" is replaced by the working
                // directory the server reported after connecting.
                var initial = string.IsNullOrWhiteSpace(Site.InitialRemotePath) ? "/" : Site.InitialRemotePath;
                if (initial == "~") initial = fs.WorkingDirectory;
                await Remote.NavigateAsync(initial).ConfigureAwait(true);
                // A listing error is shown as status only; the session stays Connected so the user
                // can browse elsewhere.
                if (Remote.HasError) StatusText = "Connected · folder could not be listed"; // keep going; user can navigate
            }
            catch (Exception ex)
            {
                // Disposal errors are ignored so the message the user sees comes from the connect
                // failure, not the cleanup.
                if (fs is not null) { try { await fs.DisposeAsync().ConfigureAwait(true); } catch { } }
                // Detach leaves the pane without a file system, which makes every remote
                // operation's null check stop early.
                Remote.Detach();
                State = SessionState.Error;
                StatusText = "Connection failed";
                ErrorMessage = ex.Message;
                _logger.Error($"Connection failed for {Site.Name} ({Site.Endpoint})", ex);
                // Banner inside the pane + tab state are the inline surface — no modal for routine failures.
            }
            finally
            {
                // IsBusy is cleared on success and on failure alike.
                IsBusy = false;
            }
        }
        finally
        {
            // This outer finally also releases the gate when the state check returns early.
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Stops edit watchers, closes and disposes the attached file system, and always ends in
    /// Disconnected, even when the server side fails.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // Same reentrancy guard as ConnectAsync, with an immediate no-op when there
        // is no live connection. This prevents queued teardown callbacks from
        // disconnecting one handle and then separately disposing another one.
        if (!await _connectionGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // The Error state is not skipped, so disconnecting after a failed connect still clears
            // it back to Disconnected.
            if (State is SessionState.Disconnected or SessionState.Disconnecting)
            {
                return;
            }

            State = SessionState.Disconnecting;
            StatusText = "Disconnecting…";
            IsBusy = true;
            // Watchers are cancelled first so none of them can offer or queue an upload while the
            // connection is closing.
            StopEditWatchers();
            var fs = Remote.FileSystem;
            try
            {
                // A failed disconnect is only logged; the finally below still disposes, detaches
                // and resets the state.
                if (fs is not null) await fs.DisconnectAsync().ConfigureAwait(true);
            }
            catch (Exception ex) { _logger.Warn($"Disconnect warning for {Site.Name}: {ex.Message}"); }
            finally
            {
                if (fs is not null) { try { await fs.DisposeAsync().ConfigureAwait(true); } catch { } }
                Remote.Detach();
                State = SessionState.Disconnected;
                StatusText = "Disconnected";
                IsBusy = false;
            }
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    /// <summary>
    /// Generates ReconnectCommand. Each step takes the gate on its own, so if another connect or
    /// disconnect holds it, that step quietly does nothing.
    /// </summary>
    [RelayCommand]
    private async Task ReconnectAsync()
    {
        await DisconnectAsync().ConfigureAwait(true);
        await ConnectAsync().ConfigureAwait(true);
    }

    // ---------- Transfers ----------

    /// <summary>Upload the selected local entries (files and folders) into the current remote folder.</summary>
    public Task UploadAsync(IEnumerable<FileEntry> localEntries)
    {
        // Files pass without a check; directories are kept only when they still exist locally.
        var localPaths = localEntries.Where(e => !e.IsDirectory || Directory.Exists(e.FullPath)).Select(e => e.FullPath).ToList();
        return UploadPathsAsync(localPaths, Remote.CurrentPath);
    }

    /// <summary>
    /// Queue uploads for explicit local file-system paths to an explicit remote directory. When no
    /// directory is supplied, the drop lands in the pane's current remote folder. Explicit targets are
    /// used by filtered drag-and-drop rows and future per-folder drop affordances without changing the
    /// current command-bar behavior.
    /// </summary>
    public async Task UploadPathsAsync(IEnumerable<string> localPaths, string? remoteDirectory = null)
    {
        // Shown as a dialog because uploads come from user actions such as drag-and-drop.
        if (Remote.FileSystem is null || State != SessionState.Connected)
        {
            await _dialogs.ShowMessageAsync("Not connected", "Connect to a server before uploading files.", "OK");
            return;
        }
        // A blank target falls back to the folder shown in the remote pane when the call is made.
        var destination = string.IsNullOrWhiteSpace(remoteDirectory) ? Remote.CurrentPath : remoteDirectory;
        var plan = await TransferPlanner.CreateUploadPlanAsync(Site, localPaths, destination,
            _queue.Items.Count, _settings).ConfigureAwait(true);
        // An empty plan can come from an empty folder or from skip patterns that exclude every
        // file.
        if (plan.Count == 0)
        {
            await _dialogs.ShowMessageAsync("Nothing to upload", "No files were found in the selection.", "OK");
            return;
        }
        // Settings defaults are applied to each item before it reaches the queue.
        TransferPlanDefaults.Apply(plan, _settings);
        await _queue.EnqueueAsync(plan).ConfigureAwait(true);
        StatusText = $"Queued {plan.Count} upload{(plan.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Plans the selected remote entries into the given or current local folder and queues them;
    /// planning errors become a dialog.
    /// </summary>
    public async Task DownloadAsync(IEnumerable<FileEntry> remoteEntries, string? localDirectory = null)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected)
        {
            await _dialogs.ShowMessageAsync("Not connected", "Connect to a server before downloading files.", "OK"); return;
        }
        var destination = string.IsNullOrWhiteSpace(localDirectory) ? Local.CurrentPath : localDirectory;
        IReadOnlyList<TransferItem> plan;
        // The planner receives the live file system, so planning itself can fail on the server;
        // that failure is caught here rather than queued.
        try
        {
            plan = await TransferPlanner.CreateDownloadPlanAsync(Remote.FileSystem, Site, remoteEntries, destination,
                _queue.Items.Count, _settings).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _dialogs.ShowMessageAsync("Download failed", ex.Message, "OK"); return;
        }
        if (plan.Count == 0)
        {
            await _dialogs.ShowMessageAsync("Nothing to download", "No files were found in the selection.", "OK"); return;
        }
        TransferPlanDefaults.Apply(plan, _settings);
        await _queue.EnqueueAsync(plan).ConfigureAwait(true);
        StatusText = $"Queued {plan.Count} download{(plan.Count == 1 ? "" : "s")}";
    }

    /// <summary>Compare the current local and remote folders without changing either side.</summary>
    public async Task<ComparisonResult> CreateComparisonAsync(ComparisonOptions options, CancellationToken cancellationToken = default)
    {
        // Throws instead of showing a dialog, leaving the caller to report it.
        if (Remote.FileSystem is null || State != SessionState.Connected)
            throw new InvalidOperationException("Connect to the server before comparing folders.");

        // The site's skip patterns filter both sides, so excluded files never appear as
        // differences.
        var filter = PathFilter.ParseSkipPatterns(Site.SkipPatterns);
        // The local side is collected synchronously; only the remote side is awaited.
        var local = DirectoryComparison.CollectLocal(Local.CurrentPath, filter,
            options.IncludeSubdirectories, cancellationToken);
        var remote = await DirectoryComparison.CollectRemoteAsync(Remote.FileSystem, Remote.CurrentPath, filter,
            options.IncludeSubdirectories, cancellationToken).ConfigureAwait(true);
        return DirectoryComparison.Compare(local, remote, options, Local.CurrentPath, Remote.CurrentPath);
    }

    /// <summary>
    /// Apply a selected comparison universally: missing or changed local files are downloaded, while
    /// local-only or stale remote files are uploaded. Deleting an extra file is a single explicit
    /// confirmation that covers both opposite-side deletes in Update mode.
    /// </summary>
    public async Task ApplyComparisonAsync(ComparisonResult comparison, ComparisonOptions options, CancellationToken cancellationToken = default)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected)
        {
            await _dialogs.ShowMessageAsync("Not connected", "Connect to the server before applying a synchronization.", "OK");
            return;
        }

        // The plan splits into transfers to queue and deletions to run directly here.
        var plan = TransferPlanner.CreateSyncPlan(comparison, Site, _queue.Items.Count, _settings);
        if (plan.Deletions.Count > 0)
        {
            // Every deletion that is not DeleteRemote counts as local. For example, 5 deletions
            // with 3 remote give "3 extra file(s) on the server and 2 extra file(s) locally".
            var remoteCount = plan.Deletions.Count(entry => entry.Action == ComparisonAction.DeleteRemote);
            var localCount = plan.Deletions.Count - remoteCount;
            var message = remoteCount > 0 && localCount > 0
                ? $"Delete {remoteCount} extra file(s) on the server and {localCount} extra file(s) locally? This cannot be undone."
                : remoteCount > 0 ? $"Delete {remoteCount} extra file(s) on the server? This cannot be undone."
                : $"Delete {localCount} extra file(s) locally? This cannot be undone.";
            // Cancelling here stops the whole apply, so no transfer is queued either.
            if (!await _dialogs.ConfirmAsync("Delete extra files", message, "Delete and apply", "Cancel", true).ConfigureAwait(true))
            {
                StatusText = "Synchronization canceled";
                return;
            }
        }

        // Transfers are enqueued before any deletion runs.
        if (plan.Transfers.Count > 0)
            await _queue.EnqueueAsync(plan.Transfers, cancellationToken).ConfigureAwait(true);

        int deleted = 0;
        var failures = new List<string>();
        // Cancellation is checked outside the try, so it ends the loop by throwing, while any
        // other failure is recorded for that entry and the loop moves on.
        foreach (var entry in plan.Deletions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (entry.Action == ComparisonAction.DeleteRemote)
                    await Remote.FileSystem!.DeleteFileAsync(entry.RemotePath, cancellationToken).ConfigureAwait(true);
                else if (entry.Action == ComparisonAction.DeleteLocal)
                    File.Delete(entry.LocalPath);
                deleted++;
            }
            catch (Exception ex) { failures.Add($"{entry.RelativePath}: {ex.Message}"); }
        }

        // Both panes are reloaded so deleted files disappear from them.
        await RefreshAsync().ConfigureAwait(true);
        int queued = plan.Transfers.Count;
        StatusText = failures.Count == 0
            ? $"Queued {queued} transfer{(queued == 1 ? "" : "s")}, deleted {deleted} file{(deleted == 1 ? "" : "s")}"
            : $"Queued {queued}, deleted {deleted}, {failures.Count} deletion(s) failed";
        // Every failure is listed, one per line, with its relative path.
        if (failures.Count > 0)
            await _dialogs.ShowMessageAsync("Some deletions failed", string.Join(Environment.NewLine, failures), "OK");
    }

    /// <summary>
    /// Download a remote file into the app's private working folder, open it in the configured
    /// editor, and watch that file. Only a real local modification causes UnderFTP to offer an upload
    /// back to the same remote path, so opening a file is non-destructive by itself.
    /// </summary>
    public async Task EditRemoteFileAsync(FileEntry entry)
    {
        // Downloads the file, opens it in the editor, then starts a watcher that offers an upload
        // whenever it sees a saved change.
        if (Remote.FileSystem is null || State != SessionState.Connected)
        {
            await _dialogs.ShowMessageAsync("Not connected", "Connect to the server before editing files.", "OK");
            return;
        }
        // Folders cannot be edited and are ignored without a message.
        if (entry.IsDirectory) return;

        // The working path depends on the site id and the remote path, so editing the same remote
        // file again reuses the same local path.
        var localPath = EditWorkspace.CreateLocalPath(_editRoot, Site.Id, entry.FullPath);
        try
        {
            var directory = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            StatusText = $"Downloading {entry.Name} for editing…";
            await Remote.FileSystem.DownloadAsync(entry.FullPath, localPath, 0, null!).ConfigureAwait(true);
            // The snapshot is captured right after the download, so only changes made after that
            // point count as edits.
            var snapshot = EditWorkspace.Capture(localPath);
            OpenInEditor(localPath);
            _logger.Info($"Editing {entry.FullPath} from {Site.Name} as {localPath}");

            // A new token source for this watch; any earlier watcher on the same path is cancelled
            // and replaced under the lock.
            var cancellation = new CancellationTokenSource();
            lock (_editWatchers)
            {
                if (_editWatchers.Remove(localPath, out var old))
                {
                    old.Cancel();
                    old.Dispose();
                }
                _editWatchers[localPath] = cancellation;
            }
            StatusText = $"Editing {entry.Name} — save the file to be offered an upload";
            // Not awaited: the watcher runs in the background and handles its own errors and
            // cleanup.
            _ = WatchEditAsync(entry, snapshot, cancellation);
        }
        catch (Exception ex)
        {
            _logger.Warn($"Could not edit {entry.FullPath}: {ex.Message}");
            await _dialogs.ShowMessageAsync("Could not open for editing", ex.Message, "OK");
        }
    }

    /// <summary>
    /// With no editor setting the file opens through the shell's file association. Otherwise the
    /// setting is split into a program and arguments, and the quoted file path goes in at the
    /// {path} placeholder or is appended at the end.
    /// </summary>
    private void OpenInEditor(string localPath)
    {
        var command = _settings.DefaultEditor?.Trim() ?? string.Empty;
        if (command.Length == 0)
        {
            Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
            return;
        }

        string executable;
        string arguments;
        if (command.StartsWith('"'))
        {
            var closing = command.IndexOf('"', 1);
            if (closing < 0) throw new InvalidOperationException("The editor command has an unterminated quote.");
            executable = command[1..closing];
            arguments = command[(closing + 1)..].Trim();
        }
        else
        {
            // Without quotes the first space splits the program from its arguments, e.g. "notepad"
            // alone gets just the quoted path as its argument.
            var split = command.IndexOf(' ');
            executable = split < 0 ? command : command[..split];
            arguments = split < 0 ? string.Empty : command[(split + 1)..].Trim();
        }

        if (executable.Length == 0) throw new InvalidOperationException("The editor command does not name a program.");
        var quotedPath = $"\"{localPath}\"";
        // The placeholder is matched regardless of case, so {PATH} also works; the path is always
        // quoted so spaces in it survive.
        arguments = arguments.Contains("{path}", StringComparison.OrdinalIgnoreCase)
            ? arguments.Replace("{path}", quotedPath, StringComparison.OrdinalIgnoreCase)
            : arguments.Length == 0 ? quotedPath : $"{arguments} {quotedPath}";
        // The program is started directly rather than through the shell.
        Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false });
    }

    /// <summary>
    /// Polls the working copy, asks before each upload, and always removes its own dictionary entry
    /// and disposes its token source when it ends.
    /// </summary>
    private async Task WatchEditAsync(FileEntry entry, EditSnapshot snapshot, CancellationTokenSource cancellation)
    {
        var token = cancellation.Token;
        try
        {
            // Bound unattended file monitors. A later edit can always re-open and monitor the file again.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(30);
            // The deadline runs from when watching starts, not from the last save; once it passes
            // the loop ends quietly.
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                // Polls every 750 ms; the delay throws as soon as the token is cancelled.
                await Task.Delay(750, token).ConfigureAwait(true);
                if (!EditWorkspace.HasChanged(snapshot, snapshot.LocalPath)) continue;

                var confirm = await _dialogs.ConfirmAsync("Upload edited file?",
                    $"{entry.Name} was saved locally.\n\nUpload it to {entry.FullPath} on {Site.Name} and replace the remote copy?",
                    "Upload", "Keep local only", false).ConfigureAwait(true);
                // Declining ends this watch; later saves are not offered unless the file is opened
                // for editing again.
                if (!confirm)
                {
                    StatusText = $"Kept the edited copy of {entry.Name}; the server copy is unchanged";
                    return;
                }

                var parent = RemotePath.Parent(entry.FullPath);
                // Planned into the remote file's parent folder; the target path is then set
                // explicitly because the local working file's name is not relied on.
                var uploads = await TransferPlanner.CreateUploadPlanAsync(Site, [snapshot.LocalPath], parent,
                    _queue.Items.Count, _settings).ConfigureAwait(true);
                if (uploads.Count == 0)
                {
                    await _dialogs.ShowMessageAsync("Could not queue the upload",
                        "The edited file was not found or is excluded by the site's skip patterns.", "OK");
                    return;
                }
                foreach (var upload in uploads)
                {
                    // The edited working file keeps its timestamp while the download preserves the
                    // server timestamp, so keyed resume sees it as a conflict instead of changed.
                    upload.RemotePath = entry.FullPath;
                    // Overwrite is forced per item so the upload replaces the server copy instead
                    // of stopping on the timestamp conflict.
                    upload.Conflict = ConflictPolicy.Overwrite;
                }
                TransferPlanDefaults.Apply(uploads, _settings);
                await _queue.EnqueueAsync(uploads, token).ConfigureAwait(true);
                StatusText = $"Queued the edited {entry.Name}";
                // A new baseline is captured so the same save is not offered twice, and the loop
                // keeps watching for the next one.
                snapshot = EditWorkspace.Capture(snapshot.LocalPath);
            }
        }
        catch (OperationCanceledException)
        {
            // The app disconnected or this file was edited again.
        }
        catch (Exception ex)
        {
            // Keep the local file on watcher failures; never block or mutate the server from a
            // background monitor without an explicit user confirmation.
            _logger.Warn($"Stopped watching {snapshot.LocalPath}: {ex.Message}");
        }
        finally
        {
            // Removes the entry only when it still belongs to this watcher; a newer watcher for
            // the same path replaced it and keeps running.
            lock (_editWatchers)
            {
                if (_editWatchers.TryGetValue(snapshot.LocalPath, out var current) && ReferenceEquals(current, cancellation))
                    _editWatchers.Remove(snapshot.LocalPath);
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Cancels and disposes every watcher and empties the map under the lock. The watchers' own
    /// finally blocks then find no entry of theirs to remove.
    /// </summary>
    private void StopEditWatchers()
    {
        lock (_editWatchers)
        {
            foreach (var watcher in _editWatchers.Values)
            {
                watcher.Cancel();
                watcher.Dispose();
            }
            _editWatchers.Clear();
        }
    }

    // ---------- Remote file operations ----------

    public async Task CreateRemoteFolderAsync(string name)
    {
        // Returns without a message when not connected, as the other single-item remote operations
        // below do.
        if (Remote.FileSystem is null || State != SessionState.Connected) return;
        var path = RemotePath.Combine(Remote.CurrentPath, name);
        try { await Remote.FileSystem.CreateDirectoryAsync(path); await Remote.RefreshAsync(); StatusText = $"Created folder {name}"; }
        catch (Exception ex) { await _dialogs.ShowMessageAsync("Could not create folder", ex.Message, "OK"); }
    }

    public async Task CreateRemoteFileAsync(string name)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected) return;
        var path = RemotePath.Combine(Remote.CurrentPath, name);
        // A name that exists is refused, as locally, so no file is truncated.
        try
        {
            // The existing-name case is thrown as an exception so it reaches the same dialog as
            // server errors.
            if (await Remote.FileSystem.ExistsAsync(path)) throw new IOException($"The file '{path}' already exists.");
            await Remote.FileSystem.CreateFileAsync(path); await Remote.RefreshAsync(); StatusText = $"Created file {name}";
        }
        catch (Exception ex) { await _dialogs.ShowMessageAsync("Could not create file", ex.Message, "OK"); }
    }

    public async Task RenameRemoteAsync(FileEntry entry, string newName)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected) return;
        // The new name stays in the entry's own folder; only the last segment changes.
        var to = RemotePath.Combine(RemotePath.Parent(entry.FullPath), newName);
        try { await Remote.FileSystem.RenameAsync(entry.FullPath, to); await Remote.RefreshAsync(); StatusText = $"Renamed {entry.Name}"; }
        catch (Exception ex) { await _dialogs.ShowMessageAsync("Could not rename", ex.Message, "OK"); }
    }

    public Task CopyRemoteAsync(IReadOnlyList<FileEntry> entries, string destinationDirectory) =>
        RunRemoteCopyAsync(entries, destinationDirectory, false);

    public Task MoveRemoteAsync(IReadOnlyList<FileEntry> entries, string destinationDirectory) =>
        RunRemoteCopyAsync(entries, destinationDirectory, true);

    /// <summary>
    /// Copy and move run on a separate connection from the factory, disposed at the end of the try.
    /// Conflicts are gathered first and need one overwrite confirmation; files are staged in a
    /// unique temporary folder that is removed in every case.
    /// </summary>
    private async Task RunRemoteCopyAsync(IReadOnlyList<FileEntry> entries, string destinationDirectory, bool move)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected)
        {
            await _dialogs.ShowMessageAsync("Not connected", "Connect to a server before copying files.", "OK");
            return;
        }
        if (entries.Count == 0) return;

        // A destination that normalizes to blank falls back to the remote pane's current folder.
        var destination = RemotePath.Normalize(destinationDirectory);
        if (string.IsNullOrWhiteSpace(destination)) destination = Remote.CurrentPath;
        // A new GUID per run keeps concurrent copies from sharing a staging folder.
        var temporaryRoot = Path.Combine(Path.GetDirectoryName(_editRoot) ?? _editRoot, "temp",
            "remote-copy", Guid.NewGuid().ToString("N"));

        try
        {
            await using var connection = _factory.Create(Site);
            await connection.ConnectAsync().ConfigureAwait(true);

            if (!await connection.ExistsAsync(destination).ConfigureAwait(true))
            {
                await _dialogs.ShowMessageAsync(move ? "Could not move" : "Could not copy",
                    $"The destination folder '{destination}' does not exist on the server.", "OK");
                return;
            }

            var conflicts = new List<string>();
            RemoteCopyPlan? plan = null;
            // A move checks each top-level target and calls EnsureNotSameOrInside for it; a copy
            // builds a full plan whose conflicts list is used as is.
            if (move)
            {
                foreach (var entry in entries)
                {
                    var target = RemotePath.Combine(destination, entry.Name);
                    RemoteCopy.EnsureNotSameOrInside(entry, target, destination);
                    if (await connection.ExistsAsync(target).ConfigureAwait(true)) conflicts.Add(target);
                }
            }
            else
            {
                plan = await RemoteCopy.CreatePlanAsync(connection, entries, destination).ConfigureAwait(true);
                conflicts.AddRange(plan.Conflicts);
            }

            // Overwrite stays false when there is no conflict at all.
            var overwrite = false;
            if (conflicts.Count > 0)
            {
                overwrite = await _dialogs.ConfirmOverwriteAsync(destination, conflicts.Count).ConfigureAwait(true);
                if (!overwrite)
                {
                    StatusText = move ? "Move cancelled" : "Copy cancelled";
                    return;
                }
            }

            var progress = new Progress<RemoteCopyProgress>(value =>
            {
                var verb = move ? "Moving" : "Copying";
                StatusText = value.TotalItems == 0
                    ? $"{verb}…"
                    : $"{verb} {value.CompletedItems}/{value.TotalItems}: {RemotePath.FileName(value.CurrentPath)}";
            });
            // plan is set whenever move is false, so the null-forgiving use in the copy branch
            // holds.
            var result = move
                ? await RemoteCopy.MoveAsync(connection, entries, destination, temporaryRoot,
                    overwrite, progress).ConfigureAwait(true)
                : await RemoteCopy.CopyAsync(connection, plan!, temporaryRoot, overwrite, progress).ConfigureAwait(true);

            await Remote.RefreshAsync().ConfigureAwait(true);
            // A move counts top-level items, a copy counts files; folders created and items
            // skipped are appended.
            var message = move ? $"Moved {result.Completed} item{(result.Completed == 1 ? "" : "s")}" : $"Copied {result.Completed} file{(result.Completed == 1 ? "" : "s")}";
            if (result.DirectoriesCreated > 0) message += $", created {result.DirectoriesCreated} folder(s)";
            if (result.Skipped > 0) message += $", skipped {result.Skipped} existing item(s)";
            StatusText = message;
            if (result.Warnings.Count > 0)
            {
                // At most eight warnings are shown; with 11 the dialog lists eight and ends with
                // "…and 3 more."
                var text = string.Join(Environment.NewLine, result.Warnings.Take(8));
                if (result.Warnings.Count > 8) text += $"{Environment.NewLine}…and {result.Warnings.Count - 8} more.";
                await _dialogs.ShowMessageAsync(move ? "Move finished with warnings" : "Copy finished with warnings", text, "OK");
            }
        }
        catch (OperationCanceledException) { StatusText = move ? "Move cancelled" : "Copy cancelled"; }
        catch (Exception ex)
        {
            _logger.Warn($"Remote {(move ? "move" : "copy")} failed: {ex.Message}");
            await _dialogs.ShowMessageAsync(move ? "Could not move" : "Could not copy", ex.Message, "OK");
        }
        finally
        {
            // Cleanup errors from files still held open or denied access are ignored so they don't
            // hide the result.
            try { if (Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, recursive: true); }
            catch (IOException) { /* A process may still hold a harmless temporary file. */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Apply a classic batch-rename pattern to the currently selected remote files or folders.</summary>
    public async Task BatchRenameRemoteAsync(IReadOnlyList<FileEntry> entries, BatchRenameOptions options)
    {
        // Renames run in two groups: plain renames first, then swaps through temporary names, and
        // the pane is refreshed afterwards.
        if (Remote.FileSystem is null || State != SessionState.Connected || entries.Count == 0) return;

        // Names in the listing that are not selected are passed as the names the preview must not
        // collide with.
        var preview = BatchRename.Preview(entries.Select(entry => entry.Name).ToList(), options,
            Remote.Entries.Select(entry => entry.Name).Except(entries.Select(entry => entry.Name)).ToList());
        if (!preview.CanApply)
        {
            await _dialogs.ShowMessageAsync("Nothing to rename",
                preview.HasErrors ? "Fix the highlighted names before renaming." : "The pattern did not change any name.", "OK");
            return;
        }

        // Route names that collide with another selected original through a transient sibling so an
        // ordered swap never performs an unsafe overwrite regardless of the remote server's implementation.
        var originalNames = new HashSet<string>(entries.Select(entry => entry.Name), StringComparer.Ordinal);
        // Direct renames target a name no selected item currently has, or keep their own name.
        var direct = new List<(FileEntry Entry, string NewName)>();
        // Deferred renames target another selected item's current name. For example, swapping
        // a.txt and b.txt moves both to temporary names first and then to their final names.
        var deferred = new List<(FileEntry Entry, string NewName)>();
        // Rows are paired with entries by index; the loop stops at whichever list is shorter.
        for (int index = 0; index < entries.Count && index < preview.Rows.Count; index++)
        {
            var row = preview.Rows[index];
            // Invalid rows are skipped without a failure entry.
            if (!row.IsValid) continue;
            if (originalNames.Contains(row.NewName) && !string.Equals(row.NewName, row.OriginalName, StringComparison.Ordinal))
                deferred.Add((entries[index], row.NewName));
            else
                direct.Add((entries[index], row.NewName));
        }

        var failures = new List<string>();
        var fileSystem = Remote.FileSystem!;
        int renamed = 0;
        var deferredRenames = new List<(string TemporaryPath, string FinalPath)>();
        var temporaryNames = new List<(string TemporaryPath, string OriginalPath)>();

        try
        {
            // Running direct renames first is possible because none of them targets the original
            // name of a selected item.
            foreach (var (entry, newName) in direct)
            {
                try
                {
                    var destination = RemotePath.Combine(RemotePath.Parent(entry.FullPath), newName);
                    await fileSystem.RenameAsync(entry.FullPath, destination).ConfigureAwait(true);
                    renamed++;
                }
                catch (Exception ex) { failures.Add($"{entry.Name} → {newName}: {ex.Message}"); }
            }

            foreach (var (entry, newName) in deferred)
            {
                var directory = RemotePath.Parent(entry.FullPath);
                // The GUID makes the temporary name unique within the folder.
                var temporaryPath = RemotePath.Combine(directory, $".underftp-rename-{Guid.NewGuid():N}");
                try
                {
                    await fileSystem.RenameAsync(entry.FullPath, temporaryPath).ConfigureAwait(true);
                    // Recorded only after the first rename succeeds, so a failed first hop leaves
                    // nothing to restore.
                    temporaryNames.Add((temporaryPath, entry.FullPath));
                    deferredRenames.Add((temporaryPath, RemotePath.Combine(directory, newName)));
                }
                catch (Exception ex) { failures.Add($"{entry.Name} → {newName}: {ex.Message}"); }
            }

            // Holds the temporary paths that reached their final name; the others are restored
            // below.
            var completedTemporary = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (temporaryPath, finalPath) in deferredRenames)
            {
                try
                {
                    await fileSystem.RenameAsync(temporaryPath, finalPath).ConfigureAwait(true);
                    completedTemporary.Add(temporaryPath);
                    renamed++;
                }
                catch (Exception ex) { failures.Add($"{RemotePath.FileName(finalPath)}: {ex.Message}"); }
            }

            // Any item still at a temporary name is renamed back to its original path, and
            // failures to do so are reported.
            foreach (var (temporaryPath, originalPath) in temporaryNames)
            {
                if (completedTemporary.Contains(temporaryPath)) continue;

                // A failed swap still restores the original name on a best-effort basis.
                try { await fileSystem.RenameAsync(temporaryPath, originalPath).ConfigureAwait(true); }
                catch (Exception ex) { failures.Add($"Could not restore {RemotePath.FileName(originalPath)}: {ex.Message}"); }
            }
        }
        finally
        {
            // The refresh runs even if something escapes the loops, so the pane never keeps
            // showing temporary names.
            await Remote.RefreshAsync().ConfigureAwait(true);
        }

        StatusText = $"Renamed {renamed} remote item{(renamed == 1 ? "" : "s")}";
        if (failures.Count > 0)
        {
            // Failure lists are capped at eight lines, as for copy warnings.
            var text = string.Join(Environment.NewLine, failures.Take(8));
            if (failures.Count > 8) text += $"{Environment.NewLine}…and {failures.Count - 8} more.";
            await _dialogs.ShowMessageAsync("Some items could not be renamed", text, "OK");
        }
    }

    /// <summary>
    /// The mode is a numeric permission value, formatted for the status by UnixPermissions.Format.
    /// </summary>
    public async Task SetRemotePermissionsAsync(FileEntry entry, int mode)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected) return;
        try
        {
            await Remote.FileSystem.SetPermissionsAsync(entry.FullPath, mode);
            await Remote.RefreshAsync();
            StatusText = $"Permissions for {entry.Name} set to {UnixPermissions.Format(mode)}";
        }
        catch (Exception ex) { await _dialogs.ShowMessageAsync("Could not change permissions", ex.Message, "OK"); }
    }

    public async Task DeleteRemoteAsync(IReadOnlyList<FileEntry> entries)
    {
        if (Remote.FileSystem is null || State != SessionState.Connected || entries.Count == 0) return;
        // One item is named in the prompt; several are shown only as a count.
        var summary = entries.Count == 1 ? entries[0].Name : $"{entries.Count} items";
        var ok = await _dialogs.ConfirmAsync("Delete remote items?",
            $"Permanently delete {summary}? Folders are deleted with all of their contents. This cannot be undone.",
            "Delete", "Cancel", destructive: true);
        if (!ok) return;

        var fs = Remote.FileSystem;
        try
        {
            // The deletion itself, including folder contents, is done by DeleteAllAsync; any error
            // shows a dialog and skips the refresh.
            await RemoteFileOperations.DeleteAllAsync(fs, entries).ConfigureAwait(true);
            await Remote.RefreshAsync();
            StatusText = $"Deleted {summary}";
        }
        catch (Exception ex) { await _dialogs.ShowMessageAsync("Could not delete", ex.Message, "OK"); }
    }

    /// <summary>
    /// The local pane is always reloaded; the remote pane only while connected.
    /// </summary>
    public async Task RefreshAsync()
    {
        await Local.RefreshAsync();
        if (State == SessionState.Connected) await Remote.RefreshAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnect runs before the gate is disposed because it takes the gate itself. A connect
        // or disconnect that is still running is waited for first, so its Release comes before
        // the gate is disposed and the connection it opened is closed here.
        await _connectionGate.WaitAsync().ConfigureAwait(true);
        // Released at once so DisconnectAsync's zero-timeout attempt succeeds instead of returning
        // as a no-op.
        _connectionGate.Release();
        // Disconnect errors are ignored so the gate is still disposed.
        try { await DisconnectAsync().ConfigureAwait(false); } catch { }
        _connectionGate.Dispose();
    }
}
