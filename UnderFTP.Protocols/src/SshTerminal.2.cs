/*
 * Runs an interactive SSH shell for SFTP site profiles. ConnectAsync builds authentication from
 * the profile, connects on a worker thread with the host-key verifier attached, opens an xterm
 * shell stream and starts a background read loop. The client, stream, cancellation source and read
 * task are set and cleared together under one lock. The read loop decodes UTF-8 output and raises
 * OutputReceived. SendAsync writes, one call at a time. DisconnectAsync takes the state, cancels,
 * closes, then waits briefly for the loop. Closed is raised only when the loop ends without a
 * local cancellation.
 */
using Renci.SshNet;
using Renci.SshNet.Common;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Protocols;

public sealed class SshTerminal : ISshTerminal, IAsyncDisposable
{
    private const string TerminalType = "xterm-256color";
    private const int OutputBufferSize = 8192;

    private readonly SiteProfile _site;
    private readonly string? _password;
    private readonly string? _keyPassphrase;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    /// <summary>
    /// _gate guards the four connection fields below. _writeGate keeps concurrent SendAsync calls
    /// from interleaving their bytes on the stream.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _writeGate = new();
    private readonly SshHostKeyVerifier _hostKeyVerifier;

    private SshClient? _client;
    private ShellStream? _stream;
    private CancellationTokenSource? _readCancellation;
    private Task? _readTask;
    /// <summary>
    /// Terminal size used when the next shell is created, updated by ResizeAsync.
    /// </summary>
    private int _columns = 120;
    private int _rows = 32;

    public SshTerminal(
        SiteProfile site,
        string? password,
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
        // For example, 2 becomes 5 and 300 becomes 120.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // Negative values become 0, and the rest are clamped to 5..600. So -1 gives 0, 0 gives 5
        // and 1000 gives 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        _hostKeyVerifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
    }

    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                // A connected client without a shell stream does not count as connected.
                return _client?.IsConnected == true && _stream is not null;
            }
        }
    }

    public event EventHandler<TerminalOutputEventArgs>? OutputReceived;
    public event EventHandler<TerminalClosedEventArgs>? Closed;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (IsConnected)
        {
            return;
        }

        // This clears leftover state, such as a client whose connection has dropped, before a new
        // one is built.
        await DisconnectAsync().ConfigureAwait(false);

        if (_site.Protocol != ProtocolKind.Sftp)
        {
            throw new InvalidOperationException("An interactive terminal is only available for SFTP sites. FTP and FTPS do not provide a shell.");
        }

        var authentication = SshConnectionSupport.BuildAuthenticationMethods(_site, _password, _keyPassphrase);
        // Username is assumed to be set for SFTP profiles.
        var connectionInfo = new ConnectionInfo(_site.Host, _site.Port, _site.Username!, authentication)
        {
            Timeout = TimeSpan.FromSeconds(_connectTimeoutSeconds),
            ChannelCloseTimeout = TimeSpan.FromSeconds(5)
        };

        var client = new SshClient(connectionInfo) { KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds) };
        // The handler is attached before Connect, because the host key is checked during the
        // handshake.
        client.HostKeyReceived += _hostKeyVerifier.Verify;

        ShellStream stream;
        try
        {
            // The token only stops the task from starting. A Connect that is already running is
            // not interrupted.
            await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);
            // The TERM value selects the terminal type for the remote shell.
            stream = client.CreateShellStream(
                TerminalType,
                (uint)_columns,
                (uint)_rows,
                0,
                0,
                OutputBufferSize);
        }
        catch (SshAuthenticationException ex)
        {
            // On any failure the half-built client is detached and disposed before the exception
            // leaves. Authentication failures are rewrapped with host and port.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            throw new RemoteAuthenticationException($"SSH authentication failed for {_site.Host}:{_site.Port}: {ex.Message}", ex);
        }
        catch
        {
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            throw;
        }

        var cancellation = new CancellationTokenSource();
        // The read loop gets its own stream, client and token rather than the fields, so it keeps
        // working on its connection after DisconnectAsync clears them.
        lock (_gate)
        {
            _client = client;
            _stream = stream;
            _readCancellation = cancellation;
            _readTask = Task.Run(() => ReadLoop(stream, client, cancellation.Token));
        }

        _logger.Info($"SSH terminal opened on {_site.Host}:{_site.Port}");
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        SshClient? client;
        ShellStream? stream;
        CancellationTokenSource? cancellation;
        Task? readTask;

        // Take-and-clear under the lock means only one of several concurrent disconnects receives
        // the live objects.
        lock (_gate)
        {
            client = _client;
            stream = _stream;
            cancellation = _readCancellation;
            readTask = _readTask;
            _client = null;
            _stream = null;
            _readCancellation = null;
            _readTask = null;
        }

        if (client is null && stream is null)
        {
            cancellation?.Dispose();
            return;
        }

        // Cancelling first makes the read loop's finally block see cancellation, so a local
        // disconnect raises no Closed event. Disposing the stream then breaks the blocked Read.
        cancellation?.Cancel();
        try
        {
            stream?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.Debug($"SSH terminal stream close warning: {ex.Message}");
        }

        try
        {
            if (client is not null)
            {
                client.HostKeyReceived -= _hostKeyVerifier.Verify;
                if (client.IsConnected)
                {
                    client.Disconnect();
                }

                client.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"SSH terminal disconnect warning: {ex.Message}");
        }

        if (readTask is not null)
        {
            try
            {
                // Waits at most 2 seconds for the read loop. WhenAny does not rethrow the loop's
                // failure, and a cancelled token ends the wait early.
                await Task.WhenAny(readTask, Task.Delay(2000, cancellationToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after the read loop has had its chance to finish.
        cancellation?.Dispose();
        _logger.Debug($"SSH terminal closed on {_site.Host}:{_site.Port}");
    }

    public async Task SendAsync(string text, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("SSH terminal is not connected.");
        }

        // The stream is captured once, so the write and flush use the same instance.
        var stream = _stream!;
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        await Task.Run(() =>
        {
            lock (_writeGate)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task ResizeAsync(int columns, int rows, CancellationToken cancellationToken = default)
    {
        // The size is kept for the next shell, even while disconnected.
        _columns = columns;
        _rows = rows;
        if (!IsConnected)
        {
            return;
        }

        var stream = _stream!;
        // Pixel width and height are passed as 0. Only the character columns and rows are sent.
        await Task.Run(
            () => stream.ChangeWindowSize((uint)columns, (uint)rows, 0, 0),
            cancellationToken).ConfigureAwait(false);
    }

    private void ReadLoop(ShellStream stream, SshClient client, CancellationToken cancellationToken)
    {
        var buffer = new byte[OutputBufferSize];
        var decoder = System.Text.Encoding.UTF8.GetDecoder();
        // Sized with GetMaxCharCount, so the decoded characters of a full buffer always fit.
        var characters = new char[System.Text.Encoding.UTF8.GetMaxCharCount(OutputBufferSize)];
        string? endReason = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var count = stream.Read(buffer, 0, buffer.Length);
                // A zero count while the client is still connected is treated as no data yet, and
                // the loop polls again after 20 ms. A zero count after the connection drops ends
                // the loop.
                if (count <= 0)
                {
                    if (!client.IsConnected)
                    {
                        // ??= keeps the first reason recorded.
                        endReason ??= "The SSH connection was closed.";
                        break;
                    }

                    Thread.Sleep(20);
                    continue;
                }

                // One decoder serves the whole stream, so a multi-byte UTF-8 character split across
                // reads is kept until its last byte arrives.
                var text = new string(characters, 0, decoder.GetChars(buffer, 0, count, characters, 0));
                OutputReceived?.Invoke(this, new TerminalOutputEventArgs(text));
            }
        }
        catch (Exception ex) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Debug($"SSH terminal read loop stopped: {ex.Message}");
        }
        catch (Exception ex)
        {
            // A disposed stream or an SSH.NET error is reported as a server-side close. Other
            // errors pass their own message to the Closed event.
            endReason = ex is ObjectDisposedException or SshException
                ? "The server closed the SSH shell."
                : ex.Message;
            _logger.Warn($"SSH terminal read loop ended for {_site.Host}:{_site.Port}: {ex.Message}");
        }
        finally
        {
            // Only an unintentional end — remote close or error — reaches the app. A local
            // Disconnect/dispose cancels the token first and must not raise a second close event.
            if (!cancellationToken.IsCancellationRequested)
            {
                // For example, when the server exits the shell, Read returns 0 and the client
                // reports disconnected, so Closed carries "The SSH connection was closed."
                Closed?.Invoke(this, new TerminalClosedEventArgs(endReason ?? "The SSH shell ended."));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is the same as disconnecting, including the wait of up to 2 seconds for the
        // read loop.
        await DisconnectAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
