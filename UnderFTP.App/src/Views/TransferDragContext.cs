/*
 * Describes a drag in progress through a static Current slot: its source session, host and pane,
 * whether it is remote, and the remote entries or local paths.
 */
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

public sealed class TransferDragContext
{
    public static TransferDragContext? Current { get; set; }

    public SessionViewModel? SourceSession { get; init; }
    public IWorkspaceSession? SourceHost { get; init; }
    public FilePaneViewModel? SourcePane { get; init; }
    public bool SourceIsRemote { get; init; }
    public FileEntry[] RemoteEntries { get; init; } = Array.Empty<FileEntry>();
    public string[] LocalPaths { get; init; } = Array.Empty<string>();
}
