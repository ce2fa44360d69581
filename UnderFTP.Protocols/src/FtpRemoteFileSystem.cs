/*
 * Wraps FluentFTP's AsyncFtpClient behind the application's remote filesystem interface for plain
 * FTP, explicit FTPS and implicit FTPS, with optional SOCKS5 or HTTP proxy routing. ConnectAsync
 * builds the client and its configuration, then stores it in _client; every other operation
 * fetches that client through EnsureConnected and normalizes paths before each call. Server
 * certificates that fail standard validation go to OnValidateCertificate, which checks a pinned
 * SHA-256 thumbprint and otherwise asks the trust policy before saving the user's choice.
 * TransferFileFxpAsync drives a direct server-to-server copy by issuing raw commands on two
 * connected instances, and can poll progress through a third, short-lived instance.
 */
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.AsyncProxy;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Protocols;

/// <summary>
/// Remote filesystem implementation for FTP / FTPS (explicit and implicit TLS) using FluentFTP.
/// </summary>
public sealed class FtpRemoteFileSystem : IRemoteFileSystem, IAsyncDisposable, IFxpSourceFileSystem
{
    /// <summary>
    /// Site settings read at connect time and by the certificate handler; the FXP probe reuses the
    /// same profile to reach the same server.
    /// </summary>
    private readonly SiteProfile _site;
    private readonly string? _password;
    private readonly ITrustStore _trustStore;
    private readonly IHostTrustPolicy _trustPolicy;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly string _encodingName;
    private readonly ProxyConfiguration? _proxy;
    private readonly string? _clientCertificatePassword;
    /// <summary>
    /// Null until ConnectAsync succeeds and again after DisconnectAsync or a failed connect;
    /// EnsureConnected relies on this.
    /// </summary>
    private AsyncFtpClient? _client;
    /// <summary>
    /// Held only while connected so DisconnectAsync and the connect error paths can dispose it.
    /// </summary>
    private X509Certificate2? _clientCertificate;
    /// <summary>
    /// Cached path returned by WorkingDirectory; it is updated by connecting, by
    /// GetWorkingDirectoryAsync and by every successful ListAsync, so it follows the last listed
    /// folder.
    /// </summary>
    private string _workingDirectory = "/";

    public FtpRemoteFileSystem(
        SiteProfile site,
        string? password,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        int connectTimeoutSeconds = 20,
        int keepAliveSeconds = 30,
        string? encodingName = null,
        ProxyConfiguration? proxy = null,
        string? clientCertificatePassword = null)
    {
        _site = site;
        _password = password;
        _trustStore = trustStore;
        _trustPolicy = trustPolicy;
        _logger = logger;
        // Out-of-range timeouts are pulled into 5 to 120 seconds, so 3 becomes 5 and 200 becomes
        // 120.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // Only a negative value yields 0; zero itself is clamped up, so 0 becomes 5 seconds, -1
        // stays 0, and 1000 becomes 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        // A blank name falls back to UTF-8, which ResolveEncoding maps through its default branch.
        _encodingName = string.IsNullOrWhiteSpace(encodingName) ? "UTF-8" : encodingName;
        _proxy = proxy;
        _clientCertificatePassword = clientCertificatePassword;
    }

    /// <inheritdoc />
    public ProtocolKind Protocol => _site.Protocol;

    /// <inheritdoc />
    public string SiteName => _site.Name;

    /// <inheritdoc />
    public bool IsConnected => _client?.IsConnected ?? false;

    /// <inheritdoc />
    public string WorkingDirectory => _workingDirectory;

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Calling connect again tears down the previous session first, so one instance never holds
        // two clients.
        if (_client is not null)
        {
            await DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }

        // ProtocolKind values other than the two FTPS kinds, including plain FTP, run without TLS.
        var encryption = _site.Protocol switch
        {
            ProtocolKind.FtpsExplicit => FtpEncryptionMode.Explicit,
            ProtocolKind.FtpsImplicit => FtpEncryptionMode.Implicit,
            _ => FtpEncryptionMode.None,
        };

        // Timeouts are in milliseconds, so the default 20-second connect timeout becomes 20000,
        // and the keep-alive interval is converted the same way.
        var config = new FtpConfig
        {
            EncryptionMode = encryption,
            DataConnectionEncryption = encryption != FtpEncryptionMode.None,
            DataConnectionType = _proxy?.IsEnabled == true ? FtpDataConnectionType.PASV
                : _site.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.AutoPassive,
            ConnectTimeout = _connectTimeoutSeconds * 1000,
            ReadTimeout = 45 * 1000,
            WriteTimeout = 45 * 1000,
            DataConnectionConnectTimeout = _connectTimeoutSeconds * 1000,
            DataConnectionReadTimeout = 45 * 1000,
            DataConnectionWriteTimeout = 45 * 1000,
            RetryAttempts = 2,
            ValidateAnyCertificate = false,
            ValidateCertificateRevocation = false,
            UploadDataType = FtpDataType.Binary,
            DownloadDataType = FtpDataType.Binary,
            ListingDataType = FtpDataType.ASCII,
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            NoopInterval = _keepAliveSeconds * 1000,
            LogToConsole = false,
            LogHost = false,
            LogUserName = false,
            LogPassword = false,
        };

        // Client certificates are only loaded for TLS sessions; a plain FTP site never reads the
        // certificate file even if a path is set.
        if (encryption != FtpEncryptionMode.None)
        {
            var certificate = LoadClientCertificate();
            if (certificate is not null)
            {
                config.ClientCertificates.Add(certificate);
                _clientCertificate = certificate;
            }
        }

        // A blank username logs in as "anonymous", and only that login with an empty password gets
        // "anonymous@" as its password.
        var username = string.IsNullOrWhiteSpace(_site.Username) ? "anonymous" : _site.Username;
        var password = string.IsNullOrEmpty(_password) && username == "anonymous" ? "anonymous@" : _password;

        // CreateClient decides between a direct client and a proxy client; encoding and handlers
        // are attached afterwards so both kinds get them.
        _client = CreateClient(username, password!, config);
        _client.Encoding = ResolveEncoding(_encodingName);
        if (_clientCertificate is not null)
        {
            // When a client certificate is in use, the authentication options turn off TLS session
            // resumption for this client.
            _client.ConfigureAuthentication += (_, e) => e.Options.AllowTlsResume = false;
        }

        _logger.Debug($"FTP connection for {_site.Host}:{_site.Port} uses {_proxy ?? ProxyConfiguration.Direct}.");

        // The handler is attached before Connect so the TLS handshake during Connect already goes
        // through the pin and trust-policy checks.
        _client.ValidateCertificate += OnValidateCertificate;
        try
        {
            await _client.Connect(cancellationToken).ConfigureAwait(false);

            // A blank initial path means the root; "~" skips the directory change so the session
            // stays where the server placed it after login.
            var home = string.IsNullOrWhiteSpace(_site.InitialRemotePath) ? "/" : _site.InitialRemotePath;
            if (home != "~")
            {
                await _client.SetWorkingDirectory(home, cancellationToken).ConfigureAwait(false);
            }

            // The server's reply is stored rather than the requested path, so relative or aliased
            // starting paths are replaced by what the server reports.
            _workingDirectory = await _client.GetWorkingDirectory(cancellationToken).ConfigureAwait(false);
            _logger.Info($"FTP connected to {_site.Host}:{_site.Port} ({_site.Protocol})");
        }
        catch (FtpAuthenticationException exception)
        {
            // On authentication failure the half-built client and certificate are released and the
            // field cleared, so the instance is left disconnected and ConnectAsync can be tried
            // again; the error is rethrown as RemoteAuthenticationException.
            _client.ValidateCertificate -= OnValidateCertificate;
            _client.Dispose();
            _client = null;
            _clientCertificate?.Dispose();
            _clientCertificate = null;
            throw new RemoteAuthenticationException(
                $"FTP authentication failed for {_site.Host}:{_site.Port}: {exception.Message}", exception);
        }
        catch
        {
            // Any other failure gets the same cleanup and is rethrown unchanged.
            _client.ValidateCertificate -= OnValidateCertificate;
            _client.Dispose();
            _client = null;
            _clientCertificate?.Dispose();
            _clientCertificate = null;
            throw;
        }
    }

    /// <inheritdoc />
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The field is cleared before anything else, so operations started during the disconnect
        // fail in EnsureConnected instead of using a closing client; a second call returns at
        // once.
        var client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        // The handler is detached so a disposed client keeps no reference to this instance.
        client.ValidateCertificate -= OnValidateCertificate;
        try
        {
            if (client.IsConnected)
            {
                await client.Disconnect(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // A failing disconnect is only logged; the finally block still disposes the client and
            // certificate.
            _logger.Debug("FTP disconnect warning: " + exception.Message);
        }
        finally
        {
            client.Dispose();
            _clientCertificate?.Dispose();
            _clientCertificate = null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // The normalized path is listed, and the same value becomes the cached working directory
        // once the listing succeeds.
        var items = await client.GetListing(normalized, cancellationToken).ConfigureAwait(false);
        var entries = new List<FileEntry>(items.Length);
        foreach (var item in items)
        {
            // Self and parent entries some servers return are dropped so callers see only real
            // children.
            if (item.Name is "." or "..")
            {
                continue;
            }
            // When the server gives no full name, the path is built from the listed folder and the
            // entry name.
            var fullPath = string.IsNullOrEmpty(item.FullName)
                ? RemotePath.Combine(normalized, item.Name)
                : RemotePath.Normalize(item.FullName);
            var unixMode = ParseUnixMode(item.RawPermissions);
            // Size is kept only for regular files, so folders and links report 0; a
            // DateTime.MinValue timestamp, meaning the listing had no date, becomes null.
            entries.Add(new FileEntry
            {
                Name = item.Name,
                FullPath = fullPath,
                IsDirectory = item.Type == FtpObjectType.Directory,
                IsLink = item.Type == FtpObjectType.Link,
                IsHidden = item.Name.StartsWith(".", StringComparison.Ordinal),
                Size = item.Type == FtpObjectType.File ? item.Size : 0,
                Modified = item.Modified == DateTime.MinValue ? null : item.Modified,
                Permissions = item.RawPermissions ?? string.Empty,
                UnixMode = unixMode,
            });
        }
        _workingDirectory = normalized;
        // Folders come first, then names in culture-aware, case-insensitive order.
        return entries
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default)
    {
        _workingDirectory = await EnsureConnected().GetWorkingDirectory(cancellationToken).ConfigureAwait(false);
        return _workingDirectory;
    }

    /// <inheritdoc />
    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        // The true argument asks FluentFTP to create missing parent folders as well.
        await EnsureConnected().CreateDirectory(RemotePath.Normalize(path), true, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().DeleteFile(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().DeleteDirectory(RemotePath.Normalize(path), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default)
    {
        await EnsureConnected().Rename(RemotePath.Normalize(oldPath), RemotePath.Normalize(newPath), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // Files are checked first; only when no file matches is the path tested as a folder, so a
        // file hit costs one server query.
        var exists = await client.FileExists(normalized, cancellationToken).ConfigureAwait(false);
        if (!exists)
        {
            exists = await client.DirectoryExists(normalized, cancellationToken).ConfigureAwait(false);
        }
        return exists;
    }

    /// <inheritdoc />
    public async Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
    {
        // The -1 argument is the value returned when the server cannot report a size; the FXP
        // progress poll treats a negative result as unknown.
        return await EnsureConnected().GetFileSize(RemotePath.Normalize(path), -1, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DownloadAsync(string remotePath, string localPath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // Missing local parent folders are created so a download into a new tree does not fail on
        // the file open.
        var parent = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // A negative offset is treated as a fresh download.
        if (resumeOffset < 0)
        {
            resumeOffset = 0;
        }
        var normalizedRemotePath = RemotePath.Normalize(remotePath);
        // The remote file is opened first, so a missing or unreadable one leaves the local file as
        // it was.
        await using var input = await client
            .OpenRead(normalizedRemotePath, FtpDataType.Binary, resumeOffset, checkIfFileExists: true, token: cancellationToken)
            .ConfigureAwait(false);
        // Resuming opens the existing file, so a missing local file makes the open throw; a fresh
        // download creates or truncates it.
        var localMode = resumeOffset > 0 ? FileMode.Open : FileMode.Create;
        await using var output = new FileStream(
            localPath,
            localMode,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            useAsync: true);
        if (resumeOffset > 0)
        {
            // The local file must hold at least the bytes being skipped; longer files are cut back
            // to the offset, so a 1000-byte file resumed at 800 is trimmed to 800 before bytes
            // from remote offset 800 are appended.
            if (output.Length < resumeOffset)
            {
                throw new IOException($"Cannot resume '{remotePath}': the local file is {output.Length} bytes but the transfer expects {resumeOffset}.");
            }
            output.SetLength(resumeOffset);
            output.Seek(resumeOffset, SeekOrigin.Begin);
        }

        var buffer = new byte[1024 * 1024];
        // Progress values are absolute byte counts including the resumed part, so resuming at 800
        // and reading 200 bytes reports 1000.
        long total = resumeOffset;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UploadAsync(string localPath, string remotePath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        if (resumeOffset < 0)
        {
            resumeOffset = 0;
        }
        var normalizedRemotePath = RemotePath.Normalize(remotePath);
        // The full local length is passed to FluentFTP in both the append and the write calls, not
        // the remaining byte count.
        var length = new FileInfo(localPath).Length;
        // An offset past the end of the local file restarts the upload from zero, so a 500-byte
        // file with offset 600 is sent whole with OpenWrite.
        if (resumeOffset > length)
        {
            resumeOffset = 0;
        }

        // The scoped block closes both streams, ending the data connection, before the final
        // server reply is read below.
        await using (var input = new FileStream(
            localPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            useAsync: true))
        {
            if (resumeOffset > 0)
            {
                input.Seek(resumeOffset, SeekOrigin.Begin);
            }
            // Resuming appends to the remote file after seeking the local stream; otherwise the
            // remote file is written from the start.
            await using var output = resumeOffset > 0
                ? await client.OpenAppend(normalizedRemotePath, FtpDataType.Binary, length, cancellationToken).ConfigureAwait(false)
                : await client.OpenWrite(normalizedRemotePath, FtpDataType.Binary, length, cancellationToken).ConfigureAwait(false);
            var buffer = new byte[1024 * 1024];
            long total = resumeOffset;
            int read;
            while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                total += read;
                progress?.Report(total);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The transfer's completion reply is read here so a server-side failure surfaces as an
        // IOException and the control connection is ready for the next command.
        var finalReply = await client.GetReply(cancellationToken).ConfigureAwait(false);
        if (!finalReply.Success)
        {
            throw new IOException($"FTP upload failed for '{remotePath}': {finalReply.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<FileEntry> GetEntryAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        var name = RemotePath.FileName(normalized);
        // The folder test decides the kind; a path that is neither file nor folder gives null, as
        // callers test for a missing path.
        var isDirectory = await client.DirectoryExists(normalized, cancellationToken).ConfigureAwait(false);
        if (!isDirectory && !await client.FileExists(normalized, cancellationToken).ConfigureAwait(false)) return null!;
        // An unknown size (-1) is stored as 0 and an unknown time (DateTime.MinValue) as null; a
        // server that refuses SIZE or MDTM leaves them unknown.
        long size = -1;
        var modified = DateTime.MinValue;
        try
        {
            if (!isDirectory) size = await client.GetFileSize(normalized, -1, cancellationToken).ConfigureAwait(false);
            modified = await client.GetModifiedTime(normalized, cancellationToken).ConfigureAwait(false);
        }
        catch (FtpCommandException exception)
        {
            _logger.Debug($"FTP GetEntry '{normalized}' size or modified time failed: {exception.Message}");
        }
        return new FileEntry
        {
            Name = name,
            FullPath = normalized,
            IsDirectory = isDirectory,
            Size = size < 0 ? 0 : size,
            Modified = modified == DateTime.MinValue ? null : modified,
        };
    }

    /// <inheritdoc />
    public async Task CreateFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        var normalized = RemotePath.Normalize(path);
        // Opening and closing an empty write stream creates a zero-byte remote file, or truncates
        // an existing one.
        await using (var stream = await client.OpenWrite(normalized, FtpDataType.Binary, 0, cancellationToken).ConfigureAwait(false))
        {
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // As with uploads, return only after the server acknowledges the
        // transfer and the control connection is usable for the next command.
        var reply = await client.GetReply(cancellationToken).ConfigureAwait(false);
        if (!reply.Success)
        {
            throw new IOException($"FTP could not create '{path}': {reply.Message}");
        }
    }


    /// <inheritdoc />
    public async Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default)
    {
        // Connection state is checked outside the try, so a closed session still throws instead of
        // returning false.
        var client = EnsureConnected();
        try
        {
            await client.SetModifiedTime(RemotePath.Normalize(path), modifiedUtc, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (FtpCommandException)
        {
            // A server that rejects the command makes this return false rather than throw, so
            // callers can treat timestamps as optional.
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // Any algorithm other than SHA-1 and MD5 is requested as SHA-256.
        var requested = algorithm switch
        {
            ChecksumAlgorithm.Sha1 => FtpHashAlgorithm.SHA1,
            ChecksumAlgorithm.Md5 => FtpHashAlgorithm.MD5,
            _ => FtpHashAlgorithm.SHA256,
        };
        try
        {
            var result = await client.GetChecksum(RemotePath.Normalize(path), requested, cancellationToken).ConfigureAwait(false);
            // A missing or invalid hash, or one computed with a different algorithm than
            // requested, is reported as null rather than as a mismatched value.
            if (result is null || !result.IsValid)
            {
                return null;
            }
            return result.Algorithm == requested ? result.Value : null;
        }
        catch (Exception exception) when (exception is FtpCommandException or FtpHashUnsupportedException
            or NotSupportedException or InvalidOperationException)
        {
            // Unsupported or refused hashing is logged at debug level and treated as unavailable.
            _logger.Debug($"FTP checksum unavailable for '{path}': {exception.Message}");
            return null;
        }
    }

    /// <inheritdoc />
    public bool CanFxpTo(IRemoteFileSystem destination)
    {
        // FXP needs both sides connected and using plain FTP, since the servers exchange data
        // directly and these raw commands set no TLS on that link.
        if (IsConnected && _site.Protocol == ProtocolKind.Ftp
            && destination is FtpRemoteFileSystem target && target.Protocol == ProtocolKind.Ftp
            && target.IsConnected)
        {
            // Two sessions to the same host and port are refused; the host compare ignores case,
            // so one host on two ports still qualifies.
            return !IsSameEndpoint(target);
        }
        return false;
    }

    /// <summary>
    /// Hosts are compared as configured text only, so a name and an address for one server count as
    /// different endpoints.
    /// </summary>
    private bool IsSameEndpoint(FtpRemoteFileSystem other) =>
        string.Equals(_site.Host, other._site.Host, StringComparison.OrdinalIgnoreCase) && _site.Port == other._site.Port;

    /// <inheritdoc />
    public async Task TransferFileFxpAsync(
        string sourcePath,
        IRemoteFileSystem destination,
        string destinationPath,
        long resumeOffset,
        bool createRemoteDirectory,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
    {
        // The same checks as CanFxpTo are repeated here, which also makes the cast to
        // FtpRemoteFileSystem below succeed.
        if (!CanFxpTo(destination))
        {
            throw new NotSupportedException("Direct FXP requires two connected plain-FTP sessions.");
        }

        var source = EnsureConnected();
        var target = (FtpRemoteFileSystem)destination;
        var targetClient = target.EnsureConnected();
        var sourceName = RemotePath.Normalize(sourcePath);
        var targetName = RemotePath.Normalize(destinationPath);
        if (resumeOffset < 0)
        {
            resumeOffset = 0;
        }

        // Paths are placed raw into command strings. A CR or LF would end the command early and
        // start another one on the control channel.
        var lineBreaks = new[] { '\r', '\n' };
        if (sourceName.IndexOfAny(lineBreaks) >= 0 || targetName.IndexOfAny(lineBreaks) >= 0)
        {
            throw new ArgumentException("FTP paths must not contain line breaks.");
        }

        // Both sides are switched to binary type so the direct copy is not altered by ASCII
        // translation.
        await source.Execute("TYPE I", cancellationToken).ConfigureAwait(false);
        await targetClient.Execute("TYPE I", cancellationToken).ConfigureAwait(false);
        if (createRemoteDirectory)
        {
            // Only the destination's parent folder is created, and the root or an empty parent is
            // skipped since it always exists.
            var directory = RemotePath.Parent(targetName);
            if (!string.IsNullOrEmpty(directory) && directory != "/")
            {
                await target.CreateDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
            }
        }

        // A restart marker on the source pairs with APPE on the destination,
        // so FXP resume stays off the local computer's data path.
        if (resumeOffset > 0)
        {
            // The restart offset is sent before PASV and RETR so the source begins sending at that
            // byte.
            var restart = await source.Execute($"REST {resumeOffset}", cancellationToken).ConfigureAwait(false);
            if (!restart.Success)
            {
                throw new FtpCommandException(restart);
            }
        }

        // The source is made to listen for a data connection; its reply carries six
        // comma-separated numbers, four address parts and two port bytes.
        var passive = await source.Execute("PASV", cancellationToken).ConfigureAwait(false);
        if (!passive.Success)
        {
            throw new FtpCommandException(passive);
        }
        // The first run of six numbers is taken from the reply; by the FTP standard the port is
        // the fifth number times 256 plus the sixth, so 19,137 means 5001.
        var match = Regex.Match(passive.Message, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
        if (!match.Success)
        {
            throw new IOException("Malformed PASV response from " + _site.Host + ": " + passive.Message);
        }
        // The same six numbers are handed to the destination's PORT, which points the
        // destination's data connection at the source's listener.
        var portReply = await targetClient.Execute("PORT " + match.Value, cancellationToken)
            .ConfigureAwait(false);
        if (!portReply.Success)
        {
            throw new FtpCommandException(portReply);
        }

        // The destination is told to store before the source is told to send, so it is waiting for
        // the data link when RETR starts; APPE pairs with the earlier REST when resuming.
        var storeCommand = resumeOffset > 0 ? "APPE " + targetName : "STOR " + targetName;
        var store = await targetClient.Execute(storeCommand, cancellationToken).ConfigureAwait(false);
        if (!store.Success)
        {
            throw new FtpCommandException(store);
        }
        var retrieve = await source.Execute("RETR " + sourceName, cancellationToken).ConfigureAwait(false);
        if (!retrieve.Success)
        {
            // If the source refuses to send, the pending store on the destination is aborted
            // before the error is thrown.
            await TryAbortAsync(targetClient).ConfigureAwait(false);
            throw new FtpCommandException(retrieve);
        }

        // The destination reaches its final reply only after the direct
        // source-to-destination data connection completes or fails.
        var sourceCompletion = source.GetReply(cancellationToken);
        // Both final replies are awaited together; the copy is done only when both control
        // connections report the end of the transfer.
        var targetCompletion = targetClient.GetReply(cancellationToken);
        var completion = Task.WhenAll(sourceCompletion, targetCompletion);
        FtpRemoteFileSystem? probe = null;
        try
        {
            // FXP progress is derived from size polling in a dedicated
            // destination control connection.
            if (progress is not null)
            {
                try
                {
                    // The probe is a separate session because the destination's own control
                    // connection is busy waiting for its transfer reply; a failed probe only loses
                    // progress, not the transfer.
                    probe = await target.CreateProgressProbeAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.Debug("FXP progress connection unavailable: " + exception.Message);
                }
            }

            while (true)
            {
                // Each pass waits up to one second, so progress updates arrive about once per
                // second until both replies are in.
                var delay = Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                var completed = await Task.WhenAny(completion, delay).ConfigureAwait(false);
                if (completed == completion)
                {
                    break;
                }
                if (progress is not null && probe is not null)
                {
                    try
                    {
                        var size = await probe.GetFileSizeAsync(targetName, cancellationToken).ConfigureAwait(false);
                        if (size >= 0)
                        {
                            // The reported value never falls below the resume offset, so an early
                            // size poll shorter than the resumed part does not move progress
                            // backwards.
                            progress.Report(Math.Max(resumeOffset, size));
                        }
                    }
                    catch (Exception exception)
                    {
                        _logger.Debug("FXP progress poll failed: " + exception.Message);
                    }
                }
            }

            // Awaiting the finished task rethrows any fault or cancellation from either reply.
            await completion.ConfigureAwait(false);
        }
        finally
        {
            // The probe is closed even when the transfer fails or is cancelled, and its own errors
            // are swallowed.
            if (probe is not null)
            {
                try
                {
                    await probe.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Size polling is advisory; cancellation must unwind cleanly.
                }
            }
        }
        // Both tasks have completed by this point, so Result does not block; a failing source
        // reply is reported ahead of the destination's.
        if (!sourceCompletion.Result.Success)
        {
            throw new FtpCommandException(sourceCompletion.Result);
        }
        if (!targetCompletion.Result.Success)
        {
            throw new FtpCommandException(targetCompletion.Result);
        }
    }


    /// <summary>
    /// Creates and connects an independent destination size-poll session.
    /// </summary>
    private async Task<FtpRemoteFileSystem> CreateProgressProbeAsync(CancellationToken cancellationToken)
    {
        // The probe copies this instance's settings but no certificate password; it is only
        // created during FXP, which needs plain FTP, so its ConnectAsync never loads a client
        // certificate.
        var probe = new FtpRemoteFileSystem(
            _site,
            _password,
            _trustStore,
            _trustPolicy,
            _logger,
            _connectTimeoutSeconds,
            _keepAliveSeconds,
            _encodingName,
            _proxy,
            clientCertificatePassword: null);
        try
        {
            await probe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return probe;
        }
        catch
        {
            // A probe that fails to connect is disposed before the error propagates, so no
            // half-open session is left behind.
            await probe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // Use a fresh cancellation token: the transfer token may already be the
    // cause of the failure being cleaned up.
    private async Task TryAbortAsync(AsyncFtpClient client)
    {
        try
        {
            // Failures are only logged, so the caller's exception for the refused RETR is the one
            // that surfaces.
            await client.Execute("ABOR", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Debug("FTP ABOR cleanup failed: " + exception.Message);
        }
    }

    private X509Certificate2? LoadClientCertificate()
    {
        // A blank or whitespace path means no client certificate and returns null.
        var path = _site.ClientCertificatePath?.Trim();
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        // A configured but missing file is an error rather than a silent fallback to no
        // certificate.
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"The FTPS client certificate for '{_site.Name}' was not found at '{path}'. Choose the file again in the site editor.");
        }

        try
        {
            // The file is read as PKCS#12 with the stored password; read and decryption errors are
            // rewrapped with a message naming the site.
            return X509CertificateLoader.LoadPkcs12FromFile(
                path, _clientCertificatePassword, X509KeyStorageFlags.DefaultKeySet);
        }
        catch (Exception exception) when (exception is CryptographicException
            or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "The FTPS client certificate for '" + _site.Name + "' could not be opened. Check the file and its password.", exception);
        }
    }

    private AsyncFtpClient CreateClient(string username, string password, FtpConfig config)
    {
        // Without an enabled proxy a direct client is built from the site's host and port.
        if (_proxy?.IsEnabled != true)
        {
            return new AsyncFtpClient(_site.Host, username, password, _site.Port, config);
        }

        var profile = new FtpProxyProfile
        {
            ProxyHost = _proxy.Host,
            ProxyPort = _proxy.Port,
            ProxyCredentials = string.IsNullOrEmpty(_proxy.Username) && string.IsNullOrEmpty(_proxy.Password)
                ? null
                : new NetworkCredential(_proxy.Username, _proxy.Password),
            FtpHost = _site.Host,
            FtpPort = _site.Port,
            FtpCredentials = new NetworkCredential(username, password),
        };
        // Every proxy kind other than HTTP CONNECT goes through the SOCKS5 client.
        AsyncFtpClient client = _proxy.Kind != ProxyKind.HttpConnect
            ? new AsyncFtpClientSocks5Proxy(profile)
            : new AsyncFtpClientHttp11Proxy(profile);
        // Host, port, credentials and configuration are also set on the proxy client itself, so it
        // carries the same settings as a direct client.
        client.Host = _site.Host;
        client.Port = _site.Port;
        client.Credentials = new NetworkCredential(username, password);
        client.Config = config;
        return client;
    }

    private static Encoding ResolveEncoding(string name)
    {
        // Matching ignores case and surrounding spaces, so " latin1 " gives Latin-1; every other
        // name, UTF-8 included, gives UTF-8 without a byte-order mark.
        return name.Trim().ToUpperInvariant() switch
        {
            "ASCII" or "US-ASCII" => Encoding.ASCII,
            "ISO-8859-1" or "LATIN1" or "LATIN-1" => Encoding.Latin1,
            _ => new UTF8Encoding(false),
        };
    }

    /// <inheritdoc />
    public async Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default)
    {
        var client = EnsureConnected();
        // The Unix mode is converted by UnixPermissions.ToFtpSiteMode before being sent with
        // FluentFTP's permission call.
        var chmodNumber = UnixPermissions.ToFtpSiteMode(unixMode);
        await client.SetFilePermissions(RemotePath.Normalize(path), chmodNumber, cancellationToken).ConfigureAwait(false);
    }

    private AsyncFtpClient EnsureConnected()
    {
        var client = _client;
        // A client that exists but has dropped its connection is treated as closed, so operations
        // never run on a dead session.
        if (client is null || !client.IsConnected)
        {
            throw new InvalidOperationException("The FTP connection is not open.");
        }
        return client;
    }

    private void OnValidateCertificate(BaseFtpClient control, FtpSslValidationEventArgs e)
    {
        try
        {
            // Certificates that pass standard validation are accepted without checking the pin
            // store or asking the user.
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

            using var x509 = new X509Certificate2(e.Certificate);
            // The pin is the SHA-256 hash of the certificate as uppercase hex; the stored value is
            // compared ignoring case.
            var thumbprint = Convert.ToHexString(x509.GetCertHash(HashAlgorithmName.SHA256));
            // The handler runs synchronously, so the trust-store and policy calls are waited on in
            // place before the handshake can continue.
            var trusted = _trustStore.FindCertificateAsync(_site.Host, _site.Port).GetAwaiter().GetResult();
            // A certificate whose thumbprint matches the pin stored for this host and port is
            // accepted without prompting.
            if (trusted is not null && string.Equals(trusted.ThumbprintSha256, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                e.Accept = true;
                return;
            }

            // The previously pinned thumbprint, if any, is passed along so the policy can tell a
            // new server from a changed certificate.
            var info = new FtpsCertificateInfo(
                _site.Host,
                _site.Port,
                thumbprint,
                x509.Subject,
                x509.Issuer,
                x509.NotAfter,
                e.PolicyErrors.ToString(),
                trusted?.ThumbprintSha256);

            // Only an accepted certificate is saved as the new pin for this host and port; a
            // rejection leaves the store unchanged.
            var decision = _trustPolicy.VerifyFtpsCertificateAsync(info).GetAwaiter().GetResult();
            if (decision)
            {
                _trustStore.SaveCertificateAsync(new TrustedFtpsCertificate
                {
                    Host = _site.Host,
                    Port = _site.Port,
                    ThumbprintSha256 = thumbprint,
                    Subject = x509.Subject,
                }).GetAwaiter().GetResult();
            }

            e.Accept = decision;
        }
        catch (Exception exception)
        {
            // Any error during the checks, including a store or policy failure, rejects the
            // certificate.
            _logger.Warn("FTPS certificate validation failed: " + exception.Message);
            e.Accept = false;
        }
    }

    private static int? ParseUnixMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var text = raw.Trim();
        // Permission strings shorter than nine characters give no mode.
        if (text.Length < 9)
        {
            return null;
        }
        int mode = 0;
        // Only the last nine characters are read, so a leading type letter is ignored; any
        // character other than '-' sets the matching bit, so "drwxr-xr-x" gives binary 111101101,
        // octal 755.
        var tail = text[^9..];
        int[] bits = { 0b100000000, 0b010000000, 0b001000000, 0b000100000, 0b000010000, 0b000001000, 0b000000100, 0b000000010, 0b000000001 };
        for (int i = 0; i < 9; i++)
        {
            if (i < tail.Length && tail[i] != '-')
            {
                mode |= bits[i];
            }
        }
        return mode;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Disposal just disconnects; after the first call _client is null, so later calls return
        // at once.
        await DisconnectAsync().ConfigureAwait(false);
    }
}
