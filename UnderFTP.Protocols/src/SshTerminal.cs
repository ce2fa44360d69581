/*
 * Opens an interactive SSH shell for a site and relays its output to listeners. ConnectAsync
 * builds the authentication methods and connection info, hooks the host-key check, connects, and
 * opens a shell stream sized from the stored columns and rows. It then publishes the client, the
 * stream and a background read loop together under _gate. The read loop raises OutputReceived for
 * each chunk of output, and raises Closed when the shell ends without a requested stop.
 * DisconnectAsync swaps all session state out under the lock before tearing it down, so repeated
 * calls are harmless.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text;

namespace UnderFTP.Protocols;

public sealed class SshTerminal : ISshTerminal, IAsyncDisposable
{
    private const string TerminalType = "xterm-256color";
    private const int OutputBufferSize = 8192;

    private readonly SiteProfile _site;
    private readonly string _password;
    private readonly string? _keyPassphrase;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly SshHostKeyVerifier _hostKeyVerifier;
    private readonly ISshKeyboardInteractivePrompt? _interactivePrompt;
    private readonly ProxyConfiguration? _proxy;
    /// <summary>
    /// _gate guards the session fields and the stored size; _writeGate serializes writes so
    /// concurrent sends do not interleave their bytes on the stream.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _writeGate = new();

    private SshClient? _client;
    private ShellStream? _stream;
    private CancellationTokenSource? _readCancellation;
    private Task? _readTask;
    /// <summary>
    /// Size used when the next shell is opened; ResizeAsync updates it even while disconnected, so
    /// a later ConnectAsync starts at that size.
    /// </summary>
    private int _columns = 120;
    private int _rows = 32;

    public SshTerminal(
        SiteProfile site,
        string password,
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
        // Held within 5 to 120 seconds, so 2 becomes 5 and 300 becomes 120.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // A negative value gives 0; anything else is clamped to 5 to 600, so 0 becomes 5 and 1000
        // becomes 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        _hostKeyVerifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
        _interactivePrompt = interactivePrompt;
        _proxy = proxy;
    }

    public bool IsConnected
    {
        get
        {
            lock (_gate)
            {
                // Counts as connected only when the transport reports connected and a shell stream
                // has been published.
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

        // Clears a leftover session whose client dropped but whose fields are still set, so the
        // new session starts from empty state.
        await DisconnectAsync().ConfigureAwait(false);

        if (!_site.Protocol.UsesSsh())
        {
            throw new InvalidOperationException("An interactive terminal is only available for SFTP and SCP sites. FTP and FTPS do not provide a shell.");
        }

        // Runs on a worker thread; the token only stops it before it starts.
        var methods = await Task.Run(() => SshConnectionSupport.BuildAuthenticationMethods(
            _site,
            _password,
            _keyPassphrase,
            _interactivePrompt), cancellationToken).ConfigureAwait(false);
        var connectionInfo = SshConnectionSupport.CreateConnectionInfo(_site, methods, _connectTimeoutSeconds, _proxy);
        var client = new SshClient(connectionInfo)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds)
        };
        // Hooked before Connect so the server's key is checked during the handshake.
        client.HostKeyReceived += _hostKeyVerifier.Verify;

        ShellStream stream;
        try
        {
            // The token cannot interrupt Connect once it is running; the clamped connect timeout
            // bounds it instead.
            await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);
            stream = client.CreateShellStream(
                TerminalType,
                (uint)_columns,
                (uint)_rows,
                0,
                0,
                OutputBufferSize);
        }
        catch (SshAuthenticationException exception)
        {
            // The client is unhooked and disposed before authentication failures are rethrown as
            // the application's own exception, so no half-open connection is left behind.
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            throw new RemoteAuthenticationException(
                $"SSH authentication failed for {_site.Host}:{_site.Port}: {exception.Message}",
                exception);
        }
        catch
        {
            client.HostKeyReceived -= _hostKeyVerifier.Verify;
            client.Dispose();
            throw;
        }

        // Each session gets its own token source; the loop is handed this token and the local
        // stream and client, so it never reads the fields that DisconnectAsync clears.
        var cancellation = new CancellationTokenSource();

        // All four fields are set in one locked step, so IsConnected and DisconnectAsync never see
        // a partial session.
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
        CancellationTokenSource? cancellation;
        SshClient? client;
        ShellStream? stream;
        Task? readTask;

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

        // Nothing is open, so only a stray token source is released.
        if (client is null && stream is null)
        {
            cancellation?.Dispose();
            return;
        }

        // Cancelling first makes the read loop treat the errors from the disposal below as a
        // requested stop, so it logs them at debug level and does not raise Closed.
        cancellation?.Cancel();
        try
        {
            // Disposing the stream unblocks the loop's pending Read.
            stream?.Dispose();
        }
        catch (Exception exception)
        {
            _logger.Debug("SSH terminal stream close warning: " + exception.Message);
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
        catch (Exception exception)
        {
            _logger.Debug("SSH terminal disconnect warning: " + exception.Message);
        }

        if (readTask is not null)
        {
            try
            {
                // Waits at most two seconds for the loop to finish; a cancelled caller token ends
                // the wait early, and that cancellation is swallowed.
                await Task.WhenAny(readTask, Task.Delay(2000, cancellationToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Released only after the wait, so the loop's token stays usable while it winds down.
        cancellation?.Dispose();
        _logger.Debug($"SSH terminal closed on {_site.Host}:{_site.Port}");
    }

    public async Task SendAsync(string text, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null sends nothing; for example, "é\r" becomes 3 bytes.
        var data = Encoding.UTF8.GetBytes(text ?? string.Empty);
        if (data.Length == 0)
        {
            return;
        }

        ShellStream? stream;
        // The stream is captured under the lock, so a concurrent disconnect cannot change which
        // stream this call writes to.
        lock (_gate)
        {
            stream = _stream;
        }

        if (stream is null)
        {
            throw new InvalidOperationException("The SSH terminal is not connected.");
        }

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
        // Sizes are checked before they are stored, so a size below 20 by 5 never reaches the
        // stored defaults or the server.
        if (columns < 20 || rows < 5)
        {
            throw new ArgumentOutOfRangeException(columns < 20 ? nameof(columns) : nameof(rows), "The terminal must be at least 20 columns by 5 rows.");
        }

        ShellStream? stream;
        lock (_gate)
        {
            _columns = columns;
            _rows = rows;
            stream = _stream;
        }

        // When disconnected, only the stored size changes.
        if (stream is not null)
        {
            await Task.Run(() => stream.ChangeWindowSize((uint)columns, (uint)rows, 0, 0), cancellationToken).ConfigureAwait(false);
        }
    }

    private void ReadLoop(ShellStream stream, SshClient client, CancellationToken cancellationToken)
    {
        var buffer = new byte[OutputBufferSize];
        var decoder = Encoding.UTF8.GetDecoder();
        var characters = new char[Encoding.UTF8.GetMaxCharCount(OutputBufferSize)];
        string? closeReason = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Read blocks while the shell is idle and returns 0 only once the channel has
                // closed, for example after exit.
                var count = stream.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                {
                    closeReason = client.IsConnected ? null : "The SSH connection was closed.";
                    break;
                }

                // One decoder serves the whole stream, so a character split across two reads is
                // kept until its last byte arrives; chunks go to handlers on the read thread.
                var chunk = new string(characters, 0, decoder.GetChars(buffer, 0, count, characters, 0));
                OutputReceived?.Invoke(this, new TerminalOutputEventArgs(chunk));
            }
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Debug("SSH terminal read loop stopped: " + exception.Message);
        }
        catch (Exception exception)
        {
            // Disposal and SSH errors without a requested stop are reported as the server closing
            // the shell; other errors pass on their own message.
            closeReason = exception is ObjectDisposedException or SshException
                ? "The server closed the SSH shell."
                : exception.Message;
            _logger.Warn($"SSH terminal read loop ended for {_site.Host}:{_site.Port}: {exception.Message}");
        }
        finally
        {
            // Closed is raised only for endings not requested through DisconnectAsync; the ended
            // shell's connection is let go first, so IsConnected is false and Connect opens anew.
            if (!cancellationToken.IsCancellationRequested)
            {
                _ = DisconnectAsync();
                Closed?.Invoke(this, new TerminalClosedEventArgs(closeReason ?? "The SSH shell ended."));
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing simply disconnects.
        await DisconnectAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
