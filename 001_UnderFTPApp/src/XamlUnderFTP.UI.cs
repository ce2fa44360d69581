using System;

namespace UnderFTP.App
{
    /// <summary>UnderFTP application.</summary>
    public partial class App : global::Microsoft.UI.Xaml.Application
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
        protected override async void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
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

        private void OnUnhandledException(object sender, global::Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // The handler only logs and leaves e.Handled unset, so the app still goes down.
            // Logging failures are swallowed so they cannot raise a second exception from inside
            // the handler.
            try { Services?.Logger.Error("Unhandled UI exception", e.Exception); } catch { }
        }

        [global::System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode)]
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
            UnderFTP.Data.AppPaths paths, UnderFTP.Core.Abstractions.IAppLogger logger, UnderFTP.Data.UnderFtpDatabase database,
            UnderFTP.Core.Abstractions.ISiteRepository sites, UnderFTP.Core.Abstractions.ITransferStore transfers, UnderFTP.Core.Abstractions.ITrustStore trust,
            UnderFTP.Core.Abstractions.ICredentialStore vault, UnderFTP.Core.Abstractions.ISettingsService settings,
            UnderFTP.Core.Abstractions.IBookmarkStore bookmarks, UnderFTP.Core.Abstractions.ISyncProfileStore syncProfiles, UnderFTP.Transfer.TransferQueue queue, UnderFTP.Core.Abstractions.IRemoteFileSystemFactory factory,
            UnderFTP.App.Services.IUserInteraction dialogs, UnderFTP.App.ViewModels.MainViewModel main)
        {
            Paths = paths; Logger = logger; Database = database;
            Sites = sites; TransferStore = transfers; TrustStore = trust;
            Vault = vault; Settings = settings; Bookmarks = bookmarks; SyncProfiles = syncProfiles; Queue = queue; Factory = factory;
            Dialogs = dialogs; Main = main;
        }

        /// <summary>Gets the resolved application paths.</summary>
        public UnderFTP.Data.AppPaths Paths { get; }
        /// <summary>Gets the application file logger.</summary>
        public UnderFTP.Core.Abstractions.IAppLogger Logger { get; }
        /// <summary>Gets the SQLite database instance.</summary>
        public UnderFTP.Data.UnderFtpDatabase Database { get; }
        /// <summary>Gets the persistent site repository.</summary>
        public UnderFTP.Core.Abstractions.ISiteRepository Sites { get; }
        /// <summary>Gets the durable transfer store.</summary>
        public UnderFTP.Core.Abstractions.ITransferStore TransferStore { get; }
        /// <summary>Gets the trusted-host store.</summary>
        public UnderFTP.Core.Abstractions.ITrustStore TrustStore { get; }
        /// <summary>Gets the user-credential vault.</summary>
        public UnderFTP.Core.Abstractions.ICredentialStore Vault { get; }
        /// <summary>Gets the application settings service.</summary>
        public UnderFTP.Core.Abstractions.ISettingsService Settings { get; }
        /// <summary>Gets the remote folder bookmark store.</summary>
        public UnderFTP.Core.Abstractions.IBookmarkStore Bookmarks { get; }
        /// <summary>Gets the synchronization profile store.</summary>
        public UnderFTP.Core.Abstractions.ISyncProfileStore SyncProfiles { get; }
        /// <summary>Gets the shared transfer queue.</summary>
        public UnderFTP.Transfer.TransferQueue Queue { get; }
        /// <summary>Gets the remote file system factory.</summary>
        public UnderFTP.Core.Abstractions.IRemoteFileSystemFactory Factory { get; }
        /// <summary>Gets the user interaction service.</summary>
        public UnderFTP.App.Services.IUserInteraction Dialogs { get; }
        /// <summary>Gets the main application view model.</summary>
        public UnderFTP.App.ViewModels.MainViewModel Main { get; }

        /// <summary>
        /// Creates the service bag, including database initialization and
        /// transfer queue recovery.
        /// </summary>
        /// <returns>The initialized service bag.</returns>
        public static async System.Threading.Tasks.Task<AppServices> CreateAsync()
        {
            var paths = new UnderFTP.Data.AppPaths();
            var logger = new UnderFTP.Data.FileLogger(paths.LogDirectory);
            logger.Info("UnderFTP starting.");

            // The database is initialized before any Sqlite store is built on top of it.
            var database = new UnderFTP.Data.UnderFtpDatabase(paths.DatabasePath);
            await database.InitializeAsync();

            var sites = new UnderFTP.Data.SqliteSiteRepository(database);
            var transfers = new UnderFTP.Data.SqliteTransferStore(database);
            var trust = new UnderFTP.Data.SqliteTrustStore(database);
            var bookmarks = new UnderFTP.Data.SqliteBookmarkStore(database);
            var syncProfiles = new UnderFTP.Data.SqliteSyncProfileStore(database);
            // Credentials are kept apart from the database, so the vault needs no path.
            var vault = new UnderFTP.Data.DpapiCredentialStore();

            var settingsService = new UnderFTP.Data.JsonSettingsService(paths.SettingsPath);
            // The same service instance is passed to the factory and the queue as well, so they
            // share it with the loaded settings object.
            var settings = await settingsService.LoadAsync();

            var dialogs = new UnderFTP.App.Services.DialogService();
            var trustPolicy = new UnderFTP.App.Services.AppHostTrustPolicy(dialogs);
            var factory = new UnderFTP.Protocols.RemoteFileSystemFactory(vault, trust, trustPolicy, logger, settingsService, dialogs);
            // transfers fills two parameters of the queue, one for each role that
            // SqliteTransferStore serves.
            var queue = new UnderFTP.Transfer.TransferQueue(transfers, sites, factory, logger, settingsService, transfers);
            // The resolver is attached before InitializeAsync runs, so conflicts raised while the
            // queue recovers go through the dialogs.
            queue.ConflictResolver = dialogs.ResolveConflictAsync;
            await queue.InitializeAsync();
            // Settings are applied after recovery, which leaves the recovered queue running under
            // the saved settings.
            queue.ApplySettings(settings);

            // factory is passed twice, once for each of two parameters of MainViewModel.
            var main = new UnderFTP.App.ViewModels.MainViewModel(sites, settingsService, factory, factory, queue, dialogs, vault, logger, paths);
            logger.Info("Data directory: " + paths.DataDirectory);

            return new AppServices(paths, logger, database, sites, transfers, trust, vault, settingsService, bookmarks, syncProfiles, queue, factory, dialogs, main);
        }
    }
}
