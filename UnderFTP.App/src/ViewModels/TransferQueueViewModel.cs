/*
 * Mirrors a TransferQueue into an observable list of TransferItemViewModel rows plus summary
 * properties for the transfer panel. Queue events are marshalled onto the UI dispatcher, where
 * they either rebuild the whole sorted list or refresh one row in place. A one-second timer,
 * running between Start and Stop, samples each running item's byte count to compute per-item speed
 * and recomputes overall progress and the summary line. Row commands call back into this class,
 * which forwards them to the queue by item id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using UnderFTP.App.Services;
using UnderFTP.Core.Models;
using UnderFTP.Transfer;
using UnderFTP.App.Helpers;

namespace UnderFTP.App.ViewModels;

public sealed partial class TransferQueueViewModel : ObservableObject
{
    private readonly TransferQueue _queue;
    private readonly DispatcherQueue _dispatcher;
    private readonly IUserInteraction? _dialogs;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Each ObservableProperty field becomes a generated public property that raises
    /// PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty] private bool isOpen = true;
    [ObservableProperty] private int activeCount;
    [ObservableProperty] private int itemCount;
    [ObservableProperty] private string summary = "No transfers";
    [ObservableProperty] private string speedText = string.Empty;
    [ObservableProperty] private double totalProgress;
    [ObservableProperty] private string remainingText = string.Empty;
    [ObservableProperty] private bool isQueuePaused;
    [ObservableProperty] private bool hasItems;
    [ObservableProperty] private bool hasFailed;

    public string HeaderText => $"Transfers ({ItemCount})";

    /// <summary>
    /// HeaderText has no backing field, so its change is raised here whenever ItemCount changes.
    /// </summary>
    partial void OnItemCountChanged(int value)
    {
        OnPropertyChanged(nameof(HeaderText));
    }

    public ObservableCollection<TransferItemViewModel> Items { get; } = new();

    public TransferQueueViewModel(TransferQueue queue, DispatcherQueue dispatcher, IUserInteraction? dialogs = null)
    {
        _queue = queue;
        _dispatcher = dispatcher;
        _dialogs = dialogs;
        // A new item triggers a full rebuild rather than an append, so it appears at its sorted
        // position.
        _queue.ItemAdded += (_, _) => Dispatch(() => { Rebuild(); RefreshSummary(); });
        _queue.ItemUpdated += (_, item) => Dispatch(() => OnItemUpdated(item));
        _queue.ItemRemoved += (_, id) => Dispatch(() => OnItemRemoved(id));
        _queue.QueueChanged += (_, _) => Dispatch(RefreshSummary);
        _queue.QueueCompleted += (_, _) => Dispatch(RefreshSummary);
        // The initial build picks up items that were already in the queue before the event
        // handlers were attached.
        Rebuild();
        RefreshSummary();
    }

    public void Start()
    {
        // The timer is created only once and reused when Start runs again after Stop.
        _timer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
    }

    [RelayCommand]
    private Task ClearCompletedAsync()
    {
        return _queue.ClearCompletedAsync();
    }

    [RelayCommand]
    private void ToggleOpen()
    {
        IsOpen = !IsOpen;
    }

    [RelayCommand]
    private void PauseAll()
    {
        _queue.PauseAll();
        IsQueuePaused = true;
    }

    [RelayCommand]
    private void ResumeAll()
    {
        _queue.ResumeAll();
        IsQueuePaused = false;
    }

    [RelayCommand]
    private void RetryFailed()
    {
        _queue.RetryAllFailed();
    }

    [RelayCommand]
    private async Task ExportQueueAsync()
    {
        var path = await FilePickers.PickSaveFileAsync("underftp-queue", ".json");
        // An empty path means the picker was dismissed, so the command ends without showing any
        // message.
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            await _queue.ExportQueueAsync(path, "UnderFTP queue");
            if (_dialogs is not null)
                await _dialogs.ShowMessageAsync("Queue saved", $"The current queue was written to:\n{path}");
        }
        catch (Exception ex)
        {
            if (_dialogs is not null)
                await _dialogs.ShowMessageAsync("Could not save the queue", ex.Message);
        }
    }

    [RelayCommand]
    private async Task ImportQueueAsync()
    {
        var path = await FilePickers.PickFileAsync(".json");
        if (string.IsNullOrWhiteSpace(path))
            return;
        try
        {
            var added = await _queue.ImportQueueAsync(path);
            if (_dialogs is not null)
                await _dialogs.ShowMessageAsync("Queue loaded", $"{added} transfer{(added == 1 ? "" : "s")} were added to the queue.");
        }
        catch (Exception ex)
        {
            if (_dialogs is not null)
                await _dialogs.ShowMessageAsync("Could not load the queue", ex.Message);
        }
    }

    internal void Pause(TransferItemViewModel item)
    {
        _queue.Pause(item.Model.Id);
    }

    internal void Resume(TransferItemViewModel item)
    {
        _queue.Resume(item.Model.Id);
    }

    internal void Cancel(TransferItemViewModel item)
    {
        _queue.Cancel(item.Model.Id);
    }

    internal void Remove(TransferItemViewModel item)
    {
        // The removal task is not awaited; the row disappears only when the queue raises
        // ItemRemoved.
        _ = _queue.RemoveAsync(item.Model.Id);
    }

    internal void MoveUp(TransferItemViewModel item)
    {
        _queue.MoveUp(item.Model.Id);
        // Rebuilds right away so the new order is visible without waiting for a queue event.
        Rebuild();
    }

    internal void MoveDown(TransferItemViewModel item)
    {
        _queue.MoveDown(item.Model.Id);
        Rebuild();
    }

    internal void SetPriority(TransferItemViewModel item, TransferPriority priority)
    {
        _queue.SetPriority(item.Model.Id, priority);
        Rebuild();
    }

    private void Rebuild()
    {
        Items.Clear();
        // Rows are ordered by highest priority first, then by ascending SortOrder, then by oldest
        // creation time, so two items with equal priority are shown in SortOrder sequence.
        foreach (var item in _queue.Items.OrderByDescending(i => i.Priority).ThenBy(i => i.SortOrder).ThenBy(i => i.CreatedUtc))
            Items.Add(new TransferItemViewModel(item, this));
        OnPropertyChanged(nameof(HasItems));
        ItemCount = Items.Count;
        UpdateTotals();
    }

    private void OnItemUpdated(TransferItem item)
    {
        // An update for an id that has no row falls back to a full rebuild instead of being
        // dropped.
        var existing = Items.FirstOrDefault(i => i.Model.Id == item.Id);
        if (existing is null)
        {
            Rebuild();
            return;
        }
        existing.Refresh();
    }

    private void OnItemRemoved(Guid id)
    {
        var existing = Items.FirstOrDefault(i => i.Model.Id == id);
        if (existing is not null)
            Items.Remove(existing);
        // Drops the speed samples for the removed id so the sampling dictionaries do not keep
        // stale entries.
        _lastBytes.Remove(id);
        _lastTick.Remove(id);
        ItemCount = Items.Count;
        OnPropertyChanged(nameof(HasItems));
        RefreshSummary();
    }

    /// <summary>
    /// Last sampled byte count and sample time for each running item, read by Tick on the next tick
    /// to compute a byte-rate.
    /// </summary>
    private readonly Dictionary<Guid, long> _lastBytes = new();
    private readonly Dictionary<Guid, DateTime> _lastTick = new();

    private void Tick()
    {
        var now = DateTime.UtcNow;
        foreach (var vm in Items.ToList())
        {
            if (vm.Model.State == TransferState.Running)
            {
                // On the first tick after an item starts running there is no baseline yet, so only
                // a sample is recorded and speed appears from the second tick.
                if (_lastBytes.TryGetValue(vm.Model.Id, out var last) && _lastTick.TryGetValue(vm.Model.Id, out var lastTick))
                {
                    var elapsed = (now - lastTick).TotalSeconds;
                    // Intervals of 0.2 s or less are skipped because a tiny divisor would inflate
                    // the rate. Example: 524288 bytes more than last time after 1.0 s gives 524288
                    // bytes per second.
                    if (elapsed > 0.2)
                    {
                        // A relayed server-to-server item counts both the bytes read from the
                        // source and the bytes written to the destination.
                        var current = vm.Model.Direction == TransferDirection.ServerToServer && vm.Model.Relayed
                            ? vm.Model.SourceTransferred + vm.Model.Transferred
                            : vm.Model.Transferred;
                        // Math.Max clamps the rate at zero if the byte count has gone down since
                        // the last sample.
                        vm.SetSpeed(Math.Max(0, (current - last) / elapsed));
                    }
                }
                _lastBytes[vm.Model.Id] = vm.Model.Direction == TransferDirection.ServerToServer && vm.Model.Relayed
                    ? vm.Model.SourceTransferred + vm.Model.Transferred
                    : vm.Model.Transferred;
                _lastTick[vm.Model.Id] = now;
            }
            else
            {
                // Items that are not running show zero speed and lose their baseline, so a resumed
                // item starts a fresh sample.
                vm.SetSpeed(0);
                _lastBytes.Remove(vm.Model.Id);
                _lastTick.Remove(vm.Model.Id);
            }
        }
        // The header speed comes from the queue's own rate, not from the sum of the row speeds.
        var bytesPerSecond = _queue.GetBytesPerSecond();
        SpeedText = Format.Speed(bytesPerSecond);
        IsQueuePaused = _queue.IsPaused;
        UpdateTotals();
        RefreshSummary();
    }

    private void UpdateTotals()
    {
        long total = 0, done = 0;
        foreach (var item in Items)
        {
            var m = item.Model;
            // Relayed server-to-server items count double because every byte is both downloaded
            // and uploaded. Example: 100 MB relayed with source 100 MB and destination 40 MB gives
            // total 200 and done 140, which is 70%.
            var multiplier = m.Direction == TransferDirection.ServerToServer && m.Relayed ? 2L : 1L;
            total += m.Size * multiplier;
            // Completed and skipped items count as fully done; the others count transferred bytes
            // capped at Size.
            done += m.State is TransferState.Completed or TransferState.Skipped
                ? m.Size * multiplier
                : Math.Min(m.Size, m.Transferred) + (multiplier == 2 ? Math.Min(m.Size, m.SourceTransferred) : 0);
        }
        // With zero total bytes, as in an empty list, progress is 0 rather than a division by
        // zero.
        TotalProgress = total > 0 ? Math.Clamp(done * 100.0 / total, 0, 100) : 0;
        // The remaining text is shown only while some bytes are still outstanding.
        RemainingText = total > done && done >= 0
            ? Format.SizeOf(total - done) + " left"
            : string.Empty;
    }

    private void RefreshSummary()
    {
        // State counts come from the queue itself, while ItemCount and HasItems come from the
        // displayed rows.
        var items = _queue.Items;
        var running = items.Count(i => i.State == TransferState.Running);
        var queued = items.Count(i => i.State == TransferState.Queued);
        var paused = items.Count(i => i.State == TransferState.Paused);
        var failed = items.Count(i => i.State == TransferState.Failed);
        var skipped = items.Count(i => i.State == TransferState.Skipped);
        ActiveCount = running + queued;
        ItemCount = Items.Count;
        HasItems = Items.Count > 0;
        HasFailed = failed > 0;
        IsQueuePaused = _queue.IsPaused;
        var parts = new List<string>();
        if (running > 0) parts.Add($"{running} transferring");
        if (queued > 0) parts.Add($"{queued} queued");
        if (paused > 0) parts.Add($"{paused} paused");
        if (failed > 0) parts.Add($"{failed} failed");
        if (skipped > 0) parts.Add($"{skipped} skipped");
        // Example: 2 running and 1 failed gives "2 transferring · 1 failed"; rows present with
        // none in the counted states, such as all completed, gives "Queue idle".
        Summary = parts.Count == 0 ? (Items.Count == 0 ? "No transfers" : "Queue idle") : string.Join(" · ", parts);
        OnPropertyChanged(nameof(HasItems));
    }

    private void Dispatch(Action action)
    {
        // Queue events can come from any thread, so work runs inline only when already on the
        // dispatcher thread and is queued to it otherwise.
        if (_dispatcher.HasThreadAccess)
            action();
        else
            _dispatcher.TryEnqueue(() => action());
    }
}
