/*
 * Checks core services that need no server or network, each test building its inputs in memory or
 * in a temporary folder and asserting exact results. The only shared state is the temporary folder
 * field. xUnit creates a fresh class instance for every test and calls Dispose afterwards, so each
 * test writes into its own folder, which is removed when the test ends.
 */
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Tests.Core;

/// <summary>Core's services that work without a server.</summary>
public sealed class CoreServicesTests : IDisposable
{
    /// <summary>
    /// Created with the test instance and deleted in Dispose, so files from one test never reach
    /// another.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void RemoteUrl_encodes_user_and_path_and_keeps_only_a_non_default_port()
    {
        var site = new SiteProfile { Protocol = ProtocolKind.Sftp, Host = "h", Port = 22, Username = "a@b" };
        // "@" in the user name becomes %40 and the space in the path becomes %20; port 22 is
        // dropped because it is the SFTP default.
        Assert.Equal("sftp://a%40b@h/a%20b/c", RemoteUrl.ForSite(site, "/a b/c"));
        // The same port 22 is kept for implicit FTPS, where it is not the default.
        site.Protocol = ProtocolKind.FtpsImplicit;
        Assert.Equal("ftps://a%40b@h:22/", RemoteUrl.ForSite(site, "/"));
    }

    [Fact]
    public void SiteValidator_reports_each_missing_field_and_protocol_defaults_move_the_default_port()
    {
        var site = new SiteProfile { Protocol = ProtocolKind.Sftp, Port = 0, AuthMethod = AuthenticationMethod.PrivateKey };
        // A site with no name or host, port 0 and private-key auth gives five problems; only the
        // count is checked, not which fields they name.
        Assert.Equal(5, SiteValidator.Validate(site).Count);

        site = new SiteProfile { Name = "n", Host = "h" };
        Assert.Empty(SiteValidator.Validate(site));
        // With only a name and host the site passes, and switching to SFTP moves its default port
        // to 22.
        SiteValidator.ApplyProtocolDefaults(site, ProtocolKind.Sftp);
        Assert.Equal(22, site.Port);
        // A port the user has set, such as 2222, survives a later switch to FTP.
        site.Port = 2222;
        SiteValidator.ApplyProtocolDefaults(site, ProtocolKind.Ftp);
        Assert.Equal(2222, site.Port);
    }

    [Fact]
    public void ConflictRules_decide_by_policy_time_and_size()
    {
        var now = DateTime.UtcNow;
        // Only the source size and time vary; the destination is always 10 bytes, modified at now.
        ConflictFacts Facts(long sourceSize, DateTime sourceTime) => new()
        {
            DestinationPath = "/d/f.txt", SourcePath = "/s/f.txt", DestinationExists = true,
            SourceSize = sourceSize, DestinationSize = 10, SourceModified = sourceTime, DestinationModified = now,
        };

        Assert.Equal(ConflictAction.Skip, ConflictRules.Evaluate(ConflictPolicy.Skip, Facts(10, now)).Action);
        // A source just one second newer still skips while one a minute newer proceeds, so small
        // clock differences do not count as newer.
        Assert.Equal(ConflictAction.Skip, ConflictRules.Evaluate(ConflictPolicy.OverwriteIfNewer, Facts(10, now.AddSeconds(1))).Action);
        Assert.Equal(ConflictAction.Proceed, ConflictRules.Evaluate(ConflictPolicy.OverwriteIfNewer, Facts(10, now.AddMinutes(1))).Action);
        // Equal sizes of 10 and 10 skip; 11 against 10 proceeds.
        Assert.Equal(ConflictAction.Skip, ConflictRules.Evaluate(ConflictPolicy.OverwriteIfDifferentSize, Facts(10, now)).Action);
        Assert.Equal(ConflictAction.Proceed, ConflictRules.Evaluate(ConflictPolicy.OverwriteIfDifferentSize, Facts(11, now)).Action);
        Assert.Equal(ConflictAction.Rename, ConflictRules.Evaluate(ConflictPolicy.Rename, Facts(10, now)).Action);
        // With DestinationExists left false there is no conflict, so even the Skip policy
        // proceeds.
        Assert.Equal(ConflictAction.Proceed, ConflictRules.Evaluate(ConflictPolicy.Skip, new ConflictFacts { DestinationPath = "/d", SourcePath = "/s" }).Action);
    }

    [Fact]
    public void DirectoryComparison_builds_a_sync_plan_of_uploads_and_deletions()
    {
        var time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ComparisonSideEntry Side(string path, long size) => new() { RelativePath = path, Size = size, ModifiedUtc = time };
        var local = new[] { Side("same.txt", 1), Side("changed.txt", 2), Side("new.txt", 3) };
        // same.txt matches on both sides, changed.txt is 2 bytes locally and 5 remotely, new.txt
        // is local only and extra.txt is remote only.
        var remote = new[] { Side("same.txt", 1), Side("changed.txt", 5), Side("extra.txt", 4) };

        var result = DirectoryComparison.Compare(local, remote, new ComparisonOptions { Direction = SyncDirection.Upload, DeleteExtras = true }, "/l", "/r");
        Assert.Equal(ComparisonState.DifferentSize, result.Entries.Single(e => e.RelativePath == "changed.txt").State);
        var plan = TransferPlanner.CreateSyncPlan(result, new SiteProfile(), 1);

        // Only the changed and the new file are uploaded, under the "/r" root; Order() makes the
        // check ignore plan order.
        Assert.Equal(["/r/changed.txt", "/r/new.txt"], plan.Transfers.Select(t => t.RemotePath).Order());
        Assert.All(plan.Transfers, t => Assert.Equal((TransferDirection.Upload, ConflictPolicy.Overwrite), (t.Direction, t.Conflict)));
        // DeleteExtras turns the remote-only extra.txt into exactly one remote deletion.
        Assert.Equal(ComparisonAction.DeleteRemote, Assert.Single(plan.Deletions).Action);
    }

    [Fact]
    public async Task An_upload_plan_leaves_out_what_the_site_skip_patterns_name()
    {
        // Patterns are split on ";" with surrounding spaces ignored; "*.tmp" matches scratch.tmp
        // and ".git" covers the folder with its HEAD file.
        var site = new SiteProfile { SkipPatterns = "*.tmp; .git" };
        var folder = Directory.CreateDirectory(_folder.File("site")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, ".git"));
        foreach (var name in new[] { "index.html", "app.js", "scratch.tmp", ".git/HEAD" })
            File.WriteAllText(Path.Combine(folder, name), name);

        var plan = await TransferPlanner.CreateUploadPlanAsync(site, [folder], "/r", 1);

        // The selected folder's own name "site" is kept beneath the remote root.
        Assert.Equal(["/r/site/app.js", "/r/site/index.html"], plan.Select(i => i.RemotePath).Order());
    }

    [Fact]
    public void BatchRename_previews_numbered_names_and_flags_clashes()
    {
        var preview = BatchRename.Preview(["a.jpg", "b.jpg", "c.txt"],
            new BatchRenameOptions(Pattern: "photo-{n}", NumberPadding: 2), existingNames: ["photo-03.txt"]);

        // {n} is padded to two digits and each file keeps its extension, so c.txt becomes
        // photo-03.txt.
        Assert.Equal(["photo-01.jpg", "photo-02.jpg", "photo-03.txt"], preview.Rows.Select(r => r.NewName));
        // That name matches an existing one, and a single clashing row is enough to block the
        // whole apply.
        Assert.Equal("Already exists in this folder", preview.Rows[2].Error);
        Assert.False(preview.CanApply);

        // A pattern without {n} gives both files the same name, so every row is flagged.
        var duplicates = BatchRename.Preview(["a.jpg", "b.jpg"], new BatchRenameOptions(Pattern: "same"));
        Assert.All(duplicates.Rows, r => Assert.Equal("Duplicate name", r.Error));
        var ontoKept = BatchRename.Preview(["a.jpg", "b.jpg"], new BatchRenameOptions(Find: "a", Replace: "b"));
        // Replacing "a" with "b" turns a.jpg into b.jpg, the unchanged name of the second file, so
        // the first row is flagged.
        Assert.Equal(("Duplicate name", false), (ontoKept.Rows[0].Error, ontoKept.CanApply));
        // A name containing a slash returns an error message rather than null.
        Assert.NotNull(BatchRename.Validate("a/b"));
    }

    [Fact]
    public void UnixPermissions_format_parse_and_describe_modes()
    {
        // Format always writes four octal digits, adding the leading zero.
        Assert.Equal("0755", UnixPermissions.Format(Convert.ToInt32("755", 8)));
        // "644" is read as octal, giving owner read/write and read-only for group and others.
        Assert.True(UnixPermissions.TryParse("644", out var mode));
        Assert.Equal("rw-r--r--", UnixPermissions.Symbolic(mode));
        // "8" is not an octal digit, and a five-digit value such as 17777 is refused as well.
        Assert.False(UnixPermissions.TryParse("8", out _));
        Assert.False(UnixPermissions.TryParse("17777", out _));
    }

    [Fact]
    public void PathFilter_includes_and_excludes_by_glob()
    {
        // Rules are split on ";" and a leading "!" excludes; once an include rule exists, names it
        // does not match, such as app.txt, are refused.
        var filter = PathFilter.Parse("*.log;!debug.log");
        Assert.True(filter.Allows("app.log"));
        Assert.False(filter.Allows("debug.log"));
        Assert.False(filter.Allows("app.txt"));
        // An empty filter allows everything.
        Assert.True(PathFilter.Parse("").Allows("anything"));
        Assert.True(PathFilter.IsDefaultExcluded(".git"));
    }

    [Fact]
    public async Task FileHash_hashes_a_file_and_matches_hex_ignoring_case_and_prefix()
    {
        var path = _folder.File("h.txt");
        File.WriteAllText(path, "abc");
        // Digests come back as lowercase hex strings.
        var sha256 = await FileHash.ComputeLocalAsync(path, ChecksumAlgorithm.Sha256);

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", sha256);
        // Matching ignores letter case, and a null expected value never matches.
        Assert.True(FileHash.Matches(sha256.ToUpperInvariant(), sha256));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", await FileHash.ComputeLocalAsync(path, ChecksumAlgorithm.Md5));
        Assert.False(FileHash.Matches(sha256, null));
    }

    [Fact]
    public void EditWorkspace_maps_a_remote_file_and_sees_when_the_copy_changes()
    {
        var siteId = Guid.NewGuid();
        var local = EditWorkspace.CreateLocalPath(EditWorkspace.Root(_folder.Path), siteId, "/etc/app/conf.ini");
        // The workspace path is the root, then "edits", the site id as 32 hex digits without
        // hyphens, and then each segment of the remote path.
        Assert.Equal(Path.Combine(_folder.Path, "edits", siteId.ToString("N"), "etc", "app", "conf.ini"), local);

        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.WriteAllText(local, "a=1");
        var snapshot = EditWorkspace.Capture(local);
        Assert.False(EditWorkspace.HasChanged(snapshot, local));
        File.WriteAllText(local, "a=22");
        // After the file is rewritten from "a=1" to "a=22", the snapshot no longer matches.
        Assert.True(EditWorkspace.HasChanged(snapshot, local));
    }

    [Fact]
    public void ExternalEditorCommand_splits_the_program_and_places_the_quoted_path()
    {
        // An empty command maps directly to the file path with empty arguments, as the expected
        // record shows.
        Assert.Equal(new ExternalEditorLaunch(true, "/f.txt", ""), ExternalEditorCommand.Parse("", "/f.txt"));
        var launch = ExternalEditorCommand.Parse("\"/opt/my editor/ed\" --wait {path} -n", "/tmp/a b.txt");
        // A quoted program path containing spaces is split off whole, and {path} is replaced by
        // the quoted file path where it stands among the arguments.
        Assert.Equal(("/opt/my editor/ed", "--wait \"/tmp/a b.txt\" -n"), (launch.Executable, launch.Arguments));
        // Without {path}, the quoted file path is appended after the given arguments.
        Assert.Equal("-w \"/f.txt\"", ExternalEditorCommand.Parse("code -w", "/f.txt").Arguments);
    }

    [Fact]
    public void NavigationHistory_goes_back_and_forward_and_a_new_path_drops_the_forward_list()
    {
        var history = new NavigationHistory();
        history.Push("/a");
        history.Push("/b");
        history.Push("/c");
        history.MoveBack();
        history.MoveBack();
        // After three pushes and two steps back, the current path is "/a" and forward leads to
        // "/b".
        Assert.Equal(("/a", "/b"), (history.Current, history.ForwardTarget));
        history.MoveForward();
        // Pushing "/d" while on "/b" drops "/c" from the forward list, leaving "/b" as the back
        // target.
        history.Push("/d");
        Assert.False(history.CanGoForward);
        Assert.Equal("/b", history.BackTarget);
    }

    [Fact]
    public void TerminalOutputBuffer_applies_returns_backspaces_and_drops_escape_codes()
    {
        var buffer = new TerminalOutputBuffer();
        // Holds a colour escape sequence, a carriage-return progress update, a backspace and a
        // title sequence ending in BEL.
        buffer.Append("\u001b[1;32mgreen\u001b[0m\r\nprogress 10%\rprogress 99%\nab\bc\u001b]0;title\u0007");
        // The escape sequences vanish, "\r" lets "progress 99%" overwrite "progress 10%", and "\b"
        // lets "c" replace "b"; carriage returns are stripped before the comparison, so line
        // endings are not part of the check.
        Assert.Equal("green\nprogress 99%\nac", buffer.Text.Replace("\r", ""));
    }

    [Fact]
    public async Task TransferQueueArchive_round_trips_items_as_new_queued_jobs()
    {
        var item = new TransferItem
        {
            SiteId = Guid.NewGuid(), SiteName = "s", Direction = TransferDirection.ServerToServer, RemotePath = "/a",
            DestinationSiteId = Guid.NewGuid(), DestinationPath = "/b", Priority = TransferPriority.High,
            State = TransferState.Failed, Transferred = 5, Size = 9,
        };
        var path = _folder.File("queue.json");
        await TransferQueueArchiveSerializer.SaveAsync(path, TransferQueueArchiveSerializer.FromItems([item], "mine"));

        var archive = await TransferQueueArchiveSerializer.LoadAsync(path);
        // The number passed to ToItems, 7, becomes the sort order of the restored job.
        var back = Assert.Single(TransferQueueArchiveSerializer.ToItems(archive, 7));
        Assert.Equal("mine", archive.Name);
        Assert.Equal((item.SiteId, item.DestinationSiteId, "/b", TransferPriority.High, 7), (back.SiteId, back.DestinationSiteId, back.DestinationPath, back.Priority, back.SortOrder));
        // A job that failed after 5 of 9 bytes comes back queued with nothing transferred, and
        // under a new Id.
        Assert.Equal((TransferState.Queued, 0L), (back.State, back.Transferred));
        Assert.NotEqual(item.Id, back.Id);
    }

    [Fact]
    public void Redaction_hides_passwords_tokens_and_pass_commands()
    {
        // Mixes a PASS command, a key=value password, a Basic authorization header and a harmless
        // user field.
        var text = Redaction.Scrub("PASS hunter2 password=abc Authorization: Basic dXNlcjpwdw== user=bob");
        Assert.DoesNotContain("hunter2", text);
        Assert.DoesNotContain("abc", text);
        Assert.DoesNotContain("dXNlcjpwdw", text);
        // Only the secrets are hidden; "user=bob" stays.
        Assert.Contains("user=bob", text);
    }

    [Fact]
    public void SiteInterchange_imports_a_site_manager_file_and_round_trips_both_export_formats()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <FileZilla3><Servers><Folder expanded="1">Work
              <Server><Host>h</Host><Port>2222</Port><Protocol>1</Protocol><User>u</User><Logontype>1</Logontype>
                <Pass encoding="base64">c2VjcmV0</Pass><RemoteDir>1 0 3 var 3 www</RemoteDir>web</Server>
            </Folder></Servers></FileZilla3>
            """;
        var parsed = SiteInterchange.Parse("sites.xml", xml);
        // Given an existing name "web", the import is renamed "web (2)", and its password passes
        // through the supplied protect callback.
        var item = Assert.Single(SiteInterchange.Materialize(parsed, ["web"], secret => "protected:" + secret));
        // The folder name becomes the group, protocol value 1 maps to SFTP and the stored remote
        // directory becomes "/var/www".
        Assert.Equal(("web (2)", "Work", ProtocolKind.Sftp, 2222, "/var/www", "protected:secret"),
            (item.Site.Name, item.Site.GroupName, item.Site.Protocol, item.Site.Port, item.Site.InitialRemotePath, item.Site.ProtectedPassword));
        Assert.NotNull(item.Warning);

        var back = Assert.Single(SiteInterchange.Parse("out.xml", SiteInterchange.BuildFileZillaXml([item.Site])).Entries);
        // Exporting to XML and parsing it again keeps name, group, port and path, but the password
        // comes back null.
        Assert.Equal((item.Site.Name, "Work", 2222, "/var/www", null), (back.Site.Name, back.Site.GroupName, back.Site.Port, back.Site.InitialRemotePath, back.Password));

        var json = SiteInterchange.Parse("out.json", SiteInterchange.BuildUnderFtpJson([item.Site]));
        // The JSON export keeps the protected password as it is.
        Assert.Equal(("UnderFTP JSON", "protected:secret"), (json.Format, Assert.Single(json.Entries).Site.ProtectedPassword));
        // A file that is neither format throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SiteInterchange.Parse("x.txt", "neither"));
    }
}
