/*
 * Wraps one transfer model as a queue row, turning its sizes, state and error into text and flags
 * for binding. Refresh re-reads the model into the observable fields, so it has to be called after
 * the model changes. SetSpeed separately fills the speed and time-left text from a rate the caller
 * supplies. Row commands do no work here and only hand this row to the owning queue view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using UnderFTP.App.Helpers;
using UnderFTP.Core.Models;

namespace UnderFTP.App.ViewModels;

/// <summary>One row in the transfer queue.</summary>
public sealed partial class TransferItemViewModel : ObservableObject
{
    /// <summary>
    /// Queue view model that carries out every row command, each time given this row.
    /// </summary>
    private readonly TransferQueueViewModel _owner;

    public TransferItemViewModel(TransferItem model, TransferQueueViewModel owner)
    {
        Model = model;
        _owner = owner;
        // Fills the observable fields at once so a new row shows values before any update arrives.
        Refresh();
    }

    public TransferItem Model { get; }

    public string FileName => Model.FileName;
    public string SiteName => Model.SiteName;
    public string DirectionGlyph => Model.DirectionGlyph;
    public string DirectionText => Model.DirectionText;

    /// <summary>
    /// Downloads show the remote path and uploads the local path; any other direction, such as
    /// server to server, joins source and destination with an arrow.
    /// </summary>
    public string TargetText => Model.Direction switch
    {
        TransferDirection.Download => Model.RemotePath,
        TransferDirection.Upload => Model.LocalPath,
        _ => Model.RemotePath + " → " + Model.DestinationPath,
    };

    public string SizeText => Format.SizeOf(Model.Size);

    [ObservableProperty] private string progressText = string.Empty;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private string speedText = string.Empty;
    [ObservableProperty] private string etaText = string.Empty;
    [ObservableProperty] private string detailText = string.Empty;
    [ObservableProperty] private bool hasError;
    [ObservableProperty] private bool canPause;
    [ObservableProperty] private bool canResume;
    [ObservableProperty] private bool canCancel;
    [ObservableProperty] private double progressPercent;

    public string ProgressPercentText => $"{ProgressPercent:0}%";

    /// <summary>Secondary badges shown next to the state: retries, relays.</summary>
    public string BadgeText
    {
        get
        {
            var parts = new List<string>(2);
            if (Model.Relayed) parts.Add("relayed");
            // The retry badge is dropped once the transfer completes, even though the count stays
            // on the model.
            if (Model.RetryCount > 0 && Model.State != TransferState.Completed)
                parts.Add($"retry {Model.RetryCount}");
            return string.Join(" · ", parts);
        }
    }

    public void Refresh()
    {
        ProgressPercent = Model.ProgressPercent;
        // A relayed server-to-server copy moves bytes down from the source and then up to the
        // destination, so both counters are shown against the one size.
        if (Model.Direction == TransferDirection.ServerToServer && Model.Relayed)
        {
            // A size of zero or less has no meaningful fraction, so the state text stands in.
            ProgressText = Model.Size > 0
                ? $"{Format.SizeOf(Model.SourceTransferred)} down · {Format.SizeOf(Model.Transferred)} up of {Format.SizeOf(Model.Size)}"
                : Format.TransferStateText(Model.State);
        }
        else
        {
            ProgressText = Model.Size > 0
                ? Format.SizeOf(Model.Transferred) + " of " + Format.SizeOf(Model.Size)
                : Format.TransferStateText(Model.State);
        }
        StatusText = Format.TransferStateText(Model.State);
        DetailText = Model.Error ?? string.Empty;
        // An error message alone does not raise the error flag; it needs the Failed state too, so
        // a leftover message on a resumed transfer still shows as detail without marking the row.
        HasError = !string.IsNullOrEmpty(Model.Error) && Model.State == TransferState.Failed;
        CanPause = Model.State is TransferState.Queued or TransferState.Running;
        CanResume = Model.State is TransferState.Paused or TransferState.Failed or TransferState.Canceled;
        CanCancel = Model.State is TransferState.Queued or TransferState.Running;
        // These two properties are computed and have no notifying setter, so their change is
        // raised here or bound views keep stale text.
        OnPropertyChanged(nameof(ProgressPercentText));
        OnPropertyChanged(nameof(BadgeText));
    }

    public void SetSpeed(double bytesPerSecond)
    {
        SpeedText = Format.Speed(bytesPerSecond);
        // Time left is shown only for a running transfer with bytes still to go and a rate above
        // one byte per second; in every other case it is cleared.
        if (bytesPerSecond > 1 && Model.Size > Model.Transferred && Model.State == TransferState.Running)
        {
            // A relayed copy counts both legs: size 100, source at 80, sent at 50 gives 20 + 50 =
            // 70 bytes left.
            var remaining = Model.Direction == TransferDirection.ServerToServer && Model.Relayed
                ? (Model.Size - Model.SourceTransferred) + (Model.Size - Model.Transferred)
                : Model.Size - Model.Transferred;
            var seconds = remaining / bytesPerSecond;
            // For example, 125 seconds reads "2m 5s left" and 3725 seconds reads "1h 2m left".
            EtaText = seconds switch
            {
                < 1 => "less than a second left",
                < 60 => $"{Math.Floor(seconds):0}s left",
                < 3600 => $"{Math.Floor(seconds / 60):0}m {Math.Floor(seconds % 60):0}s left",
                _ => $"{Math.Floor(seconds / 3600):0}h {Math.Floor((seconds % 3600) / 60):0}m left",
            };
            return;
        }
        EtaText = string.Empty;
    }

    /// <summary>
    /// The toolkit generates a command property for each of these methods, such as PauseCommand,
    /// for the row's buttons and menu.
    /// </summary>
    [RelayCommand] private void Pause() => _owner.Pause(this);
    [RelayCommand] private void Resume() => _owner.Resume(this);
    [RelayCommand] private void Cancel() => _owner.Cancel(this);
    [RelayCommand] private void Remove() => _owner.Remove(this);
    [RelayCommand] private void MoveUp() => _owner.MoveUp(this);
    [RelayCommand] private void MoveDown() => _owner.MoveDown(this);
    [RelayCommand] private void PriorityHigh() => _owner.SetPriority(this, TransferPriority.High);
    [RelayCommand] private void PriorityNormal() => _owner.SetPriority(this, TransferPriority.Normal);
    [RelayCommand] private void PriorityLow() => _owner.SetPriority(this, TransferPriority.Low);
}
