/*
 * Lets the user pick separate permission modes for the folders and the files under a remote
 * folder, counting the tree first and then applying the modes through the two delegates passed in.
 * Opening the dialog starts a count. Recount repeats it, and Apply runs the apply delegate with
 * live progress; both keep the dialog open by cancelling the button click. Each run installs a
 * fresh CancellationTokenSource in _cancellation, which Stop and closing cancel, and a finished
 * run resets the busy UI only if it still owns that source. After a successful apply the dialog
 * hides itself and AppliedCount holds the number of changed entries.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.Views;

public sealed partial class RecursivePermissionsDialog : ContentDialog
{
    private readonly Func<CancellationToken, Task<RemotePermissionCount>> _count;
    /// <summary>
    /// Receives the folder mode, the file mode, a progress sink and a token, and returns how many
    /// entries were changed.
    /// </summary>
    private readonly Func<int, int, IProgress<RemotePermissionProgress>, CancellationToken, Task<int>> _apply;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stays null until a count succeeds and is cleared when each count starts, so Apply stays
    /// disabled while counting or after a failed count.
    /// </summary>
    private RemotePermissionCount? _counted;
    private bool _busy;
    /// <summary>
    /// Set on close so that continuations finishing later leave the controls alone.
    /// </summary>
    private bool _closed;

    public RecursivePermissionsDialog(
        FileEntry entry,
        Func<CancellationToken, Task<RemotePermissionCount>> count,
        Func<int, int, IProgress<RemotePermissionProgress>, CancellationToken, Task<int>> apply)
    {
        _count = count ?? throw new ArgumentNullException(nameof(count));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));

        InitializeComponent();
        DialogTheme.Apply(this);
        RootText.Text = entry.FullPath;
        // The entry's own mode fills only the box for its kind; the other box falls back to its
        // default mode.
        var folderMode = entry.IsDirectory ? entry.UnixMode : null;
        var fileMode = entry.IsDirectory ? null : entry.UnixMode;
        FolderModeBox.Text = UnixPermissions.Format(folderMode ?? 493);
        FileModeBox.Text = UnixPermissions.Format(fileMode ?? 420);
        UpdateModeHint();
        UpdatePrimaryState();
        Opened += async (_, _) => await CountAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            CancelPending();
        };
    }

    public int AppliedCount { get; private set; }
    public bool WasApplied => AppliedCount > 0;

    /// <summary>
    /// Cancels any earlier run before installing the new source, so at most one run owns
    /// _cancellation.
    /// </summary>
    private CancellationTokenSource BeginCancellation()
    {
        CancelPending();
        var source = new CancellationTokenSource();
        _cancellation = source;
        return source;
    }

    private void CancelPending()
    {
        // The field is cleared before cancelling so the run's finally sees it no longer owns the
        // source. The exception is ignored because that run may already have disposed it.
        var source = _cancellation;
        _cancellation = null;
        if (source is null) return;
        try { source.Cancel(); }
        catch (ObjectDisposedException) { }
        source.Dispose();
    }

    private void BeginBusy(bool indeterminate)
    {
        _busy = true;
        ErrorBar.IsOpen = false;
        ProgressPanel.Visibility = Visibility.Visible;
        ApplyProgress.IsIndeterminate = indeterminate;
        ApplyProgress.Value = 0;
        StopButton.IsEnabled = true;
        IsPrimaryButtonEnabled = false;
        IsSecondaryButtonEnabled = false;
    }

    private void EndBusy()
    {
        _busy = false;
        ProgressPanel.Visibility = Visibility.Collapsed;
        StopButton.IsEnabled = false;
        ApplyProgress.IsIndeterminate = false;
        IsSecondaryButtonEnabled = true;
        UpdatePrimaryState();
    }

    private async Task CountAsync()
    {
        // The Opened count and a Recount must not overlap a running operation.
        if (_busy) return;
        var cancellation = BeginCancellation();
        BeginBusy(indeterminate: true);
        _counted = null;
        SummaryText.Text = "Counting folders and files…";
        ProgressText.Text = "Counting…";
        try
        {
            var counted = await _count(cancellation.Token);
            // A result that arrives after Stop or close is dropped, so no summary is shown for it.
            if (_closed || cancellation.IsCancellationRequested) return;
            _counted = counted;
            // Example: 1 folder and 3 files give "1 folder and 3 files will change."
            var summary = counted.Total == 0
                ? "Nothing to change: this folder has no files or subfolders."
                : $"{counted.Folders} folder{(counted.Folders == 1 ? "" : "s")} " +
                  $"and {counted.Files} file{(counted.Files == 1 ? "" : "s")} " +
                  "will change.";
            if (counted.Links > 0)
                summary += $" {counted.Links} link{(counted.Links == 1 ? "" : "s")} will be skipped.";
            SummaryText.Text = summary;
        }
        catch (OperationCanceledException)
        {
            if (!_closed) SummaryText.Text = "Counting stopped.";
        }
        catch (Exception exception)
        {
            if (_closed) return;
            SummaryText.Text = "The folder could not be counted.";
            ErrorBar.Message = exception.Message;
            ErrorBar.IsOpen = true;
        }
        finally
        {
            // A run replaced by a newer one only disposes its own source and leaves the busy UI to
            // the newer run.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
                if (!_closed) EndBusy();
            }
            cancellation.Dispose();
        }
    }

    private async Task ApplyAsync(int folderMode, int fileMode)
    {
        var cancellation = BeginCancellation();
        BeginBusy(indeterminate: false);
        // Math.Max keeps Maximum above the bar's Minimum of 0 even with no count; each progress
        // report then sets the reported total.
        ApplyProgress.Maximum = Math.Max(1, _counted?.Total ?? 1);
        ProgressText.Text = "Starting…";
        // Progress created on the UI thread posts its callbacks back to that thread, so the
        // handler can update the controls.
        var progress = new Progress<RemotePermissionProgress>(item =>
        {
            if (_closed) return;
            ApplyProgress.Maximum = Math.Max(1, item.Total);
            ApplyProgress.Value = item.Processed;
            ProgressText.Text = $"{item.Processed} of {item.Total}: {item.Path}";
        });
        try
        {
            var changed = await _apply(folderMode, fileMode, progress, cancellation.Token);
            if (_closed) return;
            AppliedCount = changed;
            // Giving up ownership here makes the finally skip EndBusy, so the buttons stay
            // disabled while the dialog hides.
            if (ReferenceEquals(_cancellation, cancellation)) _cancellation = null;
            DispatcherQueue.TryEnqueue(Hide);
        }
        catch (OperationCanceledException)
        {
            if (_closed) return;
            SummaryText.Text = "Stopped. Entries changed before the stop keep their new permissions.";
            ProgressText.Text = "Stopped";
        }
        catch (Exception exception)
        {
            if (_closed) return;
            ErrorBar.Message = exception.Message;
            ErrorBar.IsOpen = true;
            ProgressText.Text = "Failed";
        }
        finally
        {
            if (!_closed && ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
                EndBusy();
            }
            cancellation.Dispose();
        }
    }

    private bool TryReadModes(out int folderMode, out int fileMode)
    {
        folderMode = 0;
        fileMode = 0;
        // The file box is parsed only if the folder box parses; presetting both outs lets the
        // method return with them assigned either way.
        return UnixPermissions.TryParse(FolderModeBox.Text, out folderMode)
            && UnixPermissions.TryParse(FileModeBox.Text, out fileMode);
    }

    private void UpdateModeHint()
    {
        var folderOk = UnixPermissions.TryParse(FolderModeBox.Text, out var folderMode);
        var fileOk = UnixPermissions.TryParse(FileModeBox.Text, out var fileMode);
        if (folderOk && fileOk)
        {
            ModeHint.Text =
                $"Folders {UnixPermissions.Format(folderMode)} — {UnixPermissions.Describe(folderMode)}; " +
                $"files {UnixPermissions.Format(fileMode)} — {UnixPermissions.Describe(fileMode)}";
        }
        else
        {
            ModeHint.Text =
                "Enter 3 or 4 octal digits for each mode, for example 755 for folders and 644 for files.";
        }
    }

    private void UpdatePrimaryState()
    {
        // The lifted comparison is false when _counted is null, so Apply is disabled until a count
        // completes.
        IsPrimaryButtonEnabled = !_busy
            && _counted?.Total > 0
            && TryReadModes(out _, out _);
    }

    private void ModeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateModeHint();
        UpdatePrimaryState();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopButton.IsEnabled = false;
        ProgressText.Text = "Stopping…";
        // This only signals cancellation; the running operation's catch sets the final text and
        // its finally ends the busy state.
        try { _cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private async void OnSecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Cancelling the click keeps the dialog open for the new count.
        args.Cancel = true;
        await CountAsync();
    }

    private async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The Apply conditions are checked again here, and the click is cancelled in both branches
        // so only ApplyAsync's Hide can close the dialog on success.
        if (_busy || !TryReadModes(out var folderMode, out var fileMode) || !(_counted?.Total > 0))
        {
            args.Cancel = true;
            return;
        }
        args.Cancel = true;
        await ApplyAsync(folderMode, fileMode);
    }
}
