/*
 * Protocol-neutral contract for one remote site's file system, exposing its protocol, site name,
 * connection flag and working directory. Connecting and disconnecting go through ConnectAsync and
 * DisconnectAsync. The interface extends IAsyncDisposable, so instances can be released with await
 * using. Paths are plain strings throughout, and every operation takes an optional
 * CancellationToken.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface IRemoteFileSystem : IAsyncDisposable
{
    ProtocolKind Protocol { get; }
    string SiteName { get; }
    bool IsConnected { get; }
    string WorkingDirectory { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken = default);
    Task<FileEntry> GetEntryAsync(string path, CancellationToken cancellationToken = default);
    Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default);
    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);
    Task CreateFileAsync(string path, CancellationToken cancellationToken = default);
    Task DeleteFileAsync(string path, CancellationToken cancellationToken = default);
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default);
    Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);
    Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// DownloadAsync and UploadAsync share one shape: a source path, a target path, an offset to
    /// resume from, and an IProgress&lt;long&gt; that receives progress values.
    /// </summary>
    Task DownloadAsync(string remotePath, string localPath, long resumeOffset, IProgress<long> progress, CancellationToken cancellationToken = default);
    Task UploadAsync(string localPath, string remotePath, long resumeOffset, IProgress<long> progress, CancellationToken cancellationToken = default);
    Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default);
    /// <summary>
    /// SetModifiedTimeAsync returns a bool, while SetPermissionsAsync and the other setters return
    /// a bare Task.
    /// </summary>
    Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default);
    Task<string> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default);
}
