/*
 * Adapts a FluentFTP AsyncFtpClient to the application's remote file system interface for plain
 * FTP and explicit or implicit FTPS, covering listing, transfers with resume, metadata, checksums
 * and server-to-server FXP copies. ConnectAsync builds the client, hooks certificate validation to
 * the trust store and trust policy, and stores it in _client; every other operation obtains it
 * through EnsureConnected and fails while no open connection exists. Paths pass through
 * RemotePath.Normalize before reaching the server, and _workingDirectory is refreshed by connect,
 * listing and PWD calls. FXP drives two instances' control channels by raw commands and can open a
 * third connection only to poll progress.
 */
using System.Buffers;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Protocols;

/// <summary>
/// Each instance owns at most one control connection at a time; DisposeAsync and DisconnectAsync
/// release it, and a later ConnectAsync replaces it.
/// </summary>
public sealed class FtpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable, IFxpSourceFileSystem
{
    private readonly SiteProfile _site;
    /// <summary>
    /// Kept after connecting because CreateProgressProbeAsync opens a second session with the same
    /// credentials.
    /// </summary>
    private readonly string _password;
    private readonly ITrustStore _trustStore;
    private readonly IHostTrustPolicy _trustPolicy;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly string _encodingName;

    /// <summary>
    /// Null whenever no session exists: before connecting, after a failed connect, and after
    /// disconnecting.
    /// </summary>
    private AsyncFtpClient? _client;
    /// <summary>
    /// Starts at "/" and is overwritten with the server's reply after connecting, so the initial
    /// value only shows before the first ConnectAsync.
    /// </summary>
    private string _workingDirectory = "/";

    public FtpRemoteFileSystem(
        SiteProfile site,
        string password,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        int connectTimeoutSeconds = 20,
        int keepAliveSeconds = 30,
        string? encodingName = null)
    {
        _site = site;
        _password = password;
        _trustStore = trustStore;
        _trustPolicy = trustPolicy;
        _logger = logger;
        // Out-of-range values are pulled into 5..120 seconds; for example 2 becomes 5 and 300
        // becomes 120.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // Only a negative value gives 0, which turns into a NoopInterval of 0; zero itself is
        // clamped up to 5, and 1000 becomes 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        // The stored name feeds ResolveEncoding, where "UTF-8" and any unrecognised name both
        // yield UTF-8 without a byte order mark.
        _encodingName = string.IsNullOrWhiteSpace(encodingName) ? "UTF-8" : encodingName;
    }

    public ProtocolKind Protocol => _site.Protocol;
    public string SiteName => _site.Name;
    public bool IsConnected => _client?.IsConnected == true;
    public string WorkingDirectory => _workingDirectory;

    /// <summary>
    /// Calling this on a live instance first tears down the existing client, so a reconnect never
    /// leaves two sessions or a stale event subscription.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_client is not null)
            await DisconnectAsync(cancellationToken).ConfigureAwait(false);

        var mode = _site.Protocol switch
        {
            ProtocolKind.FtpsExplicit => FtpEncryptionMode.Explicit,
            ProtocolKind.FtpsImplicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None
        };

        // Seconds are converted to milliseconds for the connect timeouts, while read and write
        // timeouts are fixed at 45 seconds; the data channel is encrypted only when a TLS mode is
        // chosen, and a site marked Passive forces PASV instead of letting the library choose.
        var config = new FtpConfig
        {
            EncryptionMode = mode,
            DataConnectionEncryption = mode != FtpEncryptionMode.None,
            DataConnectionType = _site.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.AutoPassive,
            ConnectTimeout = _connectTimeoutSeconds * 1000,
            ReadTimeout = 45_000,
            WriteTimeout = 45_000,
            DataConnectionConnectTimeout = _connectTimeoutSeconds * 1000,
            DataConnectionReadTimeout = 45_000,
            DataConnectionWriteTimeout = 45_000,
            RetryAttempts = 2,
            // UnderFTP verifies certificates manually against the trust store in
            // OnValidateCertificate. A permanent ValidateAnyCertificate=true here would
            // disable the FTPS trust-on-change flow entirely (and FluentFTP's own docs
            // warn this is a MITM risk). Certificates without chain/name errors are
            // accepted directly; all others go to the trust policy.
            ValidateAnyCertificate = false,
            ValidateCertificateRevocation = false,
            UploadDataType = FtpDataType.Binary,
            DownloadDataType = FtpDataType.Binary,
            ListingDataType = FtpDataType.ASCII,
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            NoopInterval = _keepAliveSeconds * 1000,
            LogToConsole = false,
            LogHost = false,
            LogUserName = false,
            LogPassword = false
        };

        // A blank username logs in as anonymous, and an anonymous login with an empty password
        // sends "anonymous@"; any supplied password is sent unchanged.
        var username = string.IsNullOrWhiteSpace(_site.Username) ? "anonymous" : _site.Username;
        var password = string.IsNullOrEmpty(_password) && username == "anonymous" ? "anonymous@" : _password;
        _client = new AsyncFtpClient(_site.Host, username, password, _site.Port, config);
        _client.Encoding = ResolveEncoding(_encodingName);
        // The handler is attached before Connect so that the TLS handshake during connect already
        // goes through OnValidateCertificate.
        _client.ValidateCertificate += OnValidateCertificate;

        try
        {
            await _client.Connect(cancellationToken).ConfigureAwait(false);
            var initial = string.IsNullOrWhiteSpace(_site.InitialRemotePath) ? "/" : _site.InitialRemotePath;
            // "~" skips the directory change so the session stays in the server's login directory;
            // any other value, or "/" for blank, is entered explicitly.
            if (initial != "~")
                await _client.SetWorkingDirectory(initial, cancellationToken).ConfigureAwait(false);
            // The server's PWD answer, not the requested path, becomes the working directory, so
            // relative or redirected start paths are recorded as the server resolved them.
            _workingDirectory = await _client.GetWorkingDirectory(cancellationToken).ConfigureAwait(false);
            _logger.Info($"FTP connected to {_site.Host}:{_site.Port} ({_site.Protocol})");
        }
        catch (FtpAuthenticationException ex)
        {
            // Authentication failures are rethrown as the application's
            // RemoteAuthenticationException so callers can tell bad credentials apart from network
            // or TLS errors, after the same cleanup as the general catch.
            _client.ValidateCertificate -= OnValidateCertificate;
            _client.Dispose();
            _client = null;
            throw new UnderFTP.Core.Services.RemoteAuthenticationException($"FTP authentication failed for {_site.Host}:{_site.Port}: {ex.Message}", ex);
        }
        catch
        {
            // Unsubscribing, disposing and nulling the field leave the instance in the
            // disconnected state, so IsConnected is false and EnsureConnected throws until the
            // next successful connect.
            _client.ValidateCertificate -= OnValidateCertificate;
            _client.Dispose();
            _client = null;
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The field is cleared before any await, so a repeated call returns immediately and other
        // operations fail through EnsureConnected while the old client shuts down.
        var client = _client;
        _client = null;
        if (client is null) return;
        client.ValidateCertificate -= OnValidateCertificate;
        try
        {
            if (client.IsConnected)
                await client.Disconnect(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors while sending QUIT are only logged at debug level; the client is still
            // disposed in the finally block.
            _logger.Debug("FTP disconnect warning: " + ex.Message);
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
        var items = await client.GetListing(normalized, cancellationToken).ConfigureAwait(false);
        var entries = new List<FileEntry>(items.Length);
        foreach (var item in items)
        {
            // The "." and ".." entries are skipped so callers only see real children.
            if (item.Name is "." or "..") continue;
            // The server's full name is preferred when present; otherwise the child path is built
            // from the listed directory and the entry name.
            var childPath = string.IsNullOrEmpty(item.FullName)
                ? RemotePath.Combine(normalized, item.Name)
                : RemotePath.Normalize(item.FullName);
            // ParseUnixMode translates the raw listing permission field into mode bits.
            var parsedMode = ParseUnixMode(item.RawPermissions);
            // Size is kept only for files, so directories and links report 0, and a
            // DateTime.MinValue modification time means none was available and becomes null.
            entries.Add(new FileEntry
            {
                Name = item.Name,
                FullPath = childPath,
                IsDirectory = item.Type == FtpObjectType.Directory,
                IsLink = item.Type == FtpObjectType.Link,
                Size = item.Type == FtpObjectType.File ? item.Size : 0,
                Modified = item.Modified == DateTime.MinValue ? null : item.Modified,
                Permissions = item.RawPermissions ?? string.Empty,
                UnixMode = parsedMode
            });
        }
        // The listed path is recorded as the working directory even though no CWD is sent, so
        // WorkingDirectory reflects the last listing rather than the server's current directory.
        _workingDirectory = normalized;
        // Sorting on the boolean in descending order puts directories before files, then names
        // sort case-insensitively by the current culture; for example "b/", "A.txt", "c.txt" comes
        // back as "b/", "A.txt", "c.txt".
        return entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default)
    {
        var pwd = await EnsureConnected().GetWorkingDirectory(cancellationToken).ConfigureAwait(false);
        _workingDirectory = pwd;
        return _workingDirectory;
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().CreateDirectory(RemotePath.Normalize(path), true, cancellationToken).ConfigureAwait(false);

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().DeleteFile(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().DeleteDirectory(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);

    public async Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default)
        => await EnsureConnected().Rename(RemotePath.Normalize(oldPath), RemotePath.Normalize(newPath), cancellationToken).ConfigureAwait(false);

    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // The file check runs first and the directory check only if it returns false, so a path
        // that is a file costs one probe.
        if (await client.FileExists(normalized, cancellationToken).ConfigureAwait(false)) return true;
        return await client.DirectoryExists(normalized, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The -1 passed here is what the library returns when no size can be read, which is why
    /// GetEntryAsync and the FXP progress loop treat negative sizes as unknown.
    /// </summary>
    public async Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
        => await EnsureConnected().GetFileSize(RemotePath.Normalize(path), -1, cancellationToken).ConfigureAwait(false);

    public async Task DownloadAsync(string remotePath, string localPath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // The local parent directory is created first so that a fresh download into a new folder
        // does not fail when the file stream opens.
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        if (resumeOffset < 0) resumeOffset = 0;
        var remote = RemotePath.Normalize(remotePath);
        // Resuming opens the existing local file, so a missing file makes FileStream throw; a
        // fresh download creates or truncates it.
        var mode = resumeOffset > 0 ? FileMode.Open : FileMode.Create;
        await using var output = new FileStream(localPath, mode, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
        if (resumeOffset > 0)
        {
            // The local file must already hold at least resumeOffset bytes; a longer file is cut
            // back to the offset, for example 5000 local bytes with an offset of 4096 are
            // truncated to 4096 and writing continues there.
            if (output.Length < resumeOffset)
                throw new IOException($"Cannot resume '{remotePath}': the local file is {output.Length} bytes but the transfer expects {resumeOffset}.");
            output.SetLength(resumeOffset);
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }
        // The same offset is passed to OpenRead so the server starts sending at the byte where the
        // local file now ends.
        await using var input = await client.OpenRead(remote, FtpDataType.Binary, resumeOffset, bufferOutput: true, cancellationToken).ConfigureAwait(false);

        var buffer = new byte[1024 * 1024];
        var total = resumeOffset;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            // Progress is reported as the running total including the resumed part, so with an
            // offset of 4096 and a first read of 1000 bytes the first report is 5096.
            progress?.Report(total);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only ASCII and Latin-1 names are recognised, case-insensitively and ignoring surrounding
    /// spaces; anything else gives UTF-8 without a byte order mark.
    /// </summary>
    private static Encoding ResolveEncoding(string name)
        => name.Trim().ToUpperInvariant() switch
        {
            "ASCII" or "US-ASCII" => Encoding.ASCII,
            "ISO-8859-1" or "LATIN1" or "LATIN-1" => Encoding.Latin1,
            _ => new UTF8Encoding(false)
        };

    public async Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var ftpMode = UnderFTP.Core.Services.UnixPermissions.ToFtpSiteMode(unixMode);
        await client.SetFilePermissions(RemotePath.Normalize(path), ftpMode, cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadAsync(string localPath, string remotePath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        if (resumeOffset < 0) resumeOffset = 0;
        var remote = RemotePath.Normalize(remotePath);
        var localInfo = new FileInfo(localPath);
        // An offset beyond the local file size cannot be resumed, so it falls back to a full
        // upload; a 1000-byte file with offset 1500 is sent from byte 0.
        if (resumeOffset > localInfo.Length) resumeOffset = 0;

        await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        // The local read starts at resumeOffset while the append writes at the remote file's end,
        // so a resumed upload relies on the remote file holding exactly resumeOffset bytes.
        if (resumeOffset > 0) input.Seek(resumeOffset, SeekOrigin.Begin);

        // A resumed upload appends to the remote file; a fresh one writes it from the start.
        Stream output = resumeOffset > 0
            ? await client.OpenAppend(remote, FtpDataType.Binary, localInfo.Length, cancellationToken).ConfigureAwait(false)
            : await client.OpenWrite(remote, FtpDataType.Binary, localInfo.Length, cancellationToken).ConfigureAwait(false);
        await using (output)
        {
            var buffer = new byte[1024 * 1024];
            var total = resumeOffset;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                total += read;
                progress?.Report(total);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // Reading the post-transfer reply drains the server's 226/failure and surfaces the
        // real outcome instead of leaving it queued as a stale reply for the next command.
        var reply = await client.GetReply(cancellationToken).ConfigureAwait(false);
        // A failing completion reply becomes an IOException carrying the server message, even
        // though every byte was written to the stream.
        if (!reply.Success)
            throw new IOException($"FTP upload failed for '{remotePath}': {reply.Message}");
    }

    public async Task<FileEntry?> GetEntryAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);

        try
        {
            // The file branch runs first; when FileExists returns false the method moves on to the
            // directory check without logging anything.
            if (await client.FileExists(normalized, cancellationToken).ConfigureAwait(false))
            {
                var size = await client.GetFileSize(normalized, -1, cancellationToken).ConfigureAwait(false);
                var modified = await client.GetModifiedTime(normalized, cancellationToken).ConfigureAwait(false);
                return new FileEntry
                {
                    Name = RemotePath.Name(normalized),
                    FullPath = normalized,
                    IsDirectory = false,
                    Size = size < 0 ? 0 : size,
                    Modified = modified == DateTime.MinValue ? null : modified
                };
            }
        }
        catch (FtpCommandException ex)
        {
            // Only FTP command failures from the file probe are tolerated and lead to the
            // directory check; other exceptions propagate to the caller.
            _logger.Debug($"FTP GetEntry file '{normalized}' command failed: {ex.Message}");
        }

        // Directory entries get no size, and a failed modified-time query leaves Modified null
        // instead of failing the whole lookup.
        if (await client.DirectoryExists(normalized, cancellationToken).ConfigureAwait(false))
        {
            DateTime? modified;
            try
            {
                var dm = await client.GetModifiedTime(normalized, cancellationToken).ConfigureAwait(false);
                modified = dm == DateTime.MinValue ? null : dm;
            }
            catch (FtpCommandException ex)
            {
                _logger.Debug($"FTP GetEntry directory '{normalized}' modified time failed: {ex.Message}");
                modified = null;
            }
            return new FileEntry { Name = RemotePath.Name(normalized), FullPath = normalized, IsDirectory = true, Modified = modified };
        }

        // Null means the path is neither a file nor a directory that the server reports.
        return null;
    }

    public async Task CreateFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // Zero-byte creation through the data channel avoids routing it through a temporary local path.
        // The data stream is closed before the completion reply is read.
        await using (var stream = await client.OpenWrite(RemotePath.Normalize(path), FtpDataType.Binary, 0L, cancellationToken).ConfigureAwait(false))
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A failing completion reply is turned into an IOException naming the caller's original
        // path.
        var reply = await client.GetReply(cancellationToken).ConfigureAwait(false);
        if (!reply.Success)
            throw new IOException($"FTP could not create '{path}': {reply.Message}");
    }

    public async Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        try
        {
            await client.SetModifiedTime(RemotePath.Normalize(path), modifiedUtc, cancellationToken).ConfigureAwait(false);
            // Any other exception type still propagates, so false specifically means the server
            // rejected the command.
            return true;
        }
        catch (FtpCommandException)
        {
            // Servers lacking the optional MFMT command report that the time was not set.
            return false;
        }
    }

    public async Task<string?> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // Sha256 and any value not listed both fall to SHA256.
        var requested = algorithm switch
        {
            ChecksumAlgorithm.Sha1 => FtpHashAlgorithm.SHA1,
            ChecksumAlgorithm.Md5 => FtpHashAlgorithm.MD5,
            _ => FtpHashAlgorithm.SHA256
        };
        try
        {
            var hash = await client.GetChecksum(RemotePath.Normalize(path), requested, cancellationToken).ConfigureAwait(false);
            // A hash is returned only when the library marks it valid and the server used the
            // requested algorithm, so callers never compare digests of different algorithms.
            return hash is not null && hash.IsValid && hash.Algorithm == requested
                ? hash.Value
                : null;
        }
        catch (Exception ex) when (ex is FtpCommandException or NotSupportedException or InvalidOperationException)
        {
            _logger.Debug($"FTP checksum unavailable for '{path}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// FXP is offered only between two connected plain-FTP instances of this class on different
    /// host and port pairs; any FTPS side, a destination of another type, or a destination whose
    /// client is null fails the pattern.
    /// </summary>
    public bool CanFxpTo(IRemoteFileSystem destination)
        => _client?.IsConnected == true
            && _site.Protocol == ProtocolKind.Ftp
            && destination is FtpRemoteFileSystem { Protocol: ProtocolKind.Ftp, _client.IsConnected: true } ftp
            && !IsSameEndpoint(ftp);

    /// <summary>
    /// Hosts are compared as text ignoring case, so the same host on a different port counts as a
    /// different endpoint.
    /// </summary>
    private bool IsSameEndpoint(FtpRemoteFileSystem other)
        => string.Equals(_site.Host, other._site.Host, StringComparison.OrdinalIgnoreCase)
            && _site.Port == other._site.Port;

    public async Task TransferFileFxpAsync(
        string sourcePath,
        IRemoteFileSystem destination,
        string destinationPath,
        long resumeOffset,
        bool createRemoteDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
    {
        if (!CanFxpTo(destination))
            throw new NotSupportedException("Direct FXP requires two connected plain-FTP sessions.");

        var source = EnsureConnected();
        // The cast cannot fail here because CanFxpTo has just confirmed the destination is an
        // FtpRemoteFileSystem.
        var target = (FtpRemoteFileSystem)destination;
        var targetClient = target.EnsureConnected();
        var sourceName = RemotePath.Normalize(sourcePath);
        var targetName = RemotePath.Normalize(destinationPath);
        if (resumeOffset < 0) resumeOffset = 0;

        var lineBreaks = new[] { '\r', '\n' };
        // A CR or LF would end the raw command line early and send the remainder as a separate
        // command, so such paths are refused before anything is sent.
        if (sourceName.IndexOfAny(lineBreaks) >= 0 || targetName.IndexOfAny(lineBreaks) >= 0)
            throw new ArgumentException("FTP paths must not contain line breaks.");

        // Both sides switch to binary so byte counts, the REST offset and the size polled for
        // progress refer to the same bytes.
        await source.Execute("TYPE I", cancellationToken).ConfigureAwait(false);
        await targetClient.Execute("TYPE I", cancellationToken).ConfigureAwait(false);

        if (createRemoteDirectory)
        {
            var parent = RemotePath.Parent(targetName);
            // The parent is created through the destination's own CreateDirectoryAsync, and the
            // root or an empty parent is skipped because it always exists.
            if (!string.IsNullOrEmpty(parent) && parent != "/")
                await target.CreateDirectoryAsync(parent, cancellationToken).ConfigureAwait(false);
        }

        if (resumeOffset > 0)
        {
            // REST is sent before PASV and RETR so the source starts sending at resumeOffset; the
            // destination then uses APPE to add those bytes after its existing data.
            var rest = await source.Execute($"REST {resumeOffset}", cancellationToken).ConfigureAwait(false);
            if (!rest.Success)
                throw new FtpCommandException(rest);
        }

        // Source listens for the data connection...
        var passive = await source.Execute("PASV", cancellationToken).ConfigureAwait(false);
        if (!passive.Success)
            throw new FtpCommandException(passive);
        // The regex takes the first six comma-separated numbers in the reply, four address parts
        // and two port bytes; for text ending in "(h1,h2,h3,h4,20,10)" the PORT argument is that
        // same text and the port is 20*256+10 = 5130.
        var address = Regex.Match(passive.Message, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
        if (!address.Success)
            throw new IOException("Malformed PASV response from " + _site.Host + ": " + passive.Message);

        // ...while the destination dials back with that same address/port.
        var port = await targetClient.Execute("PORT " + address.Value, cancellationToken).ConfigureAwait(false);
        if (!port.Success)
            throw new FtpCommandException(port);

        // The destination is told to store before the source is told to retrieve, so it is already
        // waiting on the data connection when the source starts sending.
        var store = await targetClient.Execute(resumeOffset > 0 ? "APPE " + targetName : "STOR " + targetName, cancellationToken).ConfigureAwait(false);
        if (!store.Success)
            throw new FtpCommandException(store);

        var retrieve = await source.Execute("RETR " + sourceName, cancellationToken).ConfigureAwait(false);
        if (!retrieve.Success)
        {
            // If the source refuses RETR, the destination's pending STOR or APPE is aborted so it
            // does not sit waiting on a data connection that will never arrive.
            await TryAbortAsync(targetClient).ConfigureAwait(false);
            throw new FtpCommandException(retrieve);
        }

        // Completion replies arrive on the control channels; poll the destination size
        // for progress while the pair of transfers runs to completion.
        var sourceCompletion = source.GetReply(cancellationToken);
        var targetCompletion = targetClient.GetReply(cancellationToken);
        // Both final replies are awaited together; either one failing or throwing surfaces only
        // after the loop ends.
        var completion = Task.WhenAll(sourceCompletion, targetCompletion);

        FtpRemoteFileSystem? probe = null;
        try
        {
            if (progress is not null)
            {
                try
                {
                    // A separate session to the destination is needed because the destination's
                    // own control channel is busy waiting for its completion reply; if it cannot
                    // connect, the copy still runs without progress reports.
                    probe = await target.CreateProgressProbeAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Debug("FXP progress connection unavailable: " + ex.Message);
                }
            }

            while (true)
            {
                // Each iteration waits at most one second, then either leaves the loop when both
                // replies have arrived or polls the destination size once.
                var tick = Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                if (ReferenceEquals(await Task.WhenAny(completion, tick).ConfigureAwait(false), completion))
                    break;
                if (progress is not null && probe is not null)
                {
                    try
                    {
                        var observed = await probe.GetFileSizeAsync(targetName, cancellationToken).ConfigureAwait(false);
                        // The reported value never drops below resumeOffset, so progress does not
                        // appear to go backwards while a resumed target is still at its old size.
                        if (observed >= 0)
                            progress.Report(Math.Max(resumeOffset, observed));
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug("FXP progress poll failed: " + ex.Message);
                    }
                }
            }
            // Awaiting the finished WhenAll rethrows any exception from either GetReply before the
            // results are inspected.
            await completion.ConfigureAwait(false);
            // The source reply is checked before the destination reply, so when both fail the
            // source's error is the one raised.
            retrieve = sourceCompletion.Result;
            if (!retrieve.Success)
                throw new FtpCommandException(sourceCompletion.Result);
            if (!targetCompletion.Result.Success)
                throw new FtpCommandException(targetCompletion.Result);
        }
        finally
        {
            if (probe is not null)
            {
                // Probe cleanup errors are ignored so they cannot replace the transfer's own
                // result or exception.
                try { await probe.DisposeAsync().ConfigureAwait(false); } catch { }
            }
        }
    }

    private async Task<FtpRemoteFileSystem> CreateProgressProbeAsync(CancellationToken cancellationToken)
    {
        // The probe copies every setting, so its TLS handshake goes through the same trust store
        // and policy as the main session.
        var probe = new FtpRemoteFileSystem(_site, _password, _trustStore, _trustPolicy, _logger, _connectTimeoutSeconds, _keepAliveSeconds, _encodingName);
        try
        {
            await probe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return probe;
        }
        catch
        {
            // ConnectAsync has already cleared its client on failure, so this dispose finds
            // nothing to close and the original exception is rethrown.
            await probe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private async Task TryAbortAsync(AsyncFtpClient client)
    {
        // CancellationToken.None lets the abort run even when the caller's token has already been
        // cancelled, and any failure is only logged.
        try { await client.Execute("ABOR", CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Debug("FTP ABOR cleanup failed: " + ex.Message); }
    }

    private AsyncFtpClient EnsureConnected()
    {
        // A client that exists but has dropped its connection is treated the same as no client.
        if (_client is null || !_client.IsConnected)
            throw new InvalidOperationException("The FTP connection is not open.");
        return _client;
    }

    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        try
        {
            // A certificate that passes the system's chain and name checks is accepted without
            // consulting the trust store.
            if (e.PolicyErrors == SslPolicyErrors.None)
            {
                e.Accept = true;
                return;
            }
            if (e.Certificate is null)
            {
                e.Accept = false;
                return;
            }

            using var certificate = new X509Certificate2(e.Certificate);
            // The SHA-256 of the certificate is rendered as uppercase hex and compared ignoring
            // case, so stored thumbprints in either case still match.
            var thumbprint = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));
            // The handler is synchronous, so the trust store and policy calls are blocked on with
            // GetResult.
            var stored = _trustStore.FindCertificateAsync(_site.Host, _site.Port).GetAwaiter().GetResult();
            if (stored is not null && string.Equals(stored.ThumbprintSha256, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                e.Accept = true;
                return;
            }
            // The previously stored thumbprint, or null when none exists, is passed along so the
            // policy can tell a first-seen certificate from a changed one.
            var info = new FtpsCertificateInfo(_site.Host, _site.Port, thumbprint, certificate.Subject, certificate.Issuer, certificate.NotAfter, e.PolicyErrors.ToString(), stored?.ThumbprintSha256);
            var trusted = _trustPolicy.VerifyFtpsCertificateAsync(info).GetAwaiter().GetResult();
            if (trusted)
            {
                // An accepted certificate is saved under this host and port so the next connection
                // with the same certificate is accepted by the thumbprint match above.
                _trustStore.SaveCertificateAsync(new TrustedFtpsCertificate
                {
                    Host = _site.Host,
                    Port = _site.Port,
                    ThumbprintSha256 = thumbprint,
                    Subject = certificate.Subject
                }).GetAwaiter().GetResult();
            }
            e.Accept = trusted;
        }
        catch (Exception ex)
        {
            // Any exception, including one from saving the certificate after the policy approved
            // it, rejects the certificate and makes the connection fail.
            _logger.Warn("FTPS certificate validation failed: " + ex.Message);
            e.Accept = false;
        }
    }

    private static int? ParseUnixMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        if (text.Length < 9) return null;
        var mode = 0;
        // Only the last nine characters are read, which skips a leading type character; for
        // "drwxr-xr-x" the bits are "rwxr-xr-x".
        var bits = text[^9..];
        // Each position maps to one permission bit, and any character other than '-' sets it;
        // "rwxr-xr-x" gives 256+128+64+32+8+4+1 = 493, octal 755.
        var mapping = new[] { 0x100, 0x80, 0x40, 0x20, 0x10, 0x8, 0x4, 0x2, 0x1 };
        for (var i = 0; i < 9 && i < bits.Length; i++)
        {
            if (bits[i] != '-') mode |= mapping[i];
        }
        return mode;
    }

    /// <summary>
    /// Disposing is a disconnect; calling it again after a disconnect returns without effect
    /// because _client is already null.
    /// </summary>
    public async ValueTask DisposeAsync()
        => await DisconnectAsync().ConfigureAwait(false);
}
