/*
 * Describes one listed file or directory, local or remote, as a listing reports it.
 */
namespace UnderFTP.Core.Models;

public sealed class FileEntry
{
    public required string Name { get; init; }

    public required string FullPath { get; init; }

    public bool IsDirectory { get; init; }

    public bool IsLink { get; init; }

    public bool IsHidden { get; init; }

    public long Size { get; init; }

    public DateTime? Modified { get; init; }

    public string Permissions { get; init; } = string.Empty;

    public int? UnixMode { get; init; }

    /// <summary>
    /// Path.GetExtension returns the last dot suffix, and TrimStart then removes the dot.
    /// "archive.tar.gz" gives "gz", while "README" and any directory give "".
    /// </summary>
    public string Extension => IsDirectory ? string.Empty : System.IO.Path.GetExtension(Name).TrimStart('.');

    public override string ToString() => Name;
}
