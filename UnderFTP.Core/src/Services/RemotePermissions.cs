/*
 * Sets numeric modes across a remote tree. A private depth-first walk sorts entries into a folder
 * list and a file list, counting symbolic links without keeping them; CountAsync reports those
 * sizes and ApplyAsync then sets a mode on each collected item. Each public call walks the tree
 * again, so a count taken first can differ from what a later apply finds if the server changes in
 * between. Any failure other than cancellation is wrapped with the failing path and ends the run.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Item counts used before applying permissions recursively.</summary>
public sealed record RemotePermissionCount(int Folders, int Files, int Links)
{
    /// <summary>
    /// Links are left out because neither list holds them and apply never sets them: 2 folders, 5
    /// files and 1 link give Total 7, the same total ApplyAsync reports.
    /// </summary>
    public int Total => Folders + Files;
}

/// <summary>Progress reported while applying permissions.</summary>
public sealed record RemotePermissionProgress(int Processed, int Total, string Path, bool IsDirectory);

/// <summary>
/// Applies numeric POSIX permissions recursively, with separate modes for files and folders. Symbolic
/// links are counted and skipped rather than traversed.
/// </summary>
public static class RemotePermissions
{
    public static async Task<RemotePermissionCount> CountAsync(
        IRemoteFileSystem fileSystem,
        FileEntry root,
        CancellationToken cancellationToken = default)
    {
        var folders = new List<FileEntry>();
        var files = new List<FileEntry>();
        var links = await CollectAsync(fileSystem, root, folders, files, cancellationToken).ConfigureAwait(false);
        return new RemotePermissionCount(folders.Count, files.Count, links);
    }

    /// <summary>
    /// Walks the whole tree first, then sets the files and afterwards the folders, deepest first.
    /// Returns the number of items whose mode was set.
    /// </summary>
    public static async Task<int> ApplyAsync(
        IRemoteFileSystem fileSystem,
        FileEntry root,
        int folderMode,
        int fileMode,
        IProgress<RemotePermissionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var folders = new List<FileEntry>();
        var files = new List<FileEntry>();
        await CollectAsync(fileSystem, root, folders, files, cancellationToken).ConfigureAwait(false);

        // processed is counted before each report, even when there is no progress to report to, so
        // the first report reads 1 of total and the last reads total of total.
        var total = folders.Count + files.Count;
        var processed = 0;

        // Files first, then folders deepest-first.
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SetAsync(fileSystem, file, fileMode, cancellationToken).ConfigureAwait(false);
            processed++;
            progress?.Report(new RemotePermissionProgress(processed, total, file.FullPath, false));
        }

        // folders is in parent-before-child order, so walking it backwards sets children before
        // the folder containing them: [/a, /a/b, /a/b/c] is set as c, b, a.
        for (var index = folders.Count - 1; index >= 0; index--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var folder = folders[index];
            await SetAsync(fileSystem, folder, folderMode, cancellationToken).ConfigureAwait(false);
            processed++;
            progress?.Report(new RemotePermissionProgress(processed, total, folder.FullPath, true));
        }

        // Equals total whenever nothing throws, since each collected item is set exactly once.
        return processed;
    }

    private static async Task SetAsync(
        IRemoteFileSystem fileSystem,
        FileEntry entry,
        int mode,
        CancellationToken cancellationToken)
    {
        try
        {
            await fileSystem.SetPermissionsAsync(entry.FullPath, mode, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers still see
            // OperationCanceledException.
            throw;
        }
        catch (Exception error)
        {
            // The original error is kept as the inner exception; items already set stay set and
            // the remaining ones are not attempted.
            throw new InvalidOperationException($"Could not change permissions for '{entry.FullPath}': {error.Message}", error);
        }
    }

    private static async Task<int> CollectAsync(
        IRemoteFileSystem fileSystem,
        FileEntry entry,
        List<FileEntry> folders,
        List<FileEntry> files,
        CancellationToken cancellationToken)
    {
        var links = 0;

        // Each listing is awaited before the next child is visited, so only one remote request is
        // outstanding at a time.
        async Task Visit(FileEntry item)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The link check comes first, so a link to a folder is neither collected nor listed.
            if (item.IsLink)
            {
                links++;
                return;
            }

            if (!item.IsDirectory)
            {
                files.Add(item);
                return;
            }

            // The folder is added before its children are listed, which gives the order the
            // reverse loop in ApplyAsync relies on.
            folders.Add(item);
            var children = await fileSystem.ListAsync(item.FullPath, cancellationToken).ConfigureAwait(false);
            foreach (var child in children)
            {
                await Visit(child).ConfigureAwait(false);
            }
        }

        // The root is visited like any other entry: a file root yields one file, a link root
        // yields only a link count.
        await Visit(entry).ConfigureAwait(false);
        return links;
    }
}
