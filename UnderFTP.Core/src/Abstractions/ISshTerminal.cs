/*
 * Contract for an interactive SSH terminal, plus its two event-argument types. Text goes out
 * through SendAsync and comes back through OutputReceived. ResizeAsync changes the column and row
 * count, and Closed reports a reason string.
 */
namespace UnderFTP.Core.Abstractions;

public sealed class TerminalOutputEventArgs : EventArgs
{
    public TerminalOutputEventArgs(string text)
    {
        // A null text is stored as an empty string, so handlers can read Text without a null
        // check.
        Text = text ?? string.Empty;
    }

    public string Text { get; }
}

public sealed class TerminalClosedEventArgs : EventArgs
{
    public TerminalClosedEventArgs(string reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

public interface ISshTerminal : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task SendAsync(string text, CancellationToken cancellationToken = default);
    Task ResizeAsync(int columns, int rows, CancellationToken cancellationToken = default);
    event EventHandler<TerminalOutputEventArgs>? OutputReceived;
    event EventHandler<TerminalClosedEventArgs>? Closed;
}
