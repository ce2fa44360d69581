/*
 * Runs each protocol's remote file system, as made by the factory in TestServers, against the live
 * FTP, FTPS and SSH servers started for the tests. The servers serve the same disk the tests run
 * on. Tests therefore prepare and check remote files with plain System.IO calls on RemoteFolder
 * and compare them with what the file system reports. xUnit builds a new instance per test, so
 * each test gets its own TestServers, with its own database, trust store, settings and remote
 * folder, all removed on disposal. Some tests start OpenSSH helpers as child processes and kill
 * the long-running ones in finally blocks.
 */
using System.Diagnostics;
using System.Text;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using UnderFTP.Core.Services;

namespace UnderFTP.Tests.Protocols;

/// <summary>Each protocol's file system, as the factory creates it, against the test servers.</summary>
public sealed class RemoteFileSystemTests : IDisposable
{
    private readonly TestServers _servers = new();

    public void Dispose() => _servers.Dispose();

    /// <summary>
    /// FTP, explicit FTPS, SFTP and SCP; each theory using this data runs once per kind.
    /// </summary>
    public static TheoryData<ProtocolKind> Protocols => new() { ProtocolKind.Ftp, ProtocolKind.FtpsExplicit, ProtocolKind.Sftp, ProtocolKind.Scp };

    [Theory, MemberData(nameof(Protocols))]
    public async Task Connects_and_lists_a_folder(ProtocolKind protocol)
    {
        // Written straight to the local disk, where the remote folder lives.
        File.WriteAllText(Path.Combine(_servers.RemoteFolder, "a.txt"), "abc");
        Directory.CreateDirectory(Path.Combine(_servers.RemoteFolder, "sub"));
        await using var fs = await _servers.ConnectAsync(TestServers.Site(protocol));

        Assert.True(fs.IsConnected);
        var entries = await fs.ListAsync(_servers.RemoteFolder);
        // Directory sizes are replaced by 0 so that only file sizes are compared, and names are
        // sorted so the listing's own order does not matter.
        Assert.Equal([("a.txt", false, 3L), ("sub", true, 0L)],
            entries.OrderBy(e => e.Name).Select(e => (e.Name, e.IsDirectory, e.IsDirectory ? 0 : e.Size)));
        // FullPath is the listed folder and the name joined by a slash.
        Assert.Equal(_servers.RemoteFolder + "/a.txt", entries.Single(e => e.Name == "a.txt").FullPath);
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task Makes_renames_and_deletes_folders_and_files(ProtocolKind protocol)
    {
        await using var fs = await _servers.ConnectAsync(TestServers.Site(protocol));
        var folder = _servers.RemoteFolder + "/new";

        await fs.CreateDirectoryAsync(folder);
        var created = (await fs.GetEntryAsync(folder))!;
        Assert.True(created.IsDirectory);
        // A null Modified passes through the fallback; only a reported DateTime.MinValue fails.
        Assert.NotEqual(DateTime.MinValue, created.Modified ?? DateTime.UtcNow);
        // A missing entry comes back as null, not as an exception.
        Assert.Null(await fs.GetEntryAsync(folder + "/missing.txt"));
        await fs.CreateFileAsync(folder + "/empty.txt");
        await fs.RenameAsync(folder + "/empty.txt", folder + "/renamed.txt");
        Assert.False(await fs.ExistsAsync(folder + "/empty.txt"));
        Assert.True(await fs.ExistsAsync(folder + "/renamed.txt"));

        await fs.DeleteFileAsync(folder + "/renamed.txt");
        await fs.DeleteDirectoryAsync(folder);
        // Checked on the local disk, so the deletion is proven outside the file system under test.
        Assert.False(Directory.Exists(Path.Combine(_servers.RemoteFolder, "new")));
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task Uploads_and_downloads_with_progress(ProtocolKind protocol)
    {
        // 300,000 random bytes, so any dropped, repeated or altered chunk shows up in the byte
        // comparison.
        var data = RandomBytes(300_000);
        var local = _servers.Folder.File("up.bin");
        File.WriteAllBytes(local, data);
        await using var fs = await _servers.ConnectAsync(TestServers.Site(protocol));

        var uploaded = new ProgressLog();
        await fs.UploadAsync(local, _servers.RemoteFolder + "/up.bin", 0, uploaded);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_servers.RemoteFolder, "up.bin")));
        Assert.Equal(data.Length, await fs.GetFileSizeAsync(_servers.RemoteFolder + "/up.bin"));

        var downloaded = new ProgressLog();
        var back = _servers.Folder.File("down.bin");
        await fs.DownloadAsync(_servers.RemoteFolder + "/up.bin", back, 0, downloaded);
        Assert.Equal(data, File.ReadAllBytes(back));
        // The last progress report equals the file length, 300,000, in both directions.
        Assert.Equal(data.Length, uploaded.Last);
        Assert.Equal(data.Length, downloaded.Last);
        // Downloading a missing file fails with some exception, and the earlier download at the
        // same local path must be left intact.
        await Assert.ThrowsAnyAsync<Exception>(() => fs.DownloadAsync(_servers.RemoteFolder + "/missing.bin", back, 0, null));
        Assert.Equal(data, File.ReadAllBytes(back));
    }

    [Theory, MemberData(nameof(Protocols))]
    public async Task Changes_permissions(ProtocolKind protocol)
    {
        var file = Path.Combine(_servers.RemoteFolder, "mode.txt");
        await using var fs = await _servers.ConnectAsync(TestServers.Site(protocol));
        await fs.CreateFileAsync(_servers.RemoteFolder + "/mode.txt");

        // Octal 640 is 416: owner may read and write, group may read, others get nothing.
        await fs.SetPermissionsAsync(_servers.RemoteFolder + "/mode.txt", Convert.ToInt32("640", 8));

        Assert.Equal((UnixFileMode)Convert.ToInt32("640", 8), File.GetUnixFileMode(file));
        // Single() works because mode.txt is the only entry in the folder.
        Assert.Equal(Convert.ToInt32("640", 8), (await fs.ListAsync(_servers.RemoteFolder)).Single().UnixMode);
    }

    [Theory]
    [InlineData(ProtocolKind.Ftp)]
    [InlineData(ProtocolKind.Sftp)]
    [InlineData(ProtocolKind.Scp)]
    public async Task A_wrong_password_is_an_authentication_error(ProtocolKind protocol)
    {
        var site = TestServers.Site(protocol);
        site.ProtectedPassword = "wrong";
        // Created without connecting, so the connect call itself can be checked; PlainCredentials
        // hands "wrong" to the server unchanged.
        await using var fs = _servers.Factory.Create(site);

        await Assert.ThrowsAsync<RemoteAuthenticationException>(() => fs.ConnectAsync());
        // A failed login leaves the file system disconnected.
        Assert.False(fs.IsConnected);
    }

    [Fact]
    public async Task Logs_in_with_a_private_key_and_with_keyboard_interactive()
    {
        // The password is cleared, so only the key file can log in.
        var keySite = TestServers.Site(ProtocolKind.Sftp);
        (keySite.AuthMethod, keySite.PrivateKeyPath, keySite.ProtectedPassword) = (AuthenticationMethod.PrivateKey, TestServers.KeyPath, null);
        await using (var fs = await _servers.ConnectAsync(keySite)) Assert.True(fs.IsConnected);

        // The saved password is wrong, so only the prompt's answers can log in.
        var interactiveSite = TestServers.Site(ProtocolKind.Sftp);
        (interactiveSite.AuthMethod, interactiveSite.ProtectedPassword) = (AuthenticationMethod.KeyboardInteractive, "wrong");
        // The prompt answers each round with the real password.
        _servers.Prompt.Answers = [TestServers.Password];
        await using (var fs = await _servers.ConnectAsync(interactiveSite)) Assert.True(fs.IsConnected);
        // A null answer list means Cancel, so the same site now fails to authenticate.
        _servers.Prompt.Answers = null;
        await Assert.ThrowsAsync<RemoteAuthenticationException>(() => _servers.ConnectAsync(interactiveSite));

        // A key path that does not exist surfaces as FileNotFoundException.
        keySite.PrivateKeyPath = _servers.Folder.File("missing_key");
        await Assert.ThrowsAsync<FileNotFoundException>(() => _servers.ConnectAsync(keySite));
    }

    [Fact]
    public async Task Logs_in_with_the_keys_of_an_openssh_agent()
    {
        var socket = _servers.Folder.File("agent.sock");
        // -D keeps the agent in the foreground so it can be killed afterwards, and -a puts its
        // socket at a path inside the test's own folder.
        var agent = Process.Start("ssh-agent", ["-D", "-a", socket]);
        try
        {
            // Waits up to 50 × 100 ms = 5 s for the agent to create its socket.
            for (var i = 0; i < 50 && !File.Exists(socket); i++) await Task.Delay(100);
            // ssh-add is given the socket only through its own environment.
            var add = new ProcessStartInfo("ssh-add", [TestServers.KeyPath]) { Environment = { ["SSH_AUTH_SOCK"] = socket } };
            Process.Start(add)!.WaitForExit();
            // Set for the whole process so the connection below can reach the agent; cleared again
            // in finally.
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket);

            var site = TestServers.Site(ProtocolKind.Sftp);
            (site.AuthMethod, site.ProtectedPassword) = (AuthenticationMethod.Agent, null);
            await using var fs = await _servers.ConnectAsync(site);
            Assert.True(fs.IsConnected);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", null);
            agent.Kill();
        }
    }

    [Fact]
    public async Task A_site_set_to_socks5_goes_through_the_socks_proxy_of_the_settings()
    {
        // Binding port 0 lets the system pick a free port; the listener is stopped at once so the
        // proxy can take that port later.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // These are the settings the factory was built with, so a site set to Socks5 picks up this
        // host and port.
        var settings = await _servers.Settings.LoadAsync();
        (settings.ProxyHost, settings.ProxyPort) = (TestServers.Host, port);
        await _servers.Settings.SaveAsync(settings);
        var site = TestServers.Site(ProtocolKind.Sftp);
        site.ProxyKind = ProxyKind.Socks5;

        // With no proxy listening yet the site cannot connect; OpenSSH's dynamic forwarding then
        // serves as the SOCKS5 proxy.
        await Assert.ThrowsAnyAsync<Exception>(() => _servers.ConnectAsync(site));
        // -N runs no remote command and -D opens a SOCKS proxy on the chosen port; BatchMode stops
        // all prompts, and the host-key options accept the server's key without writing a
        // known-hosts file.
        var proxy = Process.Start("ssh", ["-N", "-D", $"{TestServers.Host}:{port}", "-i", TestServers.KeyPath, "-p", site.Port.ToString(),
            "-o", "BatchMode=yes", "-o", "StrictHostKeyChecking=no", "-o", "UserKnownHostsFile=/dev/null", $"{TestServers.User}@{TestServers.Host}"]);
        try
        {
            // Polls up to 100 × 100 ms = 10 s until the proxy port accepts connections.
            for (var i = 0; i < 100 && !await ListensAsync(port); i++) await Task.Delay(100);
            await using var fs = await _servers.ConnectAsync(site);
            Assert.True(fs.IsConnected);
        }
        finally
        {
            proxy.Kill();
        }
    }

    /// <summary>
    /// True once a plain TCP connection to the port succeeds; a refused connection gives false.
    /// </summary>
    private static async Task<bool> ListensAsync(int port)
    {
        using var client = new System.Net.Sockets.TcpClient();
        try { await client.ConnectAsync(TestServers.Host, port); return true; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    [Fact]
    public async Task An_untrusted_ftps_certificate_is_refused_and_a_trusted_one_is_pinned()
    {
        var site = TestServers.Site(ProtocolKind.FtpsExplicit);
        // A refused certificate fails the connection and leaves nothing pinned.
        _servers.Policy.Answer = false;
        await Assert.ThrowsAnyAsync<Exception>(() => _servers.ConnectAsync(site));
        Assert.Null(await _servers.TrustStore.FindCertificateAsync(site.Host, site.Port));

        _servers.Policy.Answer = true;
        await using (var fs = await _servers.ConnectAsync(site)) Assert.True(fs.IsConnected);
        var pinned = await _servers.TrustStore.FindCertificateAsync(site.Host, site.Port);
        // The pin holds the thumbprint last shown to the policy.
        Assert.Equal(_servers.Policy.Certificates[^1].ThumbprintSha256, pinned!.ThumbprintSha256);

        _servers.Policy.Answer = false;
        // With the certificate pinned, the connection succeeds even though the policy would
        // refuse, and the count stays at 2: one refused ask, one accepted ask, none for this
        // connection.
        await using (var fs = await _servers.ConnectAsync(site)) Assert.True(fs.IsConnected);
        Assert.Equal(2, _servers.Policy.Certificates.Count);
    }

    [Fact]
    public async Task Ssh_host_keys_are_asked_for_when_unknown_or_changed_and_not_when_known()
    {
        var site = TestServers.Site(ProtocolKind.Sftp);
        await using (var fs = await _servers.ConnectAsync(site)) Assert.True(fs.IsConnected);
        var first = Assert.Single(_servers.Policy.HostKeys);
        // For an unknown host, the question carries no stored fingerprint.
        Assert.Null(first.StoredFingerprintSha256);

        _servers.Policy.Answer = false;
        // The policy would refuse, yet the now known key connects without a new question.
        await using (var fs = await _servers.ConnectAsync(site)) Assert.True(fs.IsConnected);
        Assert.Single(_servers.Policy.HostKeys);

        // Pinning a different fingerprint for the same endpoint makes the server's real key look
        // changed.
        await _servers.TrustStore.SaveSshHostAsync(new KnownSshHost { Host = site.Host, Port = site.Port, KeyType = first.KeyType, FingerprintSha256 = "changed" });
        await Assert.ThrowsAnyAsync<Exception>(() => _servers.ConnectAsync(site));
        // The question carries the stored fingerprint, and the refusal leaves the pin as it was.
        Assert.Equal("changed", _servers.Policy.HostKeys[^1].StoredFingerprintSha256);
        Assert.Equal("changed", (await _servers.TrustStore.FindSshHostAsync(site.Host, site.Port))!.FingerprintSha256);
    }

    [Fact]
    public async Task Terminal_runs_a_command_is_interrupted_and_ends_on_exit()
    {
        await using var terminal = _servers.Factory.CreateTerminal(TestServers.Site(ProtocolKind.Sftp));
        var output = new StringBuilder();
        var closed = new TaskCompletionSource();
        // Output may arrive on another thread, so appends here and reads in WaitForAsync share the
        // lock on the builder.
        terminal.OutputReceived += (_, e) => { lock (output) output.Append(e.Text); };
        terminal.Closed += (_, _) => closed.TrySetResult();
        await terminal.ConnectAsync();

        // The shell computes 42, so the echoed command line, which shows $((6*7)), cannot match
        // sum-42 by itself; \r acts as Enter.
        await terminal.SendAsync("echo sum-$((6*7))\r");
        await WaitForAsync(output, "sum-42");
        await terminal.SendAsync("sleep 60; echo slept-$((2+3))\r");
        await Task.Delay(300);
        await terminal.SendAsync("\u0003");
        await terminal.SendAsync("echo after-$((1+1))\r");
        await WaitForAsync(output, "after-2");
        // The interrupted command never printed its line.
        Assert.DoesNotContain("slept-5", output.ToString());
        // \303 and \251 are the two UTF-8 bytes of é, sent half a second apart, so decoding must
        // join a character split across output chunks.
        await terminal.SendAsync("printf 'x\\303'; sleep 0.5; printf '\\251y\\n'\r");
        await WaitForAsync(output, "xéy");

        await terminal.SendAsync("exit\r");
        // Waits at most 10 s for the Closed event after the shell exits.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(terminal.IsConnected);

        // Asking for a terminal for an FTP site throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _servers.Factory.CreateTerminal(TestServers.Site(ProtocolKind.Ftp)));
    }

    [Fact]
    public async Task Copies_between_two_ftp_servers_directly()
    {
        var data = RandomBytes(200_000);
        File.WriteAllBytes(Path.Combine(_servers.RemoteFolder, "fxp.bin"), data);
        await using var source = await _servers.ConnectAsync(TestServers.Site(ProtocolKind.Ftp));
        // The target is a second FTP server, reached through its own port variable.
        await using var target = await _servers.ConnectAsync(TestServers.Site(ProtocolKind.Ftp, "UNDERFTP_TEST_FTP2_PORT"));
        var fxp = Assert.IsAssignableFrom<IFxpSourceFileSystem>(source);
        Assert.True(fxp.CanFxpTo(target));
        // A file system is never its own FXP target.
        Assert.False(fxp.CanFxpTo(source));

        // The copy folder does not exist beforehand, yet the file must land in it.
        await fxp.TransferFileFxpAsync(_servers.RemoteFolder + "/fxp.bin", target, _servers.RemoteFolder + "/copy/fxp.bin", 0, true, new ProgressLog());

        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_servers.RemoteFolder, "copy", "fxp.bin")));
        // A target path carrying CR LF and a further FTP command must be rejected with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => fxp.TransferFileFxpAsync(
            _servers.RemoteFolder + "/fxp.bin", target, _servers.RemoteFolder + "/x\r\nDELE fxp.bin", 0, false, null));
    }

    internal static byte[] RandomBytes(int length) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(length);

    private static async Task WaitForAsync(StringBuilder output, string text)
    {
        // Polls up to 100 × 100 ms = 10 s, then fails, showing everything received so far.
        for (var i = 0; i < 100; i++)
        {
            lock (output) if (output.ToString().Contains(text)) return;
            await Task.Delay(100);
        }
        Assert.Fail($"'{text}' did not arrive; output was: {output}");
    }
}

/// <summary>Keeps the last reported byte count; reports arrive synchronously.</summary>
public sealed class ProgressLog : IProgress<long>
{
    /// <summary>
    /// Stays at -1 until the first report, so a transfer that never reports fails the length
    /// checks.
    /// </summary>
    public long Last { get; private set; } = -1;
    public int Count { get; private set; }
    public void Report(long value) { Last = value; Count++; }
}
