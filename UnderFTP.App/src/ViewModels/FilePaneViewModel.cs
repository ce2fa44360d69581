/*
 * Abstract view model for a file-browser pane. It lists directories through three members that
 * subclasses supply: ListAsync, NormalizePath and TryGetParent. Every kind of navigation ends in
 * NavigateCoreAsync: activating an entry, going up, refreshing, typing a path, and going back or
 * forward. NavigateCoreAsync cancels the previous navigation's token, awaits the new listing, and
 * only then replaces Entries, clears the selection and updates the path. Back and forward do not
 * record history; they move the history cursor only after their navigation lands. Computed
 * properties such as IsEmpty, HasError, CanGoUp and HasSelection have no backing field, so
 * collection handlers and the generated OnXChanged hooks raise them by hand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.ViewModels;

/// <summary>
/// File-browser pane. It talks only to the shared file-system model
/// (<see cref="Entries"/>, <see cref="SelectedItems"/>, navigation).
/// </summary>
public abstract partial class FilePaneViewModel : ObservableObject
{
    /// <summary>
    /// Token source of the latest navigation. Each NavigateCoreAsync call replaces it, and the
    /// finally block compares against it to decide whether that call still owns IsBusy.
    /// </summary>
    private CancellationTokenSource? _navigationCts;
    /// <summary>
    /// Shared by NavigateCoreAsync, which pushes newly visited paths, and by the back and forward
    /// commands; it is given a case-insensitive ordinal comparer.
    /// </summary>
    private readonly NavigationHistory _history = new NavigationHistory(100, StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<FileEntry> Entries { get; } = new();
    public ObservableCollection<FileEntry> SelectedItems { get; } = new();

    /// <summary>
    /// CurrentPath is the last path that listed successfully; PathInput is the editable text, reset
    /// to the normalized path after each successful navigation.
    /// </summary>
    [ObservableProperty] private string currentPath = string.Empty;
    [ObservableProperty] private string pathInput = string.Empty;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isAvailable = true;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private int selectedCount;
    [ObservableProperty] private string selectionSummary = string.Empty;
    [ObservableProperty] private string itemCountText = "0 items";

    protected FilePaneViewModel(string initialPath, bool showHidden)
    {
        ShowHidden = showHidden;
        CurrentPath = initialPath;
        PathInput = initialPath;
        // The start path is only recorded here, not listed, so Entries stays empty until a
        // navigation or refresh runs.
        _history.Push(initialPath);
        // Fires for every Clear and Add, including the selection reset inside navigation, so the
        // summary never lags the collection.
        SelectedItems.CollectionChanged += (_, _) => UpdateSelectionSummary();
        // IsEmpty and the item count depend on Entries.Count, which the source generator does not
        // track, so they are raised on each change.
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            UpdateItemCount();
        };
    }

    public bool ShowHidden { get; protected set; }

    /// <summary>Opens a directory entry; other entries are ignored.</summary>
    [RelayCommand]
    public async Task ActivateAsync(FileEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        // Files fall through; only directories navigate.
        if (entry.IsDirectory)
        {
            await NavigateAsync(entry.FullPath);
        }
    }

    /// <summary>Show or hide hidden entries and refresh.</summary>
    public async Task SetShowHiddenAsync(bool showHidden)
    {
        if (ShowHidden == showHidden)
        {
            return;
        }

        // ShowHidden's setter raises no notification, so it is raised here before re-listing
        // CurrentPath with the new setting.
        ShowHidden = showHidden;
        OnPropertyChanged(nameof(ShowHidden));
        await RefreshAsync();
    }

    public virtual string StatusText => "Local files";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool HasSelection => SelectedItems.Count > 0;
    /// <summary>
    /// True only when a finished listing has no items, so the empty message is hidden while loading
    /// or when the pane is unavailable.
    /// </summary>
    public bool IsEmpty => !IsBusy && IsAvailable && Entries.Count == 0;
    public virtual bool CanGoUp => TryGetParent(CurrentPath) != null;
    public bool CanGoBack => _history.CanGoBack;
    public bool CanGoForward => _history.CanGoForward;

    public async Task NavigateAsync(string path) => await NavigateCoreAsync(path, recordHistory: true);

    /// <summary>
    /// Navigate core used by NavigateAsync and back/forward. A newer navigation
    /// cancels the previous one, whose listing is then not applied.
    /// Returns whether the navigation landed.
    /// </summary>
    private async Task<bool> NavigateCoreAsync(string path, bool recordHistory)
    {
        // Returns false without touching any state, so back and forward leave the history cursor
        // where it is.
        if (string.IsNullOrWhiteSpace(path) || !IsAvailable)
        {
            return false;
        }

        // Cancelling the prior token lets its ListAsync stop early and makes its post-await check
        // discard its result.
        _navigationCts?.Cancel();
        _navigationCts?.Dispose();
        var cts = new CancellationTokenSource();
        _navigationCts = cts;
        IsBusy = true;
        ErrorMessage = null;
        bool navigated = false;

        try
        {
            string normalized = NormalizePath(path);
            IReadOnlyList<FileEntry> listing =
                await ListAsync(normalized, cts.Token).ConfigureAwait(true);

            // Covers a listing that finished despite cancellation: if a navigation to /x is
            // overtaken by one to /y, the /x listing returns false here and leaves the /y result
            // in place.
            if (cts.IsCancellationRequested)
            {
                return false; // superseded: never populate or reset this pane's UI.
            }

            Entries.Clear();
            foreach (FileEntry entry in listing)
            {
                Entries.Add(entry);
            }

            // The old selection refers to entries no longer listed.
            SelectedItems.Clear();
            CurrentPath = normalized;
            PathInput = normalized;
            // Back and forward pass false because they move the history cursor themselves after
            // success.
            if (recordHistory)
            {
                _history.Push(normalized);
                NotifyHistoryChanged();
            }
            navigated = true;
        }
        catch (OperationCanceledException)
        {
            // A newer navigation superseded this one; keep the prior path, no noise.
        }
        catch (Exception ex)
        {
            // On failure the previous entries and path stay as they were and only the message is
            // shown, unless a newer navigation has replaced this one.
            if (!cts.IsCancellationRequested) ErrorMessage = ex.Message;
        }
        finally
        {
            // Only the newest navigation clears IsBusy; a superseded one finishing late must not
            // end the busy state of the one still running.
            if (ReferenceEquals(_navigationCts, cts))
            {
                IsBusy = false;
            }
        }

        return navigated;
    }

    private void NotifyHistoryChanged()
    {
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        if (_history.BackTarget is not { } target)
        {
            return;
        }
        // The cursor moves only when the navigation landed, so a failed or superseded back keeps
        // the current history position.
        if (await NavigateCoreAsync(target, false))
        {
            _history.MoveBack();
            NotifyHistoryChanged();
        }
    }

    [RelayCommand]
    private async Task GoForwardAsync()
    {
        if (_history.ForwardTarget is not { } target)
        {
            return;
        }
        if (await NavigateCoreAsync(target, false))
        {
            _history.MoveForward();
            NotifyHistoryChanged();
        }
    }

    [RelayCommand]
    public Task RefreshAsync() => NavigateAsync(CurrentPath);

    [RelayCommand]
    public Task GoUpAsync()
    {
        string? parent = TryGetParent(CurrentPath);
        // At a root TryGetParent returns null and the command does nothing.
        return parent is null ? Task.CompletedTask : NavigateAsync(parent);
    }

    [RelayCommand]
    public Task NavigateToInputAsync() => NavigateAsync(PathInput);

    /// <summary>Called by the view with the platform selection translated to entries.</summary>
    public void UpdateSelection(IEnumerable<FileEntry> selected)
    {
        // Each Clear and Add also triggers the constructor's handler; the final call just
        // guarantees a summary even for an empty input.
        SelectedItems.Clear();
        foreach (FileEntry entry in selected)
        {
            SelectedItems.Add(entry);
        }

        UpdateSelectionSummary();
    }

    public void UpdateItemCount()
    {
        // For example, 0 gives "0 items", 1 gives "1 item" and 5 gives "5 items".
        ItemCountText = Entries.Count == 1
            ? "1 item"
            : $"{Entries.Count} items";
    }

    protected void UpdateSelectionSummary()
    {
        SelectedCount = SelectedItems.Count;
        OnPropertyChanged(nameof(HasSelection));
        if (SelectedCount == 0)
        {
            SelectionSummary = string.Empty;
            return;
        }

        // Directories are left out of the byte total: two files of 1000 and 500 bytes plus one
        // folder give "3 selected · " followed by Format.SizeOf(1500).
        long bytes = SelectedItems.Where(e => !e.IsDirectory).Sum(e => e.Size);
        SelectionSummary = SelectedCount == 1
            ? $"1 selected · {Format.SizeOf(bytes)}"
            : $"{SelectedCount} selected · {Format.SizeOf(bytes)}";
    }

    partial void OnCurrentPathChanged(string value) => OnPropertyChanged(nameof(CanGoUp));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));
    partial void OnIsAvailableChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    public abstract string Title { get; }
    public abstract string EmptyMessage { get; }

    /// <summary>
    /// Subclasses supply listing, path normalization and the parent lookup; a null parent disables
    /// CanGoUp and GoUp.
    /// </summary>
    protected abstract Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken);
    protected abstract string NormalizePath(string path);
    protected abstract string? TryGetParent(string path);
}
