/*
 * Defines a sign-in failure exception and the shape of a remote copy plan. A plan holds items
 * pairing a source entry with a target path, along with conflicting paths, existing paths and a
 * byte total. File and directory counts are computed from the items each time they are read.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public sealed class RemoteAuthenticationException : Exception
{
    public RemoteAuthenticationException(string message) : base(message) { }

    public RemoteAuthenticationException(string message, Exception innerException) : base(message, innerException) { }
}

public sealed class RemoteCopyItem
{
    public required FileEntry Source { get; init; }

    public required string TargetPath { get; init; }

    /// <summary>
    /// A link to a directory counts as a file in FileCount, not in DirectoryCount.
    /// </summary>
    public bool IsDirectory => Source.IsDirectory && !Source.IsLink;
}

public sealed class RemoteCopyPlan
{
    public required IReadOnlyList<RemoteCopyItem> Items { get; init; }

    public required IReadOnlyList<string> Conflicts { get; init; }

    public required IReadOnlyList<string> ExistingPaths { get; init; }

    public required long TotalBytes { get; init; }

    public int FileCount => Items.Count(item => !item.IsDirectory);

    public int DirectoryCount => Items.Count(item => item.IsDirectory);
}

public sealed record RemoteCopyProgress(int CompletedItems, int TotalItems, long CompletedBytes, long TotalBytes, string CurrentPath);

public sealed record RemoteCopyResult(int Completed, int DirectoriesCreated, int Skipped, long BytesCopied, IReadOnlyList<string> Warnings);
