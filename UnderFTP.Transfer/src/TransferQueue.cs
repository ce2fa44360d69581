/*
 * Keeps a persistent, prioritized queue of file transfers (uploads, downloads and server-to-server
 * copies) and runs them in the background with queue-wide and per-site concurrency limits,
 * retries, stall detection, conflict handling, verification and bandwidth limiting. Public methods
 * change item state under _gate, save each changed item through the store without waiting, raise
 * events after leaving the lock and call Wake. SchedulerLoopAsync then moves Queued items to
 * Running and starts RunItemAsync for each one. RunItemAsync retries ExecuteAttemptAsync, which
 * takes the upload, download, direct or relayed server-to-server path. WatchdogLoopAsync cancels
 * jobs whose progress has stopped. InitializeAsync must run first, since it loads saved items and
 * starts both background loops.
 */
using System.Collections.Concurrent;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Transfer;

/// <summary>
/// Disposing stops the scheduler and watchdog loops and cancels every running job; see
/// DisposeAsync.
/// </summary>
public sealed class TransferQueue : IAsyncDisposable
{
    private readonly ITransferStore _store;
    private readonly ISiteRepository _sites;
    private readonly IRemoteFileSystemFactory _factory;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Optional; when null, Settings falls back to _fallbackSettings, so the queue runs on default
    /// settings.
    /// </summary>
    private readonly ISettingsService? _settingsService;
    /// <summary>
    /// Optional; without it no history is recorded and GetHistoryAsync returns an empty list.
    /// </summary>
    private readonly ITransferHistoryStore? _history;
    private readonly AppSettings _fallbackSettings = new();
    /// <summary>
    /// Guards _items, the token, flag and cache collections, the queue flags and most item state
    /// changes; events are raised only after leaving it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TransferItem> _items = [];
    /// <summary>
    /// Holds one source for each job that occupies a slot, from the moment the scheduler picks it
    /// until RunItemAsync finishes it. Its count is what MaxConcurrency limits, and a job waiting
    /// to retry keeps its entry.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _activeTokens = [];
    /// <summary>
    /// Set by Pause and PauseAll before a running job's token is canceled, so RunItemAsync's
    /// cancellation handler ends that job as Paused rather than Canceled.
    /// </summary>
    private readonly HashSet<Guid> _pauseRequested = [];
    private readonly HashSet<Guid> _cancelRequested = [];
    /// <summary>
    /// Set by the watchdog before it cancels a job, so RunItemAsync treats that cancellation as a
    /// stall to retry.
    /// </summary>
    private readonly HashSet<Guid> _stalled = [];
    /// <summary>
    /// Site profiles by id, reloaded by RefreshSiteCacheAsync; per-site concurrency and bandwidth
    /// limits are read from here and not from the repository.
    /// </summary>
    private readonly Dictionary<Guid, SiteProfile> _siteCache = [];
    /// <summary>
    /// One limiter per site that has its own bandwidth limit, created on first use by LimiterFor.
    /// </summary>
    private readonly Dictionary<Guid, BandwidthLimiter> _siteLimiters = [];
    /// <summary>
    /// Per-item byte counts and event timestamps, touched from progress callbacks without taking
    /// _gate.
    /// </summary>
    private readonly ConcurrentProgressState _progressState = new();
    /// <summary>
    /// Starts with no permits; each Wake adds one and the scheduler takes one per pass, so a wake
    /// that arrives while the scheduler is busy still causes another pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Lets only one store write run at a time; see PersistAsync.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Shared by every item whose site has no bandwidth limit of its own; starts at 0 and is set by
    /// ApplySettings.
    /// </summary>
    private readonly BandwidthLimiter _globalLimiter = new(0L);
    private Task? _scheduler;
    private Task? _watchdog;
    /// <summary>
    /// Overwritten in the constructor by ApplySettings.
    /// </summary>
    private int _maxConcurrency = 2;
    private bool _queuePaused;
    /// <summary>
    /// True once QueueCompleted has fired for the current idle period; cleared when items are added
    /// or a job starts.
    /// </summary>
    private bool _idleRaised;
    /// <summary>
    /// The policy from an apply-to-all answer, used in place of asking again while it is set.
    /// </summary>
    private ConflictPolicy? _askAllPolicy;
    /// <summary>
    /// Byte count over all jobs, changed with Interlocked from progress callbacks and sampled by
    /// GetBytesPerSecond.
    /// </summary>
    private long _totalTransferred;
    /// <summary>
    /// Counter value, time and rate at the last sample taken by GetBytesPerSecond.
    /// </summary>
    private long _lastSampleBytes;
    private double _lastSpeed;
    private DateTime _lastSampleAt = DateTime.UtcNow;

    public TransferQueue(
        ITransferStore store,
        ISiteRepository sites,
        IRemoteFileSystemFactory factory,
        IAppLogger logger,
        ISettingsService? settings = null,
        ITransferHistoryStore? history = null)
    {
        _store = store;
        _sites = sites;
        _factory = factory;
        _logger = logger;
        _settingsService = settings;
        _history = history;
        // Applies the settings at once, so MaxConcurrency and the global bandwidth limit are set
        // before any item is loaded.
        ApplySettings(settings?.Current ?? _fallbackSettings);
    }

    public event EventHandler<TransferItem>? ItemAdded;
    public event EventHandler<TransferItem>? ItemUpdated;
    public event EventHandler<Guid>? ItemRemoved;
    public event EventHandler? QueueChanged;
    /// <summary>
    /// Raised once each time the queue turns idle with every item in a finished state; see
    /// CheckIdle.
    /// </summary>
    public event EventHandler? QueueCompleted;

    /// <summary>Asks the user how to resolve a collision when the policy is Ask.</summary>
    public Func<ConflictRequest, CancellationToken, Task<ConflictResolution>>? ConflictResolver { get; set; }

    public IReadOnlyList<TransferItem> Items
    {
        // Returns a copied list taken under the lock; the items in it are the live objects the
        // queue keeps changing.
        get { lock (_gate) return [.. _items]; }
    }

    public bool IsPaused
    {
        // Reflects only the queue-wide pause set by PauseAll and cleared by ResumeAll, not the
        // state of single items.
        get { lock (_gate) return _queuePaused; }
    }

    public int MaxConcurrency
    {
        get => _maxConcurrency;
        set
        {
            // Values outside 1 to 16 are pulled in: 0 becomes 1 and 40 becomes 16.
            _maxConcurrency = Math.Clamp(value, 1, 16);
            // Wakes the scheduler so that added slots are filled right away.
            Wake();
        }
    }

    public bool HasActiveTransfers
    {
        // Counts only Queued and Running items.
        get { lock (_gate) return _items.Any(i => i.State is TransferState.Queued or TransferState.Running); }
    }

    /// <summary>
    /// Loads saved items, reloads site limits and starts the scheduler and watchdog; the rest of
    /// the queue depends on this having run once.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _store.InitializeAsync(cancellationToken).ConfigureAwait(false);
        var saved = await _store.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        await RefreshSiteCacheAsync(cancellationToken).ConfigureAwait(false);
        var settings = Settings;
        lock (_gate)
        {
            _items.AddRange(saved);
            foreach (var item in _items)
            {
                // Nothing is running right after a restart, so items saved as Running or Queued
                // are either queued again or paused, as AutoStartQueue says.
                if (item.State is TransferState.Running or TransferState.Queued)
                {
                    if (settings.AutoStartQueue)
                    {
                        item.State = TransferState.Queued;
                        item.Error = null;
                    }
                    else
                    {
                        item.State = TransferState.Paused;
                        // Error doubles as the status note shown for the item.
                        item.Error = "Restored after restart";
                    }
                }
            }
        }

        // Writes the states changed above back to the store; the saves are not awaited, so startup
        // does not wait on them.
        foreach (var item in saved.Where(i => i.State is TransferState.Queued or TransferState.Running))
            _ = PersistAsync(item);

        // Both loops start only after the saved items are in _items, so the first scheduler pass
        // sees them.
        _scheduler = Task.Run(SchedulerLoopAsync);
        _watchdog = Task.Run(WatchdogLoopAsync);
        // Without AutoStartQueue the scheduler waits on _wake until a later call such as
        // EnqueueAsync or Resume wakes it.
        if (settings.AutoStartQueue) Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task EnqueueAsync(IEnumerable<TransferItem> items, CancellationToken cancellationToken = default)
    {
        var added = new List<TransferItem>();
        var settings = Settings;
        lock (_gate)
        {
            foreach (var item in items)
            {
                // An item without its own retry count takes the settings' default.
                if (item.MaxRetries <= 0) item.MaxRetries = settings.MaxRetries;
                // Verification is only raised here, from None to Checksum or SizeOnly; a mode the
                // item already has is kept.
                if (item.Verification == TransferVerification.None && settings.VerifyTransfers)
                    item.Verification = settings.VerifyWithChecksum ? TransferVerification.Checksum : TransferVerification.SizeOnly;
                // A temporary upload file is used only when both the item and the settings allow
                // it.
                item.UseTempFile = item.UseTempFile && settings.UseTempUploads;
                item.State = TransferState.Queued;
                item.Error = null;
                item.CompletedUtc = null;
                item.RetryCount = 0;
                // An item without an order goes after all existing ones: with orders 1, 2 and 5 in
                // the list it gets 6.
                if (item.SortOrder <= 0) item.SortOrder = NextSortOrderLocked();
                _items.Add(item);
                added.Add(item);
                // Lets QueueCompleted fire again once this new work is done.
                _idleRaised = false;
            }
        }

        // Site limits are reloaded before the scheduler is woken, so a newly added site's limits
        // apply to its first job.
        await RefreshSiteCacheAsync(cancellationToken).ConfigureAwait(false);
        foreach (var item in added)
        {
            // Each item is stored before ItemAdded is raised for it.
            await _store.AddAsync(item, cancellationToken).ConfigureAwait(false);
            ItemAdded?.Invoke(this, item);
        }
        Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A running job is only asked to stop here: its token is canceled and RunItemAsync later marks
    /// it Paused. A queued job is paused at once, and other states are left alone.
    /// </summary>
    public void Pause(Guid id)
    {
        TransferItem? changed = null;
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            if (item.State == TransferState.Running)
            {
                _pauseRequested.Add(id);
                if (_activeTokens.TryGetValue(id, out var token))
                    try { token.Cancel(); } catch (ObjectDisposedException) { }
                // The item is still Running at this point; the update is raised before the job
                // actually stops.
                changed = item;
            }
            else if (item.State == TransferState.Queued)
            {
                item.State = TransferState.Paused;
                item.Error = "Paused";
                changed = item;
            }
        }
        if (changed is not null)
        {
            _ = PersistAsync(changed);
            ItemUpdated?.Invoke(this, changed);
            QueueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void PauseAll()
    {
        var changed = new List<TransferItem>();
        lock (_gate)
        {
            // The queue-wide flag keeps the scheduler from starting anything, items queued later
            // included, until ResumeAll.
            _queuePaused = true;
            foreach (var item in _items)
            {
                if (item.State == TransferState.Running)
                {
                    _pauseRequested.Add(item.Id);
                    if (_activeTokens.TryGetValue(item.Id, out var token))
                        try { token.Cancel(); } catch (ObjectDisposedException) { }
                    changed.Add(item);
                }
                else if (item.State == TransferState.Queued)
                {
                    item.State = TransferState.Paused;
                    item.Error = "Queue paused";
                    changed.Add(item);
                }
            }
        }
        foreach (var item in changed)
        {
            _ = PersistAsync(item);
            ItemUpdated?.Invoke(this, item);
        }
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ResumeAll()
    {
        var changed = new List<TransferItem>();
        lock (_gate)
        {
            // Only Paused items come back here; Failed, Canceled and Skipped ones need Resume or
            // RetryAllFailed.
            _queuePaused = false;
            foreach (var item in _items)
            {
                if (item.State == TransferState.Paused)
                {
                    item.State = TransferState.Queued;
                    item.Error = null;
                    item.CompletedUtc = null;
                    changed.Add(item);
                }
            }
        }
        foreach (var item in changed)
        {
            _ = PersistAsync(item);
            ItemUpdated?.Invoke(this, item);
        }
        Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Requeues one paused or finished item with RetryCount reset, so it gets the full number of
    /// attempts. It does not clear the queue-wide pause, so after PauseAll the item waits until
    /// ResumeAll.
    /// </summary>
    public void Resume(Guid id)
    {
        TransferItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            if (item.State is not (TransferState.Paused or TransferState.Failed or TransferState.Skipped or TransferState.Canceled)) return;
            item.State = TransferState.Queued;
            item.Error = null;
            item.CompletedUtc = null;
            item.RetryCount = 0;
        }
        _ = PersistAsync(item);
        ItemUpdated?.Invoke(this, item);
        Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RetryAllFailed()
    {
        var changed = new List<TransferItem>();
        lock (_gate)
        {
            // Failed, Canceled and Skipped items go back to Queued with a fresh retry count;
            // Paused ones are left as they are.
            foreach (var item in _items.Where(i => i.State is TransferState.Failed or TransferState.Canceled or TransferState.Skipped))
            {
                item.State = TransferState.Queued;
                item.Error = null;
                item.CompletedUtc = null;
                item.RetryCount = 0;
                changed.Add(item);
            }
        }
        foreach (var item in changed)
        {
            _ = PersistAsync(item);
            ItemUpdated?.Invoke(this, item);
        }
        Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A running job is canceled through its token and reaches its final state in RunItemAsync; an
    /// item in any other state, a finished one included, becomes Canceled at once.
    /// </summary>
    public void Cancel(Guid id)
    {
        TransferItem? changed = null;
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            if (item.State == TransferState.Running)
            {
                _cancelRequested.Add(id);
                if (_activeTokens.TryGetValue(id, out var token))
                    try { token.Cancel(); } catch (ObjectDisposedException) { }
            }
            else
            {
                item.State = TransferState.Canceled;
                item.Error = "Canceled";
                item.CompletedUtc = DateTime.UtcNow;
                changed = item;
            }
        }
        if (changed is not null)
        {
            _ = PersistAsync(changed);
            ItemUpdated?.Invoke(this, changed);
            QueueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The item leaves _items at once, even while its job is still stopping; the store row is then
    /// deleted and ItemRemoved raised.
    /// </summary>
    public async Task RemoveAsync(Guid id)
    {
        lock (_gate)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            if (item.State == TransferState.Running)
            {
                _cancelRequested.Add(id);
                if (_activeTokens.TryGetValue(id, out var token))
                    try { token.Cancel(); } catch (ObjectDisposedException) { }
            }
            _items.Remove(item);
        }
        await _store.DeleteAsync(id).ConfigureAwait(false);
        ItemRemoved?.Invoke(this, id);
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes Completed, Canceled and Skipped items from memory, keeping Failed ones so they can
    /// be retried; the store clears its own rows by its own rule.
    /// </summary>
    public async Task ClearCompletedAsync()
    {
        List<Guid> completed;
        lock (_gate)
        {
            completed = _items.Where(i => i.State is TransferState.Completed or TransferState.Canceled or TransferState.Skipped)
                .Select(i => i.Id).ToList();
            _items.RemoveAll(i => completed.Contains(i.Id));
        }
        await _store.ClearCompletedAsync().ConfigureAwait(false);
        foreach (var id in completed) ItemRemoved?.Invoke(this, id);
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each moves the item one step in the order the scheduler uses; see Move.
    /// </summary>
    public void MoveUp(Guid id) => Move(id, -1);
    public void MoveDown(Guid id) => Move(id, 1);

    /// <summary>
    /// Priority is sorted before SortOrder when the scheduler picks, so the change counts at the
    /// next pick, which Wake brings about now.
    /// </summary>
    public void SetPriority(Guid id, TransferPriority priority)
    {
        TransferItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            item.Priority = priority;
        }
        _ = PersistAsync(item);
        ItemUpdated?.Invoke(this, item);
        Wake();
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Later conflict checks and resume decisions read item.Conflict; the scheduler is not woken
    /// because its pick order does not use it.
    /// </summary>
    public void SetConflictPolicy(Guid id, ConflictPolicy policy)
    {
        TransferItem? item;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            item.Conflict = policy;
        }
        _ = PersistAsync(item);
        ItemUpdated?.Invoke(this, item);
    }

    /// <summary>
    /// Can be called again whenever the settings change.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        // Goes through the property setter, so the value is clamped and the scheduler woken.
        MaxConcurrency = settings.MaxConcurrentTransfers;
        // Kilobytes per second become bytes per second: 500 gives 512,000. Zero or a negative
        // setting gives 0.
        _globalLimiter.BytesPerSecond = settings.BandwidthLimitKBps > 0 ? settings.BandwidthLimitKBps * 1024L : 0;
        lock (_gate)
        {
            // Only items without their own retry count take the new default; items that have one
            // keep it.
            foreach (var item in _items)
                if (item.MaxRetries <= 0)
                    item.MaxRetries = settings.MaxRetries;
        }
    }

    public async Task ExportQueueAsync(string path, string name, CancellationToken cancellationToken = default)
    {
        // Exports a snapshot of the items as they stand now, whatever their state.
        var archive = TransferQueueArchiveSerializer.FromItems(Items, name);
        await TransferQueueArchiveSerializer.SaveAsync(path, archive, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads an archive, numbers its items after the current highest SortOrder and adds them
    /// through EnqueueAsync like any other addition; returns how many were read.
    /// </summary>
    public async Task<int> ImportQueueAsync(string path, CancellationToken cancellationToken = default)
    {
        var archive = await TransferQueueArchiveSerializer.LoadAsync(path, cancellationToken).ConfigureAwait(false);
        int start;
        // Same rule as NextSortOrderLocked: with a highest order of 7, the imported items start at
        // 8.
        lock (_gate) start = _items.Count == 0 ? 1 : _items.Max(i => i.SortOrder) + 1;
        var items = TransferQueueArchiveSerializer.ToItems(archive, start);
        await EnqueueAsync(items, cancellationToken).ConfigureAwait(false);
        return items.Count;
    }

    public async Task<IReadOnlyList<TransferHistoryEntry>> GetHistoryAsync(int limit = 500, CancellationToken cancellationToken = default)
    {
        if (_history is null) return [];
        return await _history.GetHistoryAsync(limit, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the combined rate of all jobs, measured as the byte increase since the last sample
    /// divided by the time between them.
    /// </summary>
    public double GetBytesPerSecond()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var seconds = (now - _lastSampleAt).TotalSeconds;
            // Samples at most every half second; calls in between return the last rate. Example:
            // 1,000,000 bytes more after 0.5 s gives 2,000,000 bytes per second.
            if (seconds >= 0.5)
            {
                var delta = Interlocked.Read(ref _totalTransferred) - _lastSampleBytes;
                _lastSpeed = Math.Max(0, delta / seconds);
                _lastSampleBytes = Interlocked.Read(ref _totalTransferred);
                _lastSampleAt = now;
            }
            return _lastSpeed;
        }
    }

    /// <summary>
    /// Read fresh on each use, so changed settings reach the next attempt without a restart.
    /// </summary>
    private AppSettings Settings => _settingsService?.Current ?? _fallbackSettings;

    /// <summary>
    /// Moves the item by delta places in the order the scheduler uses, then renumbers SortOrder to
    /// match.
    /// </summary>
    private void Move(Guid id, int delta)
    {
        var changed = new List<TransferItem>();
        lock (_gate)
        {
            // Same ordering as the scheduler's pick, so a move matches what runs next.
            var ordered = _items.OrderByDescending(i => i.Priority).ThenBy(i => i.SortOrder).ThenBy(i => i.CreatedUtc).ToList();
            var index = ordered.FindIndex(i => i.Id == id);
            if (index < 0) return;
            var target = index + delta;
            // A move past either end changes nothing.
            if (target < 0 || target >= ordered.Count) return;
            var item = ordered[index];
            ordered.RemoveAt(index);
            ordered.Insert(target, item);
            // Renumbers the whole list from 0 and saves only items whose number changed. Priority
            // is still sorted first, so the new numbers decide order only among items of equal
            // priority.
            for (var i = 0; i < ordered.Count; i++)
            {
                if (ordered[i].SortOrder != i)
                {
                    ordered[i].SortOrder = i;
                    changed.Add(ordered[i]);
                }
            }
        }
        foreach (var item in changed)
        {
            _ = PersistAsync(item);
            ItemUpdated?.Invoke(this, item);
        }
        QueueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Must run under _gate. Returns 1 for an empty list, else one past the highest order: orders
    /// 0, 3 and 4 give 5.
    /// </summary>
    private int NextSortOrderLocked() => _items.Count == 0 ? 1 : _items.Max(i => i.SortOrder) + 1;

    /// <summary>
    /// Adds a permit to _wake while fewer than 8 are waiting; more are not needed because each
    /// scheduler pass keeps starting jobs until none can start.
    /// </summary>
    private void Wake()
    {
        try
        {
            if (_wake.CurrentCount < 8) _wake.Release();
        }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Reloads every site into _siteCache; when the repository call fails, a warning is logged and
    /// the old cache stays as it was.
    /// </summary>
    private async Task RefreshSiteCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            var sites = await _sites.GetAllAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                _siteCache.Clear();
                foreach (var site in sites) _siteCache[site.Id] = site;
            }
        }
        catch (Exception ex) { _logger.Warn("Could not refresh site limits: " + ex.Message); }
    }

    /// <summary>
    /// Returns null for a site that is not in the cache.
    /// </summary>
    private SiteProfile? CachedSite(Guid id)
    {
        lock (_gate) return _siteCache.TryGetValue(id, out var site) ? site : null;
    }

    /// <summary>
    /// Picks the limiter for an item: its site's own limiter when the site has a positive limit,
    /// else the global one. Example: a site limit of 256 KB/s gives 262,144 bytes per second.
    /// </summary>
    private BandwidthLimiter LimiterFor(TransferItem item)
    {
        var site = CachedSite(item.SiteId);
        // The comparison is false when site is null, so an item of an unknown site uses the global
        // limiter.
        var limit = site?.BandwidthLimitKBps > 0 ? site.BandwidthLimitKBps * 1024L : 0;
        if (limit <= 0) return _globalLimiter;
        lock (_gate)
        {
            if (!_siteLimiters.TryGetValue(item.SiteId, out var limiter))
            {
                limiter = new BandwidthLimiter(limit);
                _siteLimiters[item.SiteId] = limiter;
            }
            // The rate is set again on every call, so a changed site limit applies from the next
            // progress report once the cache has been reloaded.
            limiter.BytesPerSecond = limit;
            return limiter;
        }
    }

    /// <summary>
    /// Waits for a wake, then starts jobs one at a time until the queue is paused, all slots are
    /// taken or no queued item may start; ends when _shutdown is canceled.
    /// </summary>
    private async Task SchedulerLoopAsync()
    {
        var token = _shutdown.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await _wake.WaitAsync(token).ConfigureAwait(false);
                while (!token.IsCancellationRequested)
                {
                    Guid? next;
                    lock (_gate)
                    {
                        next = null;
                        // Nothing starts while the queue is paused or every global slot is in use.
                        if (!_queuePaused && _activeTokens.Count < _maxConcurrency)
                        {
                            // Counts running jobs per site from the items that hold a slot; a job
                            // whose item has been removed no longer counts.
                            var activePerSite = _activeTokens.Keys.Select(id => _items.FirstOrDefault(i => i.Id == id))
                                .Where(i => i is not null).GroupBy(i => i!.SiteId).ToDictionary(g => g.Key, g => g.Count());
                            // Takes the first queued item not already holding a slot, by highest
                            // priority, then SortOrder, then creation time, whose site still has
                            // room.
                            var item = _items
                                .Where(i => i.State == TransferState.Queued && !_activeTokens.ContainsKey(i.Id))
                                .OrderByDescending(i => i.Priority)
                                .ThenBy(i => i.SortOrder)
                                .ThenBy(i => i.CreatedUtc)
                                .FirstOrDefault(i =>
                                {
                                    var site = CachedSite(i.SiteId);
                                    // A site's own positive limit replaces the global one: with a
                                    // global limit of 2, a site limit of 1 and one job running on
                                    // that site, its next item is passed over for another site's
                                    // item.
                                    var max = site?.MaxConcurrentTransfers > 0 ? site.MaxConcurrentTransfers : _maxConcurrency;
                                    activePerSite.TryGetValue(i.SiteId, out var running);
                                    return running < max;
                                });
                            if (item is not null)
                            {
                                // The job holds its slot from here: its source enters
                                // _activeTokens before the lock is released, so the next pass
                                // already counts it.
                                var cancellation = new CancellationTokenSource();
                                _activeTokens[item.Id] = cancellation;
                                item.State = TransferState.Running;
                                item.Error = null;
                                item.CompletedUtc = null;
                                item.LastAttemptUtc = DateTime.UtcNow;
                                item.LastProgressUtc = DateTime.UtcNow;
                                item.StartedUtc ??= DateTime.UtcNow;
                                _idleRaised = false;
                                next = item.Id;
                            }
                        }
                    }
                    if (next is null) break;
                    // Runs the job on the thread pool without awaiting it, so the loop can start
                    // the next one.
                    _ = Task.Run(() => RunItemAsync(next.Value));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Every 5 seconds, cancels running jobs that have reported no progress for
    /// StallTimeoutSeconds; a timeout of 0 or less turns the check off.
    /// </summary>
    private async Task WatchdogLoopAsync()
    {
        var token = _shutdown.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                var settings = Settings;
                if (settings.StallTimeoutSeconds <= 0) continue;
                var now = DateTime.UtcNow;
                var stalled = new List<Guid>();
                lock (_gate)
                {
                    foreach (var id in _activeTokens.Keys)
                    {
                        var item = _items.FirstOrDefault(i => i.Id == id);
                        if (item is null || item.State != TransferState.Running) continue;
                        // Uses the latest progress time, else the start or attempt time. With a
                        // 60-second timeout, a job last reporting 75 seconds ago counts as
                        // stalled.
                        var last = item.LastProgressUtc ?? item.StartedUtc ?? item.LastAttemptUtc ?? now;
                        if ((now - last).TotalSeconds >= settings.StallTimeoutSeconds)
                        {
                            // Flagged before its token is canceled, so RunItemAsync retries it
                            // rather than ending it as Canceled.
                            _stalled.Add(id);
                            stalled.Add(id);
                        }
                    }
                }
                foreach (var id in stalled)
                {
                    if (_activeTokens.TryGetValue(id, out var cancellation))
                    {
                        _logger.Warn($"Transfer stalled; resetting connection for job {id:D}.");
                        try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs one job to its final state: repeats attempts while retries remain, tells pause, stall
    /// and other cancellation apart, and frees the job's slot when it ends.
    /// </summary>
    private async Task RunItemAsync(Guid id)
    {
        CancellationToken token;
        TransferItem item;
        var settings = Settings;
        lock (_gate)
        {
            item = _items.FirstOrDefault(i => i.Id == id)!;
            // A job whose item was removed or whose slot is gone before it starts does nothing.
            if (item is null || !_activeTokens.TryGetValue(id, out var source)) return;
            token = source.Token;
        }

        // Attempts allowed are the settings' MaxRetries plus one, and a negative value counts as
        // 0. Example: MaxRetries 3 allows attempts 1 to 4, and a failure of attempt 4 is final.
        var maxRetries = Math.Max(0, settings.MaxRetries);
        // Counting goes on from RetryCount, which EnqueueAsync, Resume and RetryAllFailed reset to
        // 0; items restored by InitializeAsync keep their saved count.
        var attempt = item.RetryCount;
        while (true)
        {
            attempt++;
            lock (_gate)
            {
                item.RetryCount = attempt;
                item.LastAttemptUtc = item.LastProgressUtc = DateTime.UtcNow;
                // A retry runs again as Running, so progress, the stall check, Pause and Cancel reach it.
                item.State = TransferState.Running;
                item.Error = null;
            }
            ItemUpdated?.Invoke(this, item);
            _logger.Info($"Transfer attempt {attempt}/{maxRetries + 1}: {item.FileName}");
            try
            {
                await ExecuteAttemptAsync(item, token).ConfigureAwait(false);
                _logger.Info($"Transfer complete: {item.FileName}");
                item.Verification = ResolveVerification(item, settings);
                // An attempt that ended in SkipAsync has already set Skipped, which is kept rather
                // than turned into Completed.
                if (item.State != TransferState.Skipped) SetTerminal(item, TransferState.Completed, null);
                // Frees the job's progress bookkeeping and its slot before the history entry is
                // written and idle is checked.
                _progressState.Remove(id);
                lock (_gate) { _activeTokens.Remove(id); }
                _ = RecordHistoryAsync(item);
                CheckIdle();
                return;
            }
            catch (OperationCanceledException)
            {
                // A pause request wins over a stall flag and ends the job as Paused, keeping any
                // partial data for a later resume.
                if (_pauseRequested.Remove(id))
                {
                    SetTerminal(item, TransferState.Paused, "Paused by user.");
                    _progressState.Remove(id);
                    lock (_gate) { _activeTokens.Remove(id); }
                    _ = RecordHistoryAsync(item);
                    Wake();
                    return;
                }
                // A stall reset retries like any other error, under a new source in place of the
                // one that the watchdog canceled.
                if (_stalled.Remove(id))
                {
                    // Stalls use the same budget as other errors: with MaxRetries 2, stalls on
                    // attempts 1 and 2 are retried and a stall on attempt 3 fails the job.
                    if (attempt <= maxRetries)
                    {
                        lock (_gate)
                        {
                            item.State = TransferState.Retrying;
                            item.Error = "Stalled; retrying";
                            // The canceled source is replaced because its token would cancel the
                            // next attempt at once; Pause and Cancel then find the new one.
                            var source = _activeTokens[id] = new CancellationTokenSource();
                            token = source.Token;
                        }
                        ItemUpdated?.Invoke(this, item);
                        // Cancellation of this wait is ignored and the loop goes on to the next
                        // attempt.
                        try { await Task.Delay(RetryDelay(attempt), token).ConfigureAwait(false); } catch (OperationCanceledException) { }
                        continue;
                    }
                    SetTerminal(item, TransferState.Failed, "Transfer stalled and all retries were exhausted.");
                    _progressState.Remove(id);
                    lock (_gate) { _activeTokens.Remove(id); }
                    _ = RecordHistoryAsync(item);
                    Wake();
                    return;
                }
                // Any other cancellation ends the job as Canceled, and its temporary files are
                // removed.
                SetTerminal(item, TransferState.Canceled, "Canceled by user.");
                _progressState.Remove(id);
                lock (_gate) { _activeTokens.Remove(id); }
                _ = RecordHistoryAsync(item);
                await CleanupTemporaryAsync(item).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (IsFatal(ex))
            {
                // These errors end the job at the first failure, with no retries.
                _logger.Error($"Transfer failed permanently: {item.FileName}", ex);
                SetTerminal(item, TransferState.Failed, ex.Message);
                _progressState.Remove(id);
                lock (_gate) { _activeTokens.Remove(id); }
                _ = RecordHistoryAsync(item);
                CheckIdle();
                return;
            }
            catch (Exception ex)
            {
                // Errors that are not fatal are retried with a growing delay while attempts
                // remain. The job keeps its place in _activeTokens, and so its slot, during the wait.
                if (attempt > maxRetries)
                {
                    _logger.Error($"Transfer failed after {attempt} attempts: {item.FileName}", ex);
                    SetTerminal(item, TransferState.Failed, ex.Message);
                    _progressState.Remove(id);
                    lock (_gate) { _activeTokens.Remove(id); }
                    _ = RecordHistoryAsync(item);
                    CheckIdle();
                    return;
                }
                // The wait doubles with each failure; see RetryDelay.
                var delay = RetryDelay(attempt);
                _logger.Warn($"Transfer attempt {attempt} failed: {item.FileName} — {ex.Message}. Retrying in {delay.TotalSeconds:0}s.");
                lock (_gate)
                {
                    item.State = TransferState.Retrying;
                    item.Error = $"Retry {attempt} of {maxRetries}: {ex.Message}";
                }
                ItemUpdated?.Invoke(this, item);
                // Cancellation of this wait is ignored and the loop goes on to the next attempt.
                try { await Task.Delay(delay, token).ConfigureAwait(false); } catch (OperationCanceledException) { }
                // From the second failure on, a partial temporary file (the remote upload part or
                // the local relay copy) is removed, so the next attempt starts over; after the
                // first failure it is kept and can be resumed from.
                if (attempt > 1)
                    await CleanupTemporaryAsync(item).ConfigureAwait(false);

                // Progress returns to 0 before the next attempt. Because the transfer paths read
                // Transferred above 0 as earlier progress, after this reset only a Resume policy
                // or a temporary file lets the next attempt continue where this one stopped.
                if (item.Transferred > 0 || item.SourceTransferred > 0)
                {
                    lock (_gate)
                    {
                        item.Transferred = 0;
                        item.SourceTransferred = 0;
                    }
                    ItemUpdated?.Invoke(this, item);
                }
                continue;
            }
            finally
            {
                // Runs after every attempt, those that retry included, so idle is checked and the
                // scheduler woken each time.
                CheckIdle();
                // A freed slot goes to the next queued job.
                Wake();
            }
        }
    }

    /// <summary>
    /// Base delay is RetryDelaySeconds clamped to 1–300, doubled for each attempt after the first
    /// and capped at 300 s. With a base of 5, attempts 1, 2 and 3 wait 5, 10 and 20 s; a base of
    /// 100 on attempt 3 gives 400, cut to 300.
    /// </summary>
    private TimeSpan RetryDelay(int attempt)
    {
        var baseSeconds = Math.Clamp(Settings.RetryDelaySeconds, 1, 300);
        return TimeSpan.FromSeconds(Math.Min(300, baseSeconds * Math.Pow(2, Math.Max(0, attempt - 1))));
    }

    /// <summary>
    /// These exception types end a job without retries; every other error that is not a
    /// cancellation is retried. ArgumentException also covers types derived from it, such as
    /// ArgumentNullException.
    /// </summary>
    private static bool IsFatal(Exception ex) =>
        ex is RemoteAuthenticationException
            or FileNotFoundException
            or DirectoryNotFoundException
            or UnauthorizedAccessException
            or NotSupportedException
            or ArgumentException
            or System.Security.Authentication.AuthenticationException;

    /// <summary>
    /// Opens a new connection for each attempt from the saved site, runs the transfer for the
    /// item's direction and disposes the connection whatever the outcome.
    /// </summary>
    private async Task ExecuteAttemptAsync(TransferItem item, CancellationToken token)
    {
        var settings = Settings;
        // A server-to-server item's own connection is its destination; the source is opened below.
        var siteId = item.Direction == TransferDirection.ServerToServer ? item.DestinationSiteId!.Value : item.SiteId;
        // A deleted site raises InvalidOperationException, which IsFatal does not list, so the job
        // is retried until its attempts run out.
        var site = await _sites.GetAsync(siteId, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The saved site for this transfer no longer exists.");
        var fileSystem = _factory.Create(site);
        try
        {
            await fileSystem.ConnectAsync(token).ConfigureAwait(false);
            switch (item.Direction)
            {
                case TransferDirection.Upload:
                    await ExecuteUploadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
                    break;
                case TransferDirection.Download:
                    await ExecuteDownloadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
                    break;
                case TransferDirection.ServerToServer:
                    await ExecuteServerToServerAsync(item, fileSystem, settings, token).ConfigureAwait(false);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported transfer direction {item.Direction}.");
            }
        }
        finally
        {
            await fileSystem.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uploads one local file: creates parent folders, settles any conflict, chooses a resume
    /// offset, sends the data, checks the size, moves a temporary file into place and verifies.
    /// </summary>
    private async Task ExecuteUploadAsync(TransferItem item, IRemoteFileSystem fileSystem, AppSettings settings, CancellationToken token)
    {
        if (!File.Exists(item.LocalPath))
            throw new FileNotFoundException("The local file no longer exists.", item.LocalPath);

        // The size is read from the local file again on each attempt.
        var localLength = new FileInfo(item.LocalPath).Length;
        item.Size = localLength;
        var target = RemotePath.Normalize(item.RemotePath);
        // Parent folders are created before the destination is looked up.
        await EnsureRemoteDirectoriesAsync(fileSystem, RemotePath.Parent(target), token).ConfigureAwait(false);

        var destination = await TryGetEntryAsync(fileSystem, target, token).ConfigureAwait(false);
        var facts = new ConflictFacts
        {
            DestinationPath = target,
            SourcePath = item.LocalPath,
            DestinationExists = destination is not null,
            SourceSize = localLength,
            DestinationSize = destination?.Size ?? 0,
            SourceModified = File.GetLastWriteTimeUtc(item.LocalPath),
            DestinationModified = destination?.Modified,
            IsRemoteDestination = true,
            CanResume = destination is not null && destination.Size > 0 && destination.Size < localLength
        };
        var resolution = await ResolveConflictAsync(item, fileSystem, facts, target, true, token).ConfigureAwait(false);
        if (resolution.Action == ConflictAction.Skip)
        {
            await SkipAsync(item, resolution.Reason).ConfigureAwait(false);
            return;
        }
        // The resolved path may be a renamed one; it is stored on the item so verification and
        // later attempts use it.
        target = resolution.Path;
        item.RemotePath = target;

        var useTemp = item.UseTempFile && settings.UseTempUploads;
        var uploadPath = useTemp ? TemporaryRemotePath(target) : target;
        var existing = await TryGetEntryAsync(fileSystem, uploadPath, token).ConfigureAwait(false);
        var existingLength = existing?.Size ?? 0L;
        long offset;
        if (useTemp)
        {
            // A temporary file longer than the local file cannot be part of it, so it is deleted
            // and the upload starts at 0.
            if (existingLength > localLength) { await TryDeleteFileAsync(fileSystem, uploadPath, token).ConfigureAwait(false); existingLength = 0; }
            offset = Math.Min(existingLength, localLength);
        }
        else if (item.Conflict == ConflictPolicy.Resume || (item.Transferred > 0 && existingLength == item.Transferred))
        {
            // A remote file longer than the local one is not resumed; the upload starts at 0.
            offset = existingLength > localLength ? 0 : existingLength;
        }
        else
        {
            offset = 0L;
        }

        // Nothing is left to send, as with a 1,000-byte file and an offset of 1,000. An empty
        // local file never takes this path.
        if (localLength > 0 && offset >= localLength)
        {
            item.Transferred = localLength;
            if (useTemp) await ReplaceRemoteAsync(fileSystem, uploadPath, target, token).ConfigureAwait(false);
            await VerifyUploadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
            SetTerminal(item, TransferState.Completed, null);
            return;
        }

        item.Transferred = offset;
        item.LastProgressUtc = DateTime.UtcNow;
        ItemUpdated?.Invoke(this, item);
        // The limiter is looked up on each report, so a site limit changed during the upload
        // applies at once.
        var progress = new DelegateProgress(total => OnProgress(item, total, LimiterFor(item), token));
        await fileSystem.UploadAsync(item.LocalPath, uploadPath, offset, progress, token).ConfigureAwait(false);

        // An unreadable size comes back as -1, which never matches, so the attempt fails and may
        // be retried.
        var remoteSize = await GetSizeSafeAsync(fileSystem, uploadPath, token).ConfigureAwait(false);
        if (remoteSize != localLength)
            throw new IOException($"Upload verification failed for '{target}': expected {localLength} bytes but the server reports {remoteSize}.");
        if (useTemp)
            await ReplaceRemoteAsync(fileSystem, uploadPath, target, token).ConfigureAwait(false);
        item.Transferred = localLength;
        await VerifyUploadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
        // The remote file takes the local file's time, so a later comparison finds them the same;
        // a server that refuses keeps its own time.
        await fileSystem.SetModifiedTimeAsync(target, File.GetLastWriteTimeUtc(item.LocalPath), token).ConfigureAwait(false);
        SetTerminal(item, TransferState.Completed, null);
    }

    /// <summary>
    /// Downloads one remote file: checks that it is a file, creates the local folder, settles any
    /// conflict, chooses a resume offset, receives the data, checks the length and verifies.
    /// </summary>
    private async Task ExecuteDownloadAsync(TransferItem item, IRemoteFileSystem fileSystem, AppSettings settings, CancellationToken token)
    {
        var source = RemotePath.Normalize(item.RemotePath);
        var entry = await fileSystem.GetEntryAsync(source, token).ConfigureAwait(false)
            ?? throw new FileNotFoundException("The remote file no longer exists.", source);
        if (entry.IsDirectory) throw new IOException($"'{source}' is a remote directory, not a file.");
        item.Size = entry.Size;
        var targetPath = item.LocalPath;
        var directory = Path.GetDirectoryName(targetPath);
        // A path with no folder part gives an empty name, and then no folder is created.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var localExists = File.Exists(targetPath);
        var existing = localExists ? new FileInfo(targetPath).Length : 0L;
        var facts = new ConflictFacts
        {
            DestinationPath = targetPath,
            SourcePath = source,
            DestinationExists = localExists,
            SourceSize = entry.Size,
            DestinationSize = existing,
            SourceModified = entry.Modified,
            DestinationModified = localExists ? File.GetLastWriteTimeUtc(targetPath) : null,
            IsRemoteDestination = false,
            CanResume = localExists && existing > 0 && existing < entry.Size
        };
        var resolution = await ResolveConflictAsync(item, fileSystem, facts, targetPath, false, token).ConfigureAwait(false);
        if (resolution.Action == ConflictAction.Skip)
        {
            await SkipAsync(item, resolution.Reason).ConfigureAwait(false);
            return;
        }
        targetPath = resolution.Path;
        item.LocalPath = targetPath;

        var offset = 0L;
        // Resumes under a Resume policy or after earlier progress, from the current local length:
        // remote 8,000 and local 5,000 give offset 5,000. A local file longer than the remote one
        // restarts at 0.
        if (item.Conflict == ConflictPolicy.Resume || item.Transferred > 0)
        {
            var currentExists = File.Exists(targetPath);
            var currentLength = currentExists ? new FileInfo(targetPath).Length : 0L;
            offset = currentLength <= entry.Size ? currentLength : 0L;
        }
        // The local copy is already complete, so only verification runs.
        if (entry.Size > 0 && offset >= entry.Size)
        {
            item.Transferred = entry.Size;
            await VerifyDownloadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
            SetTerminal(item, TransferState.Completed, null);
            return;
        }
        item.Transferred = offset;
        item.LastProgressUtc = DateTime.UtcNow;
        ItemUpdated?.Invoke(this, item);
        var progress = new DelegateProgress(total => OnProgress(item, total, LimiterFor(item), token));
        await fileSystem.DownloadAsync(source, targetPath, offset, progress, token).ConfigureAwait(false);
        // The length on disk must match the remote size exactly, or the attempt fails.
        var actual = new FileInfo(targetPath).Length;
        if (actual != entry.Size)
            throw new IOException($"Download verification failed for '{source}': expected {entry.Size} bytes but received {actual}.");

        item.Transferred = entry.Size;
        await VerifyDownloadAsync(item, fileSystem, settings, token).ConfigureAwait(false);
        // The local copy takes the remote file's time when the server gave one; a time without a
        // kind counts as UTC, as the comparison reads it.
        if (entry.Modified is { } modified) File.SetLastWriteTimeUtc(targetPath, modified);
        SetTerminal(item, TransferState.Completed, null);
    }

    /// <summary>
    /// destination is the connection ExecuteAttemptAsync opened; the source connection is opened
    /// here and disposed in the finally block.
    /// </summary>
    private async Task ExecuteServerToServerAsync(
        TransferItem item,
        IRemoteFileSystem destination,
        AppSettings settings,
        CancellationToken token)
    {
        var source = await _sites.GetAsync(item.SiteId, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The source site for this server-to-server transfer no longer exists.");
        var sourceFileSystem = _factory.Create(source);
        try
        {
            await sourceFileSystem.ConnectAsync(token).ConfigureAwait(false);
            var sourcePath = RemotePath.Normalize(item.RemotePath);
            var entry = await sourceFileSystem.GetEntryAsync(sourcePath, token).ConfigureAwait(false)
                ?? throw new FileNotFoundException("The remote source file no longer exists.", sourcePath);
            if (entry.IsDirectory) throw new IOException($"'{sourcePath}' is a remote directory, not a file.");
            item.Size = entry.Size;

            // A missing DestinationPath is normalized from an empty string.
            var target = RemotePath.Normalize(item.DestinationPath ?? string.Empty);
            var destinationEntry = await TryGetEntryAsync(destination, target, token).ConfigureAwait(false);
            var facts = new ConflictFacts
            {
                DestinationPath = target,
                SourcePath = $"{item.SiteName}:{sourcePath}",
                DestinationExists = destinationEntry is not null,
                SourceSize = entry.Size,
                DestinationSize = destinationEntry?.Size ?? 0,
                SourceModified = entry.Modified,
                DestinationModified = destinationEntry?.Modified,
                IsRemoteDestination = true,
                CanResume = destinationEntry is not null && destinationEntry.Size > 0 && destinationEntry.Size < entry.Size
            };
            var resolution = await ResolveConflictAsync(item, destination, facts, target, true, token).ConfigureAwait(false);
            if (resolution.Action == ConflictAction.Skip)
            {
                await SkipAsync(item, resolution.Reason).ConfigureAwait(false);
                return;
            }
            target = resolution.Path;
            // The resolved path may be a renamed one; it is stored on the item so later steps and
            // attempts use it.
            item.DestinationPath = target;

            // If the source cannot send directly to the destination, the file is relayed through a local copy.
            if (!settings.AllowDirectFxp || sourceFileSystem is not IFxpSourceFileSystem fxp || !fxp.CanFxpTo(destination))
            {
                await RelayServerToServerAsync(item, sourceFileSystem, sourcePath, destination, target, settings, token).ConfigureAwait(false);
                return;
            }

            // Looks at the destination again, now at the resolved path.
            var destinationExisting = (await TryGetEntryAsync(destination, target, token).ConfigureAwait(false))?.Size ?? 0L;
            // A destination longer than the source cannot be part of it, so it is deleted and the
            // copy starts at 0.
            if (destinationExisting > item.Size)
            {
                await TryDeleteFileAsync(destination, target, token).ConfigureAwait(false);
                destinationExisting = 0;
            }
            // The direct copy resumes only under a Resume policy or after earlier progress, and
            // never beyond the source size.
            var destinationOffset = item.Conflict == ConflictPolicy.Resume || item.Transferred > 0
                ? Math.Min(destinationExisting, item.Size)
                : 0L;
            if (item.Size > 0 && destinationOffset >= item.Size)
            {
                item.Transferred = item.Size;
                await VerifyServerToServerAsync(item, sourceFileSystem, sourcePath, destination, target, settings, token).ConfigureAwait(false);
                SetTerminal(item, TransferState.Completed, null);
                return;
            }

            item.Transferred = destinationOffset;
            // A direct copy has no separate source phase, so the source side is shown as complete.
            item.SourceTransferred = item.Size;
            item.LastProgressUtc = DateTime.UtcNow;
            ItemUpdated?.Invoke(this, item);
            await fxp.TransferFileFxpAsync(sourcePath, destination, target, destinationOffset, true,
                    new DelegateProgress(total => OnProgress(item, total, LimiterFor(item), token)),
                    token)
                .ConfigureAwait(false);
            item.Transferred = item.Size;

            // An unreadable size comes back as -1, which never matches, so the attempt fails.
            var actual = await GetSizeSafeAsync(destination, target, token).ConfigureAwait(false);
            if (actual != entry.Size)
                throw new IOException($"Destination size verification failed for '{target}': expected {entry.Size} but found {actual}.");

            await VerifyServerToServerAsync(item, sourceFileSystem, sourcePath, destination, target, settings, token).ConfigureAwait(false);
            SetTerminal(item, TransferState.Completed, null);
        }
        finally
        {
            await sourceFileSystem.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies between two servers through a local file in two phases: the source is downloaded to a
    /// temporary local copy, which is then uploaded to the destination and deleted after
    /// verification.
    /// </summary>
    private async Task RelayServerToServerAsync(
        TransferItem item,
        IRemoteFileSystem source,
        string sourcePath,
        IRemoteFileSystem destination,
        string target,
        AppSettings settings,
        CancellationToken token)
    {
        // Marks the item so its history entry shows the copy was relayed.
        item.Relayed = true;
        var relayDirectory = string.IsNullOrWhiteSpace(settings.TempDirectory)
            ? Path.Combine(Path.GetTempPath(), "UnderFTP", "relay")
            : settings.TempDirectory;
        Directory.CreateDirectory(relayDirectory);
        // An item that already has LocalPath reuses it, so a retry finds an earlier attempt's
        // partial copy; a new path is named from the item id in N format and the cleaned file
        // name.
        var tempPath = string.IsNullOrWhiteSpace(item.LocalPath)
            ? Path.Combine(relayDirectory, $"{item.Id:N}-{SafeFileName(item.FileName)}")
            : item.LocalPath;
        item.LocalPath = tempPath;
        var existing = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0L;
        // A local copy longer than the source starts again from 0, and a complete one skips the
        // download.
        if (existing > item.Size) existing = 0;
        if (existing < item.Size)
        {
            item.SourceTransferred = existing;
            item.LastProgressUtc = DateTime.UtcNow;
            ItemUpdated?.Invoke(this, item);
            var sourceProgress = new DelegateProgress(total => OnSourceProgress(item, total, LimiterFor(item), token));
            // Reports go to OnSourceProgress, so this phase moves SourceTransferred and leaves
            // Transferred for the upload.
            await source.DownloadAsync(sourcePath, tempPath, existing, sourceProgress, token).ConfigureAwait(false);
            existing = new FileInfo(tempPath).Length;
            // The local copy must match the source size before the upload starts.
            if (existing != item.Size)
                throw new IOException($"Relay download verification failed: expected {item.Size} bytes but received {existing}.");
        }

        item.SourceTransferred = item.Size;
        var useTemp = item.UseTempFile && settings.UseTempUploads;
        var relayUploadPath = useTemp ? TemporaryRemotePath(target) : target;
        var uploadExisting = (await TryGetEntryAsync(destination, relayUploadPath, token).ConfigureAwait(false))?.Size ?? 0L;
        if (uploadExisting > item.Size)
        {
            await TryDeleteFileAsync(destination, relayUploadPath, token).ConfigureAwait(false);
            uploadExisting = 0;
        }
        // The upload phase also resumes when a temporary file is in use, never beyond the source
        // size.
        var offset = useTemp || item.Conflict == ConflictPolicy.Resume || item.Transferred > 0
            ? Math.Min(uploadExisting, item.Size)
            : 0L;
        if (item.Size > 0 && offset >= item.Size)
        {
            item.Transferred = item.Size;
            if (useTemp) await ReplaceRemoteAsync(destination, relayUploadPath, target, token).ConfigureAwait(false);
            await VerifyServerToServerAsync(item, source, sourcePath, destination, target, settings, token).ConfigureAwait(false);
            // The local copy is deleted only after verification has passed.
            await TryDeleteLocalTempAsync(item).ConfigureAwait(false);
            SetTerminal(item, TransferState.Completed, null);
            return;
        }
        item.Transferred = offset;
        item.LastProgressUtc = DateTime.UtcNow;
        ItemUpdated?.Invoke(this, item);
        await EnsureRemoteDirectoriesAsync(destination, RemotePath.Parent(target), token).ConfigureAwait(false);
        var destinationProgress = new DelegateProgress(total => OnProgress(item, total, LimiterFor(item), token));
        await destination.UploadAsync(tempPath, relayUploadPath, offset, destinationProgress, token).ConfigureAwait(false);
        var destinationSize = await GetSizeSafeAsync(destination, relayUploadPath, token).ConfigureAwait(false);
        if (destinationSize != item.Size)
            throw new IOException($"Relay upload verification failed: expected {item.Size} bytes but the destination reports {destinationSize}.");
        if (useTemp) await ReplaceRemoteAsync(destination, relayUploadPath, target, token).ConfigureAwait(false);
        item.Transferred = item.Size;
        await VerifyServerToServerAsync(item, source, sourcePath, destination, target, settings, token).ConfigureAwait(false);
        await TryDeleteLocalTempAsync(item).ConfigureAwait(false);
        SetTerminal(item, TransferState.Completed, null);
    }

    /// <summary>
    /// Decides how to treat an existing destination: proceed, resume, skip or write to a free new
    /// name. A missing destination always proceeds, and the Ask policy is settled first by a
    /// remembered answer or the user.
    /// </summary>
    private async Task<ConflictResolutionOutcome> ResolveConflictAsync(
        TransferItem item, IRemoteFileSystem destinationFileSystem, ConflictFacts facts, string destinationPath, bool remote,
        CancellationToken token)
    {
        if (!facts.DestinationExists)
            return new ConflictResolutionOutcome(ConflictAction.Proceed, destinationPath, "Destination does not exist.");

        var policy = item.Conflict;
        if (policy == ConflictPolicy.Ask)
        {
            // An earlier apply-to-all answer is used without asking again.
            if (_askAllPolicy is { } remembered)
            {
                policy = remembered;
            }
            else
            {
                var answer = await AskUserAsync(item, facts, token).ConfigureAwait(false);
                policy = answer.Policy;
                // A path typed by the user is used as given and skips the rule evaluation below.
                if (!string.IsNullOrWhiteSpace(answer.NewPath))
                    return new ConflictResolutionOutcome(ConflictAction.Proceed, answer.NewPath, "Renamed by the user.");
            }
        }

        var outcome = ConflictRules.Evaluate(policy, facts);
        if (outcome.Action == ConflictAction.Rename)
        {
            var unique = await FindUniqueDestinationAsync(destinationFileSystem, destinationPath, remote, token).ConfigureAwait(false);
            return new ConflictResolutionOutcome(ConflictAction.Proceed, unique, outcome.Reason);
        }
        if (outcome.Action == ConflictAction.Skip)
            return new ConflictResolutionOutcome(ConflictAction.Skip, destinationPath, outcome.Reason);
        // A Resume outcome is passed on as Resume; every other outcome proceeds to the original
        // path.
        return new ConflictResolutionOutcome(
            outcome.Action == ConflictAction.Resume ? ConflictAction.Resume : ConflictAction.Proceed,
            destinationPath,
            outcome.Reason);
    }

    /// <summary>
    /// Requires ConflictResolver; without one it throws InvalidOperationException, which is not
    /// fatal, so the job is retried. Every answer overwrites _askAllPolicy: apply-to-all with a
    /// concrete policy sets it, any other answer clears it.
    /// </summary>
    private async Task<ConflictResolution> AskUserAsync(TransferItem item, ConflictFacts facts, CancellationToken token)
    {
        var resolver = ConflictResolver
            ?? throw new InvalidOperationException("A file conflict needs input, but no conflict dialog is available.");
        var answer = await resolver(new ConflictRequest { Item = item, Facts = facts }, token).ConfigureAwait(false);
        _askAllPolicy = answer.ApplyToAll && answer.Policy != ConflictPolicy.Ask ? answer.Policy : null;
        return answer;
    }

    /// <summary>
    /// Tries up to 9,999 names from ConflictRules.UniqueName in the same folder and returns the
    /// first one that is free; throws IOException when all are taken.
    /// </summary>
    private static async Task<string> FindUniqueDestinationAsync(IRemoteFileSystem fileSystem, string path,
        bool remote, CancellationToken token)
    {
        // Remote paths are split with RemotePath, local ones with Path.
        var parent = remote ? RemotePath.Parent(path) : Path.GetDirectoryName(path) ?? string.Empty;
        var name = remote ? RemotePath.FileName(path) : Path.GetFileName(path);
        for (var attempt = 1; attempt <= 9_999; attempt++)
        {
            var candidateName = ConflictRules.UniqueName(name, attempt);
            var candidate = remote ? RemotePath.Combine(parent, candidateName) : Path.Combine(parent, candidateName);
            if (remote)
            {
                // A remote name is free when the server reports no entry; a local one when neither
                // a file nor a folder has it.
                if (await fileSystem.GetEntryAsync(candidate, token).ConfigureAwait(false) is null) return candidate;
            }
            else if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("Could not find a free name for '" + name + "'.");
    }

    /// <summary>
    /// Any error other than cancellation is logged at debug level and returns null, so callers
    /// treat the path as absent.
    /// </summary>
    private async Task<FileEntry?> TryGetEntryAsync(IRemoteFileSystem fileSystem, string path, CancellationToken token)
    {
        try { return await fileSystem.GetEntryAsync(path, token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Debug("Could not stat '" + path + "': " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Any exception gives -1, which callers read as an unknown size.
    /// </summary>
    private static async Task<long> GetSizeSafeAsync(IRemoteFileSystem fileSystem, string path, CancellationToken token)
    {
        try { return await fileSystem.GetFileSizeAsync(path, token).ConfigureAwait(false); }
        catch { return -1; }
    }

    /// <summary>
    /// Creates each folder from RemotePath.Ancestors that does not yet exist, in the order
    /// returned.
    /// </summary>
    private static async Task EnsureRemoteDirectoriesAsync(IRemoteFileSystem fileSystem, string remoteDirectory, CancellationToken token)
    {
        foreach (var directory in RemotePath.Ancestors(remoteDirectory))
        {
            if (!await fileSystem.ExistsAsync(directory, token).ConfigureAwait(false))
                await fileSystem.CreateDirectoryAsync(directory, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Under Checksum, compares a hash of the local file with the server's hash when the server
    /// gives one; a failed hash request only logs a warning. A size check follows for both Checksum
    /// and SizeOnly and is passed over when the size cannot be read.
    /// </summary>
    private async Task VerifyUploadAsync(TransferItem item, IRemoteFileSystem fileSystem, AppSettings settings, CancellationToken token)
    {
        item.Verification = ResolveVerification(item, settings);
        if (item.Verification == TransferVerification.None) return;
        if (item.Verification == TransferVerification.Checksum)
        {
            string? remoteHash = null;
            try
            {
                remoteHash = await fileSystem.GetChecksumAsync(item.RemotePath, item.ChecksumAlgorithm, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _logger.Warn($"Checksum verification unavailable for '{item.RemotePath}': {ex.Message}"); }

            if (remoteHash is not null)
            {
                var localHash = await FileHash.ComputeLocalAsync(item.LocalPath, item.ChecksumAlgorithm, token).ConfigureAwait(false);
                // For uploads the local hash is the expected value and the server's hash the
                // actual one.
                item.ExpectedChecksum = localHash;
                item.ActualChecksum = remoteHash;
                if (!FileHash.Matches(localHash, remoteHash))
                    throw new IOException($"Checksum verification failed for '{item.RemotePath}'.");
            }
        }

        var size = await GetSizeSafeAsync(fileSystem, item.RemotePath, token).ConfigureAwait(false);
        if (size >= 0 && size != item.Size)
            throw new IOException($"Size verification failed for '{item.RemotePath}': expected {item.Size} but found {size}.");
    }

    /// <summary>
    /// Checks the local length first, then under Checksum compares hashes; unlike uploads, an error
    /// from the hash request fails the attempt, while a null server hash only skips the comparison.
    /// </summary>
    private async Task VerifyDownloadAsync(TransferItem item, IRemoteFileSystem fileSystem, AppSettings settings, CancellationToken token)
    {
        item.Verification = ResolveVerification(item, settings);
        if (item.Verification == TransferVerification.None) return;
        var localLength = new FileInfo(item.LocalPath).Length;
        if (localLength != item.Size)
            throw new IOException($"Size verification failed for '{item.LocalPath}': expected {item.Size} but found {localLength}.");
        if (item.Verification != TransferVerification.Checksum) return;

        var algorithm = item.ChecksumAlgorithm;
        var remoteHash = await fileSystem.GetChecksumAsync(item.RemotePath, algorithm, token).ConfigureAwait(false);
        var localHash = await FileHash.ComputeLocalAsync(item.LocalPath, algorithm, token).ConfigureAwait(false);
        // For downloads the server's hash is the expected value and the local hash the actual one.
        item.ExpectedChecksum = remoteHash;
        item.ActualChecksum = localHash;
        if (remoteHash is not null && !FileHash.Matches(remoteHash, localHash))
            throw new IOException($"Checksum verification failed for '{item.LocalPath}'.");
    }

    /// <summary>
    /// The destination size is compared whatever the verification mode, unless it cannot be read;
    /// hashes are compared only under Checksum and only when both servers return one.
    /// </summary>
    private async Task VerifyServerToServerAsync(
        TransferItem item,
        IRemoteFileSystem source,
        string sourcePath,
        IRemoteFileSystem destination,
        string destinationPath,
        AppSettings settings,
        CancellationToken token)
    {
        item.Verification = ResolveVerification(item, settings);
        var destinationSize = await GetSizeSafeAsync(destination, destinationPath, token).ConfigureAwait(false);
        if (destinationSize >= 0 && destinationSize != item.Size)
            throw new IOException($"Destination size verification failed: expected {item.Size} bytes but the destination reports {destinationSize}.");
        if (item.Verification != TransferVerification.Checksum) return;
        var algorithm = item.ChecksumAlgorithm;
        var sourceHash = await source.GetChecksumAsync(sourcePath, algorithm, token).ConfigureAwait(false);
        var destinationHash = await destination.GetChecksumAsync(destinationPath, algorithm, token).ConfigureAwait(false);
        item.ExpectedChecksum = sourceHash;
        item.ActualChecksum = destinationHash;
        if (sourceHash is not null && destinationHash is not null && !FileHash.Matches(sourceHash, destinationHash))
            throw new IOException("Checksum verification failed for the server-to-server transfer.");
    }

    /// <summary>
    /// The item's own mode wins; None on the item falls back to the settings.
    /// </summary>
    private static TransferVerification ResolveVerification(TransferItem item, AppSettings settings)
    {
        if (item.Verification != TransferVerification.None) return item.Verification;
        if (!settings.VerifyTransfers) return TransferVerification.None;
        return settings.VerifyWithChecksum ? TransferVerification.Checksum : TransferVerification.SizeOnly;
    }

    /// <summary>
    /// Renames the temporary file over the final one. If that rename fails, the final file is
    /// deleted when it exists and the rename is tried once more, and an error from that second try
    /// propagates. Cancellation is never caught.
    /// </summary>
    private async Task ReplaceRemoteAsync(IRemoteFileSystem fileSystem, string temporaryPath, string finalPath, CancellationToken token)
    {
        try
        {
            await fileSystem.RenameAsync(temporaryPath, finalPath, token).ConfigureAwait(false);
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Debug($"Atomic rename to '{finalPath}' failed; retrying after removing the destination: {ex.Message}");
        }
        if (await fileSystem.ExistsAsync(finalPath, token).ConfigureAwait(false))
            await fileSystem.DeleteFileAsync(finalPath, token).ConfigureAwait(false);
        await fileSystem.RenameAsync(temporaryPath, finalPath, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a job's temporary data: the local relay copy for server-to-server items, or the
    /// remote part file for uploads that use one; other items need nothing. Errors are logged at
    /// debug level.
    /// </summary>
    private async Task CleanupTemporaryAsync(TransferItem item)
    {
        if (item.Direction == TransferDirection.ServerToServer)
        {
            await TryDeleteLocalTempAsync(item).ConfigureAwait(false);
            return;
        }
        if (item.Direction != TransferDirection.Upload || !item.UseTempFile) return;
        try
        {
            // Opens its own connection without the job's token, so it still runs after that token
            // was canceled.
            var site = await _sites.GetAsync(item.SiteId).ConfigureAwait(false);
            if (site is null) return;
            var fileSystem = _factory.Create(site);
            try
            {
                await fileSystem.ConnectAsync().ConfigureAwait(false);
                await TryDeleteFileAsync(fileSystem, TemporaryRemotePath(item.RemotePath), CancellationToken.None).ConfigureAwait(false);
            }
            finally { await fileSystem.DisposeAsync().ConfigureAwait(false); }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Could not remove temporary upload file for '{item.RemotePath}': {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a remote file if it exists; any error, cancellation included, is ignored.
    /// </summary>
    private static async Task TryDeleteFileAsync(IRemoteFileSystem fileSystem, string path, CancellationToken token)
    {
        try
        {
            if (await fileSystem.ExistsAsync(path, token).ConfigureAwait(false))
                await fileSystem.DeleteFileAsync(path, token).ConfigureAwait(false);
        }
        catch { /* best effort cleanup */ }
    }

    /// <summary>
    /// Deletes the local relay copy of a server-to-server item; the work is synchronous and a
    /// completed task is returned.
    /// </summary>
    private static Task TryDeleteLocalTempAsync(TransferItem item)
    {
        try
        {
            if (item.Direction == TransferDirection.ServerToServer && File.Exists(item.LocalPath))
                File.Delete(item.LocalPath);
        }
        catch {  /* best effort cleanup */ }
        return Task.CompletedTask;
    }

    private async Task SkipAsync(TransferItem item, string reason)
    {
        // A blank reason is replaced by a default message.
        SetTerminal(item, TransferState.Skipped, string.IsNullOrWhiteSpace(reason) ? "Skipped." : reason);
        await PersistAsync(item).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a final state with its message and end time, logs it, saves the item without waiting
    /// and raises ItemUpdated.
    /// </summary>
    private void SetTerminal(TransferItem item, TransferState state, string? error)
    {
        lock (_gate)
        {
            item.State = state;
            item.Error = error;
            item.CompletedUtc = DateTime.UtcNow;
            // A completed item always shows at least its full size as transferred.
            if (state == TransferState.Completed) item.Transferred = Math.Max(item.Transferred, item.Size);
        }
        _logger.Info(state switch
        {
            TransferState.Completed => "Transfer complete: " + item.FileName,
            TransferState.Skipped => $"Transfer skipped: {item.FileName} ({error})",
            TransferState.Canceled => "Transfer canceled: " + item.FileName,
            _ => $"Transfer failed: {item.FileName} ({error})"
        });
        _ = PersistAsync(item);
        ItemUpdated?.Invoke(this, item);
    }

    private async Task RecordHistoryAsync(TransferItem item)
    {
        if (_history is null) return;
        try
        {
            var completed = item.CompletedUtc ?? DateTime.UtcNow;
            // An item that never started is timed from its creation.
            var started = item.StartedUtc ?? item.CreatedUtc;
            // A floor of 1 ms keeps the division below from being by zero. Example: 10,000,000
            // bytes over 4 s averages 2,500,000 bytes per second.
            var seconds = Math.Max(0.001, (completed - started).TotalSeconds);
            // A Checksum item missing either hash is recorded as a size check.
            var entry = new TransferHistoryEntry
            {
                SiteId = item.SiteId,
                SiteName = item.SiteName,
                DestinationSiteName = item.DestinationSiteName,
                Direction = item.Direction,
                LocalPath = item.LocalPath,
                RemotePath = item.RemotePath,
                DestinationPath = item.DestinationPath,
                Size = item.Size,
                Transferred = item.Transferred,
                State = item.State,
                Error = item.Error,
                StartedUtc = started,
                CompletedUtc = completed,
                AverageBytesPerSecond = item.Transferred / seconds,
                Verification = item.Verification switch
                {
                    TransferVerification.Checksum => item.ActualChecksum is null || item.ExpectedChecksum is null
                        ? "size (checksum unavailable)"
                        : "checksum:" + item.ChecksumAlgorithm.ShortName(),
                    TransferVerification.SizeOnly => "size",
                    _ => "none"
                },
                Checksum = item.ActualChecksum,
                RetryCount = item.RetryCount,
                Relayed = item.Relayed
            };
            await _history.AddHistoryAsync(entry).ConfigureAwait(false);
            // After each entry the history is trimmed to HistoryLimit kept within 100–100,000,
            // without waiting for the trim.
            var limit = Math.Clamp(Settings.HistoryLimit, 100, 100_000);
            _ = _history.TrimHistoryAsync(limit);
        }
        catch (Exception ex)
        {
            // A history failure is logged and never fails the job.
            _logger.Warn("Could not record transfer history: " + ex.Message);
        }
    }

    /// <summary>
    /// Receives a cumulative byte total for the destination side, adds only the growth to the
    /// global counter and limiter, and updates the item while it is Running.
    /// </summary>
    private void OnProgress(TransferItem item, long total, BandwidthLimiter limiter, CancellationToken token)
    {
        // Stores the new total and returns the previous one; a total that fell, as after a retry
        // starting over, gives a delta of 0 or less and adds nothing.
        var last = _progressState.ExchangeBytes(item.Id, total);
        var delta = total - last;
        if (delta > 0)
        {
            Interlocked.Add(ref _totalTransferred, delta);
            // Acquire takes an int, so very large deltas are capped at int.MaxValue.
            limiter.Acquire((int)Math.Min(delta, int.MaxValue), token);
        }
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            // Reports that arrive after the job left Running do not change the item.
            if (item.State != TransferState.Running) return;
            // Transferred only grows and never exceeds a known size: with Size 1,000, a total of
            // 1,200 stores 1,000.
            if (total > item.Transferred)
                item.Transferred = item.Size > 0 ? Math.Min(total, item.Size) : total;
            item.LastProgressUtc = now;
        }
        RaiseProgress(item, now);
    }

    /// <summary>
    /// Same as OnProgress for the source phase of a relayed copy, updating SourceTransferred;
    /// unlike Transferred, it is set even when the new total is lower.
    /// </summary>
    private void OnSourceProgress(TransferItem item, long total, BandwidthLimiter limiter, CancellationToken token)
    {
        var last = _progressState.ExchangeSourceBytes(item.Id, total);
        var delta = total - last;
        if (delta > 0)
        {
            Interlocked.Add(ref _totalTransferred, delta);
            limiter.Acquire((int)Math.Min(delta, int.MaxValue), token);
        }
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (item.State != TransferState.Running) return;
            item.SourceTransferred = item.Size > 0 ? Math.Min(total, item.Size) : total;
            item.LastProgressUtc = now;
        }
        RaiseProgress(item, now);
    }

    /// <summary>
    /// Raises ItemUpdated at most every 120 ms and saves the item at most every 2 s per item; the
    /// first report does both, since missing times start at DateTime.MinValue.
    /// </summary>
    private void RaiseProgress(TransferItem item, DateTime now)
    {
        var last = _progressState.LastRaised.GetOrAdd(item.Id, DateTime.MinValue);
        if ((now - last).TotalMilliseconds >= 120)
        {
            _progressState.LastRaised[item.Id] = now;
            ItemUpdated?.Invoke(this, item);
        }
        var persisted = _progressState.LastPersisted.GetOrAdd(item.Id, DateTime.MinValue);
        if ((now - persisted).TotalSeconds >= 2)
        {
            _progressState.LastPersisted[item.Id] = now;
            _ = PersistAsync(item);
        }
    }

    /// <summary>
    /// Raises QueueCompleted once, when no job holds a slot and the non-empty list holds only
    /// Completed, Failed, Canceled or Skipped items; the flag holds it back until new work clears
    /// it.
    /// </summary>
    private void CheckIdle()
    {
        lock (_gate)
        {
            if (_activeTokens.Count != 0 || _items.Count == 0 || !_items.All(i => i.State is TransferState.Completed or TransferState.Failed or TransferState.Canceled or TransferState.Skipped))
                return;
            if (_idleRaised) return;
            _idleRaised = true;
        }
        QueueCompleted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Saves one item through the store, one write at a time; errors are logged and not thrown, so
    /// callers can discard the returned task.
    /// </summary>
    private async Task PersistAsync(TransferItem item)
    {
        await _persistGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _store.UpdateAsync(item).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not persist transfer state: " + ex.Message);
        }
        finally
        {
            _persistGate.Release();
        }
    }

    private static string TemporaryRemotePath(string target)
    {
        // Example: "/a/b.bin" becomes "/a/b.bin.underftp-part".
        return target + ".underftp-part";
    }

    /// <summary>
    /// Replaces each character found in Path.GetInvalidFileNameChars with '_'; an empty name
    /// becomes "file".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        return chars.Length == 0 ? "file" : new string(chars);
    }

    /// <summary>
    /// Cancels the shutdown token and every running job, then waits for the scheduler and watchdog
    /// loops; the job tasks themselves are not awaited.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { _shutdown.Cancel(); } catch (ObjectDisposedException) { }
        lock (_gate)
        {
            foreach (var token in _activeTokens.Values)
                try { token.Cancel(); } catch (ObjectDisposedException) { }
        }
        foreach (var task in new[] { _scheduler, _watchdog })
        {
            if (task is null) continue;
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // The shutdown source is disposed only after both loops have ended.
        _shutdown.Dispose();
    }

    /// <summary>
    /// Calls its action on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context; this lets OnProgress throttle the transfer through the limiter.
    /// </summary>
    private sealed class DelegateProgress : IProgress<long>
    {
        private readonly Action<long> _report;
        public DelegateProgress(Action<long> report) => _report = report;
        public void Report(long value) => _report(value);
    }

    /// <summary>
    /// The action, path and reason decided by ResolveConflictAsync.
    /// </summary>
    private sealed record ConflictResolutionOutcome(ConflictAction Action, string Path, string Reason);

    /// <summary>
    /// Per-item progress bookkeeping in concurrent dictionaries, so progress callbacks can update
    /// it without _gate; Remove clears an item's entries when its job ends.
    /// </summary>
    private sealed class ConcurrentProgressState
    {
        public ConcurrentDictionary<Guid, DateTime> LastRaised { get; } = new();
        public ConcurrentDictionary<Guid, DateTime> LastPersisted { get; } = new();
        private readonly ConcurrentDictionary<Guid, ProgressCounter> _bytes = new();
        private readonly ConcurrentDictionary<Guid, ProgressCounter> _sourceBytes = new();

        /// <summary>
        /// Swaps in the new total and returns the previous one, 0 for the first report.
        /// </summary>
        public long ExchangeBytes(Guid id, long value) =>
            Interlocked.Exchange(ref _bytes.GetOrAdd(id, _ => new ProgressCounter()).Value, value);

        public long ExchangeSourceBytes(Guid id, long value) =>
            Interlocked.Exchange(ref _sourceBytes.GetOrAdd(id, _ => new ProgressCounter()).Value, value);

        public void Remove(Guid id)
        {
            _bytes.TryRemove(id, out _);
            _sourceBytes.TryRemove(id, out _);
            LastRaised.TryRemove(id, out _);
            LastPersisted.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// A class, so Interlocked.Exchange can take a reference to its field while the object sits in
    /// a dictionary.
    /// </summary>
    private sealed class ProgressCounter
    {
        public long Value;
    }
}
