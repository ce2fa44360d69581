/*
 * Starts the app's data layer twice over one temporary data home and checks that the second start
 * reads back what the first saved: a site, a setting, a paused queue item and the startup log
 * line. StartAsync builds everything in startup order. The database is initialized before any
 * store is made over it, and settings load before the factory and queue are built. The queue then
 * loads its saved items before the settings are applied to it.
 */
using UnderFTP.Core.Models;
using UnderFTP.Data;
using UnderFTP.Protocols;
using UnderFTP.Transfer;

namespace UnderFTP.Tests.Data;

/// <summary>
/// The data half of AppServices.CreateAsync, step for step, with the app's dialogs replaced by a
/// trust policy of the tests: what one start saves, the next start reads back.
/// </summary>
public sealed class AppWiringTests : IDisposable
{
    private readonly TempFolder _home = new();

    /// <summary>
    /// The first test expects AppPaths to place its data folder at this path plus UnderFTP, so the
    /// variable must be set before any start.
    /// </summary>
    public AppWiringTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);

    public void Dispose()
    {
        // Cleared before the folder is deleted, so later code in the process no longer resolves
        // its data folder into a removed path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        _home.Dispose();
    }

    private static async Task<(AppPaths Paths, SqliteSiteRepository Sites, JsonSettingsService Settings, TransferQueue Queue)> StartAsync()
    {
        var paths = new AppPaths();
        var logger = new FileLogger(paths.LogDirectory);
        logger.Info("UnderFTP starting.");
        var database = new UnderFtpDatabase(paths.DatabasePath);
        await database.InitializeAsync();
        var sites = new SqliteSiteRepository(database);
        var transfers = new SqliteTransferStore(database);
        var trust = new SqliteTrustStore(database);
        // Only constructed here, never asked to protect anything; the credential test shows
        // construction succeeds off Windows, where only Protect throws.
        var vault = new DpapiCredentialStore();
        var settingsService = new JsonSettingsService(paths.SettingsPath);
        var settings = await settingsService.LoadAsync();
        var factory = new RemoteFileSystemFactory(vault, trust, new RecordingTrustPolicy(), logger, settingsService);
        var queue = new TransferQueue(transfers, sites, factory, logger, settingsService, transfers);
        // Saved queue items load first, then the settings set the queue's concurrency, which the
        // second start reads back as 5.
        await queue.InitializeAsync();
        queue.ApplySettings(settings);
        return (paths, sites, settingsService, queue);
    }

    [Fact]
    public async Task A_second_start_finds_what_the_first_saved_in_the_users_data_folder()
    {
        var first = await StartAsync();
        Assert.Equal(Path.Combine(_home.Path, "UnderFTP"), first.Paths.DataDirectory);
        var site = new SiteProfile { Name = "kept", Host = "example.invalid" };
        await first.Sites.UpsertAsync(site);
        var settings = first.Settings.Current;
        settings.MaxConcurrentTransfers = 5;
        await first.Settings.SaveAsync(settings);
        // The host lies under the reserved .invalid domain; the queue is paused before the item
        // goes in, and the item is expected back, still listed, on the next start.
        first.Queue.PauseAll();
        await first.Queue.EnqueueAsync([new TransferItem { SiteId = site.Id, Direction = TransferDirection.Download, RemotePath = "/a", LocalPath = _home.File("a") }]);
        // The first queue is disposed before the second start builds a new one over the same
        // files.
        await first.Queue.DisposeAsync();

        var second = await StartAsync();
        await using var queue = second.Queue;
        Assert.Equal("kept", Assert.Single(await second.Sites.GetAllAsync()).Name);
        Assert.Equal(5, queue.MaxConcurrency);
        Assert.Equal("/a", Assert.Single(queue.Items).RemotePath);
        // Single() demands exactly one file in the log folder, so both starts wrote into the same
        // file.
        Assert.Contains("UnderFTP starting.", File.ReadAllText(Directory.GetFiles(second.Paths.LogDirectory).Single()));
    }
}
