using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using UnderFTP.App.Services;
using UnderFTP.App.ViewModels;
using UnderFTP.Core.Abstractions;
using UnderFTP.Data;
using UnderFTP.Protocols;
using UnderFTP.Transfer;

namespace UnderFTP.App
{
    /// <summary>UnderFTP application.</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Creates the <see cref="App"/> XAML application and wires global exception logging.
        /// </summary>
        public App()
        {
            InitializeComponent();
            UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// Gets the active <see cref="MainWindow"/> shell.
        /// </summary>
        public static MainWindow Shell { get; private set; } = null!;
        /// <summary>
        /// Gets the singleton bag of app services constructed at startup.
        /// </summary>
        public static AppServices Services { get; private set; } = null!;

        /// <summary>
        /// async void is the only shape this override allows. For that reason every awaited step
        /// sits inside the try, because an escaping exception would have nothing to catch it.
        /// </summary>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                Services = await AppServices.CreateAsync();
                // Shell and Services are set before any later step that might read them through
                // the static accessors.
                var window = new MainWindow(Services.Main);
                Shell = window;
                window.Activate();
                // The window subscribes before the current theme is applied, so any theme change
                // raised after this point is passed on to it.
                Services.Main.ThemeChanged += (_, theme) => window.ApplyTheme(theme);
                window.ApplyTheme(Services.Main.CurrentTheme);
                // The main view loads only after the window is active and themed. A failure here
                // is still reported as a startup error and ends the app.
                await Services.Main.InitializeAsync();
            }
            catch (Exception ex)
            {
                // Services stays null when the failure happens inside CreateAsync. The error is
                // then never logged, but the message box below still reports it. Logging errors
                // are swallowed so they cannot stop the box and Exit from running.
                try { Services?.Logger.Error("Fatal startup error", ex); } catch { }
                // Startup has no window handle at this point, so the box is shown unowned. The
                // flag 0x10 gives an error icon with a single OK button, and the call blocks until
                // the user dismisses it.
                NativeMessageBox(IntPtr.Zero, "UnderFTP could not start.\n\n" + ex.Message, "UnderFTP", 0x00000010);
                Exit();
            }
        }

        private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // The handler only logs and leaves e.Handled unset, so the app still goes down.
            // Logging failures are swallowed so they cannot raise a second exception from inside
            // the handler.
            try { Services?.Logger.Error("Unhandled UI exception", e.Exception); } catch { }
        }

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int NativeMessageBox(IntPtr hWnd, string text, string caption, uint type);
    }
}
namespace UnderFTP.App
{
    /// <summary>
    /// Application-scoped service bag: persistence, credential vault,
    /// transfer queue and the configured protocol factory, wired once at
    /// startup.
    /// </summary>
    public sealed class AppServices
    {
        /// <summary>
        /// Builds the application service bag.
        /// </summary>
        /// <param name="paths">Resolved app paths.</param>
        /// <param name="logger">File logger.</param>
        /// <param name="database">SQLite database.</param>
        /// <param name="sites">Site repository.</param>
        /// <param name="transfers">Transfer store.</param>
        /// <param name="trust">Trusted host store.</param>
        /// <param name="vault">Credential vault.</param>
        /// <param name="settings">Settings service.</param>
        /// <param name="bookmarks">Bookmark store.</param>
        /// <param name="syncProfiles">Synchronization profile store.</param>
        /// <param name="queue">Transfer queue.</param>
        /// <param name="factory">Remote file system factory.</param>
        /// <param name="dialogs">User interaction service.</param>
        /// <param name="main">Main view model.</param>
        private AppServices(
            AppPaths paths, IAppLogger logger, UnderFtpDatabase database,
            ISiteRepository sites, ITransferStore transfers, ITrustStore trust,
            ICredentialStore vault, ISettingsService settings,
            IBookmarkStore bookmarks, ISyncProfileStore syncProfiles, TransferQueue queue, IRemoteFileSystemFactory factory,
            IUserInteraction dialogs, MainViewModel main)
        {
            Paths = paths; Logger = logger; Database = database;
            Sites = sites; TransferStore = transfers; TrustStore = trust;
            Vault = vault; Settings = settings; Bookmarks = bookmarks; SyncProfiles = syncProfiles; Queue = queue; Factory = factory;
            Dialogs = dialogs; Main = main;
        }

        /// <summary>Gets the resolved application paths.</summary>
        public AppPaths Paths { get; }
        /// <summary>Gets the application file logger.</summary>
        public IAppLogger Logger { get; }
        /// <summary>Gets the SQLite database instance.</summary>
        public UnderFtpDatabase Database { get; }
        /// <summary>Gets the persistent site repository.</summary>
        public ISiteRepository Sites { get; }
        /// <summary>Gets the durable transfer store.</summary>
        public ITransferStore TransferStore { get; }
        /// <summary>Gets the trusted-host store.</summary>
        public ITrustStore TrustStore { get; }
        /// <summary>Gets the user-credential vault.</summary>
        public ICredentialStore Vault { get; }
        /// <summary>Gets the application settings service.</summary>
        public ISettingsService Settings { get; }
        /// <summary>Gets the remote folder bookmark store.</summary>
        public IBookmarkStore Bookmarks { get; }
        /// <summary>Gets the synchronization profile store.</summary>
        public ISyncProfileStore SyncProfiles { get; }
        /// <summary>Gets the shared transfer queue.</summary>
        public TransferQueue Queue { get; }
        /// <summary>Gets the remote file system factory.</summary>
        public IRemoteFileSystemFactory Factory { get; }
        /// <summary>Gets the user interaction service.</summary>
        public IUserInteraction Dialogs { get; }
        /// <summary>Gets the main application view model.</summary>
        public MainViewModel Main { get; }

        /// <summary>
        /// Creates the service bag, including database initialization and
        /// transfer queue recovery.
        /// </summary>
        /// <returns>The initialized service bag.</returns>
        public static async Task<AppServices> CreateAsync()
        {
            var paths = new AppPaths();
            var logger = new FileLogger(paths.LogDirectory);
            logger.Info("UnderFTP starting.");

            // The database is initialized before any Sqlite store is built on top of it.
            var database = new UnderFtpDatabase(paths.DatabasePath);
            await database.InitializeAsync();

            var sites = new SqliteSiteRepository(database);
            var transfers = new SqliteTransferStore(database);
            var trust = new SqliteTrustStore(database);
            var bookmarks = new SqliteBookmarkStore(database);
            var syncProfiles = new SqliteSyncProfileStore(database);
            // Credentials are kept apart from the database, so the vault needs no path.
            var vault = new DpapiCredentialStore();

            var settingsService = new JsonSettingsService(paths.SettingsPath);
            // The same service instance is passed to the factory and the queue as well, so they
            // share it with the loaded settings object.
            var settings = await settingsService.LoadAsync();

            var dialogs = new DialogService();
            var trustPolicy = new AppHostTrustPolicy(dialogs);
            var factory = new RemoteFileSystemFactory(vault, trust, trustPolicy, logger, settingsService, dialogs);
            // transfers fills two parameters of the queue, one for each role that
            // SqliteTransferStore serves.
            var queue = new TransferQueue(transfers, sites, factory, logger, settingsService, transfers);
            // The resolver is attached before InitializeAsync runs, so conflicts raised while the
            // queue recovers go through the dialogs.
            queue.ConflictResolver = dialogs.ResolveConflictAsync;
            await queue.InitializeAsync();
            // Settings are applied after recovery, which leaves the recovered queue running under
            // the saved settings.
            queue.ApplySettings(settings);

            // factory is passed twice, once for each of two parameters of MainViewModel.
            var main = new MainViewModel(sites, settingsService, factory, factory, queue, dialogs, vault, logger, paths);
            logger.Info("Data directory: " + paths.DataDirectory);

            return new AppServices(paths, logger, database, sites, transfers, trust, vault, settingsService, bookmarks, syncProfiles, queue, factory, dialogs, main);
        }
    }
}
