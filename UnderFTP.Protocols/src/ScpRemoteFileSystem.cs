/*
 * An SCP site: listing and file operations go through ScpShellFileSystem's shell commands, and
 * file data goes through SSH.NET's SCP client on a second session to the same host, opened with
 * the same login, host-key check and proxy. SCP cannot resume, so every transfer starts at byte 0.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace UnderFTP.Protocols;

/// <summary>
/// Serves an SCP site by handing listing, metadata and file commands to ScpShellFileSystem and
/// sending file contents through SSH.NET's ScpClient. The ScpClient is built the first time a
/// transfer needs one and is then reused. It is dropped on connect, disconnect and dispose, so the
/// next transfer builds a new one. Transfers run on the thread pool and report the byte counts that
/// SSH.NET gives.
/// </summary>
internal sealed class ScpRemoteFileSystem : IRemoteFileSystem
{
    private readonly ScpShellFileSystem _shell;
    private readonly Func<ScpClient> _createClient;
    /// <summary>
    /// Null until the first transfer. It is reused after that until ConnectAsync, DisconnectAsync
    /// or DisposeAsync throws it away.
    /// </summary>
    private ScpClient? _client;

    public ScpRemoteFileSystem(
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
        _shell = new ScpShellFileSystem(site, password, keyPassphrase, trustStore, trustPolicy, logger,
            connectTimeoutSeconds, keepAliveSeconds, interactivePrompt, proxy);
        // One verifier is shared by every ScpClient the factory builds.
        var verifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
        _createClient = () =>
        {
            // A null password becomes an empty string before the authentication methods are built.
            var methods = SshConnectionSupport.BuildAuthenticationMethods(site, password ?? string.Empty, keyPassphrase, interactivePrompt);
            // The connect timeout is kept between 5 and 120 seconds, so 2 becomes 5 and 200
            // becomes 120.
            var client = new ScpClient(SshConnectionSupport.CreateConnectionInfo(site, methods, Math.Clamp(connectTimeoutSeconds, 5, 120), proxy))
            {
                // Paths are shell-quoted so names with spaces or shell characters reach the remote
                // scp command unchanged.
                RemotePathTransformation = RemotePathTransformation.ShellQuote,
            };
            client.HostKeyReceived += verifier.Verify;
            return client;
        };
    }

    public ProtocolKind Protocol => ProtocolKind.Scp;
    public string SiteName => _shell.SiteName;
    public bool IsConnected => _shell.IsConnected;
    public string WorkingDirectory => _shell.WorkingDirectory;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        await _shell.ConnectAsync(cancellationToken).ConfigureAwait(false);
        // An SCP session from an earlier connection is thrown away, so the next transfer connects
        // again.
        _client?.Dispose();
        _client = null;
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // The SCP session is closed before the shell session.
        _client?.Dispose();
        _client = null;
        await _shell.DisconnectAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken = default) => _shell.ListAsync(path, cancellationToken);
    public Task<FileEntry> GetEntryAsync(string path, CancellationToken cancellationToken = default) => _shell.GetEntryAsync(path, cancellationToken)!;
    public Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default) => _shell.GetWorkingDirectoryAsync(cancellationToken);
    public Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => _shell.CreateDirectoryAsync(path, cancellationToken);
    public Task CreateFileAsync(string path, CancellationToken cancellationToken = default) => _shell.CreateFileAsync(path, cancellationToken);
    public Task DeleteFileAsync(string path, CancellationToken cancellationToken = default) => _shell.DeleteFileAsync(path, cancellationToken);
    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default) => _shell.DeleteDirectoryAsync(path, cancellationToken);
    public Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default) => _shell.RenameAsync(oldPath, newPath, cancellationToken);
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default) => _shell.ExistsAsync(path, cancellationToken);
    public Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default) => _shell.GetFileSizeAsync(path, cancellationToken);
    public Task SetPermissionsAsync(string path, int unixMode, CancellationToken cancellationToken = default) => _shell.SetPermissionsAsync(path, unixMode, cancellationToken);
    public Task<bool> SetModifiedTimeAsync(string path, DateTime modifiedUtc, CancellationToken cancellationToken = default) => _shell.SetModifiedTimeAsync(path, modifiedUtc, cancellationToken);
    public Task<string> GetChecksumAsync(string path, ChecksumAlgorithm algorithm, CancellationToken cancellationToken = default) => _shell.GetChecksumAsync(path, algorithm, cancellationToken)!;

    public async Task DownloadAsync(string remotePath, string localPath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        // Missing parent folders of the target are created, and a bare file name means the current
        // directory.
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file is cut to what was written only after the download, so a missing or unreadable
        // remote file leaves the local one as it was.
        await using var output = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        await RunAsync(client =>
        {
            EventHandler<ScpDownloadEventArgs> report = (_, e) =>
            {
                // Throwing from the handler stops Download in the middle, so cancellation takes
                // effect between progress events.
                cancellationToken.ThrowIfCancellationRequested();
                // The reported value is the running total of bytes so far, not the size of each
                // chunk.
                progress?.Report(e.Downloaded);
            };
            client.Downloading += report;
            try { client.Download(RemotePath.Normalize(remotePath), output); }
            finally { client.Downloading -= report; }
        }, cancellationToken).ConfigureAwait(false);
        // Position is the number of bytes written, since writing started at offset 0.
        output.SetLength(output.Position);
    }

    public async Task UploadAsync(string localPath, string remotePath, long resumeOffset, IProgress<long>? progress, CancellationToken cancellationToken = default)
    {
        // The local file is opened before the SCP session, so a missing file fails before any
        // connection is made.
        await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await RunAsync(client =>
        {
            EventHandler<ScpUploadEventArgs> report = (_, e) =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(e.Uploaded);
            };
            client.Uploading += report;
            try { client.Upload(input, RemotePath.Normalize(remotePath)); }
            finally { client.Uploading -= report; }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Opens the SCP session on first use, after the shell session is up.</summary>
    private Task RunAsync(Action<ScpClient> transfer, CancellationToken cancellationToken)
    {
        // The check runs before the work goes to the thread pool, so a closed connection fails at
        // once.
        if (!_shell.IsConnected)
        {
            throw new InvalidOperationException("The SCP connection is not open.");
        }

        // The token only keeps the task from starting if it is already cancelled. During a
        // transfer, cancellation is handled by the progress handlers.
        return Task.Run(() =>
        {
            var client = _client ??= _createClient();
            // A client whose session has dropped connects again here.
            if (!client.IsConnected)
            {
                client.Connect();
            }

            transfer(client);
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        _client?.Dispose();
        _client = null;
        await _shell.DisposeAsync().ConfigureAwait(false);
    }
}
