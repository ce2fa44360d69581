/*
 * Runs one SSH shell tab: a factory-made terminal is connected, its output is copied into a
 * bounded buffer that backs OutputText, and typed lines are written to it. Connect and disconnect
 * share a one-slot gate taken without waiting, so an overlapping call returns at once instead of
 * queuing. Terminal events may arrive off the UI thread and are moved onto the dispatcher before
 * they touch the buffer or State. State is the single source for the derived flags, badge and
 * glyph, which OnStateChanged re-announces together. Disposal waits out a running connect and then
 * disconnects.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.ViewModels;

/// <summary>
/// A live, line-based SSH terminal tab. Starts an interactive shell on the SSH host,
/// streams its output into a bounded log and sends typed lines to stdin.
/// </summary>
public sealed partial class TerminalSessionViewModel : ObservableObject, IWorkspaceSession, IAsyncDisposable
{
    private const int MaxBufferCharacters = 200_000;
    /// <summary>
    /// Sent lines beyond this count push the oldest entry out in SendInputAsync.
    /// </summary>
    private const int MaxHistoryEntries = 100;

    private readonly ISshTerminalFactory _factory;
    private readonly IAppLogger _logger;
    private readonly DispatcherQueue _dispatcher;
    private readonly TerminalOutputBuffer _buffer = new(MaxBufferCharacters);
    private readonly List<string> _history = [];
    /// <summary>
    /// Shared by ConnectAsync, DisconnectAsync and DisposeAsync; DisposeAsync is the only caller
    /// that waits for it.
    /// </summary>
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    /// <summary>
    /// Ranges from 0 to _history.Count, where Count means "past the newest line" and shows an empty
    /// box; with history [a, b] and index 2, HistoryPrevious gives b, then a, then stays on a.
    /// </summary>
    private int _historyIndex;
    /// <summary>
    /// Set only after a connect succeeds, and cleared by DisconnectAsync or when the live terminal
    /// reports Closed.
    /// </summary>
    private ISshTerminal? _terminal;

    public TerminalSessionViewModel(
        SiteProfile site,
        ISshTerminalFactory factory,
        IAppLogger logger,
        DispatcherQueue dispatcher)
    {
        Site = site;
        _factory = factory;
        _logger = logger;
        _dispatcher = dispatcher;
    }

    public SiteProfile Site { get; }
    public string Title => $"{Site.Name} — terminal";
    public string Subtitle => string.IsNullOrWhiteSpace(Site.Username)
        ? Site.Endpoint
        : $"{Site.Username}@{Site.Endpoint}";
    public string ConnectionGlyph => "\uE756";
    public string ProtocolLabel => "SSH";

    public override string ToString() => Title;

    [ObservableProperty]
    private SessionState state;

    [ObservableProperty]
    private string statusText = "Disconnected";

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string outputText = string.Empty;

    [ObservableProperty]
    private string inputText = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    public bool IsConnected => State == SessionState.Connected;
    public bool IsConnecting => State == SessionState.Connecting;
    public bool CanConnect => State is SessionState.Disconnected or SessionState.Error;
    /// <summary>
    /// Error is included so a failed session can still be reset to Disconnected.
    /// </summary>
    public bool CanDisconnect => State is SessionState.Connected or SessionState.Error;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool CanSend => State == SessionState.Connected;

    public string StateBadge => State switch
    {
        SessionState.Connected => "Connected",
        SessionState.Connecting => "Connecting…",
        SessionState.Disconnecting => "Disconnecting…",
        SessionState.Error => "Offline",
        _ => "Not connected"
    };

    public string TabStatusGlyph => State switch
    {
        SessionState.Connected => "\uE930",
        SessionState.Connecting => "\uE895",
        SessionState.Error => "\uEA39",
        _ => "\uE8D8"
    };

    /// <summary>
    /// Invoked by the generated State setter; every property listed here is computed from State and
    /// raises no change of its own.
    /// </summary>
    partial void OnStateChanged(SessionState value)
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(StateBadge));
        OnPropertyChanged(nameof(TabStatusGlyph));
    }

    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    public async Task ConnectAsync()
    {
        // A zero timeout makes this a try-acquire: while another connect or disconnect holds the
        // gate, the call does nothing.
        if (!await _connectionGate.WaitAsync(millisecondsTimeout: 0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            // Checked inside the gate so a second connect cannot start a second terminal.
            if (State is SessionState.Connected or SessionState.Connecting)
            {
                return;
            }

            State = SessionState.Connecting;
            StatusText = $"Opening an SSH shell on {Site.Endpoint}…";
            ErrorMessage = null;
            IsBusy = true;

            // Kept local until ConnectAsync succeeds, so a failed attempt never leaves a half-open
            // terminal in _terminal.
            ISshTerminal? terminal = null;
            try
            {
                terminal = _factory.CreateTerminal(Site);
                // Handlers are attached before connecting so output or a close raised during
                // ConnectAsync is already handled.
                terminal.OutputReceived += OnOutputReceived;
                terminal.Closed += OnTerminalClosed;
                await terminal.ConnectAsync().ConfigureAwait(true);

                _terminal = terminal;
                AppendCore($"UnderFTP terminal — {Site.Username}@{Site.Endpoint} ({Site.Protocol.DisplayName()})\n" +
                    "Line-based SSH shell. Full-screen programs such as vi, top and htop are not supported.\n\n");

                State = SessionState.Connected;
                StatusText = "SSH shell connected";
            }
            catch (Exception ex)
            {
                // Detaching first keeps a failed terminal from raising output or Closed into this
                // view model after it is disposed.
                if (terminal is not null)
                {
                    terminal.OutputReceived -= OnOutputReceived;
                    terminal.Closed -= OnTerminalClosed;
                    try { await terminal.DisposeAsync().ConfigureAwait(true); }
                    catch { /* best effort */ }
                }

                State = SessionState.Error;
                StatusText = "Terminal connection failed";
                ErrorMessage = ex.Message;
                _logger.Error($"Terminal connection failed for {Site.Name} ({Site.Endpoint})", ex);
            }
            finally
            {
                IsBusy = false;
            }
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        if (!await _connectionGate.WaitAsync(millisecondsTimeout: 0).ConfigureAwait(true))
        {
            return;
        }

        try
        {
            // Error passes this check on purpose, so disconnecting from Error disposes any
            // terminal and returns to Disconnected.
            if (State is SessionState.Disconnected or SessionState.Disconnecting)
            {
                return;
            }

            State = SessionState.Disconnecting;
            StatusText = "Disconnecting…";
            IsBusy = true;

            // Cleared before the awaits, so SendAsync sees no terminal while teardown is in
            // progress.
            var terminal = _terminal;
            _terminal = null;

            if (terminal is not null)
            {
                // Detached before DisconnectAsync so the Closed event caused by this disconnect is
                // not handled as an unexpected end.
                terminal.OutputReceived -= OnOutputReceived;
                terminal.Closed -= OnTerminalClosed;
                try
                {
                    await terminal.DisconnectAsync().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"Terminal disconnect warning for {Site.Name}: {ex.Message}");
                }
                finally
                {
                    try { await terminal.DisposeAsync().ConfigureAwait(true); }
                    catch { /* best effort */ }
                }
            }

            State = SessionState.Disconnected;
            StatusText = "Disconnected";
            IsBusy = false;
        }
        finally
        {
            _connectionGate.Release();
        }
    }

    /// <summary>Send the current input line followed by a newline.</summary>
    public async Task SendInputAsync()
    {
        var line = InputText ?? string.Empty;
        // History and the input box change only when the text actually reached the shell; a failed
        // send keeps the typed line.
        var sent = await SendAsync(line + "\n").ConfigureAwait(true);
        if (!sent)
        {
            return;
        }

        // Empty lines and an immediate repeat are not stored: sending "ls" twice in a row keeps
        // one "ls" entry.
        if (line.Length > 0 && (_history.Count == 0 || _history[^1] != line))
        {
            _history.Add(line);
            if (_history.Count > MaxHistoryEntries)
            {
                _history.RemoveAt(0);
            }
        }

        // Resetting to Count makes the next HistoryPrevious return the line just sent.
        _historyIndex = _history.Count;
        InputText = string.Empty;
    }

    /// <summary>Send raw text (no newline added) to the shell.</summary>
    public async Task<bool> SendAsync(string text)
    {
        var terminal = _terminal;
        // Both checks are needed: Error or Disconnecting can coexist with a stale reference taken
        // before teardown cleared it.
        if (terminal is null || State != SessionState.Connected)
        {
            return false;
        }

        try
        {
            await terminal.SendAsync(text).ConfigureAwait(true);
            StatusText = "Sent";
            return true;
        }
        catch (Exception ex)
        {
            StatusText = "Could not send input";
            ErrorMessage = ex.Message;
            _logger.Warn($"Terminal send failed for {Site.Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// \x03 is the Ctrl+C byte; the remote shell turns it into an interrupt for the running
    /// command.
    /// </summary>
    public Task SendInterruptAsync() => SendAsync("\x03");

    public void ClearOutput()
    {
        _buffer.Clear();
        OutputText = string.Empty;
        StatusText = "Terminal cleared";
    }

    /// <summary>Step backwards through previously sent lines (shell-style history).</summary>
    public void HistoryPrevious()
    {
        if (_history.Count == 0)
        {
            return;
        }

        // Clamped at 0, so repeated presses stay on the oldest line.
        _historyIndex = Math.Max(0, _historyIndex - 1);
        InputText = _history[_historyIndex];
    }

    /// <summary>Step forwards through previously sent lines; past the end clears the box.</summary>
    public void HistoryNext()
    {
        if (_history.Count == 0)
        {
            return;
        }

        // Clamped at Count; with two entries and index 1, one press gives index 2 and an empty
        // box.
        _historyIndex = Math.Min(_history.Count, _historyIndex + 1);
        InputText = _historyIndex >= _history.Count ? string.Empty : _history[_historyIndex];
    }

    /// <summary>The shell is interactive; there is nothing to re-list, so this is a status no-op.</summary>
    public Task RefreshAsync()
    {
        StatusText = State == SessionState.Connected ? "The SSH shell is already live" : "Connect to open an SSH shell";
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The semaphore is disposed only after DisconnectAsync returns, because that method still
        // releases it. A connect that is still running is waited for first, so the terminal it
        // opens is closed here.
        await _connectionGate.WaitAsync().ConfigureAwait(true);
        // Released at once because DisconnectAsync takes the gate itself with a zero timeout and
        // would silently return if it were still held here.
        _connectionGate.Release();
        await DisconnectAsync().ConfigureAwait(false);
        // Disposed last; no gate operation runs after this point in this method.
        _connectionGate.Dispose();
    }

    private void OnOutputReceived(object? sender, TerminalOutputEventArgs e)
    {
        // OutputReceived can fire on the terminal's own thread, and OutputText is bound to UI, so
        // writes must happen on the dispatcher thread.
        if (_dispatcher.HasThreadAccess)
        {
            AppendCore(e.Text);
        }
        else
        {
            // The enqueue result is ignored, so output arriving after the dispatcher shuts down is
            // dropped.
            _dispatcher.TryEnqueue(() => AppendCore(e.Text));
        }
    }

    private void OnTerminalClosed(object? sender, TerminalClosedEventArgs e)
    {
        void MarkClosed()
        {
            // Ignore late events from a replaced terminal.
            if (State is not (SessionState.Connecting or SessionState.Connected))
            {
                return;
            }

            State = SessionState.Disconnected;
            // The terminal's reason, when present, is shown as the status instead of the generic
            // text.
            StatusText = string.IsNullOrWhiteSpace(e.Reason) ? "The SSH shell ended" : e.Reason!;

            // The ended terminal is let go: its handlers are detached and it is disposed.
            if (sender is ISshTerminal ended && ReferenceEquals(ended, _terminal))
            {
                _terminal = null;
                ended.OutputReceived -= OnOutputReceived;
                ended.Closed -= OnTerminalClosed;
                // Disposal is started without awaiting because this runs inside an event handler;
                // its outcome is not observed.
                _ = ended.DisposeAsync().AsTask();
            }
        }

        if (_dispatcher.HasThreadAccess)
        {
            MarkClosed();
        }
        else
        {
            _ = _dispatcher.TryEnqueue(MarkClosed);
        }
    }

    private void AppendCore(string text)
    {
        _buffer.Append(text);
        // The whole buffer text is republished on every append, so the bound view always shows the
        // bounded content rather than a growing string.
        OutputText = _buffer.Text;
    }
}
