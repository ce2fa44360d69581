/*
 * Represents one queued transfer: an upload, a download or a server-to-server copy. It holds both
 * its settings (sites, paths, conflict policy, priority, retries, verification, bandwidth) and its
 * changing run state (counters, state, error, timestamps, checksums). For server-to-server copies,
 * RemotePath is the source and DestinationPath is the target on DestinationSiteId's site. Relayed
 * marks a copy sent through this machine in two phases, which changes how progress is computed.
 * The read-only properties at the end derive the display text and percentage from these fields.
 */
namespace UnderFTP.Core.Models;

public sealed class TransferItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid SiteId { get; set; }

    public string SiteName { get; set; } = string.Empty;

    public TransferDirection Direction { get; set; }

    public string LocalPath { get; set; } = string.Empty;

    public string RemotePath { get; set; } = string.Empty;

    public Guid? DestinationSiteId { get; set; }

    public string? DestinationSiteName { get; set; }

    public string? DestinationPath { get; set; }

    /// <summary>
    /// Stored with each item beside Conflict; transfers decide by Conflict alone.
    /// </summary>
    public bool Overwrite { get; set; } = true;

    public ConflictPolicy Conflict { get; set; } = ConflictPolicy.Overwrite;

    public TransferPriority Priority { get; set; } = TransferPriority.Normal;

    public long Size { get; set; }

    public long Transferred { get; set; }

    /// <summary>
    /// Bytes received from the source site during a relay's download phase. ProgressPercent adds it
    /// to Transferred.
    /// </summary>
    public long SourceTransferred { get; set; }

    public TransferState State { get; set; } = TransferState.Queued;

    public string? Error { get; set; }

    public int RetryCount { get; set; }

    /// <summary>
    /// Defaults to 3, the same value as AppSettings.MaxRetries.
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    public DateTime? LastAttemptUtc { get; set; }

    public bool UseTempFile { get; set; } = true;

    public DateTime? StartedUtc { get; set; }

    public DateTime? LastProgressUtc { get; set; }

    public TransferVerification Verification { get; set; } = TransferVerification.SizeOnly;

    public ChecksumAlgorithm ChecksumAlgorithm { get; set; }

    public string? ExpectedChecksum { get; set; }

    public string? ActualChecksum { get; set; }

    public long BandwidthLimitBytesPerSecond { get; set; }

    public bool Relayed { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? CompletedUtc { get; set; }

    public int SortOrder { get; set; }

    public bool IsServerToServer => Direction == TransferDirection.ServerToServer;

    /// <summary>
    /// Server-to-server copies take the name from the source RemotePath. A trailing slash is
    /// removed first, so "/a/b/" gives "b".
    /// </summary>
    public string FileName => Direction switch
    {
        TransferDirection.Upload => Path.GetFileName(LocalPath),
        TransferDirection.Download => RemotePath.TrimEnd('/').Split('/')[^1],
        _ => RemotePath.TrimEnd('/').Split('/')[^1]
    };

    public string SourceText => Direction switch
    {
        TransferDirection.Upload => LocalPath,
        TransferDirection.Download => RemotePath,
        _ => RemotePath
    };

    /// <summary>
    /// Server-to-server copies show DestinationPath, or "" when it has not been set.
    /// </summary>
    public string DestinationText => Direction switch
    {
        TransferDirection.Upload => RemotePath,
        TransferDirection.Download => LocalPath,
        _ => DestinationPath ?? string.Empty
    };

    public double ProgressPercent
    {
        get
        {
            // A zero or negative size would break the division below. Finished or skipped items
            // show 100 and everything else shows 0.
            if (Size <= 0)
            {
                return State is TransferState.Completed or TransferState.Skipped ? 100 : 0;
            }

            // For example, with Size 1000, download done (SourceTransferred 1000) and upload at
            // 500, the result is 1500 * 100 / 2000 = 75%.
            if (Direction == TransferDirection.ServerToServer && Relayed)
            {
                // Relayed copies move the file twice (download phase, then upload phase), so the bar
                // covers both phases.
                return Math.Clamp((SourceTransferred + Transferred) * 100d / (Size * 2L), 0, 100);
            }

            // Multiplying by 100d makes the division floating-point. The clamp caps overshoot, so
            // 1200 bytes of 1000 gives 100.
            return Math.Clamp(Transferred * 100d / Size, 0, 100);
        }
    }

    public string DirectionGlyph => Direction switch
    {
        TransferDirection.Upload => "\uE74A",
        TransferDirection.Download => "\uE74B",
        _ => "\uE8AB"
    };

    public string DirectionText => Direction switch
    {
        TransferDirection.Upload => "Upload",
        TransferDirection.Download => "Download",
        _ => "Server to server"
    };
}
