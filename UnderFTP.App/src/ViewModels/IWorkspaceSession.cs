using System.ComponentModel;

namespace UnderFTP.App.ViewModels;

public enum SessionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}

/// <summary>
/// A tab in the main window: a browsing, terminal or server-to-server session.
/// </summary>
public interface IWorkspaceSession : INotifyPropertyChanged, IAsyncDisposable
{
    string Title { get; }
    string TabStatusGlyph { get; }
    string ConnectionGlyph { get; }
    SessionState State { get; }
    Task ConnectAsync();
    Task DisconnectAsync();
    Task RefreshAsync();
}
