namespace UnderFTP.Core.Services;

/// <summary>
/// The local file's state at the instant it was downloaded for editing.
/// </summary>
public sealed class EditSnapshot
{
    /// <summary>Full local path of the edit copy.</summary>
    public required string LocalPath { get; init; }

    /// <summary>Length in bytes at capture time.</summary>
    public long Length { get; init; }

    /// <summary>UTC last-write time at capture time.</summary>
    public DateTime LastWriteTimeUtc { get; init; }

    /// <summary>UTC instant the snapshot was taken.</summary>
    public DateTime CapturedUtc { get; init; }
}
