namespace UnderFTP.Core.Models;

/// <summary>
/// One row of a folder comparison, carrying both sides' facts plus the chosen state and action.
/// </summary>
public sealed class ComparisonEntry
{
    public required string RelativePath { get; init; }

    public bool IsDirectory { get; init; }

    public ComparisonState State { get; init; }

    public ComparisonAction Action { get; init; }

    /// <summary>
    /// Both sizes and times are kept so the view can show each side even when one side is absent.
    /// </summary>
    public long LocalSize { get; init; }

    public long RemoteSize { get; init; }

    public DateTime? LocalModifiedUtc { get; init; }

    public DateTime? RemoteModifiedUtc { get; init; }

    public string LocalPath { get; init; } = string.Empty;

    public string RemotePath { get; init; } = string.Empty;
}

public sealed class ComparisonOptions
{
    /// <summary>Which side should be changed to match the other.</summary>
    public SyncDirection Direction { get; init; }

    /// <summary>For mirror mode, remove the changed side's extra files.</summary>
    public bool DeleteExtras { get; init; }

    /// <summary>
    /// Compare last-modified times as well as size. Many FTP servers report only minute
    /// precision (tolerance covers that) or no usable timestamp at all.
    /// </summary>
    public bool CompareTimestamps { get; init; } = true;

    /// <summary>
    /// Defaults to ConflictRules.TimestampTolerance, so comparison and conflict checks agree on what
    /// counts as newer.
    /// </summary>
    public TimeSpan TimestampTolerance { get; init; } = ConflictRules.TimestampTolerance;

    public bool IncludeSubdirectories { get; init; } = true;
}

/// <summary>
/// Counts are recomputed on every read by scanning Entries; cache them if a view reads them often.
/// </summary>
public sealed class ComparisonResult
{
    public ComparisonResult(IReadOnlyList<ComparisonEntry> entries) => Entries = entries;

    public IReadOnlyList<ComparisonEntry> Entries { get; }

    public int Total => Entries.Count;

    public int SameCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries)
            {
                if (entry.State == ComparisonState.Same)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Any state other than Same counts, including entries whose action is to do nothing.
    /// </summary>
    public int DifferenceCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries)
            {
                if (entry.State != ComparisonState.Same)
                {
                    count++;
                }
            }

            return count;
        }
    }

    public int TransferCount => CountAction(ComparisonAction.Upload, ComparisonAction.Download);

    public int DeleteCount => CountAction(ComparisonAction.DeleteLocal, ComparisonAction.DeleteRemote);

    /// <summary>
    /// Counts entries whose action equals either argument, so one pass covers the paired
    /// directions.
    /// </summary>
    private int CountAction(ComparisonAction first, ComparisonAction second)
    {
        var count = 0;
        foreach (var entry in Entries)
        {
            if (entry.Action == first || entry.Action == second)
            {
                count++;
            }
        }

        return count;
    }
}

/// <summary>
/// One side's listing entry, keyed by RelativePath so local and remote lists can be matched.
/// </summary>
public sealed class ComparisonSideEntry
{
    public required string RelativePath { get; init; }

    public bool IsDirectory { get; init; }

    public long Size { get; init; }

    public DateTime? ModifiedUtc { get; init; }
}
