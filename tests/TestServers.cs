/*
 * Reads the test servers' host, account, key and ports from environment variables. It builds what
 * the protocol tests connect through: a private SQLite database and trust store, a settings file,
 * and the factory. The factory is wired with pass-through credentials, a recording trust policy, a
 * scripted keyboard-interactive prompt and an in-memory logger. Each instance also makes a fresh
 * remote folder under the server user's home and deletes it, together with its temp folder, on
 * disposal.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Data;
using UnderFTP.Protocols;

namespace UnderFTP.Tests;

/// <summary>
/// The servers that .ci/servers starts, the sites that reach them, and the factory the app
/// builds, over a trust store of its own and a trust policy that answers as told.
/// </summary>
public sealed class TestServers : IDisposable
{
    /// <summary>
    /// Each of these reads its variable on every access and throws if it is unset.
    /// </summary>
    public static string Host => Env("UNDERFTP_TEST_HOST");
    public static string User => Env("UNDERFTP_TEST_USER");
    public static string Password => Env("UNDERFTP_TEST_PASSWORD");
    public static string Home => Env("UNDERFTP_TEST_HOME");
    public static string KeyPath => Env("UNDERFTP_TEST_KEY");

    public TempFolder Folder { get; } = new();
    public RecordingTrustPolicy Policy { get; } = new();
    public SqliteTrustStore TrustStore { get; }
    public SqliteSiteRepository Sites { get; }
    public SqliteTransferStore Transfers { get; }
    public JsonSettingsService Settings { get; }
    public UnderFtpDatabase Database { get; }
    public RemoteFileSystemFactory Factory { get; }
    public TestLogger Logger { get; } = new();
    public AnsweringPrompt Prompt { get; } = new();

    /// <summary>A folder of this test's own under the user's home, as the server sees it.</summary>
    public string RemoteFolder { get; }

    public TestServers()
    {
        Database = new UnderFtpDatabase(Folder.File("underftp.db"));
        // Initialized before any store is built over it; blocked on because a constructor cannot
        // await.
        Database.InitializeAsync().GetAwaiter().GetResult();
        TrustStore = new SqliteTrustStore(Database);
        Sites = new SqliteSiteRepository(Database);
        Transfers = new SqliteTransferStore(Database);
        Settings = new JsonSettingsService(Folder.File("settings.json"));
        Factory = new RemoteFileSystemFactory(new PlainCredentials(), TrustStore, Policy, Logger, Settings, Prompt);
        // "t" plus the first 8 hex digits of a new GUID, so every instance gets a folder of its
        // own.
        RemoteFolder = Home + "/t" + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(RemoteFolder);
        // Octal 777: read, write and execute for owner, group and others.
        File.SetUnixFileMode(RemoteFolder, (UnixFileMode)0b111_111_111);
    }

    /// <summary>
    /// The port comes from portVariable when one is given, otherwise from the SSH port for
    /// protocols whose UsesSsh() is true, and from the FTP port for the rest.
    /// </summary>
    public static SiteProfile Site(ProtocolKind protocol, string portVariable = "") => new()
    {
        Name = protocol.ToString(),
        Protocol = protocol,
        Host = Host,
        Port = int.Parse(Env(portVariable.Length > 0 ? portVariable
            : protocol.UsesSsh() ? "UNDERFTP_TEST_SSH_PORT" : "UNDERFTP_TEST_FTP_PORT")),
        Username = User,
        ProtectedPassword = Password,
        ConnectTimeoutSeconds = 10,
    };

    public async Task<IRemoteFileSystem> ConnectAsync(SiteProfile site)
    {
        // Create does not connect; this helper does both and returns the connected file system,
        // leaving its disposal to the caller.
        var fileSystem = Factory.Create(site);
        await fileSystem.ConnectAsync();
        return fileSystem;
    }

    public void Dispose()
    {
        // Only IOException is ignored here, whereas TempFolder also ignores access errors.
        try { Directory.Delete(RemoteFolder, recursive: true); } catch (IOException) { }
        Folder.Dispose();
    }

    /// <summary>
    /// The exception message names the command that sets the variables.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: start the servers with eval \"$(bash .ci/servers)\".");

    /// <summary>Secrets in the test sites are stored as they are.</summary>
    private sealed class PlainCredentials : ICredentialStore
    {
        /// <summary>
        /// Identity in both directions, so a site's ProtectedPassword reaches the server exactly as
        /// written.
        /// </summary>
        public string Protect(string plaintext) => plaintext;
        public string Unprotect(string protectedValue) => protectedValue;
    }
}

public sealed class RecordingTrustPolicy : IHostTrustPolicy
{
    /// <summary>
    /// True accepts every key or certificate asked about; tests set it to false to refuse.
    /// </summary>
    public bool Answer { get; set; } = true;
    public List<SshHostKeyInfo> HostKeys { get; } = [];
    public List<FtpsCertificateInfo> Certificates { get; } = [];

    public Task<bool> VerifySshHostKeyAsync(SshHostKeyInfo hostKey, CancellationToken cancellationToken = default)
    {
        // Each question is recorded before it is answered, under a lock in case connections ask
        // from other threads.
        lock (HostKeys) HostKeys.Add(hostKey);
        return Task.FromResult(Answer);
    }

    public Task<bool> VerifyFtpsCertificateAsync(FtpsCertificateInfo certificate, CancellationToken cancellationToken = default)
    {
        lock (Certificates) Certificates.Add(certificate);
        return Task.FromResult(Answer);
    }
}

/// <summary>Answers each keyboard-interactive round with the answers it is given; null is Cancel.</summary>
public sealed class AnsweringPrompt : ISshKeyboardInteractivePrompt
{
    public IReadOnlyList<string>? Answers { get; set; }

    /// <summary>
    /// Every round gets the same list, whatever the challenge contains.
    /// </summary>
    public Task<IReadOnlyList<string>> PromptAsync(SshKeyboardInteractiveChallenge challenge, CancellationToken cancellationToken = default) =>
        Task.FromResult(Answers!);
}

public sealed class TestLogger : IAppLogger
{
    public List<string> Lines { get; } = [];
    public void Info(string message) => Add("INFO " + message);
    public void Warn(string message) => Add("WARN " + message);
    /// <summary>
    /// With no exception, the line ends in a space.
    /// </summary>
    public void Error(string message, Exception? exception = null) => Add("ERROR " + message + " " + exception?.Message);
    public void Debug(string message) => Add("DEBUG " + message);
    /// <summary>
    /// Locked so that concurrent log calls cannot corrupt the list.
    /// </summary>
    private void Add(string line) { lock (Lines) Lines.Add(line); }
}
