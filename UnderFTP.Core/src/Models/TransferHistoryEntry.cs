/*
 * Records a finished transfer for the history list. It copies the paths, sizes, outcome, timing,
 * verification, checksum, retries and relay flag from the transfer it describes.
 */
namespace UnderFTP.Core.Models;

public sealed class TransferHistoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid SiteId { get; set; }

    public string SiteName { get; set; } = string.Empty;

    public string? DestinationSiteName { get; set; }

    public TransferDirection Direction { get; set; }

    public string LocalPath { get; set; } = string.Empty;

    public string RemotePath { get; set; } = string.Empty;

    public string? DestinationPath { get; set; }

    public long Size { get; set; }

    public long Transferred { get; set; }

    public TransferState State { get; set; }

    public string? Error { get; set; }

    public DateTime StartedUtc { get; set; }

    public DateTime CompletedUtc { get; set; }

    public double AverageBytesPerSecond { get; set; }

    public string? Verification { get; set; }

    public string? Checksum { get; set; }

    public int RetryCount { get; set; }

    public bool Relayed { get; set; }

    /// <summary>
    /// Uploads take the local file name. Every other direction takes the last segment of RemotePath
    /// after removing a trailing slash, so "/pub/docs/" gives "docs" and "/" gives "".
    /// </summary>
    public string FileName => Direction == TransferDirection.Upload
        ? Path.GetFileName(LocalPath)
        : RemotePath.TrimEnd('/').Split('/')[^1];

    /// <summary>
    /// Only the four final states get explicit text. Any other state shows its enum name.
    /// </summary>
    public string StateText => State switch
    {
        TransferState.Completed => "Completed",
        TransferState.Skipped => "Skipped",
        TransferState.Canceled => "Canceled",
        TransferState.Failed => "Failed",
        _ => State.ToString()
    };
}
