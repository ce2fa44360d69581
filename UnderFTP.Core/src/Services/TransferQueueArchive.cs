/*
 * Data shapes for a saved-queue JSON file: a header with format version, name and creation time,
 * and one record per queued transfer holding what is needed to rebuild it. Transfer state is not
 * among the fields, so reloaded items start queued.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public sealed class TransferQueueArchive
{
    /// <summary>
    /// LoadAsync rejects any version above 1; a file without a version keeps this default.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Saved queue";
    /// <summary>
    /// Set at construction; deserialization then overwrites it with the stored time when the JSON
    /// has one.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<TransferQueueArchiveItem> Items { get; set; } = new();
}

public sealed class TransferQueueArchiveItem
{
    public Guid SiteId { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public Guid? DestinationSiteId { get; set; }
    public string? DestinationSiteName { get; set; }
    public TransferDirection Direction { get; set; }
    public string LocalPath { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    public string? DestinationPath { get; set; }
    public long Size { get; set; }
    public ConflictPolicy Conflict { get; set; }
    public TransferPriority Priority { get; set; } = TransferPriority.Normal;
    public int MaxRetries { get; set; } = 3;
    public bool UseTempFile { get; set; } = true;
    public TransferVerification Verification { get; set; } = TransferVerification.SizeOnly;
    public ChecksumAlgorithm ChecksumAlgorithm { get; set; }
    public long BandwidthLimitBytesPerSecond { get; set; }
    public int SortOrder { get; set; }
}
