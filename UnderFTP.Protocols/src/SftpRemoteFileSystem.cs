/*
 * Implements remote file operations over SFTP on one SSH.NET client that ConnectAsync creates and
 * Disconnect tears down; every other operation gets that client through EnsureConnected, which
 * throws if it is absent or closed. Caller paths are normalized before they reach the library.
 * Listing and stat results become FileEntry values carrying an ls-style permission string and a
 * numeric mode, both built from the same permission flags. An SshHostKeyVerifier stays attached to
 * the client for the life of the connection, and transfers stream through a 1 MiB buffer with
 * resume offsets and cumulative progress.
 */
using System.Security.Cryptography;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace UnderFTP.Protocols;

public sealed class SftpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable
{
    private readonly SiteProfile _site;
    /// <summary>
    /// The password and key passphrase are kept so that every ConnectAsync can rebuild the
    /// authentication methods from them.
    /// </summary>
    private readonly string? _password;
    private readonly string? _keyPassphrase;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly SshHostKeyVerifier _hostKeyVerifier;
    private readonly ISshKeyboardInteractivePrompt? _interactivePrompt;
    private readonly ProxyConfiguration? _proxy;
    /// <summary>
    /// Null whenever no connection is held. ConnectAsync replaces it on each call, and Disconnect
    /// clears it before disposing the old client.
    /// </summary>
    private SftpClient? _client;
    /// <summary>
    /// Starts at "/". ConnectAsync sets it from the client after login, and each successful
    /// ListAsync sets it to the listed path.
    /// </summary>
    private string _workingDirectory = "/";

    public SftpRemoteFileSystem(
        SiteProfile site,
        string? password,
        string? keyPassphrase,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        int connectTimeoutSeconds = 20,
        int keepAliveSeconds = 30,
        ISshKeyboardInteractivePrompt? interactivePrompt = null,
        ProxyConfiguration? proxy = null)
    {
        _site = site;
        _password = password;
        _keyPassphrase = keyPassphrase;
        _logger = logger;
        // 5-120 s, and at least 5 s.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // A negative value becomes 0, and anything else is forced into 5-600 s. For example, -1
        // gives 0, while 0 and 2 both give 5.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        // The verifier is bound to the site's host and port, so trust decisions are looked up for
        // that exact endpoint.
        _hostKeyVerifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
        _interactivePrompt = interactivePrompt;
        _proxy = proxy;
    }

    public ProtocolKind Protocol => ProtocolKind.Sftp;

    public string SiteName => _site.Name;

    public bool IsConnected => _client?.IsConnected ?? false;

    public string WorkingDirectory => _workingDirectory;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Reconnecting drops the previous client first, so only one SftpClient is ever referenced
        // by this instance.
        if (_client is not null)
        {
            Disconnect();
        }

        // Building the methods can block (for example while reading a key file or querying an
        // agent), so it runs off the caller's thread.
        var authMethods = await Task.Run(() => SshConnectionSupport.BuildAuthenticationMethods(_site, _password, _keyPassphrase, _interactivePrompt), cancellationToken).ConfigureAwait(false);
        var connectionInfo = SshConnectionSupport.CreateConnectionInfo(_site, authMethods, _connectTimeoutSeconds, _proxy);
        // OperationTimeout is twice the connect timeout but never below 30 s: a 20 s connect
        // timeout gives 40 s, and a 5 s one gives 30 s.
        var client = new SftpClient(connectionInfo)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds),
            OperationTimeout = TimeSpan.FromSeconds(Math.Max(30, _connectTimeoutSeconds * 2))
        };
        // The handler is attached before Connect because the host key arrives during the
        // handshake, where the verifier can refuse it.
        client.HostKeyReceived += _hostKeyVerifier.Verify;
        // The field is set before connecting, and both catch blocks reset it to null, so a failed
        // connect leaves no half-open client behind.
        _client = client;
        try
        {
            await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);
            // An empty path or "~" is the server default home: let the library
            // resolve it instead of pre-resolving (a round trip every site pays).
            var initial = string.IsNullOrWhiteSpace(_site.InitialRemotePath) ? string.Empty : _site.InitialRemotePath;
            // Any other non-empty value is passed to ChangeDirectory. If that path does not exist,
            // the connect fails through the catch blocks below.
            if (!string.IsNullOrEmpty(initial) && initial != "~")
            {
                await Task.Run(() => client.ChangeDirectory(initial), cancellationToken).ConfigureAwait(false);
            }
            // The client's own directory is read back, so the resolved absolute path (including
            // the home directory) becomes the starting point.
            _workingDirectory = client.WorkingDirectory;
            _logger.Info($"SFTP connected to {_site.Host}:{_site.Port}");
        }
        catch (SshAuthenticationException ex)
        {
            // Authentication failures are rethrown as RemoteAuthenticationException, which lets
            // callers tell bad credentials apart from network or host-key errors. The original
            // exception is kept as the inner exception.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            _client = null;
            throw new RemoteAuthenticationException($"SFTP authentication failed for {_site.Host}:{_site.Port}: {ex.Message}", ex);
        }
        catch
        {
            // All other failures, including cancellation and a rejected host key, get the same
            // cleanup and are rethrown unchanged.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            _client = null;
            throw;
        }
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Disconnect();
        return Task.CompletedTask;
    }

    private void Disconnect()
    {
        // The field is cleared before any work, so a repeated call (such as DisposeAsync after
        // DisconnectAsync) finds null and returns at once.
        var client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        // The handler is detached so the verifier holds no reference to a disposed client.
        client.HostKeyReceived -= _hostKeyVerifier.Verify;
        try
        {
            if (client.IsConnected)
            {
                client.Disconnect();
            }
        }
        catch (Exception ex)
        {
            // Errors during a graceful disconnect are only logged. The finally block still
            // disposes the client, so teardown always completes.
            _logger.Debug("SFTP disconnect warning: " + ex.Message);
        }
        finally
        {
            client.Dispose();
        }
    }

    public async Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        var entries = new List<FileEntry>();
        // Entries are streamed from the server and mapped one at a time, and the result is
        // returned only after the whole directory has been read.
        await foreach (var item in client.ListDirectoryAsync(normalized, cancellationToken).ConfigureAwait(false))
        {
            // Raw protocol names ("."/"..") must not survive parsing even
            // though the library's listing usually omits them.
            if (item.Name is "." or "..")
            {
                continue;
            }
            // Directories report size 0 whatever the server sends, so directory sizes never show
            // up in totals.
            entries.Add(new FileEntry
            {
                Name = item.Name,
                FullPath = RemotePath.Combine(normalized, item.Name),
                IsDirectory = item.IsDirectory,
                IsLink = item.IsSymbolicLink,
                IsHidden = item.Name.StartsWith(".", StringComparison.Ordinal),
                Size = item.IsDirectory ? 0 : item.Length,
                Modified = item.LastWriteTime,
                Permissions = BuildPermissions(item),
                UnixMode = BuildMode(item)
            });
        }

        // The working directory moves only after the listing succeeded. A failed listing leaves it
        // at the previous path.
        _workingDirectory = normalized;
        // Directories come first (true sorts before false in descending order), and then names
        // follow case-insensitively under the current culture.
        return entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(WorkingDirectory);

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().CreateDirectoryAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().DeleteFileAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().DeleteDirectoryAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default)
        => await EnsureConnected().RenameFileAsync(RemotePath.Normalize(oldPath), RemotePath.Normalize(newPath), cancellationToken).ConfigureAwait(false);

    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().ExistsAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
    {
        var attrs = await EnsureConnected().GetAttributesAsync(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
        return attrs.Size;
    }

    public async Task<FileEntry?> GetEntryAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        try
        {
            // Any error other than a missing path propagates to the caller unchanged.
            var attrs = await client.GetAttributesAsync(normalized, cancellationToken).ConfigureAwait(false);
            var name = RemotePath.FileName(normalized);
            return new FileEntry
            {
                Name = name,
                FullPath = normalized,
                IsDirectory = attrs.IsDirectory,
                IsLink = attrs.IsSymbolicLink,
                Size = attrs.IsDirectory ? 0 : attrs.Size,
                Modified = attrs.LastWriteTime,
                Permissions = BuildPermissions(attrs, attrs.IsDirectory, attrs.IsSymbolicLink),
                UnixMode = BuildMode(attrs)
            };
        }
        catch (SftpPathNotFoundException)
        {
            // A missing path is reported as null rather than thrown, so callers can use this
            // method as an existence-plus-stat check.
            return null;
        }
    }

    public async Task CreateFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        await Task.Run(() =>
        {
            // Opening with FileMode.Create creates an empty file, or truncates an existing one to
            // zero bytes. Disposing the stream closes the remote handle straight away.
            using var stream = client.Open(normalized, FileMode.Create, FileAccess.Write);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        try
        {
            // Permission-denied and not-supported errors return false instead of throwing, and any
            // other failure still propagates.
            await Task.Run(() => client.SetLastWriteTimeUtc(normalized, modifiedUtc), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is SftpPermissionDeniedException or NotSupportedException)
        {
            _logger.Debug($"SFTP could not set the timestamp for '{path}': {ex.Message}");
            return false;
        }
    }

    public async Task<string?> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        try
        {
            // The whole remote file is read and hashed locally. Any algorithm other than MD5 or
            // SHA-1 falls through to SHA-256, and the digest is returned as lowercase hex.
            using var input = client.OpenRead(normalized);
            using HashAlgorithm hasher = algorithm switch
            {
                ChecksumAlgorithm.Md5 => MD5.Create(),
                ChecksumAlgorithm.Sha1 => SHA1.Create(),
                _ => SHA256.Create()
            };
            // Large buffer: hashing is then I/O-bound rather than a per-call-
            // overhead test of the link.
            var buffer = new byte[1024 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Blocks are fed in whatever sizes ReadAsync returns, and TransformFinalBlock with
                // an empty array completes the hash so Hash becomes available.
                hasher.TransformBlock(buffer, 0, read, null, 0);
            }
            hasher.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return hasher.Hash is null ? null : Convert.ToHexString(hasher.Hash).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is SftpPathNotFoundException or SftpPermissionDeniedException)
        {
            // Only a missing path or denied access yields null. Other errors, such as a dropped
            // connection, propagate.
            _logger.Debug($"SFTP checksum unavailable for '{path}': {ex.Message}");
            return null;
        }
    }

    public async Task DownloadAsync(string remotePath, string localPath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var directory = Path.GetDirectoryName(localPath);
        // A bare file name has no directory part, so creating the directory is skipped and the
        // file goes to the current directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A negative offset is treated as a fresh download from byte 0.
        if (resumeOffset < 0)
        {
            resumeOffset = 0;
        }

        // The remote file is opened first, so a missing or unreadable one leaves the local file as
        // it was; if resuming, keep existing bytes.
        using var input = client.OpenRead(RemotePath.Normalize(remotePath));
        await using var output = new FileStream(
            localPath,
            resumeOffset > 0 ? FileMode.Open : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true);

        // When resuming, FileMode.Open requires the local file to exist already. A shorter file
        // fails, and a longer one is trimmed; for example, a 1500-byte local file with offset 1000
        // is cut to 1000 and writing continues at byte 1000.
        if (resumeOffset > 0)
        {
            if (output.Length < resumeOffset)
            {
                throw new IOException($"Cannot resume '{remotePath}': the local file is {output.Length} bytes but the transfer expects {resumeOffset}.");
            }

            output.SetLength(resumeOffset);
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }

        if (resumeOffset > 0)
        {
            // The remote read position moves to the same offset, so both streams stay aligned byte
            // for byte.
            input.Seek(resumeOffset, SeekOrigin.Begin);
        }

        // Large buffer: amortizes per-call overhead when moving many small
        // files, where the strided ReadAsync/WriteAsync path is bound to the
        // link by raw call count.
        var buffer = new byte[1024 * 1024];
        // Progress reports the running total including the resumed part. With offset 1000 and a
        // first read of 500 bytes, the first report is 1500.
        var total = resumeOffset;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }

        // The flush makes the buffered bytes reach disk before the method returns, ahead of the
        // stream's disposal.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadAsync(string localPath, string remotePath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(remotePath);
        // The local length is read up front. An offset that is negative or past the end resets to
        // 0; for example, offset 1000 on an 800-byte file restarts the whole upload.
        var length = new FileInfo(localPath).Length;
        if (resumeOffset < 0 || resumeOffset > length)
        {
            resumeOffset = 0;
        }

        // FileShare.Read lets other readers open the local file while it is being uploaded, but
        // blocks writers.
        await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        if (resumeOffset > 0)
        {
            input.Seek(resumeOffset, SeekOrigin.Begin);
        }

        // A resumed upload opens the existing remote file without truncating it, so the remote
        // file must exist. A fresh upload creates or truncates it.
        using var output = resumeOffset > 0
            ? client.Open(normalized, FileMode.Open, FileAccess.Write)
            : client.Open(normalized, FileMode.Create, FileAccess.Write);

        if (resumeOffset > 0)
        {
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }

        var buffer = new byte[1024 * 1024];  // see DownloadAsync
        var total = resumeOffset;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            // As in DownloadAsync, the reported value counts bytes from the start of the file, not
            // just the bytes sent in this call.
            progress?.Report(total);
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // The caller's mode is converted by UnixPermissions.ToFtpSiteMode and then narrowed to
        // short, which is the type ChangePermissions takes.
        var wireMode = UnixPermissions.ToFtpSiteMode(unixMode);
        await Task.Run(() => client.ChangePermissions(normalized, (short)wireMode), cancellationToken).ConfigureAwait(false);
    }

    private SftpClient EnsureConnected()
    {
        // The field is read once into a local, so the check and the returned client are the same
        // object even if Disconnect clears the field meanwhile.
        var client = _client;
        if (client is null || !client.IsConnected)
        {
            throw new InvalidOperationException("The SFTP connection is not open.");
        }

        return client;
    }

    private static string BuildPermissions(ISftpFile file)
    {
        // Builds a 10-character ls-style string from a listing entry. The directory flag wins over
        // the link flag, so for example a plain file with owner rw, group r and others r gives
        // "-rw-r--r--".
        var flag = file.IsDirectory ? 'd' : file.IsSymbolicLink ? 'l' : '-';
        return string.Create(10, (file, flag), static (span, state) =>
        {
            span[0] = state.flag;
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

    private static string BuildPermissions(SftpFileAttributes attributes, bool isDirectory, bool isLink)
    {
        // Same layout as the listing overload, but the type flags come in as arguments because
        // this overload is fed from a stat result.
        var flag = isDirectory ? 'd' : isLink ? 'l' : '-';
        return string.Create(10, (attributes, flag), static (span, state) =>
        {
            span[0] = state.flag;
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
    /// Each bit matches the octal permission digits, so rw-r--r-- gives 0x100|0x80|0x20|0x4 =
    /// 0x1A4, which is 420 or octal 644. Only the nine permission bits are set here, and no
    /// file-type or special bits.
    /// </summary>
    private static int BuildMode(SftpFileAttributes attributes)
    {
        var mode = 0;
        if (attributes.OwnerCanRead) mode |= 0x100;
        if (attributes.OwnerCanWrite) mode |= 0x80;
        if (attributes.OwnerCanExecute) mode |= 0x40;
        if (attributes.GroupCanRead) mode |= 0x20;
        if (attributes.GroupCanWrite) mode |= 0x10;
        if (attributes.GroupCanExecute) mode |= 0x8;
        if (attributes.OthersCanRead) mode |= 0x4;
        if (attributes.OthersCanWrite) mode |= 0x2;
        if (attributes.OthersCanExecute) mode |= 0x1;
        return mode;
    }

    /// <summary>
    /// This is the listing-entry counterpart of the overload above, with identical bit values, so
    /// ListAsync and GetEntryAsync give the same mode for the same file.
    /// </summary>
    private static int BuildMode(ISftpFile file)
    {
        var mode = 0;
        if (file.OwnerCanRead) mode |= 0x100;
        if (file.OwnerCanWrite) mode |= 0x80;
        if (file.OwnerCanExecute) mode |= 0x40;
        if (file.GroupCanRead) mode |= 0x20;
        if (file.GroupCanWrite) mode |= 0x10;
        if (file.GroupCanExecute) mode |= 0x8;
        if (file.OthersCanRead) mode |= 0x4;
        if (file.OthersCanWrite) mode |= 0x2;
        if (file.OthersCanExecute) mode |= 0x1;
        return mode;
    }

    /// <summary>
    /// Disposal is just a disconnect, and after the first call any further call returns without
    /// doing anything.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Disconnect();
        return ValueTask.CompletedTask;
    }
}
