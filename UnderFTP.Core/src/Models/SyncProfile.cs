/*
 * Stores a saved synchronisation job: source and destination site and path, direction, and whether
 * to delete extras and compare timestamps. Include and exclude patterns are kept as plain strings.
 */
namespace UnderFTP.Core.Models;

public sealed class SyncProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; set; }

    /// <summary>
    /// Nullable, so a side can be left without a site.
    /// </summary>
    public Guid? SourceSiteId { get; set; }

    public Guid? DestinationSiteId { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Like ComparisonOptions.Direction, this picks which side gets changed to match the other.
    /// </summary>
    public SyncDirection Mode { get; set; }

    public bool DeleteExtras { get; set; }

    public bool CompareTimestamps { get; set; } = true;

    public string IncludePatterns { get; set; } = string.Empty;

    public string ExcludePatterns { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}
