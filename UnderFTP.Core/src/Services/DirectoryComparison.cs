/*
 * Builds flat listings of a local folder and a remote folder, then merges them into per-path
 * states and sync actions. CollectLocal and CollectRemoteAsync each return ComparisonSideEntry
 * lists keyed by forward-slash paths relative to their root. Compare indexes both lists by
 * normalized path, walks the ordinally sorted union, classifies each path with StateOf and picks
 * an action with ActionFor from the direction and DeleteExtras options. Both sides must be
 * collected before Compare, which itself touches neither disk nor server.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>
/// Enumerates one side of a comparison and merges two sides into a <see cref="ComparisonResult"/>.
/// The merge is a pure function over entries, so the state/action rules are unit-tested without
/// a server or a disk.
/// </summary>
public static class DirectoryComparison
{
    // ------------------------------------------------------------------ collection --

    /// <summary>
    /// Every entry under a local root, keyed by its forward-slash path relative to that root.
    /// Symlinks/junctions are skipped, so a link back into the tree cannot enumerate forever.
    /// </summary>
    public static IReadOnlyList<ComparisonSideEntry> CollectLocal(
        string root,
        PathFilter? filter = null,
        bool includeSubdirectories = true,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace root throws before any path is resolved.
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("A local root is required.", nameof(root));
        string full = Path.GetFullPath(root);
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException("Local folder not found: " + full);

        // With IgnoreInaccessible false, an unreadable subfolder throws during enumeration instead
        // of being left out, so its contents never look missing. Recursion follows
        // includeSubdirectories.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = includeSubdirectories,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        };

        var entries = new List<ComparisonSideEntry>();

        // Files are listed before directories, but that order does not matter, because Compare
        // re-sorts every path.
        foreach (string path in Directory.EnumerateFiles(full, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Relative(full, path);
            // The relative path is empty only when the enumerated path resolves to the root
            // itself.
            if (relative.Length == 0)
                continue;
            // The filter sees the leaf name and the relative path. Locally each file is filtered
            // on its own, so rejecting a folder does not exclude the files beneath it.
            if (filter is not null && !filter.Allows(Path.GetFileName(path), relative))
                continue;

            var file = new FileInfo(path);
            entries.Add(new ComparisonSideEntry
            {
                RelativePath = relative,
                IsDirectory = false,
                Size = file.Length,
                ModifiedUtc = file.LastWriteTimeUtc,
            });
        }

        foreach (string path in Directory.EnumerateDirectories(full, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string relative = Relative(full, path);
            if (relative.Length == 0)
                continue;
            if (filter is not null && !filter.Allows(Path.GetFileName(path), relative))
                continue;

            // Directory size is fixed at 0, because StateOf never compares sizes for directories.
            entries.Add(new ComparisonSideEntry
            {
                RelativePath = relative,
                IsDirectory = true,
                Size = 0,
                ModifiedUtc = Directory.GetLastWriteTimeUtc(path),
            });
        }

        return entries;
    }

    /// <summary>
    /// Every entry under a remote root via recursive listing. Unreadable subdirectories surface
    /// as a listing failure for that call rather than being silently treated as empty.
    /// </summary>
    public static async Task<IReadOnlyList<ComparisonSideEntry>> CollectRemoteAsync(
        IRemoteFileSystem fileSystem,
        string root,
        PathFilter? filter = null,
        bool includeSubdirectories = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);

        var entries = new List<ComparisonSideEntry>();
        string normalizedRoot = RemotePath.Normalize(root);

        await Walk(normalizedRoot, string.Empty).ConfigureAwait(false);

        // Walk recurses depth-first and appends entries in listing order. It lists by the server's
        // FullPath, but builds the relative key from names alone.
        async Task Walk(string remoteDirectory, string relativeDirectory)
        {
            IReadOnlyList<FileEntry> children;
            try
            {
                children = await fileSystem.ListAsync(remoteDirectory, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The original exception is wrapped, not swallowed, so one unreadable subfolder
                // fails the whole remote collection rather than making its contents look deleted.
                // A cancel passes through as it is.
                throw new IOException(
                    $"Could not list remote folder '{remoteDirectory}': {exception.Message}", exception);
            }

            foreach (FileEntry child in children)
            {
                // Cancellation is checked once per child, so a long listing can stop between
                // entries.
                cancellationToken.ThrowIfCancellationRequested();

                // A listed name is one path segment; anything else cannot map under the local root.
                if (!IsSingleSegment(child.Name))
                    continue;

                // For example, relativeDirectory "a/b" and child "c.txt" give "a/b/c.txt". At the
                // root level the child name is used alone.
                string relative = relativeDirectory.Length == 0
                    ? child.Name
                    : relativeDirectory + "/" + child.Name;
                relative = relative.Replace('\\', '/');

                // A rejected directory is skipped before the recursion below, so unlike the local
                // side nothing beneath it is collected.
                if (filter is not null && !filter.Allows(child.Name, relative))
                    continue;

                entries.Add(new ComparisonSideEntry
                {
                    RelativePath = relative,
                    IsDirectory = child.IsDirectory,
                    Size = child.IsDirectory ? 0 : child.Size,
                    ModifiedUtc = ToUtc(child.Modified),
                });

                // The directory's own entry is added before its children, and recursion stops at
                // the first level when includeSubdirectories is false.
                if (child.IsDirectory && includeSubdirectories)
                    await Walk(child.FullPath, relative).ConfigureAwait(false);
            }
        }

        return entries;
    }

    // ------------------------------------------------------------------------- merge --

    /// <summary>
    /// Merges two collected sides into one result. Left is local, right is remote. Relative
    /// paths are compared case-sensitively on every platform — folding case here would manufacture
    /// differences that a case-sensitive server will reject on upload.
    /// </summary>
    public static ComparisonResult Compare(
        IReadOnlyList<ComparisonSideEntry> local,
        IReadOnlyList<ComparisonSideEntry> remote,
        ComparisonOptions options,
        string localRoot,
        string remoteRoot)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(options);

        // Both sides are indexed by the same normalization, so "a\b" on one side and "/a/b/" on
        // the other meet as "a/b".
        var localByPath = Index(local);
        var remoteByPath = Index(remote);

        // The ordinal set keeps "A.txt" and "a.txt" as two separate paths and yields a
        // deterministic order.
        var allPaths = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string path in localByPath.Keys) allPaths.Add(path);
        foreach (string path in remoteByPath.Keys) allPaths.Add(path);

        var entries = new List<ComparisonEntry>(allPaths.Count);
        foreach (string relative in allPaths)
        {
            // A path absent from one side leaves that side null, which StateOf reads as missing.
            localByPath.TryGetValue(relative, out ComparisonSideEntry? left);
            remoteByPath.TryGetValue(relative, out ComparisonSideEntry? right);

            ComparisonState state = StateOf(left, right, options);
            // A row counts as a directory if either side is one, so type-mismatch rows are
            // reported as directories.
            bool isDirectory = left?.IsDirectory == true || right?.IsDirectory == true;

            entries.Add(new ComparisonEntry
            {
                RelativePath = relative,
                LocalPath = BuildLocalPath(localRoot, relative),
                RemotePath = RemotePath.Combine(remoteRoot, relative),
                IsDirectory = isDirectory,
                State = state,
                Action = ActionFor(state, isDirectory, options),
                LocalSize = left?.Size ?? 0,
                RemoteSize = right?.Size ?? 0,
                LocalModifiedUtc = left?.ModifiedUtc,
                RemoteModifiedUtc = right?.ModifiedUtc,
            });
        }

        return new ComparisonResult(entries);
    }

    // -------------------------------------------------------------------- private rules --

    private static Dictionary<string, ComparisonSideEntry> Index(IEnumerable<ComparisonSideEntry> entries)
    {
        var map = new Dictionary<string, ComparisonSideEntry>(StringComparer.Ordinal);
        foreach (ComparisonSideEntry entry in entries)
        {
            string key = Normalize(entry.RelativePath);
            if (key.Length == 0)
                continue;
            // When two entries normalize to the same key, the later one silently replaces the
            // earlier.
            map[key] = entry;
        }

        return map;
    }

    private static ComparisonState StateOf(
        ComparisonSideEntry? left, ComparisonSideEntry? right, ComparisonOptions options)
    {
        // Compare never reaches this case, since every path comes from at least one map.
        if (left is null && right is null)
            return ComparisonState.Same;
        if (left is null)
            return ComparisonState.MissingLocal;
        if (right is null)
            return ComparisonState.MissingRemote;

        if (left.IsDirectory != right.IsDirectory)
            return ComparisonState.TypeMismatch;

        // Directories present on both sides are Same whatever their timestamps.
        if (left.IsDirectory)
            return ComparisonState.Same;

        if (left.Size != right.Size)
            return ComparisonState.DifferentSize;

        // Times are compared only when both are known. With a 2 s tolerance, local 10:00:03
        // against remote 10:00:00 is 3 s apart and becomes DifferentTime. A gap of exactly 2 s
        // stays Same.
        if (options.CompareTimestamps && left.ModifiedUtc is { } leftUtc && right.ModifiedUtc is { } rightUtc)
        {
            if ((leftUtc - rightUtc).Duration() > options.TimestampTolerance)
                return ComparisonState.DifferentTime;
        }

        return ComparisonState.Same;
    }

    private static ComparisonAction ActionFor(ComparisonState state, bool isDirectory, ComparisonOptions options)
    {
        // Nothing to do when the files already match. Directories carry no action either.
        if (state is ComparisonState.Same or ComparisonState.TypeMismatch)
            return ComparisonAction.None;

        // This also covers directories missing on one side, so folders are never uploaded,
        // downloaded or deleted by this rule.
        if (isDirectory)
            return ComparisonAction.None;

        // MissingLocal downloads only for Download; otherwise DeleteExtras yields DeleteRemote.
        // Size or time differences upload only for Upload, and any other direction downloads.
        return state switch
        {
            ComparisonState.MissingLocal =>
                options.Direction == SyncDirection.Download
                    ? ComparisonAction.Download
                    : options.DeleteExtras ? ComparisonAction.DeleteRemote : ComparisonAction.None,

            ComparisonState.MissingRemote =>
                options.Direction == SyncDirection.Upload
                    ? ComparisonAction.Upload
                    : options.DeleteExtras ? ComparisonAction.DeleteLocal : ComparisonAction.None,

            _ => options.Direction == SyncDirection.Upload ? ComparisonAction.Upload : ComparisonAction.Download,
        };
    }

    /// <summary>
    /// With a blank root the relative path is returned unchanged, still with forward slashes.
    /// </summary>
    private static string BuildLocalPath(string? root, string relative)
        => string.IsNullOrWhiteSpace(root)
            ? relative
            : Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    private static string Relative(string root, string path)
    {
        // GetRelativePath returns "." when path equals root, which is turned into an empty string
        // so callers can skip it.
        string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
        return relative == "." ? string.Empty : relative;
    }

    /// <summary>
    /// Rejects null, empty, "." and "..", any slash of either kind, and rooted names, so a listed
    /// name cannot climb out of or jump past the root.
    /// </summary>
    internal static bool IsSingleSegment(string? name)
        => !string.IsNullOrEmpty(name)
            && name is not "." and not ".."
            && name.IndexOfAny(['/', '\\']) < 0
            && !Path.IsPathRooted(name);

    /// <summary>
    /// Leading and trailing slashes are trimmed, and whitespace-only input becomes empty, which
    /// Index then drops.
    /// </summary>
    private static string Normalize(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
            return string.Empty;
        return relative.Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// A time of unspecified kind is taken as already UTC and relabelled, not shifted; only Local
    /// is converted.
    /// </summary>
    private static DateTime? ToUtc(DateTime? value)
        => value is not { } dateTime
            ? null
            : dateTime.Kind switch
            {
                DateTimeKind.Utc => dateTime,
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
            };
}
