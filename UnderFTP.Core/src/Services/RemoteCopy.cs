/*
 * Copies or moves remote entries on one server by planning first and then running the plan item by
 * item. CreatePlanAsync walks each source tree into a flat list of RemoteCopyItem, with each
 * folder before its contents, and records which target paths already exist and which of them
 * conflict. CopyAsync replays that list: it creates folders and sends each file through a local
 * temporary file by downloading and then uploading it. It decides whether to skip or create from
 * the plan's ExistingPaths rather than asking the server again. MoveAsync tries a server rename
 * for each source and falls back to a one-source plan plus copy, then deletes the original.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>
/// Builds copy plans for remote files and folders and executes them one normal FTP operation at a time.
/// </summary>
public static class RemoteCopy {
    /// <summary>Builds an overwrite-aware plan without changing the remote server.</summary>
    public static async Task<RemoteCopyPlan> CreatePlanAsync(
        IRemoteFileSystem fileSystem,
        IReadOnlyList<FileEntry> sources,
        string destinationDirectory,
        CancellationToken cancellationToken = default) {
        // Normalizing once here keeps every derived target path in one form, so the ordinal set
        // lookups below match.
        string destination = RemotePath.Normalize(destinationDirectory);
        List<RemoteCopyItem> items = new();
        // Shared across all sources, so choosing /a/x and /b/x for destination /c makes both map
        // to /c/x, and AddRecursiveAsync rejects that before anything is transferred.
        HashSet<string> targets = new(StringComparer.Ordinal);
        foreach (FileEntry source in sources) {
            string target = RemotePath.Combine(destination, source.Name);
            EnsureNotSameOrInside(source, target, destination);
            await AddRecursiveAsync(fileSystem, source, target, items, targets, cancellationToken).ConfigureAwait(false);
        }

        // Existing names are gathered with one listing per distinct target parent instead of one
        // query per item.
        HashSet<string> existing = await FindExistingPathsAsync(fileSystem, items, cancellationToken).ConfigureAwait(false);
        List<string> conflicts = new();
        foreach (RemoteCopyItem item in items) {
            if (!existing.Contains(item.TargetPath)) {
                continue;
            }
            // An existing folder at a folder's target is merged into, not reported; only a
            // non-folder sitting where a folder should go counts as a conflict.
            if (item.IsDirectory) {
                FileEntry? current = await fileSystem.GetEntryAsync(item.TargetPath, cancellationToken).ConfigureAwait(false);
                if (current is not null && !current.IsDirectory) {
                    conflicts.Add(item.TargetPath);
                }
            } else {
                // Any existing entry at a file's target is a conflict, whether it is a file or a
                // folder.
                conflicts.Add(item.TargetPath);
            }
        }
        return new RemoteCopyPlan {
            Items = items,
            Conflicts = conflicts,
            ExistingPaths = existing.ToList(),
            TotalBytes = items.Where(item => !item.IsDirectory).Sum(item => item.Source.Size)
        };
    }

    /// <summary>Copies a plan through the connected filesystem, optionally overwriting existing files.</summary>
    public static async Task<RemoteCopyResult> CopyAsync(
        IRemoteFileSystem fileSystem,
        RemoteCopyPlan plan,
        string temporaryDirectory,
        bool overwrite,
        IProgress<RemoteCopyProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        // The whole temporary directory is deleted recursively in the finally block below,
        // including anything else placed in it.
        Directory.CreateDirectory(temporaryDirectory);
        HashSet<string> existing = new(plan.ExistingPaths, StringComparer.Ordinal);
        List<string> warnings = new();
        int createdDirectories = 0;
        int copiedFiles = 0;
        int skippedFiles = 0;
        long copiedBytes = 0;
        int completedFiles = 0;
        try {
            foreach (RemoteCopyItem item in plan.Items) {
                cancellationToken.ThrowIfCancellationRequested();
                if (item.IsDirectory) {
                    // Plan order puts each folder before its contents, so a missing folder is
                    // created before any child upload needs it.
                    if (existing.Contains(item.TargetPath)) {
                        FileEntry? current = await fileSystem.GetEntryAsync(item.TargetPath, cancellationToken).ConfigureAwait(false);
                        if (current is not null && !current.IsDirectory) {
                            // Throwing here ends the whole copy; the items already processed stay
                            // on the server.
                            throw new IOException($"{item.TargetPath} exists as a file and cannot be replaced by a folder.");
                        }
                    } else {
                        // A newly created folder was not in ExistingPaths, so its children are
                        // also treated as new.
                        await fileSystem.CreateDirectoryAsync(item.TargetPath, cancellationToken).ConfigureAwait(false);
                        createdDirectories++;
                    }
                    continue;
                }

                // A skipped file still counts as completed, so the progress file count can reach
                // plan.FileCount.
                if (existing.Contains(item.TargetPath) && !overwrite) {
                    skippedFiles++;
                    completedFiles++;
                    continue;
                }

                // A fresh GUID name gives each transfer its own temporary file inside the
                // temporary directory.
                string temporaryFile = Path.Combine(temporaryDirectory, Guid.NewGuid().ToString("N"));
                try {
                    await fileSystem.DownloadAsync(item.Source.FullPath, temporaryFile, 0, null, cancellationToken).ConfigureAwait(false);
                    await fileSystem.UploadAsync(temporaryFile, item.TargetPath, 0, null, cancellationToken).ConfigureAwait(false);
                } finally {
                    // The temporary file is removed whether or not the upload succeeds; a transfer
                    // exception still propagates after the cleanup.
                    TryDelete(temporaryFile);
                }
                // Counters change only after both the download and the upload have returned.
                copiedFiles++;
                copiedBytes += item.Source.Size;
                completedFiles++;

                // Uploads create a fresh file at the target path. Copy the source mode best-effort.
                if (item.Source.UnixMode is { } sourceMode) {
                    try {
                        await fileSystem.SetPermissionsAsync(item.TargetPath, sourceMode, cancellationToken).ConfigureAwait(false);
                    } catch (OperationCanceledException) {
                        // Cancellation still ends the copy, while any other permission error only
                        // adds a warning.
                        throw;
                    } catch (Exception exception) {
                        warnings.Add($"Could not copy permissions for {item.TargetPath}: {exception.Message}");
                    }
                }
                // One report per copied file; the byte total comes from the plan, so it also
                // includes files that were later skipped.
                progress?.Report(new RemoteCopyProgress(completedFiles, plan.FileCount, copiedBytes, plan.TotalBytes, item.TargetPath));
            }
        } finally {
            TryDeleteDirectory(temporaryDirectory);
        }

        // A final report with an empty path is sent only when the loop ends without an exception,
        // even if nothing was copied.
        progress?.Report(new RemoteCopyProgress(completedFiles, plan.FileCount, copiedBytes, plan.TotalBytes, string.Empty));
        return new RemoteCopyResult(copiedFiles, createdDirectories, skippedFiles, copiedBytes, warnings);
    }

    /// <summary>
    /// Moves sources into a destination. The server renames the complete item when it can.
    /// Other paths use the safe copy transaction and delete an item only after that item succeeds.
    /// </summary>
    public static async Task<RemoteCopyResult> MoveAsync(
        IRemoteFileSystem fileSystem,
        IReadOnlyList<FileEntry> sources,
        string destinationDirectory,
        string temporaryDirectory,
        bool overwrite,
        IProgress<RemoteCopyProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        string destination = RemotePath.Normalize(destinationDirectory);
        List<string> warnings = new();
        int completed = 0;
        int skipped = 0;
        int createdDirectories = 0;
        long copiedBytes = 0;
        int processed = 0;
        foreach (FileEntry source in sources) {
            cancellationToken.ThrowIfCancellationRequested();
            string target = RemotePath.Combine(destination, source.Name);
            EnsureNotSameOrInside(source, target, destination);
            // Only the top-level target is checked, so with overwrite off an existing target skips
            // the whole source, including any folder contents.
            if (await fileSystem.ExistsAsync(target, cancellationToken).ConfigureAwait(false) && !overwrite) {
                skipped++;
                processed++;
                continue;
            }
            try {
                // A rename moves the entire item in one server command and adds no bytes to the
                // byte counters.
                await fileSystem.RenameAsync(source.FullPath, target, cancellationToken).ConfigureAwait(false);
                completed++;
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception renameError) {
                RemoteCopyResult copy;
                try {
                    RemoteCopyPlan plan = await CreatePlanAsync(
                        fileSystem,
                        new[] { source },
                        destination,
                        cancellationToken).ConfigureAwait(false);
                    // The copy gets the same overwrite flag and progress sink, so its per-file
                    // reports appear between the per-source reports from this loop.
                    copy = await CopyAsync(
                        fileSystem,
                        plan,
                        temporaryDirectory,
                        overwrite,
                        progress,
                        cancellationToken).ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    throw;
                } catch (Exception copyError) {
                    // When both the rename and the copy fail, the source stays in place, is
                    // counted as processed, and the loop moves on to the next source.
                    warnings.Add($"Could not move {source.FullPath}: {renameError.Message} Copying also failed: {copyError.Message}");
                    processed++;
                    continue;
                }
                completed += copy.Completed;
                createdDirectories += copy.DirectoriesCreated;
                skipped += copy.Skipped;
                copiedBytes += copy.BytesCopied;
                warnings.AddRange(copy.Warnings);
                // The source is deleted only when nothing was skipped, so a partial copy never
                // loses the original; a failed copy has already thrown. An empty folder moves too.
                if (copy.Skipped == 0) {
                    await RemoteFileOperations.DeleteRecursiveAsync(fileSystem, source, cancellationToken).ConfigureAwait(false);
                } else if (copy.Skipped > 0) {
                    warnings.Add($"Left {source.FullPath} in place because part of the copy was skipped.");
                }
            }
            processed++;
            // Progress here counts sources rather than files and passes copiedBytes as both the
            // done and the total byte values.
            progress?.Report(new RemoteCopyProgress(processed, sources.Count, copiedBytes, copiedBytes, target));
        }
        return new RemoteCopyResult(completed, createdDirectories, skipped, copiedBytes, warnings);
    }

    /// <summary>Rejects same-path copies and copying a folder into itself.</summary>
    public static void EnsureNotSameOrInside(FileEntry source, string target, string destinationDirectory) {
        // Example: moving /a/f into /a gives the target /a/f, the same path as the source, so this
        // throws.
        if (string.Equals(RemotePath.Normalize(source.FullPath), RemotePath.Normalize(target), StringComparison.Ordinal)) {
            throw new InvalidOperationException($"'{source.Name}' is already in this folder.");
        }
        // Link folders are never walked, so only real folders are checked; for source /a and
        // destination /a/b, IsInside("/a/b", "/a") is true and the operation is rejected.
        if (source.IsDirectory && !source.IsLink &&
            (IsInside(destinationDirectory, source.FullPath) ||
             string.Equals(RemotePath.Normalize(destinationDirectory), RemotePath.Normalize(source.FullPath), StringComparison.Ordinal))) {
            throw new InvalidOperationException($"Cannot copy '{source.Name}' into itself.");
        }
    }

    /// <summary>True means the path lies below the directory.</summary>
    public static bool IsInside(string path, string directory) {
        // The trailing slash stops prefix matches between siblings: "/ab" does not start with
        // "/a/", so /ab is not inside /a.
        string normalized = RemotePath.Normalize(directory).TrimEnd('/') + "/";
        return RemotePath.Normalize(path).StartsWith(normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// Walks depth-first and adds each item before listing its children, which puts every folder
    /// ahead of its contents in the plan.
    /// </summary>
    private static async Task AddRecursiveAsync(
        IRemoteFileSystem fileSystem,
        FileEntry source,
        string target,
        List<RemoteCopyItem> items,
        HashSet<string> targets,
        CancellationToken cancellationToken) {
        // HashSet.Add returns false for a target path already claimed by an earlier entry in this
        // plan.
        if (!targets.Add(target)) {
            throw new InvalidOperationException($"Two selected entries would both be copied to {target}.");
        }
        items.Add(new RemoteCopyItem { Source = source, TargetPath = target });
        // Files and link entries are leaves; a link to a folder becomes one item and is not
        // descended.
        if (!source.IsDirectory || source.IsLink) {
            return;
        }
        IReadOnlyList<FileEntry> children = await fileSystem.ListAsync(source.FullPath, cancellationToken).ConfigureAwait(false);
        // Folders first, then ordinal name order, so the same tree always gives the same plan
        // order.
        foreach (FileEntry child in children.OrderBy(entry => entry.IsDirectory ? 0 : 1).ThenBy(entry => entry.Name, StringComparer.Ordinal)) {
            await AddRecursiveAsync(fileSystem, child, RemotePath.Combine(target, child.Name), items, targets, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists each distinct parent of the target paths once and returns every parent-plus-child path
    /// found, built with the same Combine as the target paths so they compare equal.
    /// </summary>
    private static async Task<HashSet<string>> FindExistingPathsAsync(
        IRemoteFileSystem fileSystem,
        IReadOnlyList<RemoteCopyItem> items,
        CancellationToken cancellationToken) {
        HashSet<string> existing = new(StringComparer.Ordinal);
        List<string> parents = items.Select(item => RemotePath.Parent(item.TargetPath))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(path => path.Count(character => character == '/'))
            .ToList();
        foreach (string parent in parents) {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await fileSystem.ExistsAsync(parent, cancellationToken).ConfigureAwait(false)) {
                // If a parent does not exist, nothing below it can collide.
                continue;
            }
            FileEntry? entry = await fileSystem.GetEntryAsync(parent, cancellationToken).ConfigureAwait(false);
            // A parent that is not a folder has no children to list.
            if (entry is not null && !entry.IsDirectory) {
                continue;
            }
            IReadOnlyList<FileEntry> children = await fileSystem.ListAsync(parent, cancellationToken).ConfigureAwait(false);
            foreach (FileEntry child in children) {
                existing.Add(RemotePath.Combine(parent, child.Name));
            }
        }
        return existing;
    }

    /// <summary>
    /// Cleanup errors are swallowed so they cannot replace a transfer exception thrown from the
    /// surrounding try.
    /// </summary>
    private static void TryDelete(string path) {
        try {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Same as TryDelete, for the whole temporary tree; a failed delete leaves the directory behind
    /// without raising an error.
    /// </summary>
    private static void TryDeleteDirectory(string path) {
        try {
            if (Directory.Exists(path)) {
                Directory.Delete(path, recursive: true);
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}
