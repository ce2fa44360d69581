/*
 * Turns user selections into ordered lists of transfer items for uploads, downloads,
 * server-to-server copies and sync. Each planner walks its sources recursively, drops names
 * rejected by the site's skip patterns, and passes a running counter to CreateItem or
 * CreateServerToServerItem, so SortOrder continues from startOrder with no gaps. Uploads scan the
 * local disk on a worker thread. Downloads and server copies list remote folders through
 * IRemoteFileSystem, wrapping listing failures in IOException while cancellation passes through
 * unchanged. Sync planning does no I/O: it converts a finished comparison into transfers plus a
 * separate list of deletions.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public static class TransferPlanner
{
    /// <summary>
    /// The whole scan runs inside Task.Run because directory enumeration is synchronous. The token
    /// is checked for each path and each file, and is also passed to Task.Run, so an already
    /// cancelled token never starts the work.
    /// </summary>
    public static Task<IReadOnlyList<TransferItem>> CreateUploadPlanAsync(
        SiteProfile site,
        IEnumerable<string> localPaths,
        string remoteDirectory,
        int startOrder,
        AppSettings? settings = null,
        CancellationToken cancellationToken = default) => Task.Run(() =>
        {
            var items = new List<TransferItem>();
            var order = startOrder;
            // Patterns are parsed once per plan and reused for every path.
            var filter = PathFilter.ParseSkipPatterns(site.SkipPatterns);

            foreach (var path in localPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A directly chosen file is checked by name only, with a null relative path, and
                // is placed straight into remoteDirectory.
                if (File.Exists(path))
                {
                    var name = Path.GetFileName(path);
                    if (!filter.Allows(name, null))
                    {
                        continue;
                    }
                    items.Add(CreateItem(site, settings, TransferDirection.Upload, path, RemotePath.Combine(remoteDirectory, name), new FileInfo(path).Length, order++));
                    continue;
                }

                // Paths that are neither an existing file nor an existing folder are skipped
                // without an error.
                if (!Directory.Exists(path))
                {
                    continue;
                }

                var directory = new DirectoryInfo(path);
                foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Separators become '/' so skip patterns and remote paths see the same form on
                    // Windows.
                    var relativePath = Path.GetRelativePath(directory.FullName, file.FullName).Replace('\\', '/');
                    // A skipped folder skips what is under it, as in download plans.
                    var parts = relativePath.Split('/');
                    // Each prefix is tested. For a/b/c.txt the filter sees (a, "a"), (b, "a/b")
                    // and (c.txt, "a/b/c.txt"), and any rejection drops the file.
                    if (Enumerable.Range(1, parts.Length).Any(n => !filter.Allows(parts[n - 1], string.Join('/', parts.Take(n)))))
                    {
                        continue;
                    }

                    // The chosen folder's own name is prefixed, so the folder itself is recreated
                    // under remoteDirectory: folder data containing x/y.txt is combined as
                    // data/x/y.txt.
                    var remotePath = RemotePath.Combine(remoteDirectory, directory.Name + "/" + relativePath);
                    items.Add(CreateItem(site, settings, TransferDirection.Upload, file.FullName, remotePath, file.Length, order++));
                }
            }

            // The cast makes the lambda's return type the interface expected by the Task result.
            return (IReadOnlyList<TransferItem>)items;
        }, cancellationToken);

    /// <summary>
    /// Only Upload and Download entries use an order number. Delete entries are returned for the
    /// caller to carry out, and any other action is ignored.
    /// </summary>
    public static SyncPlan CreateSyncPlan(
        ComparisonResult comparison,
        SiteProfile site,
        int startOrder,
        AppSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(comparison);
        ArgumentNullException.ThrowIfNull(site);

        var transfers = new List<TransferItem>();
        var deletions = new List<ComparisonEntry>();
        var order = startOrder;

        foreach (var entry in comparison.Entries)
        {
            switch (entry.Action)
            {
                case ComparisonAction.Upload:
                    // The size recorded is the source side's: LocalSize for uploads here,
                    // RemoteSize for downloads below.
                    transfers.Add(ForSync(CreateItem(site, settings, TransferDirection.Upload, entry.LocalPath, entry.RemotePath, entry.LocalSize, order++)));
                    break;
                case ComparisonAction.Download:
                    transfers.Add(ForSync(CreateItem(site, settings, TransferDirection.Download, entry.LocalPath, entry.RemotePath, entry.RemoteSize, order++)));
                    break;
                case ComparisonAction.DeleteLocal:
                case ComparisonAction.DeleteRemote:
                    deletions.Add(entry);
                    break;
            }
        }

        return new SyncPlan { Transfers = transfers, Deletions = deletions };

        // The comparison has already decided which side wins, so the site's conflict policy is
        // replaced with Overwrite to avoid prompts or skips.
        static TransferItem ForSync(TransferItem item)
        {
            item.Conflict = ConflictPolicy.Overwrite;
            return item;
        }
    }
    public static async Task<IReadOnlyList<TransferItem>> CreateDownloadPlanAsync(
        IRemoteFileSystem fileSystem,
        SiteProfile site,
        IEnumerable<FileEntry> remoteEntries,
        string localDirectory,
        int startOrder,
        AppSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        var items = new List<TransferItem>();
        var order = startOrder;
        var filter = PathFilter.ParseSkipPatterns(site.SkipPatterns);
        // The target folder is created during planning, before any file is queued.
        Directory.CreateDirectory(localDirectory);

        foreach (var entry in remoteEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A listed name is one path segment; anything else cannot map under the chosen folder.
            if (!DirectoryComparison.IsSingleSegment(entry.Name) || !filter.Allows(entry.Name, null))
            {
                continue;
            }

            var destinationPath = Path.Combine(localDirectory, entry.Name);
            if (entry.IsDirectory)
            {
                // Top-level folders start with an empty relative path, so their children are
                // filtered by paths relative to the folder, e.g. a.txt inside logs is checked as
                // "a.txt".
                await AddDirectoryAsync(entry, destinationPath, string.Empty).ConfigureAwait(false);
            }
            else
            {
                items.Add(CreateItem(site, settings, TransferDirection.Download, destinationPath, entry.FullPath, entry.Size, order++));
            }
        }

        return items;

        // Shares items, order and filter with the enclosing method, so recursion keeps one
        // continuous SortOrder sequence.
        async Task AddDirectoryAsync(FileEntry directory, string localPath, string relative)
        {
            // Each local counterpart folder is created before listing, so remote folders whose
            // contents are all filtered out still appear locally as empty folders.
            Directory.CreateDirectory(localPath);
            IReadOnlyList<FileEntry> children;
            try
            {
                children = await fileSystem.ListAsync(directory.FullPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure other than cancellation becomes an IOException naming the folder,
                // with the original kept as InnerException; it ends the whole plan.
                throw new IOException($"Could not list remote folder '{directory.FullPath}': {exception.Message}", exception);
            }
            foreach (var child in children)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: relative "a" and child "b" give "a/b".
                var childRelative = relative.Length == 0 ? child.Name : relative + "/" + child.Name;
                if (!DirectoryComparison.IsSingleSegment(child.Name) || !filter.Allows(child.Name, childRelative))
                {
                    continue;
                }

                var childLocal = Path.Combine(localPath, child.Name);
                if (child.IsDirectory)
                {
                    await AddDirectoryAsync(child, childLocal, childRelative).ConfigureAwait(false);
                }
                else
                {
                    items.Add(CreateItem(site, settings, TransferDirection.Download, childLocal, child.FullPath, child.Size, order++));
                }
            }
        }
    }

    /// <summary>
    /// Follows the same walk as downloads, but both ends are remote. Nothing is created locally,
    /// destination paths are built under the normalized destination root, and skip patterns come
    /// from the source site only.
    /// </summary>
    public static async Task<IReadOnlyList<TransferItem>> CreateServerToServerPlanAsync(
        IRemoteFileSystem sourceFileSystem,
        SiteProfile sourceSite,
        IEnumerable<FileEntry> sourceEntries,
        SiteProfile destinationSite,
        string destinationDirectory,
        int startOrder,
        AppSettings? settings = null,
        CancellationToken cancellationToken = default)
    {
        var items = new List<TransferItem>();
        var order = startOrder;
        var filter = PathFilter.ParseSkipPatterns(sourceSite.SkipPatterns);
        // Normalized once so every combined destination path starts from the same form.
        var destinationRoot = RemotePath.Normalize(destinationDirectory);

        foreach (var entry in sourceEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!DirectoryComparison.IsSingleSegment(entry.Name) || !filter.Allows(entry.Name, null))
            {
                continue;
            }

            var destinationPath = RemotePath.Combine(destinationRoot, entry.Name);
            if (entry.IsDirectory)
            {
                await AddDirectoryAsync(entry, destinationPath, string.Empty).ConfigureAwait(false);
            }
            else
            {
                items.Add(CreateServerToServerItem(
                    sourceSite,
                    destinationSite,
                    settings,
                    entry.FullPath,
                    destinationPath,
                    entry.Size,
                    order++));
            }
        }

        return items;

        async Task AddDirectoryAsync(FileEntry directory, string destination, string relative)
        {
            IReadOnlyList<FileEntry> children;
            try
            {
                children = await sourceFileSystem.ListAsync(directory.FullPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new IOException(
                    $"Could not list remote source folder '{directory.FullPath}': {exception.Message}",
                    exception);
            }

            foreach (var child in children)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var childRelative = relative.Length == 0 ? child.Name : relative + "/" + child.Name;
                if (!DirectoryComparison.IsSingleSegment(child.Name) || !filter.Allows(child.Name, childRelative))
                {
                    continue;
                }

                var childDestination = RemotePath.Combine(destination, child.Name);
                if (child.IsDirectory)
                {
                    await AddDirectoryAsync(child, childDestination, childRelative).ConfigureAwait(false);
                }
                else
                {
                    items.Add(CreateServerToServerItem(
                        sourceSite,
                        destinationSite,
                        settings,
                        child.FullPath,
                        childDestination,
                        child.Size,
                        order++));
                }
            }
        }
    }

    private static TransferItem CreateItem(
        SiteProfile site,
        AppSettings? settings,
        TransferDirection direction,
        string localPath,
        string remotePath,
        long size,
        int sortOrder)
    {
        // ?? binds tighter than ?:, so the whole chain is the condition. The site setting wins,
        // then the app setting, and with neither, verification is on. When it is on, a checksum is
        // used only if settings explicitly requests it; otherwise only the size is checked.
        var verification = site.VerifyTransfers ?? settings?.VerifyTransfers ?? true
            ? settings?.VerifyWithChecksum == true ? TransferVerification.Checksum : TransferVerification.SizeOnly
            : TransferVerification.None;

        // With null settings, items get 3 retries and uploads use temp files. Downloads never use
        // temp files. The limit converts KB/s to bytes using long arithmetic: 500 becomes 512000,
        // and 0 or less means unlimited (0).
        return new TransferItem
        {
            SiteId = site.Id,
            SiteName = site.Name,
            Direction = direction,
            LocalPath = localPath,
            RemotePath = remotePath,
            Size = size,
            SortOrder = sortOrder,
            State = TransferState.Queued,
            Conflict = site.DefaultConflictPolicy,
            MaxRetries = settings?.MaxRetries ?? 3,
            UseTempFile = direction == TransferDirection.Upload && (settings?.UseTempUploads ?? true),
            Verification = verification,
            BandwidthLimitBytesPerSecond = site.BandwidthLimitKBps > 0 ? site.BandwidthLimitKBps * 1024L : 0L
        };
    }

    private static TransferItem CreateServerToServerItem(
        SiteProfile sourceSite,
        SiteProfile destinationSite,
        AppSettings? settings,
        string sourcePath,
        string destinationPath,
        long size,
        int sortOrder)
    {
        // The destination site's preference is checked first, then the source site's, then the app
        // settings.
        var verification = destinationSite.VerifyTransfers ?? sourceSite.VerifyTransfers ?? settings?.VerifyTransfers ?? true
            ? settings?.VerifyWithChecksum == true ? TransferVerification.Checksum : TransferVerification.SizeOnly
            : TransferVerification.None;

        var sourceLimit = sourceSite.BandwidthLimitKBps > 0 ? sourceSite.BandwidthLimitKBps * 1024L : 0L;
        var destinationLimit = destinationSite.BandwidthLimitKBps > 0 ? destinationSite.BandwidthLimitKBps * 1024L : 0L;
        // The stricter of two limits applies, with 0 meaning none: 100 and 50 KB/s give 51200 B/s,
        // and 0 and 50 also give 51200.
        var bandwidthLimit = sourceLimit <= 0
            ? destinationLimit
            : destinationLimit <= 0 ? sourceLimit : Math.Min(sourceLimit, destinationLimit);

        // LocalPath is empty because the local disk is not involved; RemotePath holds the source
        // and DestinationPath the target. The conflict policy comes from the destination site,
        // where existing files would be hit.
        return new TransferItem
        {
            SiteId = sourceSite.Id,
            SiteName = sourceSite.Name,
            DestinationSiteId = destinationSite.Id,
            DestinationSiteName = destinationSite.Name,
            Direction = TransferDirection.ServerToServer,
            LocalPath = string.Empty,
            RemotePath = sourcePath,
            DestinationPath = destinationPath,
            Size = size,
            SortOrder = sortOrder,
            State = TransferState.Queued,
            Conflict = destinationSite.DefaultConflictPolicy,
            MaxRetries = settings?.MaxRetries ?? 3,
            UseTempFile = settings?.UseTempUploads ?? true,
            Verification = verification,
            BandwidthLimitBytesPerSecond = bandwidthLimit
        };
    }
}
