/*
 * Exercises each SQLite store and the JSON settings, file log and credential services directly,
 * against a fresh database file in a temporary folder. Most tests save an object, save the same
 * object again after a change, read back, and delete. This pins down that a repeated save updates
 * rather than duplicates, and that each lookup filters by the right keys.
 */
using UnderFTP.Core.Models;
using UnderFTP.Data;

namespace UnderFTP.Tests.Data;

public sealed class DataStoreTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly UnderFtpDatabase _database;

    public DataStoreTests()
    {
        // The db subfolder does not exist yet, so initializing must create it; the constructor
        // blocks because a constructor cannot await.
        _database = new UnderFtpDatabase(_folder.File("db/underftp.db"));
        _database.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Sites_are_saved_read_back_updated_and_deleted()
    {
        var sites = new SqliteSiteRepository(_database);
        // The password holds a quote and SQL text and must read back exactly as written.
        var site = new SiteProfile { Name = "b", Host = "h", Protocol = ProtocolKind.Sftp, Port = 22, ProtectedPassword = "x'; DROP TABLE sites; --" };
        await sites.UpsertAsync(site);
        // A second site with only a name set; saving the first one again after changing its host
        // must update it, leaving two sites in all.
        await sites.UpsertAsync(new SiteProfile { Name = "A" });

        site.Host = "h2";
        await sites.UpsertAsync(site);
        var read = await sites.GetAsync(site.Id);
        Assert.Equal(("h2", ProtocolKind.Sftp, site.ProtectedPassword), (read!.Host, read.Protocol, read.ProtectedPassword));
        // Names come back sorted, A before b.
        Assert.Equal(["A", "b"], (await sites.GetAllAsync()).Select(s => s.Name));

        await sites.DeleteAsync(site.Id);
        Assert.Null(await sites.GetAsync(site.Id));
    }

    [Fact]
    public async Task Bookmarks_are_kept_apart_for_local_folders_and_each_site()
    {
        var store = new SqliteBookmarkStore(_database);
        var siteId = Guid.NewGuid();
        var local = new Bookmark { Name = "home", Path = "/home", IsLocal = true };
        var remote = new Bookmark { Name = "www", Path = "/var/www", SiteId = siteId };
        await store.SaveAsync(local);
        await store.SaveAsync(remote);
        // A bookmark for some other site, which must not show up under siteId.
        await store.SaveAsync(new Bookmark { Name = "other", Path = "/", SiteId = Guid.NewGuid() });

        remote.Path = "/srv";
        await store.SaveAsync(remote);
        // There is one local bookmark, and the re-saved remote one replaced itself, so each query
        // yields a single row.
        Assert.Equal("home", Assert.Single(await store.GetLocalAsync()).Name);
        Assert.Equal("/srv", Assert.Single(await store.GetForSiteAsync(siteId)).Path);

        await store.DeleteAsync(remote.Id);
        Assert.Empty(await store.GetForSiteAsync(siteId));
    }

    [Fact]
    public async Task Sync_profiles_are_found_from_either_site()
    {
        var store = new SqliteSyncProfileStore(_database);
        var source = Guid.NewGuid();
        var destination = Guid.NewGuid();
        var profile = new SyncProfile { Name = "mirror", SourceSiteId = source, DestinationSiteId = destination, Mode = SyncDirection.Download };
        await store.SaveAsync(profile);

        profile.DeleteExtras = true;
        await store.SaveAsync(profile);
        // The profile is found by its source id and by its destination id, but not by an unrelated
        // id.
        Assert.True(Assert.Single(await store.GetForSiteAsync(source)).DeleteExtras);
        Assert.Single(await store.GetForSiteAsync(destination));
        Assert.Empty(await store.GetForSiteAsync(Guid.NewGuid()));

        await store.DeleteAsync(profile.Id);
        Assert.Empty(await store.GetForSiteAsync(source));
    }

    [Fact]
    public async Task Transfers_keep_their_order_and_clearing_removes_only_finished_items()
    {
        var store = new SqliteTransferStore(_database);
        // The transfer store is initialized before use here, unlike the site, bookmark and sync
        // stores.
        await store.InitializeAsync();
        var running = new TransferItem { RemotePath = "/a", SortOrder = 2, State = TransferState.Running };
        var done = new TransferItem { RemotePath = "/b", SortOrder = 1, State = TransferState.Queued };
        await store.AddAsync(running);
        await store.AddAsync(done);
        await store.AddAsync(new TransferItem { RemotePath = "/c", SortOrder = 3, State = TransferState.Skipped });

        done.State = TransferState.Completed;
        await store.UpdateAsync(done);
        // Rows come back by SortOrder, not by insertion order: /b (1), /a (2), /c (3).
        Assert.Equal(["/b", "/a", "/c"], (await store.LoadAllAsync()).Select(i => i.RemotePath));

        // Clearing removes the Completed /b and also the Skipped /c, but keeps the Running /a, so
        // Skipped counts as finished.
        await store.ClearCompletedAsync();
        Assert.Equal(running.Id, Assert.Single(await store.LoadAllAsync()).Id);
        await store.DeleteAsync(running.Id);
        Assert.Empty(await store.LoadAllAsync());
    }

    [Fact]
    public async Task History_is_newest_first_and_trimmed_to_the_newest_entries()
    {
        var store = new SqliteTransferStore(_database);
        for (var i = 0; i < 5; i++)
        {
            // No timestamps are set, so only the order of insertion tells the entries apart.
            await store.AddHistoryAsync(new TransferHistoryEntry { RemotePath = "/" + i, State = TransferState.Completed });
        }

        // A limit of 2 returns the two newest entries, /4 then /3.
        Assert.Equal(["/4", "/3"], (await store.GetHistoryAsync(2)).Select(e => e.RemotePath));
        // Trimming 5 entries down to 2 deletes and reports 3.
        Assert.Equal(3, await store.TrimHistoryAsync(2));
        Assert.Equal(["/4", "/3"], (await store.GetHistoryAsync()).Select(e => e.RemotePath));

        await store.ClearHistoryAsync();
        Assert.Empty(await store.GetHistoryAsync());
    }

    [Fact]
    public async Task Trust_store_pins_one_host_key_and_one_certificate_per_endpoint()
    {
        var store = new SqliteTrustStore(_database);
        await store.SaveSshHostAsync(new KnownSshHost { Host = "Example.org", Port = 22, KeyType = "ssh-ed25519", FingerprintSha256 = "old" });
        // Same host in other letter case and the same port, so this replaces the old pin instead
        // of adding a second one.
        await store.SaveSshHostAsync(new KnownSshHost { Host = "example.org", Port = 22, KeyType = "ssh-ed25519", FingerprintSha256 = "new" });
        await store.SaveCertificateAsync(new TrustedFtpsCertificate { Host = "example.org", Port = 21, ThumbprintSha256 = "AB" });

        // Lookup ignores the letter case of the host, while the port is part of the key, so port
        // 2222 finds nothing.
        Assert.Equal("new", (await store.FindSshHostAsync("EXAMPLE.org", 22))!.FingerprintSha256);
        Assert.Null(await store.FindSshHostAsync("example.org", 2222));
        Assert.Equal("AB", (await store.FindCertificateAsync("example.org", 21))!.ThumbprintSha256);

        await store.RemoveSshHostAsync("example.org", 22);
        await store.RemoveCertificateAsync("example.org", 21);
        Assert.Null(await store.FindSshHostAsync("example.org", 22));
        Assert.Null(await store.FindCertificateAsync("example.org", 21));
    }

    [Fact]
    public async Task Settings_are_saved_as_json_and_loaded_back_with_defaults_when_missing()
    {
        var path = _folder.File("settings/settings.json");
        // Neither the file nor its settings folder exists, so loading gives the default of 2
        // concurrent transfers.
        Assert.Equal(2, (await new JsonSettingsService(path).LoadAsync()).MaxConcurrentTransfers);

        var service = new JsonSettingsService(path);
        await service.SaveAsync(new AppSettings { Theme = ThemePreference.Dark, BandwidthLimitKBps = 64, DefaultProxyKind = ProxyKind.Socks5 });
        // A new service instance reads from disk, so the values must have gone through the JSON
        // file.
        var loaded = await new JsonSettingsService(path).LoadAsync();
        Assert.Equal((ThemePreference.Dark, 64, ProxyKind.Socks5), (loaded.Theme, loaded.BandwidthLimitKBps, loaded.DefaultProxyKind));
    }

    [Fact]
    public void Logger_writes_to_a_file_in_its_folder_without_secrets()
    {
        var logs = _folder.File("logs");
        // The logs folder does not exist yet; the logger must create it and write exactly one
        // file.
        new FileLogger(logs).Warn("login with password=hunter2 failed");

        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(logs)));
        // The text up to password= is kept, but the value after it must not appear.
        Assert.Contains("WARN login with password=", text);
        Assert.DoesNotContain("hunter2", text);
    }

    [Fact]
    public void Credential_store_uses_windows_data_protection_and_has_no_fallback_elsewhere()
    {
        var vault = new DpapiCredentialStore();
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows, Protect throws instead of storing the secret some other way.
            Assert.Throws<PlatformNotSupportedException>(() => vault.Protect("secret"));
            return;
        }

        var protectedValue = vault.Protect("secret");
        Assert.NotEqual("secret", protectedValue);
        Assert.Equal("secret", vault.Unprotect(protectedValue));
    }
}
