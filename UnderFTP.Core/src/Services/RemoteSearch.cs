/*
 * Searches a remote folder tree breadth-first for entries that pass a glob or regular-expression
 * filter. RunAsync validates the options, builds the filter, lists the root, then drains a queue
 * of (path, depth, relative path) items, listing each folder, filtering its entries and queueing
 * its subfolders until the queue empties or MaxResults is reached. A visited set of paths keeps a
 * folder from being listed twice. The interface overload only passes ListAsync as the listing
 * delegate, so any delegate of that shape can drive the search.
 */
using System.Text.RegularExpressions;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Parameters for a breadth-first remote search.</summary>
public sealed class RemoteSearchOptions
{
    /// <summary>Remote folder where the search begins; its name is not matched, its contents are.</summary>
    public string Root { get; init; } = "/";

    /// <summary>Glob (<c>*</c> any run, <c>?</c> one character) or a regular expression.</summary>
    public string Pattern { get; init; } = "*";

    /// <summary>
    /// Selects regular-expression mode; BuildFilter rejects an invalid expression before any folder
    /// is listed.
    /// </summary>
    public bool Regex { get; init; }
    /// <summary>
    /// These two only decide which entries become matches; folders are still descended when
    /// IncludeDirectories is false.
    /// </summary>
    public bool IncludeFiles { get; init; } = true;
    public bool IncludeDirectories { get; init; } = true;
    /// <summary>
    /// Turning this off skips hidden folders completely, so nothing beneath them is searched.
    /// </summary>
    public bool IncludeHidden { get; init; } = true;

    /// <summary>Descend into symbolic links to directories (off by default).</summary>
    public bool FollowLinks { get; init; }

    /// <summary>Apply the standard noise exclusions.</summary>
    public bool SkipDefaultExclusions { get; init; }

    /// <summary>Maximum directory depth below <see cref="Root"/>; 0 searches only the root itself.</summary>
    public int MaxDepth { get; init; } = 32;

    /// <summary>Stop after this many matches so a broad pattern on a huge tree cannot run forever.</summary>
    public int MaxResults { get; init; } = 5_000;
}

/// <summary>One match, addressed by its path relative to the search root.</summary>
public sealed class RemoteSearchMatch
{
    public FileEntry Entry { get; init; } = null!;

    /// <summary>Path relative to the search root, '/'-separated, no leading slash.</summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>Nesting depth of the match: 1 for something directly under the root.</summary>
    public int Depth { get; init; }

    public override string ToString() => RelativePath;
}

/// <summary>Progress while a search is running: how many folders have been visited so far.</summary>
public sealed class RemoteSearchProgress
{
    public int DirectoriesVisited { get; init; }
    /// <summary>
    /// Count of matches found before this folder's entries are filtered.
    /// </summary>
    public int Matches { get; init; }
    public string Directory { get; init; } = string.Empty;
}

/// <summary>Result of a completed search.</summary>
public sealed class RemoteSearchOutcome
{
    /// <summary>
    /// Discovery order: shallower matches come first, and within one folder the folders precede the
    /// files.
    /// </summary>
    public IReadOnlyList<RemoteSearchMatch> Matches { get; init; } = Array.Empty<RemoteSearchMatch>();
    public int DirectoriesVisited { get; init; }

    /// <summary>Folders that could not be listed.</summary>
    public int DirectoriesSkipped { get; init; }

    /// <summary>True when <see cref="RemoteSearchOptions.MaxResults"/> stopped the search early.</summary>
    public bool Truncated { get; init; }
}

/// <summary>
/// Recursive search of the remote tree, breadth-first so the folders nearest the root are searched
/// before the deep ones. Symbolic links to folders are only descended when asked, and each folder
/// path is listed at most once.
/// </summary>
public static class RemoteSearch
{
    /// <exception cref="ArgumentNullException">Either argument is null.</exception>
    /// <exception cref="ArgumentException">The pattern is not valid for the chosen mode.</exception>
    /// <exception cref="OperationCanceledException">Cancellation was requested.</exception>
    public static Task<RemoteSearchOutcome> RunAsync(
        IRemoteFileSystem fileSystem,
        RemoteSearchOptions options,
        IProgress<RemoteSearchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        return RunAsync(fileSystem.ListAsync, options, progress, cancellationToken);
    }

    public static async Task<RemoteSearchOutcome> RunAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<FileEntry>>> list,
        RemoteSearchOptions options,
        IProgress<RemoteSearchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(options);
        // MaxDepth 0 is valid and searches only the root's own entries, while MaxResults must
        // allow at least one match.
        if (options.MaxDepth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxDepth cannot be negative.");
        }

        if (options.MaxResults <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxResults must be positive.");
        }

        var filter = BuildFilter(options);
        var root = RemotePath.Normalize(options.Root);
        var matches = new List<RemoteSearchMatch>();
        // Keys are the normalized root and paths built by RemotePath.Combine, compared ordinally,
        // so case matters.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<(string Path, int Depth, string Relative)>();

        // The root's listing is fetched here (not inside the loop) so a permission error on the root
        // surfaces instead of being counted as a skipped subfolder.
        var rootEntries = await list(root, cancellationToken).ConfigureAwait(false);
        visited.Add(root);
        queue.Enqueue((root, 0, string.Empty));
        // The first pass is always the root, since it is the only queued item, and takes the
        // listing already fetched.
        var first = true;
        var directoriesVisited = 0;
        var directoriesSkipped = 0;
        var truncated = false;

        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (directory, depth, relativeDirectory) = queue.Dequeue();

            IReadOnlyList<FileEntry> entries;
            if (first)
            {
                entries = rootEntries;
                first = false;
            }
            else
            {
                // A folder below the root that fails to list is counted as skipped and the search
                // goes on.
                try
                {
                    entries = await list(directory, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    directoriesSkipped++;
                    continue;
                }
            }

            // Skipped folders are not counted here, so visited plus skipped equals the number of
            // folders dequeued.
            directoriesVisited++;
            progress?.Report(new RemoteSearchProgress
            {
                Directory = directory,
                DirectoriesVisited = directoriesVisited,
                Matches = matches.Count,
            });

            // Folders first within a level so the descent order is stable and folder-like results lead.
            foreach (var entry in entries
                .OrderByDescending(x => x.IsDirectory)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!options.IncludeHidden && entry.IsHidden)
                {
                    continue;
                }

                if (options.SkipDefaultExclusions && PathFilter.IsDefaultExcluded(entry.Name))
                {
                    continue;
                }

                // The root is not part of relative paths: entry 'b' inside root-level folder 'a'
                // becomes 'a/b', and a root entry is just its name.
                var relative = string.IsNullOrEmpty(relativeDirectory)
                    ? entry.Name
                    : relativeDirectory + "/" + entry.Name;
                // A folder at the depth limit is neither matched nor queued, while files beside it
                // still match; with MaxDepth 0 the root's files match at Depth 1 and its
                // subfolders are dropped, with MaxDepth 1 those subfolders match and are searched
                // but their own subfolders are not.
                var atDepthLimit = entry.IsDirectory && depth >= options.MaxDepth;

                if (!atDepthLimit
                    && (entry.IsDirectory ? options.IncludeDirectories : options.IncludeFiles)
                    && filter.Allows(entry.Name, relative))
                {
                    matches.Add(new RemoteSearchMatch { Entry = entry, RelativePath = relative, Depth = depth + 1 });
                    // Checked only after a match is added, so Matches never exceeds MaxResults;
                    // with MaxResults 3 the third match sets Truncated even if no later entry
                    // would have matched.
                    if (matches.Count >= options.MaxResults)
                    {
                        truncated = true;
                        break;
                    }
                }

                // Only a folder that is not a link is descended, unless FollowLinks is set;
                // visited.Add returns false for a path already queued, so that path is not queued
                // again.
                if (!atDepthLimit && entry.IsDirectory && (options.FollowLinks || !entry.IsLink))
                {
                    var childPath = RemotePath.Combine(directory, entry.Name);
                    if (visited.Add(childPath))
                    {
                        queue.Enqueue((childPath, depth + 1, relative));
                    }
                }
            }

            // The break above leaves only the entry loop; this one ends the queue loop as well.
            if (truncated)
            {
                break;
            }
        }

        return new RemoteSearchOutcome
        {
            Matches = matches,
            DirectoriesVisited = directoriesVisited,
            DirectoriesSkipped = directoriesSkipped,
            Truncated = truncated,
        };
    }

    private static PathFilter BuildFilter(RemoteSearchOptions options)
    {
        // A blank pattern becomes '*'; other patterns are trimmed, so surrounding spaces never
        // take part in a match.
        var pattern = string.IsNullOrWhiteSpace(options.Pattern) ? "*" : options.Pattern.Trim();
        if (options.Regex)
        {
            try
            {
                // The Regex is built only to raise a syntax error as an ArgumentException naming
                // options; the instance is discarded and PathFilter.Parse builds the filter
                // actually used.
                _ = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            catch (ArgumentException error)
            {
                throw new ArgumentException($"Invalid regular expression: {error.Message}", nameof(options), error);
            }
        }

        return PathFilter.Parse(pattern, options.Regex);
    }
}
