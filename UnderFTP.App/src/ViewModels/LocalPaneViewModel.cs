/*
 * Pane for the local disk: it lists folders through LocalFileSystem on a worker thread, normalizes
 * typed paths, and adds Home and Root shortcuts.
 */
using CommunityToolkit.Mvvm.Input;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.IO;

namespace UnderFTP.App.ViewModels;

public sealed partial class LocalPaneViewModel : FilePaneViewModel
{
    public LocalPaneViewModel(string initialPath, bool showHidden) : base(initialPath, showHidden)
    {
    }

    public override string Title => "LOCAL";
    public override string EmptyMessage => "This folder is empty.";

    public string HomePath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    protected override Task<IReadOnlyList<FileEntry>> ListAsync(string path, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<FileEntry>>(() => LocalFileSystem.List(path, ShowHidden), cancellationToken);

    protected override string NormalizePath(string path) =>
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));

    protected override string? TryGetParent(string path) => LocalFileSystem.Parent(path);

    [RelayCommand]
    private Task GoHomeAsync() => NavigateAsync(HomePath);

    [RelayCommand]
    private async Task GoRootAsync()
    {
        // Takes the root of the current path, such as C:\ for a path under that drive; when no
        // root is found, nothing happens.
        string? root = Path.GetPathRoot(CurrentPath);
        if (!string.IsNullOrEmpty(root))
        {
            await NavigateAsync(root);
        }
    }
}
