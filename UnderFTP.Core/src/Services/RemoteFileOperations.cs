using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Shared high-level operations for protocols that expose direct create/delete/rename commands.</summary>
public static class RemoteFileOperations {
    /// <summary>Deletes a file, an empty directory, or recursively deletes a non-link directory tree.</summary>
    public static async Task DeleteRecursiveAsync(IRemoteFileSystem fileSystem, FileEntry entry, CancellationToken cancellationToken = default) {
        // Children are deleted before their folder because most servers refuse to remove a
        // non-empty folder; links are deleted as files so their targets are untouched.
        if (entry.IsDirectory && !entry.IsLink) {
            IReadOnlyList<FileEntry> children = await fileSystem.ListAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
            foreach (FileEntry child in children) {
                await DeleteRecursiveAsync(fileSystem, child, cancellationToken).ConfigureAwait(false);
            }
            await fileSystem.DeleteDirectoryAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
        } else {
            await fileSystem.DeleteFileAsync(entry.FullPath, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Deletes several entries sequentially, stopping at the first operation error.</summary>
    public static async Task DeleteAllAsync(IRemoteFileSystem fileSystem, IEnumerable<FileEntry> entries, CancellationToken cancellationToken = default) {
        // The first failure propagates, so entries after it stay in place.
        foreach (FileEntry entry in entries) {
            await DeleteRecursiveAsync(fileSystem, entry, cancellationToken).ConfigureAwait(false);
        }
    }
}
