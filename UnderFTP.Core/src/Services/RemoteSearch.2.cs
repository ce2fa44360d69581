/*
 * Runs a breadth-first name search over any directory-listing function. RunAsync checks the limits
 * and builds a PathFilter from the pattern. It then works through a queue of (path, depth,
 * relative path) starting at the root, filtering each listing by the hidden and default-exclusion
 * flags, recording matches and queueing subfolders not seen before. The root is listed before the
 * loop, so a failure there goes to the caller, while a failed listing of any later folder is only
 * counted as skipped. The search stops once MaxResults matches are found and marks the outcome as
 * Truncated.
 */
using System.Text.RegularExpressions;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Options for a bounded remote filename search.</summary>
public sealed class RemoteSearchOptions {
    /// <summary>First directory included in the search.</summary>
    public string Root { get; init; } = "/";

    /// <summary>Name glob or regular expression.</summary>
    public string Pattern { get; init; } = "*";

    /// <summary>
    /// When true, Pattern is a regular expression; otherwise PathFilter.Parse receives it as a
    /// glob.
    /// </summary>
    public bool Regex { get; init; }
    public bool IncludeFiles { get; init; } = true;
    public bool IncludeDirectories { get; init; } = true;
    public bool IncludeHidden { get; init; } = true;
    public bool FollowLinks { get; init; }
    /// <summary>
    /// With the default of 32, folders found at queue depth 32 or deeper are neither matched nor
    /// entered, but files there still match.
    /// </summary>
    public int MaxDepth { get; init; } = 32;
    public int MaxResults { get; init; } = 5000;

    /// <summary>True skips names that the path filter excludes by default.</summary>
    public bool SkipDefaultExclusions { get; init; }
}

/// <summary>Search hit annotated with its path relative to the search root.</summary>
public sealed class RemoteSearchMatch {
    public FileEntry Entry { get; init; } = null!;

    /// <summary>Relative path such as `site/index.html`, using `/`.</summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>
    /// Entries directly under the root have depth 1; each folder level below adds one.
    /// </summary>
    public int Depth { get; init; }

    public override string ToString() => RelativePath;
}

/// <summary>Progress event emitted for every directory that was listed.</summary>
public sealed class RemoteSearchProgress {
    public string Directory { get; init; } = string.Empty;
    public int DirectoriesVisited { get; init; }
    public int Matches { get; init; }
}

/// <summary>Result of a completed or truncated search.</summary>
public sealed class RemoteSearchOutcome {
    public IReadOnlyList<RemoteSearchMatch> Matches { get; init; } = Array.Empty<RemoteSearchMatch>();
    public int DirectoriesVisited { get; init; }
    public int DirectoriesSkipped { get; init; }
    public bool Truncated { get; init; }
}

/// <summary>Protocol-independent breadth-first filename search.</summary>
public static class RemoteSearch {
    /// <summary>Searches through <see cref="IRemoteFileSystem.ListAsync(string,CancellationToken)"/> only.</summary>
    public static Task<RemoteSearchOutcome> RunAsync(
        IRemoteFileSystem fileSystem,
        RemoteSearchOptions options,
        IProgress<RemoteSearchProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(fileSystem);
        return RunAsync(fileSystem.ListAsync, options, progress, cancellationToken);
    }

    /// <summary>Searches through a directory lister.</summary>
    public static async Task<RemoteSearchOutcome> RunAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<FileEntry>>> list,
        RemoteSearchOptions options,
        IProgress<RemoteSearchProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(options);
        if (options.MaxDepth < 0) {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxDepth cannot be negative.");
        }
        if (options.MaxResults <= 0) {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxResults must be positive.");
        }

        PathFilter filter = BuildFilter(options);
        string root = RemotePath.Normalize(options.Root);
        List<RemoteSearchMatch> matches = new();
        HashSet<string> visited = new(StringComparer.Ordinal);
        Queue<(string Path, int Depth, string Relative)> queue = new();

        // This listing runs outside any try block, so an unreachable root fails the whole search
        // instead of returning an empty outcome.
        IReadOnlyList<FileEntry> rootEntries = await list(root, cancellationToken).ConfigureAwait(false);
        // Marking the root as visited stops a link back to it from queueing it again.
        visited.Add(root);
        queue.Enqueue((root, 0, string.Empty));

        bool first = true;
        int directoriesVisited = 0;
        int directoriesSkipped = 0;
        bool truncated = false;
        while (queue.Count > 0) {
            cancellationToken.ThrowIfCancellationRequested();
            (string directory, int depth, string relativeDirectory) = queue.Dequeue();
            IReadOnlyList<FileEntry> entries;
            if (first) {
                entries = rootEntries;
                first = false;
            } else {
                try {
                    entries = await list(directory, cancellationToken).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    throw;
                } catch {
                    // Continue searching the rest of the tree. Permission/vanished-directory failures are common on FTP.
                    directoriesSkipped++;
                    // A skipped folder is not counted as visited and gets no progress report.
                    continue;
                }
            }

            directoriesVisited++;
            progress?.Report(new RemoteSearchProgress {
                Directory = directory,
                DirectoriesVisited = directoriesVisited,
                Matches = matches.Count
            });

            // Within one folder, subfolders are handled before files, each group in
            // case-insensitive name order, which also sets the order of the matches.
            foreach (FileEntry entry in entries.OrderByDescending(x => x.IsDirectory).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)) {
                cancellationToken.ThrowIfCancellationRequested();
                if (!options.IncludeHidden && entry.IsHidden) {
                    continue;
                }
                if (options.SkipDefaultExclusions && PathFilter.IsDefaultExcluded(entry.Name)) {
                    continue;
                }

                // Relative paths grow from the parent's relative path, for example `site` plus
                // `index.html` gives `site/index.html`.
                string relative = string.IsNullOrEmpty(relativeDirectory) ? entry.Name : relativeDirectory + "/" + entry.Name;
                // With MaxDepth 0, folders in the root are dropped entirely, while files in the
                // root still match with Depth 1.
                if (entry.IsDirectory && depth >= options.MaxDepth) {
                    continue;
                }
                bool typeMatches = entry.IsDirectory ? options.IncludeDirectories : options.IncludeFiles;
                if (typeMatches && filter.Allows(entry.Name, relative)) {
                    matches.Add(new RemoteSearchMatch {
                        Entry = entry,
                        RelativePath = relative,
                        Depth = depth + 1
                    });
                    if (matches.Count >= options.MaxResults) {
                        truncated = true;
                        // This break only leaves the current listing; the check after the loop
                        // then ends the outer search.
                        break;
                    }
                }

                // Links are entered only with FollowLinks; the visited set stops the same path
                // from being listed twice, and a link loop through different paths stops at
                // MaxDepth.
                if (entry.IsDirectory && (options.FollowLinks || !entry.IsLink)) {
                    string child = RemotePath.Combine(directory, entry.Name);
                    if (visited.Add(child)) {
                        queue.Enqueue((child, depth + 1, relative));
                    }
                }
            }

            if (truncated) {
                break;
            }
        }

        return new RemoteSearchOutcome {
            Matches = matches,
            DirectoriesVisited = directoriesVisited,
            DirectoriesSkipped = directoriesSkipped,
            Truncated = truncated
        };
    }

    private static PathFilter BuildFilter(RemoteSearchOptions options) {
        // A blank pattern falls back to "*".
        string patternText = string.IsNullOrWhiteSpace(options.Pattern) ? "*" : options.Pattern.Trim();
        if (options.Regex) {
            try {
                // The regex is built here only to check it, so a bad pattern surfaces as an
                // ArgumentException on options before any listing runs.
                _ = new Regex(patternText, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            } catch (ArgumentException exception) {
                throw new ArgumentException("Invalid regular expression: " + exception.Message, nameof(options), exception);
            }
        }

        return PathFilter.Parse(patternText, options.Regex);
    }
}
