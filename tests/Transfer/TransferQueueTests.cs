/*
 * Integration tests that run a TransferQueue through real uploads, downloads, syncs and
 * server-to-server copies against the servers held by one TestServers instance. Each test saves
 * site profiles, writes files into the local or remote folder, and starts a queue through
 * StartQueueAsync. It then enqueues items built by TransferPlanner or by hand and polls item
 * states until they settle. Every queue is kept in _queues so that DisposeAsync can release it.
 * Conflict prompts are always answered with Overwrite and are recorded in _conflicts.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using UnderFTP.Tests.Protocols;
using UnderFTP.Transfer;

namespace UnderFTP.Tests.Transfer;

/// <summary>The queue wired as AppServices wires it, running real transfers against the test servers.</summary>
public sealed class TransferQueueTests : IAsyncLifetime
{
    /// <summary>
    /// Supplies the settings store, site store, logger, connection factory and both folders that
    /// every helper and test uses.
    /// </summary>
    private readonly TestServers _servers = new();
    /// <summary>
    /// DisposeAsync disposes every queue listed here; the restart test removes the queue it
    /// disposes itself, so that queue is not disposed a second time.
    /// </summary>
    private readonly List<TransferQueue> _queues = [];
    /// <summary>
    /// Written from inside the resolver callback, which the queue may call from another thread, so
    /// each add is done under a lock.
    /// </summary>
    private readonly List<ConflictRequest> _conflicts = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Queues are disposed first, while the servers they talk to are still running.
        foreach (var queue in _queues) await queue.DisposeAsync();
        _servers.Dispose();
    }

    /// <summary>
    /// The configure callback edits the loaded settings, and they are saved back before the queue
    /// is built. The same object is applied again after InitializeAsync, so the queue and later
    /// planner calls see one configuration.
    /// </summary>
    private async Task<TransferQueue> StartQueueAsync(Action<AppSettings>? configure = null)
    {
        var settings = await _servers.Settings.LoadAsync();
        configure?.Invoke(settings);
        await _servers.Settings.SaveAsync(settings);
        var queue = new TransferQueue(_servers.Transfers, _servers.Sites, _servers.Factory, _servers.Logger, _servers.Settings, _servers.Transfers);
        // The second argument is ignored. Overwrite is returned at once, so an Ask conflict never
        // blocks a test, and the request is kept for the conflict test to inspect.
        queue.ConflictResolver = (request, _) =>
        {
            lock (_conflicts) _conflicts.Add(request);
            return Task.FromResult(new ConflictResolution { Policy = ConflictPolicy.Overwrite });
        };
        await queue.InitializeAsync();
        queue.ApplySettings(settings);
        _queues.Add(queue);
        return queue;
    }

    /// <summary>
    /// portVariable is passed to TestServers.Site and also appended to the name. The second FTP
    /// site therefore gets a different name from the first, while the default empty string leaves
    /// the name unchanged.
    /// </summary>
    private async Task<SiteProfile> SavedSiteAsync(ProtocolKind protocol, string portVariable = "")
    {
        var site = TestServers.Site(protocol, portVariable);
        site.Name += portVariable;
        await _servers.Sites.UpsertAsync(site);
        return site;
    }

    /// <summary>
    /// Creates the parent folders first so nested paths such as "up/deep/b.txt" work, then fills
    /// the file with length random bytes.
    /// </summary>
    private string LocalFile(string relative, int length)
    {
        var path = _servers.Folder.File(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RemoteFileSystemTests.RandomBytes(length));
        return path;
    }

    /// <summary>
    /// Maps a path under the servers' remote root to its place on disk, so assertions read what the
    /// servers stored straight from the filesystem.
    /// </summary>
    private string Remote(string relative) => Path.Combine(_servers.RemoteFolder, relative);

    /// <summary>
    /// Polls every 50 ms. The what callback is only evaluated on timeout, so the failure text shows
    /// the state at that moment followed by the whole server log.
    /// </summary>
    private async Task WaitUntilAsync(Func<bool> condition, Func<string> what, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail($"Timed out waiting for {what()}; log:\n{string.Join("\n", _servers.Logger.Lines)}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// The item's Error is included so that a failed transfer shows its message instead of a bare
    /// timeout.
    /// </summary>
    private Task WaitForStateAsync(TransferItem item, TransferState state) =>
        WaitUntilAsync(() => item.State == state, () => $"{item.FileName} to be {state} (it is {item.State}: {item.Error})");

    [Theory]
    [InlineData(ProtocolKind.Ftp)]
    [InlineData(ProtocolKind.Sftp)]
    [InlineData(ProtocolKind.Scp)]
    public async Task Uploads_a_folder_and_downloads_it_back_with_progress_and_history(ProtocolKind protocol)
    {
        var site = await SavedSiteAsync(protocol);
        // A 70,000-byte file plus a 10-byte file two levels down, so both a larger payload and the
        // folder layout are exercised.
        LocalFile("up/a.bin", 70_000);
        LocalFile("up/deep/b.txt", 10);
        var queue = await StartQueueAsync();
        var updates = 0;
        // The event can fire from the queue's workers, hence the Interlocked increment.
        queue.ItemUpdated += (_, _) => Interlocked.Increment(ref updates);

        var uploads = await TransferPlanner.CreateUploadPlanAsync(site, [_servers.Folder.File("up")], _servers.RemoteFolder, 1, _servers.Settings.Current);
        await queue.EnqueueAsync(uploads);
        foreach (var item in uploads) await WaitForStateAsync(item, TransferState.Completed);
        Assert.Equal(File.ReadAllBytes(_servers.Folder.File("up/a.bin")), File.ReadAllBytes(Remote("up/a.bin")));
        // The nested file must land under up/deep, proving the planner kept the relative layout of
        // the uploaded folder.
        Assert.Equal("up/deep/b.txt", Path.GetRelativePath(_servers.RemoteFolder, Directory.GetFiles(Remote("up/deep")).Single()));

        await using var fs = await _servers.ConnectAsync(site);
        // Listing the remote root returns the uploaded "up" folder, so the download plan recreates
        // it as down/up.
        var downloads = await TransferPlanner.CreateDownloadPlanAsync(fs, site, await fs.ListAsync(_servers.RemoteFolder), _servers.Folder.File("down"), 10, _servers.Settings.Current);
        await queue.EnqueueAsync(downloads);
        foreach (var item in downloads) await WaitForStateAsync(item, TransferState.Completed);
        Assert.Equal(File.ReadAllBytes(_servers.Folder.File("up/a.bin")), File.ReadAllBytes(_servers.Folder.File("down/up/a.bin")));
        // b.txt holds 10 random bytes; "0123456789".Length is simply 10, and only the length is
        // compared.
        Assert.Equal("0123456789".Length, new FileInfo(_servers.Folder.File("down/up/deep/b.txt")).Length);

        // Each item must end at 100 percent with Transferred equal to its Size.
        Assert.All(uploads.Concat(downloads), item => Assert.Equal((100d, item.Size), (item.ProgressPercent, item.Transferred)));
        // Four items (two uploads, two downloads) must raise at least 8 updates between them.
        Assert.True(updates >= 8);
        // History is polled rather than read once, since the Completed state can be seen before
        // every entry is stored; two uploads plus two downloads make four.
        await WaitUntilAsync(() => queue.GetHistoryAsync().Result.Count == 4, () => "the history");
    }

    [Fact]
    public async Task Verifies_with_a_checksum_where_the_server_gives_one_and_by_size_elsewhere()
    {
        var sftp = await SavedSiteAsync(ProtocolKind.Sftp);
        var ftp = await SavedSiteAsync(ProtocolKind.Ftp);
        var local = LocalFile("sum.bin", 50_000);
        // Checksum verification is switched on before planning, so the planner reads it from
        // Settings.Current.
        var queue = await StartQueueAsync(s => s.VerifyWithChecksum = true);

        // The same local file goes over SFTP, FTP and SCP into separate subfolders /s, /f and /t,
        // so each upload's history entry can be told apart by path.
        var viaSftp = (await TransferPlanner.CreateUploadPlanAsync(sftp, [local], _servers.RemoteFolder + "/s", 1, _servers.Settings.Current)).Single();
        var viaFtp = (await TransferPlanner.CreateUploadPlanAsync(ftp, [local], _servers.RemoteFolder + "/f", 2, _servers.Settings.Current)).Single();
        var viaScp = (await TransferPlanner.CreateUploadPlanAsync(await SavedSiteAsync(ProtocolKind.Scp), [local], _servers.RemoteFolder + "/t", 3, _servers.Settings.Current)).Single();
        await queue.EnqueueAsync([viaSftp, viaFtp, viaScp]);
        foreach (var item in new[] { viaSftp, viaFtp, viaScp }) await WaitForStateAsync(item, TransferState.Completed);
        // vsftpd has no HASH: a download from it is verified by size.
        var back = new TransferItem
        {
            SiteId = ftp.Id, SiteName = ftp.Name, Direction = TransferDirection.Download,
            LocalPath = _servers.Folder.File("back.bin"), RemotePath = viaFtp.RemotePath, Size = viaFtp.Size,
            Verification = TransferVerification.Checksum,
        };
        // This download asks for checksum verification from an FTP server, which cannot provide
        // one.
        await queue.EnqueueAsync([back]);
        await WaitForStateAsync(back, TransferState.Completed);
        // No expected checksum came from the server, yet the item still completes, with its
        // contents matching the original.
        Assert.Null(back.ExpectedChecksum);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back.LocalPath));

        // SHA-256 of the local bytes as hex. The comparisons below ignore case, so the letter case
        // of ActualChecksum does not matter.
        var expected = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(local)));
        Assert.Equal(TransferVerification.Checksum, viaSftp.Verification);
        Assert.Equal(expected, viaSftp.ActualChecksum, ignoreCase: true);
        Assert.Equal(expected, viaScp.ActualChecksum, ignoreCase: true);
        // The FTP upload computed no checksum, unlike SFTP and SCP.
        Assert.Null(viaFtp.ActualChecksum);
        await WaitUntilAsync(() => queue.GetHistoryAsync().Result.Count == 4, () => "the history");
        // Sorting by RemotePath puts the two FTP entries under /f first: the upload and the
        // download back. Both were verified by size, followed by /s (SFTP) and /t (SCP) with
        // sha256.
        Assert.Equal(["size (checksum unavailable)", "size (checksum unavailable)", "checksum:sha256", "checksum:sha256"],
            (await queue.GetHistoryAsync()).OrderBy(h => h.RemotePath).Select(h => h.Verification));
    }

    [Fact]
    public async Task Applies_the_conflict_policy_when_the_destination_exists()
    {
        var site = await SavedSiteAsync(ProtocolKind.Ftp);
        var local = LocalFile("c.txt", 20);
        // The existing remote file holds 3 bytes, "old", which the Ask case later sees as
        // DestinationSize.
        File.WriteAllText(Remote("c.txt"), "old");
        var queue = await StartQueueAsync();
        // Builds a fresh item per policy, all aimed at the same remote path.
        TransferItem Item(ConflictPolicy policy) => new()
        {
            SiteId = site.Id, SiteName = site.Name, Direction = TransferDirection.Upload,
            LocalPath = local, RemotePath = _servers.RemoteFolder + "/c.txt", Conflict = policy,
        };

        var skip = Item(ConflictPolicy.Skip);
        await queue.EnqueueAsync([skip]);
        await WaitForStateAsync(skip, TransferState.Skipped);
        Assert.Equal("old", File.ReadAllText(Remote("c.txt")));

        var rename = Item(ConflictPolicy.Rename);
        await queue.EnqueueAsync([rename]);
        await WaitForStateAsync(rename, TransferState.Completed);
        // Rename writes to the name produced by ConflictRules.UniqueName and updates RemotePath,
        // leaving the original "old" file untouched.
        Assert.Equal(_servers.RemoteFolder + "/" + ConflictRules.UniqueName("c.txt"), rename.RemotePath);
        Assert.Equal("old", File.ReadAllText(Remote("c.txt")));

        var ask = Item(ConflictPolicy.Ask);
        await queue.EnqueueAsync([ask]);
        await WaitForStateAsync(ask, TransferState.Completed);
        // Only the Ask item reached the resolver; Assert.Single also proves that Skip and Rename
        // never asked.
        Assert.Equal(3L, Assert.Single(_conflicts).Facts.DestinationSize);
        // The resolver's Overwrite answer replaced "old" with the 20 local bytes.
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Remote("c.txt")));
    }

    [Fact]
    public async Task The_bandwidth_limit_from_the_settings_slows_a_transfer()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        var local = LocalFile("slow.bin", 2 * 1024 * 1024);
        // 2 MB at 1024 KBps takes about two seconds, so a run under 1.5 s means the limit was
        // ignored; 30 s leaves room for slow machines.
        var queue = await StartQueueAsync(s => s.BandwidthLimitKBps = 1024);

        var clock = Stopwatch.StartNew();
        var item = (await TransferPlanner.CreateUploadPlanAsync(site, [local], _servers.RemoteFolder, 1, _servers.Settings.Current)).Single();
        await queue.EnqueueAsync([item]);
        await WaitForStateAsync(item, TransferState.Completed);

        Assert.InRange(clock.Elapsed.TotalSeconds, 1.5, 30);
    }

    /// <summary>A 4 MB upload at 1 MB/s, once its first bytes are sent.</summary>
    private async Task<(TransferQueue Queue, TransferItem Item, string Local)> StartSlowUploadAsync(string name)
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        var local = LocalFile(name, 4 * 1024 * 1024);
        // 4 MB at the 1024 KBps limit gives roughly four seconds in which to pause or cancel.
        var queue = await StartQueueAsync(s => s.BandwidthLimitKBps = 1024);
        var item = (await TransferPlanner.CreateUploadPlanAsync(site, [local], _servers.RemoteFolder, 1, _servers.Settings.Current)).Single();
        await queue.EnqueueAsync([item]);
        // Waits for bytes actually sent, so pause and cancel act on a transfer in progress rather
        // than one still waiting.
        await WaitUntilAsync(() => item.State == TransferState.Running && item.Transferred > 0, () => "the upload to start");
        return (queue, item, local);
    }

    [Fact]
    public async Task Pauses_and_resumes_a_running_transfer()
    {
        var (queue, item, local) = await StartSlowUploadAsync("big.bin");

        queue.Pause(item.Id);
        await WaitForStateAsync(item, TransferState.Paused);
        // While paused, the data sits in a ".underftp-part" file beside the final name; the final
        // name appears only on completion.
        Assert.True(File.Exists(Remote("big.bin.underftp-part")));
        Assert.False(File.Exists(Remote("big.bin")));

        // A default AppSettings is applied before resuming, replacing the settings that set the
        // 1024 KBps limit.
        queue.ApplySettings(new AppSettings());
        queue.Resume(item.Id);
        await WaitForStateAsync(item, TransferState.Completed);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Remote("big.bin")));
        Assert.False(File.Exists(Remote("big.bin.underftp-part")));
    }

    [Fact]
    public async Task A_cancelled_transfer_stops_and_its_partial_upload_is_removed()
    {
        var (queue, item, _) = await StartSlowUploadAsync("gone.bin");

        queue.Cancel(item.Id);
        await WaitForStateAsync(item, TransferState.Canceled);
        // Removal is polled because it can follow the Canceled state. The remote root must end
        // empty: neither the part file nor the final file remains.
        await WaitUntilAsync(() => Directory.GetFiles(_servers.RemoteFolder).Length == 0, () => "the partial file to be removed");
        Assert.False(queue.HasActiveTransfers);
    }

    [Fact]
    public async Task A_failed_transfer_keeps_its_error_and_can_be_retried()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        var queue = await StartQueueAsync();
        // The remote file does not exist yet, so the first attempt must fail.
        var item = new TransferItem
        {
            SiteId = site.Id, SiteName = site.Name, Direction = TransferDirection.Download,
            LocalPath = _servers.Folder.File("late.txt"), RemotePath = _servers.RemoteFolder + "/late.txt",
        };
        await queue.EnqueueAsync([item]);
        await WaitForStateAsync(item, TransferState.Failed);
        Assert.Equal("The remote file no longer exists.", item.Error);
        // With the default settings, the failure leaves RetryCount at 1.
        Assert.Equal(1, item.RetryCount);

        File.WriteAllText(Remote("late.txt"), "here now");
        // The file now exists, so retrying the failed items lets this one complete.
        queue.RetryAllFailed();
        await WaitForStateAsync(item, TransferState.Completed);
        Assert.Equal("here now", File.ReadAllText(item.LocalPath));
    }

    [Fact]
    public async Task A_retried_transfer_runs_again_and_holds_its_slot_while_it_waits()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        // One slot, a 1-second retry delay and up to three retries.
        var queue = await StartQueueAsync(s => { s.MaxConcurrentTransfers = 1; s.RetryDelaySeconds = 1; s.MaxRetries = 3; });
        var locked = Directory.CreateDirectory(Remote("locked")).FullName;
        // 0b101_101_101 is read and execute for owner, group and others with no write bit, so the
        // upload into this folder fails and is retried.
        File.SetUnixFileMode(locked, (UnixFileMode)0b101_101_101);
        var items = await TransferPlanner.CreateUploadPlanAsync(site, [LocalFile("a.txt", 10)], locked, 1, _servers.Settings.Current);
        var other = await TransferPlanner.CreateUploadPlanAsync(site, [LocalFile("b.txt", 10)], _servers.RemoteFolder, 2, _servers.Settings.Current);
        var seen = new List<(TransferState, int)>();
        queue.ItemUpdated += (_, item) => { lock (seen) if (item.Id == items[0].Id) seen.Add((item.State, item.RetryCount)); };
        await queue.EnqueueAsync([.. items, .. other]);

        await WaitForStateAsync(items[0], TransferState.Retrying);
        // Restoring full permissions lets the next retry succeed.
        File.SetUnixFileMode(locked, (UnixFileMode)0b111_111_111);
        await WaitForStateAsync(items[0], TransferState.Completed);
        await WaitForStateAsync(other[0], TransferState.Completed);

        // A Running update with RetryCount 2 shows the item really ran again after a retry.
        lock (seen) Assert.Contains((TransferState.Running, 2), seen);
        // With a single slot, "other" cannot start before the retried item completes, which shows
        // the item kept its slot while it waited.
        Assert.True(other[0].StartedUtc >= items[0].CompletedUtc);
    }

    [Fact]
    public async Task Starts_items_by_priority_then_by_their_order()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        var queue = await StartQueueAsync(s => s.MaxConcurrentTransfers = 1);
        // Pausing first lets all three items be reordered before any can start.
        queue.PauseAll();
        var items = await TransferPlanner.CreateUploadPlanAsync(site,
            [LocalFile("a.txt", 1), LocalFile("b.txt", 1), LocalFile("c.txt", 1)], _servers.RemoteFolder, 1, _servers.Settings.Current);
        await queue.EnqueueAsync(items);
        var started = new List<string>();
        // Records each file's first Running update, which gives the start order.
        queue.ItemUpdated += (_, item) => { lock (started) if (item.State == TransferState.Running && !started.Contains(item.FileName)) started.Add(item.FileName); };

        queue.SetPriority(items[2].Id, TransferPriority.High);
        // c.txt is raised to High, so it goes first. Moving a.txt down puts b.txt ahead of it,
        // giving c, b, a.
        queue.MoveDown(items[0].Id);
        queue.ResumeAll();
        foreach (var item in items) await WaitForStateAsync(item, TransferState.Completed);

        Assert.Equal(["c.txt", "b.txt", "a.txt"], started);
    }

    [Fact]
    public async Task The_queue_is_restored_after_a_restart_and_exported_and_imported()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        var queue = await StartQueueAsync();
        queue.PauseAll();
        var items = await TransferPlanner.CreateUploadPlanAsync(site, [LocalFile("keep.txt", 5)], _servers.RemoteFolder, 1, _servers.Settings.Current);
        await queue.EnqueueAsync(items);
        var archive = _servers.Folder.File("queue.json");
        // Exported while paused, so the archive holds the single waiting item.
        await queue.ExportQueueAsync(archive, "saved");
        await queue.DisposeAsync();
        // Removed from the list because it was disposed just above.
        _queues.Remove(queue);

        // AutoStartQueue off keeps the restored item paused, so only the imported copy runs.
        var restarted = await StartQueueAsync(s => s.AutoStartQueue = false);
        var restored = Assert.Single(restarted.Items);
        // After the restart the restored item keeps its Id, path and Paused state.
        Assert.Equal((items[0].Id, items[0].LocalPath, TransferState.Paused), (restored.Id, restored.LocalPath, restored.State));

        // Import reports one item. The copy gets an Id different from the restored item's, which
        // is how it is picked out of Items.
        Assert.Equal(1, await restarted.ImportQueueAsync(archive));
        var imported = restarted.Items.Single(i => i.Id != restored.Id);
        Assert.Equal((restored.LocalPath, restored.RemotePath, restored.SiteId), (imported.LocalPath, imported.RemotePath, imported.SiteId));
        await WaitForStateAsync(imported, TransferState.Completed);
        Assert.Equal(File.ReadAllBytes(items[0].LocalPath), File.ReadAllBytes(Remote("keep.txt")));
    }

    [Fact]
    public async Task A_synced_folder_compares_the_same_afterwards_both_ways()
    {
        var site = await SavedSiteAsync(ProtocolKind.Sftp);
        // Both local files and r.txt get the same fixed UTC time. a.txt and b.txt exist only
        // locally and r.txt only remotely.
        var old = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        foreach (var name in new[] { "a.txt", "b.txt" }) File.SetLastWriteTimeUtc(LocalFile("sync/" + name, 10), old);
        File.WriteAllText(Remote("r.txt"), "remote");
        File.SetLastWriteTimeUtc(Remote("r.txt"), old);
        var queue = await StartQueueAsync();
        await using var fs = await _servers.ConnectAsync(site);
        // Both sides are collected afresh on each call, so a comparison after the transfers sees
        // their results.
        async Task<ComparisonResult> CompareAsync(SyncDirection direction) => DirectoryComparison.Compare(
            DirectoryComparison.CollectLocal(_servers.Folder.File("sync")), await DirectoryComparison.CollectRemoteAsync(fs, _servers.RemoteFolder),
            new ComparisonOptions { Direction = direction }, _servers.Folder.File("sync"), _servers.RemoteFolder);

        foreach (var direction in new[] { SyncDirection.Upload, SyncDirection.Download })
        {
            var plan = TransferPlanner.CreateSyncPlan(await CompareAsync(direction), site, 1, _servers.Settings.Current);
            // Uploading plans a.txt and b.txt (2 items). Downloading afterwards plans only r.txt
            // (1 item), since the other two now match.
            Assert.Equal(direction == SyncDirection.Upload ? 2 : 1, plan.Transfers.Count);
            await queue.EnqueueAsync(plan.Transfers);
            foreach (var item in plan.Transfers) await WaitForStateAsync(item, TransferState.Completed);
        }

        // After both passes, every entry compares as Same.
        Assert.All((await CompareAsync(SyncDirection.Upload)).Entries, e => Assert.Equal(ComparisonState.Same, e.State));
    }

    [Fact]
    public async Task Copies_server_to_server_directly_between_ftp_sites_and_relayed_otherwise()
    {
        var ftp = await SavedSiteAsync(ProtocolKind.Ftp);
        var ftp2 = await SavedSiteAsync(ProtocolKind.Ftp, "UNDERFTP_TEST_FTP2_PORT");
        var sftp = await SavedSiteAsync(ProtocolKind.Sftp);
        // The source file is written straight into the shared remote folder, which both
        // destinations below also write into.
        File.WriteAllBytes(Remote("s2s.bin"), RemoteFileSystemTests.RandomBytes(100_000));
        var queue = await StartQueueAsync();
        await using var source = await _servers.ConnectAsync(ftp);
        // Both plans are built from the same listing of the first FTP site.
        var entries = (await source.ListAsync(_servers.RemoteFolder)).ToList();

        var direct = (await TransferPlanner.CreateServerToServerPlanAsync(source, ftp, entries, ftp2, _servers.RemoteFolder + "/fxp", 1, _servers.Settings.Current)).Single();
        var relayed = (await TransferPlanner.CreateServerToServerPlanAsync(source, ftp, entries, sftp, _servers.RemoteFolder + "/relay", 2, _servers.Settings.Current)).Single();
        await queue.EnqueueAsync([direct, relayed]);
        await WaitForStateAsync(direct, TransferState.Completed);
        await WaitForStateAsync(relayed, TransferState.Completed);

        // FTP to FTP is copied directly, while FTP to SFTP goes through a relay.
        Assert.Equal((false, true), (direct.Relayed, relayed.Relayed));
        Assert.Equal(File.ReadAllBytes(Remote("s2s.bin")), File.ReadAllBytes(Remote("fxp/s2s.bin")));
        Assert.Equal(File.ReadAllBytes(Remote("s2s.bin")), File.ReadAllBytes(Remote("relay/s2s.bin")));
        // The relay's LocalPath no longer exists once the copy has completed.
        Assert.False(File.Exists(relayed.LocalPath));
    }
}
