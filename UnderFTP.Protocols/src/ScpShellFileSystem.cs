/*
 * Manages a remote file system over an SSH session by running one POSIX shell command per
 * operation and reading its exit status, standard output and standard error. ConnectAsync must
 * succeed first: it builds authentication, hooks the host-key check, connects and resolves the
 * starting folder, and every later call goes through RunAsync, which refuses to run without a live
 * client. Paths are normalized and single-quoted before they go into command text, and most
 * nonzero exit codes become IOException carrying the server's error text. The client and the
 * working directory are the shared state; only connecting and listing change the working
 * directory.
 */
using System.Globalization;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace UnderFTP.Protocols;

/// <summary>Metadata and command surface backed by a normal SSH session.</summary>
internal sealed class ScpShellFileSystem : IRemoteFileSystem, IAsyncDisposable
{
    private readonly SiteProfile _site;
    private readonly string? _password;
    private readonly string? _keyPassphrase;
    private readonly IAppLogger _logger;
    private readonly int _connectTimeoutSeconds;
    private readonly int _keepAliveSeconds;
    private readonly SshHostKeyVerifier _hostKeyVerifier;
    private readonly ISshKeyboardInteractivePrompt? _interactivePrompt;
    private readonly ProxyConfiguration? _proxy;
    private SshClient? _client;
    private string _workingDirectory = "/";

    public ScpShellFileSystem(
        SiteProfile site,
        string? password,
        string? keyPassphrase,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        int connectTimeoutSeconds = 20,
        int keepAliveSeconds = 30,
        ISshKeyboardInteractivePrompt? interactivePrompt = null,
        ProxyConfiguration? proxy = null)
    {
        _site = site;
        _password = password;
        _keyPassphrase = keyPassphrase;
        _logger = logger;
        // Keeps the connect timeout between 5 and 120 seconds, so 2 becomes 5 and 300 becomes 120;
        // RunAsync also derives its per-command timeout from this value.
        _connectTimeoutSeconds = Math.Clamp(connectTimeoutSeconds, 5, 120);
        // Any negative value maps to 0, but 0 itself is raised to 5, so 0 only comes from negative
        // input; for example -1 gives 0, 0 gives 5 and 1000 gives 600.
        _keepAliveSeconds = keepAliveSeconds < 0 ? 0 : Math.Clamp(keepAliveSeconds, 5, 600);
        _hostKeyVerifier = new SshHostKeyVerifier(site.Host, site.Port, trustStore, trustPolicy, logger);
        _interactivePrompt = interactivePrompt;
        _proxy = proxy;
    }

    public ProtocolKind Protocol => ProtocolKind.Scp;
    public string SiteName => _site.Name;
    public bool IsConnected => _client?.IsConnected ?? false;
    public string WorkingDirectory => _workingDirectory;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Reconnecting first tears down the previous client, so only one session is held at a
        // time.
        if (_client is not null)
        {
            Disconnect();
        }

        // The authentication builder returns its result synchronously, so it runs on a pool thread
        // to keep the caller unblocked.
        var authentication = await Task.Run(() => SshConnectionSupport.BuildAuthenticationMethods(
            _site,
            _password,
            _keyPassphrase,
            _interactivePrompt), cancellationToken).ConfigureAwait(false);
        var connectionInfo = SshConnectionSupport.CreateConnectionInfo(
            _site,
            authentication,
            _connectTimeoutSeconds,
            _proxy);
        var client = new SshClient(connectionInfo)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(_keepAliveSeconds)
        };
        // The host-key handler is attached before Connect so it runs during key exchange; _client
        // is set before connecting so the catch blocks can clear it again through Detach.
        client.HostKeyReceived += _hostKeyVerifier.Verify;
        _client = client;

        try
        {
            // SSH.NET's Connect blocks, so it runs on a pool thread; the token only stops the task
            // from starting and does not interrupt a Connect already in progress.
            await Task.Run(() => client.Connect(), cancellationToken).ConfigureAwait(false);

            // Resolving the folder runs shell commands, so it needs the open session; if it
            // throws, the catch blocks below dispose the new client.
            _workingDirectory = await ResolveWorkingDirectoryAsync(cancellationToken).ConfigureAwait(false);
            _logger.Info($"SCP shell metadata connected to {_site.Host}:{_site.Port} ({_workingDirectory})");
        }
        catch (SshAuthenticationException error)
        {
            // The client is unhooked and disposed before the rethrow so no half-open session stays
            // in _client; wrapping the error lets callers tell failed authentication apart from
            // other connection errors.
            Detach(client);
            client.Dispose();
            throw new RemoteAuthenticationException(
                $"SCP authentication failed for {_site.Host}:{_site.Port}: {error.Message}",
                error);
        }
        catch
        {
            // Every other failure, including cancellation and a missing start folder, disposes the
            // client and rethrows the original exception.
            Detach(client);
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses the profile's initial path in three ways: empty or "~" returns the output of pwd; an
    /// absolute path is only checked with test -d and returned as normalized; anything else is
    /// resolved by the shell with cd and read back with pwd, so with a home of /home/u the value
    /// "logs" yields "/home/u/logs".
    /// </summary>
    private async Task<string> ResolveWorkingDirectoryAsync(CancellationToken cancellationToken)
    {
        var initial = _site.InitialRemotePath;
        if (string.IsNullOrWhiteSpace(initial) || initial is "~")
        {
            var home = await RunAsync("pwd", cancellationToken).ConfigureAwait(false);
            var path = RemotePath.Normalize(home.Output.Trim());
            // If normalizing the pwd output leaves an empty string, root is used.
            return path.Length == 0 ? "/" : path;
        }

        if (initial.StartsWith('/'))
        {
            var path = RemotePath.Normalize(initial);
            var probe = await RunAsync($"test -d {Quote(path)}", cancellationToken).ConfigureAwait(false);
            if (probe.ExitCode != 0)
            {
                throw new DirectoryNotFoundException($"Remote folder not found: {path}");
            }

            return path;
        }

        var target = initial.Trim();
        // A leading ~ must stay unquoted for the shell to expand it, so it goes through
        // BuildHomePath; any other relative path is quoted whole.
        var expression = target.StartsWith('~') ? BuildHomePath(target) : Quote(target);
        var result = await RunAsync($"cd {expression} && pwd", cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new DirectoryNotFoundException($"Remote folder not found: {target}{FormatError(result)}");
        }

        return RemotePath.Normalize(result.Output.Trim());
    }

    private static string BuildHomePath(string path)
    {
        // Splits at the first slash: "~deploy/site logs" gives owner "~deploy" and remainder "site
        // logs", and "~" alone gives owner "~" with no remainder.
        var slash = path.IndexOf('/');
        var owner = slash < 0 ? path : path[..slash];
        var remainder = slash < 0 ? string.Empty : path[(slash + 1)..];

        // Supporting the common ~user form without permitting shell metacharacters in the name.
        if (owner.Length > 1 && !owner.Skip(1).All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'))
        {
            // Quoting the whole path turns off tilde expansion, so a value such as "~a b" is
            // looked up as a literal folder name.
            return Quote(path);
        }

        // Only the remainder is quoted, so "~deploy/site logs" becomes ~deploy/'site logs' and "~"
        // stays ~.
        return remainder.Length == 0 ? owner : $"{owner}/{Quote(remainder)}";
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Disconnect();
        return Task.CompletedTask;
    }

    private void Disconnect()
    {
        // The field is cleared before teardown so a second call finds nothing to release; errors
        // from Disconnect are only logged, and the finally block disposes the client on every
        // path.
        var client = _client;
        _client = null;
        if (client is null)
        {
            return;
        }

        Detach(client);
        try
        {
            if (client.IsConnected)
            {
                client.Disconnect();
            }
        }
        catch (Exception error)
        {
            _logger.Debug($"SCP shell disconnect warning: {error.Message}");
        }
        finally
        {
            client.Dispose();
        }
    }

    private void Detach(SshClient client)
    {
        client.HostKeyReceived -= _hostKeyVerifier.Verify;
        // The reference check stops Detach from clearing a different client that has since been
        // stored in _client.
        if (ReferenceEquals(_client, client))
        {
            _client = null;
        }
    }

    public async Task<IReadOnlyList<FileEntry>> ListAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        var entries = await ListCoreAsync(normalized, cancellationToken).ConfigureAwait(false);
        // The working directory is set only after the listing succeeds, so a failed listing keeps
        // the previous folder.
        _workingDirectory = normalized;
        return entries;
    }

    private async Task<IReadOnlyList<FileEntry>> ListCoreAsync(
        string normalized,
        CancellationToken cancellationToken)
    {
        // LC_ALL=C fixes the language and date format of ls output for the parser; -n prints
        // numeric owner and group ids, and -a includes hidden entries.
        var result = await RunAsync(
            $"LC_ALL=C ls -lan {Quote(normalized)}",
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new IOException($"Could not list '{normalized}'." + FormatError(result));
        }

        return PosixListingParser.Parse(result.Output, normalized, DateTime.Now);
    }

    public async Task<FileEntry?> GetEntryAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        if (normalized == "/")
        {
            // Root has no parent to list, so a fixed entry is returned; 0b111101101 is octal 755,
            // which matches the drwxr-xr-x string.
            return new FileEntry { Name = "/", FullPath = "/", IsDirectory = true, Permissions = "drwxr-xr-x", UnixMode = 0b111101101 };
        }

        var parent = RemotePath.Parent(normalized);
        var name = RemotePath.FileName(normalized);
        // Lists the parent through ListCoreAsync, which leaves the working directory unchanged,
        // and matches the name by exact ordinal comparison; the result is null when no entry
        // matches.
        var entries = await ListCoreAsync(parent, cancellationToken).ConfigureAwait(false);
        return entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.Ordinal));
    }

    public Task<string> GetWorkingDirectoryAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(WorkingDirectory);

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // mkdir -p also creates missing parent folders and succeeds when the folder already
        // exists.
        EnsureSuccess(
            await RunAsync($"mkdir -p {Quote(normalized)}", cancellationToken).ConfigureAwait(false),
            $"create folder '{normalized}'");
    }

    public async Task CreateFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // The ": >" redirection creates an empty file, or truncates an existing file to zero
        // bytes.
        EnsureSuccess(
            await RunAsync($": > {Quote(normalized)}", cancellationToken).ConfigureAwait(false),
            $"create file '{normalized}'");
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // rm -f succeeds even when the file does not exist.
        EnsureSuccess(
            await RunAsync($"rm -f {Quote(normalized)}", cancellationToken).ConfigureAwait(false),
            $"delete file '{normalized}'");
    }

    public async Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // rmdir removes only empty folders; a folder with contents gives a nonzero exit and so an
        // IOException.
        EnsureSuccess(
            await RunAsync($"rmdir {Quote(normalized)}", cancellationToken).ConfigureAwait(false),
            $"delete folder '{normalized}'");
    }

    public async Task RenameAsync(string oldPath, string newPath, CancellationToken cancellationToken = default)
    {
        var source = RemotePath.Normalize(oldPath);
        var destination = RemotePath.Normalize(newPath);
        // mv -f replaces an existing destination file without asking; if the destination is an
        // existing folder, mv moves the source inside it.
        EnsureSuccess(
            await RunAsync($"mv -f {Quote(source)} {Quote(destination)}", cancellationToken).ConfigureAwait(false),
            $"rename '{source}' to '{destination}'");
    }

    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        var result = await RunAsync($"test -e {Quote(normalized)}", cancellationToken).ConfigureAwait(false);
        // test -e exits with 1 when the path is absent; any other status, including -1 for a
        // missing exit status, is treated as an error.
        return result.ExitCode switch
        {
            0 => true,
            1 => false,
            _ => throw new IOException($"Could not test '{normalized}'." + FormatError(result))
        };
    }

    public async Task<long> GetFileSizeAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // Reading the file through a redirect makes wc print only a count with no file name; the
        // trimmed output is split on spaces in case of padding, and NumberStyles.None rejects
        // signs and stray characters.
        var result = await RunAsync($"wc -c < {Quote(normalized)}", cancellationToken).ConfigureAwait(false);
        EnsureSuccess(result, $"read the size of '{normalized}'");
        var field = result.Output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (!long.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out var size))
        {
            throw new IOException($"The server did not report a size for '{normalized}'.");
        }

        return size;
    }

    public async Task SetPermissionsAsync(
        string path,
        int unixMode,
        CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        var mode = UnixPermissions.Format(unixMode);
        EnsureSuccess(
            await RunAsync($"chmod {mode} {Quote(normalized)}", cancellationToken).ConfigureAwait(false),
            $"change permissions on '{normalized}'");
    }

    public async Task<bool> SetModifiedTimeAsync(
        string path,
        DateTime modifiedUtc,
        CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // Formats the time for touch -t as yyyyMMddHHmm.ss, and TZ=UTC makes touch read it as UTC;
        // a value of kind Unspecified is treated as local time by ToUniversalTime before
        // conversion.
        var stamp = modifiedUtc.ToUniversalTime().ToString("yyyyMMddHHmm.ss", CultureInfo.InvariantCulture);
        var result = await RunAsync(
            $"TZ=UTC touch -t {stamp} {Quote(normalized)}",
            cancellationToken).ConfigureAwait(false);

        // A failed timestamp update is not fatal: it is logged at debug level and reported as
        // false.
        if (result.ExitCode != 0)
        {
            _logger.Debug($"SCP shell could not set the timestamp for '{path}'." + FormatError(result));
            return false;
        }

        return true;
    }

    public async Task<string?> GetChecksumAsync(
        string path,
        ChecksumAlgorithm algorithm,
        CancellationToken cancellationToken = default)
    {
        var normalized = RemotePath.Normalize(path);
        // Any algorithm value other than Sha1 or Md5 uses sha256sum.
        var utility = algorithm switch
        {
            ChecksumAlgorithm.Sha1 => "sha1sum",
            ChecksumAlgorithm.Md5 => "md5sum",
            _ => "sha256sum"
        };

        var result = await RunAsync($"{utility} {Quote(normalized)}", cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            return null;
        }

        // The *sum tools print the digest before the file name, so the first field is taken;
        // lengths 32, 40 and 64 are the hex lengths of MD5, SHA-1 and SHA-256, and any of them is
        // accepted whichever algorithm was requested.
        var hash = result.Output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

        return hash is { Length: 32 or 40 or 64 } && hash.All(Uri.IsHexDigit)
            ? hash.ToLowerInvariant()
            : null;
    }

    public Task DownloadAsync(
        string remotePath,
        string localPath,
        long resumeOffset,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException("SCP file data is transferred by the SCP client, not the shell metadata backend.");

    public Task UploadAsync(
        string localPath,
        string remotePath,
        long resumeOffset,
        IProgress<long>? progress,
        CancellationToken cancellationToken = default)
            => throw new NotSupportedException("SCP file data is transferred by the SCP client, not the shell metadata backend.");

    /// <summary>
    /// Runs each command on its own channel over the shared session; the timeout is twice the
    /// connect timeout but never below 30 seconds, so 20 gives 40 and 10 gives 30.
    /// </summary>
    private async Task<ShellCommandResult> RunAsync(string command, CancellationToken cancellationToken)
    {
        var client = EnsureConnected();
        using var sshCommand = client.CreateCommand(command);
        sshCommand.CommandTimeout = TimeSpan.FromSeconds(Math.Max(30, _connectTimeoutSeconds * 2));

        // Cancellation asks SSH.NET to cancel the running command with a 500 ms wait; errors from
        // that call are swallowed so they don't surface from the code that cancelled the token.
        using var registration = cancellationToken.Register(() =>
        {
            try { sshCommand.CancelAsync(false, 500); } catch { }
        });

        try
        {
            var output = await Task.Run(() => sshCommand.Execute(), cancellationToken).ConfigureAwait(false);
            // A missing exit status becomes -1, so every check that requires exit code 0 treats it
            // as a failure.
            return new ShellCommandResult(
                sshCommand.ExitStatus ?? -1,
                output ?? string.Empty,
                sshCommand.Error ?? string.Empty);
        }
        catch (Exception error) when (cancellationToken.IsCancellationRequested)
        {
            // Any exception thrown after the token is cancelled is reported as cancellation, with
            // the original exception kept as the inner exception.
            throw new OperationCanceledException("The remote shell command was cancelled.", error, cancellationToken);
        }
    }

    private SshClient EnsureConnected()
    {
        var client = _client;
        // A client that exists but has dropped its connection is rejected the same way as no
        // client.
        if (client is null || !client.IsConnected)
        {
            throw new InvalidOperationException("The SCP shell connection is not open.");
        }

        return client;
    }

    private void EnsureSuccess(ShellCommandResult result, string action)
    {
        if (result.ExitCode != 0)
        {
            throw new IOException($"Could not {action}." + FormatError(result));
        }
    }

    private static string FormatError(ShellCommandResult result)
    {
        // Prefers standard error and falls back to standard output; when both are empty it reports
        // the exit code instead, for example " The server returned exit code 2."
        var error = string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim();
        return error.Length == 0 ? $" The server returned exit code {result.ExitCode}." : " " + error;
    }

    /// <summary>
    /// Wraps the value in single quotes and replaces each embedded quote with '\'' so the shell
    /// treats the whole value as one literal word; for example it's becomes 'it'\''s'.
    /// </summary>
    private static string Quote(string value)
        => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    public ValueTask DisposeAsync()
    {
        Disconnect();
        return ValueTask.CompletedTask;
    }

    private readonly record struct ShellCommandResult(int ExitCode, string Output, string Error);
}
