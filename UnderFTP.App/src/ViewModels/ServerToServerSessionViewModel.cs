/*
 * Runs one tab that connects to two saved sites at once and shows each in its own
 * RemotePaneViewModel. ConnectAsync and DisconnectAsync share a semaphore gate and the State
 * field, so only one of them runs at a time, and an overlapping call returns at once. Once State
 * is Connected, the folder, file, rename and delete commands act on whichever pane they are given
 * and then refresh it. When the server call fails, they show a dialog instead. Transfers between
 * panes and local uploads are planned by TransferPlanner, given defaults from the settings and
 * added to the shared TransferQueue rather than run here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using UnderFTP.App.Services;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Transfer;

namespace UnderFTP.App.ViewModels
{
    public sealed partial class ServerToServerSessionViewModel : ObservableObject, IWorkspaceSession
    {
        private readonly IRemoteFileSystemFactory _factory;
        private readonly TransferQueue _queue;
        private readonly IUserInteraction _dialogs;
        private readonly IAppLogger _logger;
        private readonly AppSettings _settings;
        /// <summary>
        /// Allows at most one connect or disconnect at a time. Both take it with a zero timeout, so
        /// an overlapping call is dropped, not queued.
        /// </summary>
        private readonly SemaphoreSlim _connectionGate = new(1, 1);

        public ServerToServerSessionViewModel(
            SiteProfile sourceSite,
            string sourcePath,
            SiteProfile destinationSite,
            string destinationPath,
            IRemoteFileSystemFactory factory,
            TransferQueue queue,
            IUserInteraction dialogs,
            IAppLogger logger,
            AppSettings settings)
        {
            SourceSite = sourceSite;
            DestinationSite = destinationSite;
            // Blank or whitespace start paths become the root. "~" is kept as given and resolved
            // later against the server's working directory.
            SourcePath = string.IsNullOrWhiteSpace(sourcePath) ? "/" : sourcePath;
            DestinationPath = string.IsNullOrWhiteSpace(destinationPath) ? "/" : destinationPath;
            _factory = factory;
            _queue = queue;
            _dialogs = dialogs;
            _logger = logger;
            _settings = settings;

            // Both panes take the hidden-files setting's value at construction time.
            Source = new RemotePaneViewModel("SOURCE", settings.ShowHiddenFiles);
            Destination = new RemotePaneViewModel("DESTINATION", settings.ShowHiddenFiles);
        }

        public SiteProfile SourceSite { get; }

        public SiteProfile DestinationSite { get; }

        public string SourcePath { get; }

        public string DestinationPath { get; }

        public RemotePaneViewModel Source { get; }

        public RemotePaneViewModel Destination { get; }

        public string Title => $"{SourceSite.Name} → {DestinationSite.Name}";

        /// <summary>
        /// Disconnecting and Disconnected both fall to the default glyph.
        /// </summary>
        public string TabStatusGlyph => State switch
        {
            SessionState.Connected => "\uE930",
            SessionState.Connecting => "\uE895",
            SessionState.Error => "\uEA39",
            _ => "\uE8AB"
        };

        /// <summary>
        /// The same glyph whatever the state.
        /// </summary>
        public string ConnectionGlyph => "\uE8AB";

        public string SourceTarget => SourceSite.DisplayTarget;

        public string DestinationTarget => DestinationSite.DisplayTarget;

        /// <summary>
        /// Every change to State re-raises the derived flags and badges named above it, so bindings
        /// on them stay in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsConnected))]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(CanDisconnect))]
        [NotifyPropertyChangedFor(nameof(StateBadge))]
        [NotifyPropertyChangedFor(nameof(TabStatusGlyph))]
        private SessionState state = SessionState.Disconnected;

        [ObservableProperty]
        private string statusText = "Disconnected";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasError))]
        private string? errorMessage;

        [ObservableProperty]
        private bool isBusy;

        public string StateBadge => State switch
        {
            SessionState.Connected => "Both servers connected",
            SessionState.Connecting => "Connecting…",
            SessionState.Disconnecting => "Disconnecting…",
            SessionState.Error => "Offline",
            _ => "Not connected"
        };

        public bool IsConnected => State == SessionState.Connected;

        /// <summary>
        /// Error counts as both connectable and disconnectable, so a failed tab can be retried or
        /// reset.
        /// </summary>
        public bool CanConnect => State is SessionState.Disconnected or SessionState.Error;

        public bool CanDisconnect => State is SessionState.Connected or SessionState.Error;

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public async Task ConnectAsync()
        {
            // Zero timeout: if another connect or disconnect holds the gate, this call returns
            // without waiting or doing anything.
            if (!await _connectionGate.WaitAsync(0).ConfigureAwait(true))
            {
                return;
            }

            try
            {
                // Checking State inside the gate stops a repeat connect once an earlier one has
                // already succeeded.
                if (State is SessionState.Connected or SessionState.Connecting)
                {
                    return;
                }

                State = SessionState.Connecting;
                ErrorMessage = null;
                IsBusy = true;
                IRemoteFileSystem? source = null;
                IRemoteFileSystem? destination = null;
                // Records which server was being contacted so the error message can name it. It
                // switches to Destination only after the source has connected.
                var side = "Source";

                try
                {
                    StatusText = $"Connecting to {SourceSite.Name}…";
                    // Servers connect one after another, source first. If the source fails, the
                    // destination is never created.
                    source = _factory.Create(SourceSite);
                    await source.ConnectAsync().ConfigureAwait(true);

                    side = "Destination";
                    StatusText = $"Connecting to {DestinationSite.Name}…";
                    destination = _factory.Create(DestinationSite);
                    await destination.ConnectAsync().ConfigureAwait(true);

                    // Panes are attached only after both connections succeed, so a failure never
                    // leaves one live pane beside a dead one.
                    Source.Attach(source);
                    Destination.Attach(destination);
                    // State is set before navigating so the panes list their start folders in a
                    // connected session. Pane errors are checked after both navigations.
                    State = SessionState.Connected;
                    StatusText = $"Connected to {SourceSite.Name} and {DestinationSite.Name}";

                    // A blank or "~" path becomes the server's working directory, e.g. "~" on a
                    // server whose working directory is /srv/data starts at /srv/data.
                    var sourceStart = ResolveStartPath(SourcePath, source);
                    var destinationStart = ResolveStartPath(DestinationPath, destination);
                    await Source.NavigateAsync(sourceStart).ConfigureAwait(true);
                    await Destination.NavigateAsync(destinationStart).ConfigureAwait(true);
                    if (Source.HasError || Destination.HasError)
                    {
                        StatusText = "Both servers connected · one folder could not be listed";
                    }

                    _logger.Info($"Server-to-server connected: {SourceSite.Name} → {DestinationSite.Name}");
                }
                catch (Exception exception)
                {
                    // Any connection already made is disposed, with dispose errors ignored, so a
                    // destination failure does not leave the source open.
                    if (source is not null)
                    {
                        try { await source.DisposeAsync().ConfigureAwait(true); } catch { }
                    }

                    if (destination is not null)
                    {
                        try { await destination.DisposeAsync().ConfigureAwait(true); } catch { }
                    }

                    // Detach resets both panes even if they were never attached, leaving them at
                    // the root with empty listings.
                    Source.Detach();
                    Destination.Detach();
                    State = SessionState.Error;
                    StatusText = "Connection failed";
                    // E.g. a failure while connecting the destination gives "Destination: "
                    // followed by the exception text.
                    ErrorMessage = $"{side}: {exception.Message}";
                    _logger.Error($"Server-to-server connection failed for {SourceSite.Name} → {DestinationSite.Name}", exception);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            finally
            {
                // Released on every path, including the early return when already connected.
                _connectionGate.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            if (!await _connectionGate.WaitAsync(0).ConfigureAwait(true))
            {
                return;
            }

            try
            {
                // Error is let through here, so a failed session can be brought back to
                // Disconnected.
                if (State is SessionState.Disconnected or SessionState.Disconnecting)
                {
                    return;
                }

                State = SessionState.Disconnecting;
                StatusText = "Disconnecting…";
                IsBusy = true;
                // Each pane's connection is closed before its pane is detached, because Detach
                // drops the pane's file system reference that CloseAsync reads.
                await CloseAsync(Source).ConfigureAwait(true);
                await CloseAsync(Destination).ConfigureAwait(true);
                Source.Detach();
                Destination.Detach();
                State = SessionState.Disconnected;
                StatusText = "Disconnected";
                IsBusy = false;
            }
            finally
            {
                _connectionGate.Release();
            }
        }

        public async Task RefreshAsync()
        {
            // Does nothing unless both servers are connected. The panes then refresh one after the
            // other.
            if (State != SessionState.Connected)
            {
                return;
            }

            await Source.RefreshAsync().ConfigureAwait(true);
            await Destination.RefreshAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Any pane that is not Source, including one from elsewhere, is treated as the destination
        /// site.
        /// </summary>
        public SiteProfile SiteFor(RemotePaneViewModel pane) => ReferenceEquals(pane, Source) ? SourceSite : DestinationSite;

        /// <summary>
        /// Returns null for a pane that belongs to neither side.
        /// </summary>
        public RemotePaneViewModel? OtherPane(RemotePaneViewModel pane) => ReferenceEquals(pane, Source) ? Destination : ReferenceEquals(pane, Destination) ? Source : null;

        public async Task CreateFolderAsync(RemotePaneViewModel pane, string name)
        {
            // Returns silently when the pane has no file system or the session is not connected.
            // The rename and delete commands use the same guard.
            if (pane.FileSystem is null || State != SessionState.Connected)
            {
                return;
            }

            // The new name is joined to the pane's current folder, not to any selected entry.
            var path = RemotePath.Combine(pane.CurrentPath, name);
            try
            {
                await pane.FileSystem.CreateDirectoryAsync(path).ConfigureAwait(true);
                await pane.RefreshAsync().ConfigureAwait(true);
                StatusText = $"Created folder {name} on {SiteFor(pane).Name}";
            }
            catch (Exception exception)
            {
                await _dialogs.ShowMessageAsync("Could not create folder", exception.Message).ConfigureAwait(true);
            }
        }

        public async Task CreateFileAsync(RemotePaneViewModel pane, string name)
        {
            if (pane.FileSystem is null || State != SessionState.Connected)
            {
                return;
            }

            var path = RemotePath.Combine(pane.CurrentPath, name);
            try
            {
                await pane.FileSystem.CreateFileAsync(path).ConfigureAwait(true);
                await pane.RefreshAsync().ConfigureAwait(true);
                StatusText = $"Created file {name} on {SiteFor(pane).Name}";
            }
            catch (Exception exception)
            {
                await _dialogs.ShowMessageAsync("Could not create file", exception.Message).ConfigureAwait(true);
            }
        }

        public async Task RenameAsync(RemotePaneViewModel pane, FileEntry entry, string newName)
        {
            if (pane.FileSystem is null || State != SessionState.Connected)
            {
                return;
            }

            // The new path is the entry's parent joined with newName, so only the last segment
            // changes.
            var parent = RemotePath.Parent(entry.FullPath);
            var destination = RemotePath.Combine(parent, newName);
            try
            {
                await pane.FileSystem.RenameAsync(entry.FullPath, destination).ConfigureAwait(true);
                await pane.RefreshAsync().ConfigureAwait(true);
                StatusText = $"Renamed {entry.Name}";
            }
            catch (Exception exception)
            {
                await _dialogs.ShowMessageAsync("Could not rename", exception.Message).ConfigureAwait(true);
            }
        }

        public async Task DeleteAsync(RemotePaneViewModel pane, IReadOnlyList<FileEntry> entries)
        {
            if (pane.FileSystem is null || State != SessionState.Connected || entries.Count == 0)
            {
                return;
            }

            // A single item is named in the prompt and the status line; more are counted, e.g.
            // three entries give "3 items".
            var summary = entries.Count == 1 ? entries[0].Name : $"{entries.Count} items";
            var confirmed = await _dialogs.ConfirmAsync(
                "Delete remote items?",
                $"Permanently delete {summary} on {SiteFor(pane).Name}? Folders are deleted with all of their contents. This cannot be undone.",
                "Delete",
                "Cancel",
                destructive: true).ConfigureAwait(true);
            if (!confirmed)
            {
                return;
            }

            try
            {
                // Runs only after confirmation. The refresh that follows makes the pane drop the
                // removed entries.
                await RemoteFileOperations.DeleteAllAsync(pane.FileSystem, entries).ConfigureAwait(true);
                await pane.RefreshAsync().ConfigureAwait(true);
                StatusText = $"Deleted {summary}";
            }
            catch (Exception exception)
            {
                await _dialogs.ShowMessageAsync("Could not delete", exception.Message).ConfigureAwait(true);
            }
        }

        public async Task TransferAsync(
            RemotePaneViewModel from,
            RemotePaneViewModel to,
            IReadOnlyList<FileEntry> entries,
            CancellationToken cancellationToken = default)
        {
            // Checks run in order, each with its own dialog: connection first, then same pane on
            // both sides, then an empty selection.
            if (State != SessionState.Connected || from.FileSystem is null || to.FileSystem is null)
            {
                await _dialogs.ShowMessageAsync("Not connected", "Both servers must be connected before starting a server-to-server transfer.").ConfigureAwait(true);
                return;
            }

            if (ReferenceEquals(from, to))
            {
                await _dialogs.ShowMessageAsync("Choose a destination", "Select a different destination folder or pane to receive the files.").ConfigureAwait(true);
                return;
            }

            if (entries.Count == 0)
            {
                await _dialogs.ShowMessageAsync("Nothing selected", "Select one or more files or folders first.").ConfigureAwait(true);
                return;
            }

            var sourceSite = SiteFor(from);
            var destinationSite = SiteFor(to);
            IReadOnlyList<TransferItem> plan;
            try
            {
                // The destination pane's current folder is the target, and the queue's current
                // item count is passed to the planner as well.
                plan = await TransferPlanner
                    .CreateServerToServerPlanAsync(
                        from.FileSystem,
                        sourceSite,
                        entries,
                        destinationSite,
                        to.CurrentPath,
                        _queue.Items.Count,
                        _settings,
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                await _dialogs.ShowMessageAsync("Could not prepare the transfer", exception.Message).ConfigureAwait(true);
                return;
            }

            // An empty plan is put down to the site's skip patterns in the message shown.
            if (plan.Count == 0)
            {
                await _dialogs.ShowMessageAsync("Nothing to transfer", "Every selected item was excluded by this site's skip patterns.").ConfigureAwait(true);
                return;
            }

            // Settings defaults are applied before enqueueing. This method only queues the plan
            // and reports its file count.
            TransferPlanDefaults.Apply(plan, _settings);
            await _queue.EnqueueAsync(plan, cancellationToken).ConfigureAwait(true);
            StatusText = $"Queued {plan.Count} file{(plan.Count == 1 ? "" : "s")} {sourceSite.Name} → {destinationSite.Name}";
            _logger.Info($"Queued server-to-server transfer: {plan.Count} file(s) {sourceSite.Name} → {destinationSite.Name}");
        }

        public Task TransferSelectedAsync(RemotePaneViewModel from, RemotePaneViewModel to)
            => TransferAsync(from, to, from.SelectedItems.ToList());

        /// <summary>
        /// Entries named "." or ".." are dropped before planning.
        /// </summary>
        public Task TransferAllAsync(RemotePaneViewModel from, RemotePaneViewModel to)
            => TransferAsync(from, to, from.Entries.Where(e => e.Name != "." && e.Name != "..").ToList());

        public async Task UploadLocalAsync(RemotePaneViewModel pane, IReadOnlyList<string> localPaths, CancellationToken cancellationToken = default)
        {
            // Unlike TransferAsync, a wrong state or an empty path list returns silently without a
            // dialog.
            if (State != SessionState.Connected || pane.FileSystem is null || localPaths.Count == 0)
            {
                return;
            }

            var site = SiteFor(pane);
            // Planning errors are not caught here and reach the caller.
            var plan = await TransferPlanner
                .CreateUploadPlanAsync(site, localPaths, pane.CurrentPath, _queue.Items.Count, _settings, cancellationToken)
                .ConfigureAwait(true);
            if (plan.Count == 0)
            {
                await _dialogs.ShowMessageAsync("Nothing to upload", "No files were found in the selection.").ConfigureAwait(true);
                return;
            }

            TransferPlanDefaults.Apply(plan, _settings);
            await _queue.EnqueueAsync(plan, cancellationToken).ConfigureAwait(true);
            StatusText = $"Queued {plan.Count} upload{(plan.Count == 1 ? "" : "s")} to {site.Name}";
        }

        /// <summary>
        /// Disconnect errors are ignored so the gate is always disposed. A connect or disconnect
        /// that is still running is waited for first, so its connections are closed here.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            // Waiting without a timeout lets a running connect or disconnect finish. The gate is
            // released straight away so DisconnectAsync below can take it.
            await _connectionGate.WaitAsync().ConfigureAwait(true);
            _connectionGate.Release();
            try
            {
                await DisconnectAsync().ConfigureAwait(false);
            }
            catch
            {
            }

            _connectionGate.Dispose();
        }

        private static string ResolveStartPath(string path, IRemoteFileSystem fileSystem)
        {
            // Only a blank path or exactly "~" maps to the working directory. Anything else,
            // including "~/x", is returned as given.
            if (string.IsNullOrWhiteSpace(path) || path == "~")
            {
                return fileSystem.WorkingDirectory;
            }

            return path;
        }

        private async Task CloseAsync(RemotePaneViewModel pane)
        {
            var fileSystem = pane.FileSystem;
            if (fileSystem is null)
            {
                return;
            }

            try
            {
                // A disconnect error is logged as a warning rather than thrown, so the other pane
                // still gets closed.
                await fileSystem.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Warn($"Disconnect warning: {exception.Message}");
            }
            finally
            {
                // Disposal runs even when the disconnect failed, and its own errors are ignored.
                try { await fileSystem.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }
    }
}
