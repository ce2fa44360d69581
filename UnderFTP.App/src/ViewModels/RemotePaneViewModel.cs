/*
 * Presents one remote server's folder as a file pane. It starts unavailable at "/" and can only
 * list once Attach hands it a connected file system. Detach drops that file system and resets the
 * listing, selection, path and item count back to the root, so a later Attach starts clean.
 * Listing goes through the attached file system and, unless hidden files are shown, filters
 * entries out. Path normalising and parent lookup are delegated to RemotePath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.App.ViewModels
{
    public sealed partial class RemotePaneViewModel : FilePaneViewModel
    {
        [ObservableProperty]
        private bool isConnected;

        /// <summary>
        /// Fixed at construction and returned unchanged by Title, so two panes in one session can
        /// carry different captions.
        /// </summary>
        private readonly string _title;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private string connectionText = "Not connected";

        public RemotePaneViewModel(string title = "REMOTE", bool showHidden = false)
            : base(initialPath: "/", showHidden)
        {
            _title = title;
            // Stays false until Attach, so the pane reports itself unavailable before any
            // connection exists.
            IsAvailable = false;
        }

        public override string Title => _title;

        public override string EmptyMessage => "This remote folder is empty.";

        public override string StatusText => ConnectionText;

        public IRemoteFileSystem? FileSystem { get; private set; }

        /// <summary>
        /// Falls back to "Remote" while nothing is attached. It is not a generated property, so
        /// Attach and Detach raise its change notice by hand.
        /// </summary>
        public string ProtocolBadge => FileSystem?.Protocol.DisplayName() ?? "Remote";

        public void Attach(IRemoteFileSystem fileSystem)
        {
            FileSystem = fileSystem;
            IsConnected = true;
            IsAvailable = true;
            ConnectionText = "Connected";
            OnPropertyChanged(nameof(ProtocolBadge));
        }

        public void Detach()
        {
            FileSystem = null;
            IsConnected = false;
            IsAvailable = false;
            ConnectionText = "Disconnected";
            // Clearing the listing keeps entries from a closed server from staying on screen after
            // disconnect.
            Entries.Clear();
            SelectedItems.Clear();
            CurrentPath = "/";
            PathInput = "/";
            ItemCountText = "0 items";
            OnPropertyChanged(nameof(ProtocolBadge));
        }

        protected override async Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken)
        {
            // Listing before Attach throws instead of returning an empty list, so the caller gets
            // a readable error.
            var fileSystem = FileSystem ?? throw new InvalidOperationException("Connect to a server first.");
            var entries = await fileSystem.ListAsync(path, cancellationToken).ConfigureAwait(false);
            if (ShowHidden)
            {
                return entries;
            }

            // The entry's own hidden flag and a leading dot both count, e.g. ".env" is dropped
            // even when IsHidden is false.
            return entries.Where(entry => !entry.IsHidden && !entry.Name.StartsWith(".", StringComparison.Ordinal)).ToList();
        }

        protected override string NormalizePath(string path) => RemotePath.Normalize(path);

        /// <summary>
        /// Returns null at the root, so there is no parent to go up to; otherwise RemotePath.Parent
        /// supplies it.
        /// </summary>
        protected override string? TryGetParent(string path) => RemotePath.IsRoot(path) ? null : RemotePath.Parent(path);
    }
}
