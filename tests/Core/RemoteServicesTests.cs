/*
 * Runs RemoteCopy, RemoteSearch, RemotePermissions, DirectoryComparison and RemoteFileOperations
 * against one SFTP connection. InitializeAsync first uploads a small tree: src/a.txt,
 * src/sub/b.log and src/sub/c.txt. Each test then works on that tree. The served folder is also a
 * local path, so results are checked straight on disk with File and Directory calls.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Tests.Core;

/// <summary>Core's services that walk a remote tree, over SFTP against the test server.</summary>
public sealed class RemoteServicesTests : IAsyncLifetime
{
    private readonly TestServers _servers = new();
    private IRemoteFileSystem _fs = null!;
    private string Root => _servers.RemoteFolder;

    /// <summary>
    /// Builds a tree of two folders (src, sub) and three files of 2, 3 and 1 bytes, which the
    /// counts below rely on.
    /// </summary>
    public async Task InitializeAsync()
    {
        _fs = await _servers.ConnectAsync(TestServers.Site(ProtocolKind.Sftp));
        await _fs.CreateDirectoryAsync(Root + "/src");
        await _fs.CreateDirectoryAsync(Root + "/src/sub");
        foreach (var (path, text) in new[] { ("src/a.txt", "aa"), ("src/sub/b.log", "bbb"), ("src/sub/c.txt", "c") })
        {
            // One local scratch file is rewritten and uploaded for each tree file, so its content
            // must be written before each upload.
            File.WriteAllText(_servers.Folder.File("x"), text);
            await _fs.UploadAsync(_servers.Folder.File("x"), Root + "/" + path, 0, null!);
        }
    }

    public async Task DisposeAsync()
    {
        await _fs.DisposeAsync();
        _servers.Dispose();
    }

    private async Task<FileEntry> EntryAsync(string relative) => (await _fs.GetEntryAsync(Root + "/" + relative))!;

    [Fact]
    public async Task RemoteCopy_copies_a_tree_reports_conflicts_and_moves()
    {
        await _fs.CreateDirectoryAsync(Root + "/dst");
        var source = await EntryAsync("src");
        var plan = await RemoteCopy.CreatePlanAsync(_fs, [source], Root + "/dst");
        // Three files, and 2 + 3 + 1 = 6 bytes.
        Assert.Equal((3, 6L), (plan.FileCount, plan.TotalBytes));
        Assert.Empty(plan.Conflicts);

        var copied = await RemoteCopy.CopyAsync(_fs, plan, _servers.Folder.File("copy-tmp"), overwrite: false);
        Assert.Equal(3, copied.Completed);
        Assert.Equal("bbb", File.ReadAllText(Path.Combine(Root, "dst/src/sub/b.log")));
        // Planning the same copy a second time meets all three files, which are already in dst, as
        // conflicts.
        Assert.Equal(3, (await RemoteCopy.CreatePlanAsync(_fs, [source], Root + "/dst")).Conflicts.Count);
        // Placing src below its own subfolder sub is refused before anything is copied.
        Assert.Throws<InvalidOperationException>(() => RemoteCopy.EnsureNotSameOrInside(source, Root + "/src/sub/src", Root + "/src/sub"));

        // Moving with overwrite into Root takes a.txt out of dst/src and leaves the original
        // content at the new place.
        await RemoteCopy.MoveAsync(_fs, [await EntryAsync("dst/src/a.txt")], Root, _servers.Folder.File("move-tmp"), overwrite: true);
        Assert.False(File.Exists(Path.Combine(Root, "dst/src/a.txt")));
        Assert.Equal("aa", File.ReadAllText(Path.Combine(Root, "a.txt")));
    }

    [Fact]
    public async Task RemoteSearch_finds_matches_by_glob_and_regex_below_the_root()
    {
        // Written straight to disk, so only the search itself, with IncludeHidden false, keeps it
        // out of the results.
        File.WriteAllText(Path.Combine(Root, "src/.hidden.txt"), "h");
        var byGlob = await RemoteSearch.RunAsync(_fs, new RemoteSearchOptions { Root = Root, Pattern = "*.txt", IncludeDirectories = false, IncludeHidden = false });
        // The glob matches names, so b.log and .hidden.txt drop out and two paths remain relative
        // to Root.
        Assert.Equal(["src/a.txt", "src/sub/c.txt"], byGlob.Matches.Select(m => m.RelativePath).Order());

        // ^su matches only the folder named sub, which shows the pattern is tried against the
        // entry name and not the path src/sub.
        var byRegex = await RemoteSearch.RunAsync(_fs, new RemoteSearchOptions { Root = Root, Pattern = "^su", Regex = true });
        Assert.True(Assert.Single(byRegex.Matches).Entry.IsDirectory);
        // An unbalanced pattern surfaces as ArgumentException rather than as an empty result.
        await Assert.ThrowsAsync<ArgumentException>(() => RemoteSearch.RunAsync(_fs, new RemoteSearchOptions { Root = Root, Pattern = "(", Regex = true }));
    }

    [Fact]
    public async Task RemotePermissions_counts_and_sets_modes_through_the_tree()
    {
        var root = await EntryAsync("src");
        // src itself and sub are the two folders, next to the three files.
        Assert.Equal(new RemotePermissionCount(2, 3, 0), await RemotePermissions.CountAsync(_fs, root));

        // The assertions below show which mode is applied to which kind of entry: 750 to folders
        // and 640 to files.
        var changed = await RemotePermissions.ApplyAsync(_fs, root, Convert.ToInt32("750", 8), Convert.ToInt32("640", 8));

        // Five changed entries: two folders plus three files.
        Assert.Equal(5, changed);
        Assert.Equal((UnixFileMode)Convert.ToInt32("640", 8), File.GetUnixFileMode(Path.Combine(Root, "src/sub/b.log")));
        Assert.Equal((UnixFileMode)Convert.ToInt32("750", 8), File.GetUnixFileMode(Path.Combine(Root, "src/sub")));
    }

    [Fact]
    public async Task DirectoryComparison_collects_a_remote_tree_and_deletes_recursively()
    {
        // The !*.log filter drops b.log, and paths come back relative to src, with the folder sub
        // listed as its own entry.
        var remote = await DirectoryComparison.CollectRemoteAsync(_fs, Root + "/src", PathFilter.Parse("!*.log"));
        Assert.Equal(["a.txt", "sub", "sub/c.txt"], remote.Select(e => e.RelativePath).Order());
        // An already cancelled token stops the walk with OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DirectoryComparison.CollectRemoteAsync(_fs, Root + "/src", cancellationToken: new CancellationToken(true)));

        await RemoteFileOperations.DeleteRecursiveAsync(_fs, await EntryAsync("src"));
        Assert.False(Directory.Exists(Path.Combine(Root, "src")));
    }
}
