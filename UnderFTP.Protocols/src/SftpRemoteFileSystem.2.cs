/*
 * Provides remote file operations over SFTP with SSH.NET. ConnectAsync builds a fresh SftpClient,
 * hooks host-key verification into it and optionally moves to the site's starting directory; every
 * other operation gets that client through EnsureConnected, which throws while no open connection
 * exists. Paths are normalized before each call, and listings and single-entry lookups become
 * FileEntry values with an ls-style permission string and a numeric mode. Transfers copy in 1 MiB
 * chunks, with optional resume offsets and cumulative progress. DisconnectAsync and DisposeAsync
 * share one teardown that detaches the verifier and disposes the client.
 */
using System.Security.Cryptography;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace UnderFTP.Protocols;

/// <summary>SFTP file operations and checksum support built on SSH.NET.</summary>
public sealed class SftpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable
{
    private readonly SiteProfile _site;
    private readonly string _password;
    private readonly string? _keyPassphrase;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly SshHostKeyVerifier _hostKeyVerifier;
    /// <summary>
    /// Null while disconnected and replaced on every ConnectAsync.
    /// </summary>
    private SftpClient? _client;
    /// <summary>
    /// Returned by WorkingDirectory and GetWorkingDirectoryAsync without a server round trip; set
    /// after connecting and after each completed listing.
    /// </summary>
    private string _workingDirectory = "/";

    public SftpRemoteFileSystem(
        SiteProfile site,
        string password,
        string? keyPassphrase,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        int connectTimeoutSeconds = 20,
        int keepAliveSeconds = 30)
    {
        _site = site;
        _password = password;
        _keyPassphrase = keyPassphrase;
        _logger = logger;
        // Example: a requested 2 seconds becomes 5, and 300 becomes 120.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // A negative keep-alive becomes 0 and is not clamped; 0 itself clamps up to 5, and 1000
        // becomes 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        // One verifier per adapter, bound to the site's host and port; it is attached to each new
        // client and detached on teardown.
        _hostKeyVerifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
    }

    /// <inheritdoc />
    public ProtocolKind Protocol => ProtocolKind.Sftp;

    /// <inheritdoc />
    public string SiteName => _site.Name;

    /// <inheritdoc />
    public bool IsConnected => _client?.IsConnected ?? false;

    /// <inheritdoc />
    public string WorkingDirectory => _workingDirectory;

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Reconnecting tears down the previous client first, so the old client is disposed before
        // a new one is stored.
        if (_client is not null)
        {
            Disconnect();
        }

        var authMethods = SshConnectionSupport.BuildAuthenticationMethods(_site, _password, _keyPassphrase);
        var connectionInfo = new ConnectionInfo(_site.Host, _site.Port, _site.Username, authMethods)
        {
            Timeout = TimeSpan.FromSeconds(_connectTimeoutSeconds),
            ChannelCloseTimeout = TimeSpan.FromSeconds(5),
        };
        // The operation timeout is twice the connect timeout but at least 30 seconds; for example,
        // a connect timeout of 20 gives 40 and 10 gives 30.
        var client = new SftpClient(connectionInfo)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds),
            OperationTimeout = TimeSpan.FromSeconds(Math.Max(30, _connectTimeoutSeconds * 2)),
        };
        // Hooked before Connect so the host key is checked during the handshake.
        client.HostKeyReceived += _hostKeyVerifier.Verify;
        // Stored before Connect; both catch blocks reset it to null, so a failed attempt leaves
        // the adapter disconnected.
        _client = client;

        try
        {
            // Connect is synchronous, so it runs on the thread pool; the token only stops it from
            // starting, not a connect already in progress.
            await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);

            var initialPath = string.IsNullOrWhiteSpace(_site.InitialRemotePath) ? string.Empty : _site.InitialRemotePath;
            // A blank path or "~" keeps the login directory the server chose.
            if (!string.IsNullOrEmpty(initialPath) && initialPath != "~")
            {
                var target = initialPath;
                await Task.Run(() => client.ChangeDirectory(target), cancellationToken).ConfigureAwait(false);
            }

            // Reads the directory back from the client rather than copying the configured path.
            _workingDirectory = client.WorkingDirectory;
            _logger.Info($"SFTP connected to {_site.Host}:{_site.Port}");
        }
        catch (SshAuthenticationException ex)
        {
            // Authentication failures become RemoteAuthenticationException, which separates them
            // from other failures; the client is unhooked and disposed first.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            _client = null;
            throw new RemoteAuthenticationException(
                $"SFTP authentication failed for {_site.Host}:{_site.Port}: {ex.Message}", ex);
        }
        catch
        {
            // Any other failure, including cancellation, is rethrown unchanged after the same
            // cleanup.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            _client = null;
            throw;
        }
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Disconnect();
        return Task.CompletedTask;
    }

    private void Disconnect()
    {
        // The field is cleared before the client is closed, so a second call, or DisposeAsync
        // after DisconnectAsync, returns at once.
        var client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        client.HostKeyReceived -= _hostKeyVerifier.Verify;
        // Errors while closing are only logged at debug level; the client is still disposed in the
        // finally block.
        try
        {
            if (client.IsConnected)
            {
                client.Disconnect();
            }
        }
        catch (Exception ex)
        {
            _logger.Debug("SFTP disconnect warning: " + ex.Message);
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalizedPath = RemotePath.Normalize(path);
        var entries = new List<FileEntry>();

        await foreach (var file in client.ListDirectoryAsync(normalizedPath, cancellationToken).ConfigureAwait(false))
        {
            // The . and .. entries are skipped, so a listing holds only real children.
            if (file.Name is "." or "..")
            {
                continue;
            }

            // Directories get size 0 whatever the server reports.
            entries.Add(new FileEntry
            {
                Name = file.Name,
                FullPath = RemotePath.Combine(normalizedPath, file.Name),
                IsDirectory = file.IsDirectory,
                IsLink = file.IsSymbolicLink,
                Size = file.IsDirectory ? 0 : file.Length,
                Modified = file.LastWriteTime,
                Permissions = BuildPermissions(file),
                UnixMode = BuildMode(file),
            });
        }

        // Only reached when the listing completed, so a failed or cancelled listing leaves the
        // cached directory unchanged.
        _workingDirectory = normalizedPath;
        // Directories come first, since true sorts before false when descending, then names in
        // current-culture case-insensitive order.
        return entries
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_workingDirectory);
    }

    /// <inheritdoc />
    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().CreateDirectoryAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().DeleteFileAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().DeleteDirectoryAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().RenameFileAsync(RemotePath.Normalize(oldPath), RemotePath.Normalize(newPath), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        return await EnsureConnected().ExistsAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
    {
        var attributes = await EnsureConnected().GetAttributesAsync(RemotePath.Normalize(path), cancellationToken)
            .ConfigureAwait(false);
        return attributes.Size;
    }

    /// <inheritdoc />
    public async Task<FileEntry?> GetEntryAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // A missing path yields null instead of an exception; other errors, such as permission
        // denied, propagate.
        try
        {
            var attributes = await client.GetAttributesAsync(normalized, cancellationToken).ConfigureAwait(false);
            var name = RemotePath.FileName(normalized);
            return new FileEntry
            {
                Name = name,
                FullPath = normalized,
                IsDirectory = attributes.IsDirectory,
                IsLink = attributes.IsSymbolicLink,
                Size = attributes.IsDirectory ? 0 : attributes.Size,
                Modified = attributes.LastWriteTime,
                Permissions = BuildPermissions(attributes, attributes.IsDirectory, attributes.IsSymbolicLink),
                UnixMode = BuildMode(attributes),
            };
        }
        catch (SftpPathNotFoundException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task CreateFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        await Task.Run(() =>
        {
            // Opening with FileMode.Create and disposing at once creates an empty file or
            // truncates an existing one to zero bytes.
            using var stream = client.Open(normalized, FileMode.Create, FileAccess.Write);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // Permission denied or an unsupported timestamp returns false and is logged; other errors
        // propagate.
        try
        {
            await Task.Run(() => client.SetLastWriteTimeUtc(normalized, modifiedUtc), cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SftpPermissionDeniedException or NotSupportedException)
        {
            _logger.Debug($"SFTP could not set the timestamp for '{path}': {ex.Message}");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        try
        {
            // The hash is computed locally by reading the whole file over SFTP.
            using var stream = client.OpenRead(normalized);
            // Any algorithm other than SHA-1 or MD5 falls back to SHA-256.
            using var hasher = algorithm switch
            {
                ChecksumAlgorithm.Sha1 => (HashAlgorithm)SHA1.Create(),
                ChecksumAlgorithm.Md5 => MD5.Create(),
                _ => SHA256.Create(),
            };

            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Each chunk is fed incrementally, so memory use stays at one 1 MiB buffer
                // whatever the file size.
                hasher.TransformBlock(buffer, 0, read, null, 0);
            }

            // The empty final block completes the hash; Hash is only set after this call.
            hasher.TransformFinalBlock([], 0, 0);
            // Lowercase hex; for example, SHA-256 gives 64 characters.
            return hasher.Hash is null ? null : Convert.ToHexString(hasher.Hash).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is SftpPathNotFoundException or SftpPermissionDeniedException)
        {
            // A missing or unreadable file returns null rather than failing; other errors
            // propagate.
            _logger.Debug($"SFTP checksum unavailable for '{path}': {ex.Message}");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task DownloadAsync(
        string remotePath,
        string localPath,
        long resumeOffset,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // Creates the local parent folder; a bare file name has no directory part and skips this.
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A negative offset is treated as a fresh download.
        if (resumeOffset < 0)
        {
            resumeOffset = 0;
        }

        // Resuming opens the existing file and fails if it is absent; otherwise the file is
        // created or truncated.
        await using var output = new FileStream(
            localPath,
            resumeOffset > 0 ? FileMode.Open : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            useAsync: true);

        if (resumeOffset > 0)
        {
            // Example: a local file of 1500 bytes with an offset of 1000 is cut to 1000 and
            // writing starts there. A local file of 800 bytes with an offset of 1000 throws
            // IOException.
            if (output.Length < resumeOffset)
            {
                throw new IOException(
                    $"Cannot resume '{remotePath}': the local file is {output.Length} bytes but the transfer expects {resumeOffset}.");
            }

            output.SetLength(resumeOffset);
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }

        await using var input = client.OpenRead(RemotePath.Normalize(remotePath));
        if (resumeOffset > 0)
        {
            // The remote read skips the bytes already on disk.
            input.Seek(resumeOffset, SeekOrigin.Begin);
        }

        var buffer = new byte[1024 * 1024];
        // Progress reports the absolute count, including the resumed part; an offset of 1000
        // followed by two full chunks reports 1049576, then 2098152.
        long total = resumeOffset;
        int bytesRead;
        while ((bytesRead = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            total += bytesRead;
            progress?.Report(total);
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UploadAsync(
        string localPath,
        string remotePath,
        long resumeOffset,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalizedRemote = RemotePath.Normalize(remotePath);
        // FileInfo.Length throws if the local file does not exist.
        var localLength = new FileInfo(localPath).Length;
        // An offset outside 0 to the local length restarts the upload from zero and recreates the
        // remote file; for example, a local file of 500 bytes with an offset of 600 starts at 0.
        if (resumeOffset < 0 || resumeOffset > localLength)
        {
            resumeOffset = 0;
        }

        await using var input = new FileStream(
            localPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            useAsync: true);
        if (resumeOffset > 0)
        {
            input.Seek(resumeOffset, SeekOrigin.Begin);
        }

        // Resuming opens the existing remote file and writes from the offset; a fresh upload
        // creates or truncates it.
        await using var output = resumeOffset > 0
            ? client.Open(normalizedRemote, FileMode.Open, FileAccess.Write)
            : client.Open(normalizedRemote, FileMode.Create, FileAccess.Write);
        if (resumeOffset > 0)
        {
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }

        var buffer = new byte[1024 * 1024];
        // Progress counts from the offset, as in DownloadAsync.
        long total = resumeOffset;
        int bytesRead;
        while ((bytesRead = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            total += bytesRead;
            progress?.Report(total);
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // The cast to short keeps the low 16 bits, which is enough for permission bits such as
        // octal 755 (decimal 493).
        await Task.Run(() => client.ChangePermissions(normalized, (short)unixMode), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Checks both that a client exists and that it is still connected, so a dropped connection
    /// throws the same exception as never having connected.
    /// </summary>
    private SftpClient EnsureConnected()
    {
        var client = _client;
        if (client is null || !client.IsConnected)
        {
            throw new InvalidOperationException("The SFTP connection is not open.");
        }
        return client;
    }

    /// <summary>
    /// Builds an ls-style string: a type marker, then owner, group and others rwx, with a directory
    /// taking precedence over a link. Example: a directory with owner rwx and others r-x gives
    /// "drwx---r-x".
    /// </summary>
    private static string BuildPermissions(ISftpFile file)
    {
        var directoryMarker = file.IsDirectory ? 'd' : file.IsSymbolicLink ? 'l' : '-';
        // string.Create writes straight into the new string; the state tuple lets the lambda stay
        // static and capture nothing.
        return string.Create(10, (file, directoryMarker), static (span, state) =>
        {
            span[0] = state.directoryMarker;
            span[1] = state.file.OwnerCanRead ? 'r' : '-';
            span[2] = state.file.OwnerCanWrite ? 'w' : '-';
            span[3] = state.file.OwnerCanExecute ? 'x' : '-';
            span[4] = state.file.GroupCanRead ? 'r' : '-';
            span[5] = state.file.GroupCanWrite ? 'w' : '-';
            span[6] = state.file.GroupCanExecute ? 'x' : '-';
            span[7] = state.file.OthersCanRead ? 'r' : '-';
            span[8] = state.file.OthersCanWrite ? 'w' : '-';
            span[9] = state.file.OthersCanExecute ? 'x' : '-';
        });
    }

    /// <summary>
    /// Same layout as the ISftpFile overload, fed from the attributes read by GetEntryAsync.
    /// </summary>
    private static string BuildPermissions(SftpFileAttributes attributes, bool isDirectory, bool isLink)
    {
        var directoryMarker = isDirectory ? 'd' : isLink ? 'l' : '-';
        return string.Create(10, (attributes, directoryMarker), static (span, state) =>
        {
            span[0] = state.directoryMarker;
            span[1] = state.attributes.OwnerCanRead ? 'r' : '-';
            span[2] = state.attributes.OwnerCanWrite ? 'w' : '-';
            span[3] = state.attributes.OwnerCanExecute ? 'x' : '-';
            span[4] = state.attributes.GroupCanRead ? 'r' : '-';
            span[5] = state.attributes.GroupCanWrite ? 'w' : '-';
            span[6] = state.attributes.GroupCanExecute ? 'x' : '-';
            span[7] = state.attributes.OthersCanRead ? 'r' : '-';
            span[8] = state.attributes.OthersCanWrite ? 'w' : '-';
            span[9] = state.attributes.OthersCanExecute ? 'x' : '-';
        });
    }

    /// <summary>
    /// Packs the nine permission flags into octal layout with the owner bits highest; owner rw,
    /// group r and others r give 0b110_100_100, which is 420 or octal 644. No file-type bits are
    /// included.
    /// </summary>
    private static int BuildMode(SftpFileAttributes attributes)
    {
        var mode = 0;
        if (attributes.OwnerCanRead) mode |= 0b100_000_000;
        if (attributes.OwnerCanWrite) mode |= 0b010_000_000;
        if (attributes.OwnerCanExecute) mode |= 0b001_000_000;
        if (attributes.GroupCanRead) mode |= 0b000_100_000;
        if (attributes.GroupCanWrite) mode |= 0b000_010_000;
        if (attributes.GroupCanExecute) mode |= 0b000_001_000;
        if (attributes.OthersCanRead) mode |= 0b000_000_100;
        if (attributes.OthersCanWrite) mode |= 0b000_000_010;
        if (attributes.OthersCanExecute) mode |= 0b000_000_001;
        return mode;
    }

    /// <summary>
    /// Same packing for the entries of a directory listing.
    /// </summary>
    private static int BuildMode(ISftpFile file)
    {
        var mode = 0;
        if (file.OwnerCanRead) mode |= 0b100_000_000;
        if (file.OwnerCanWrite) mode |= 0b010_000_000;
        if (file.OwnerCanExecute) mode |= 0b001_000_000;
        if (file.GroupCanRead) mode |= 0b000_100_000;
        if (file.GroupCanWrite) mode |= 0b000_010_000;
        if (file.GroupCanExecute) mode |= 0b000_001_000;
        if (file.OthersCanRead) mode |= 0b000_000_100;
        if (file.OthersCanWrite) mode |= 0b000_000_010;
        if (file.OthersCanExecute) mode |= 0b000_000_001;
        return mode;
    }

    /// <summary>
    /// Uses the same synchronous teardown as DisconnectAsync and is harmless to call again.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Disconnect();
        return ValueTask.CompletedTask;
    }
}
