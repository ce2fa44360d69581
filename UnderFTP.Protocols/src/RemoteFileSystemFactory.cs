/*
 * Turns a saved site profile into a protocol adapter or an SSH terminal. It first decrypts the
 * stored secrets through the credential store, then takes timeouts and proxy details from the site
 * or, where the site leaves them unset, from the current settings. Create and CreateTerminal
 * follow the same order: credentials, timeouts, proxy, then construction. A secret that cannot be
 * decrypted therefore fails with an InvalidOperationException before anything is built. Settings
 * are optional; without them the timeouts fall back to 20 and 30 seconds, and a site set to no
 * proxy or SOCKS5 connects directly.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Protocols;

/// <summary>
/// Creates protocol adapters for saved site profiles and decrypts their stored credentials.
/// </summary>
public sealed class RemoteFileSystemFactory : IRemoteFileSystemFactory, ISshTerminalFactory
{
    /// <summary>
    /// Decrypts the protected password, key passphrase, proxy passwords and client certificate
    /// password held in profiles and settings.
    /// </summary>
    private readonly ICredentialStore _vault;
    private readonly ITrustStore _trustStore;
    private readonly IHostTrustPolicy _trustPolicy;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Optional; when null, ResolveTimeouts uses 20 seconds for connect and 30 for keep-alive, and
    /// ResolveProxy returns a direct connection for sites set to no proxy or SOCKS5.
    /// </summary>
    private readonly ISettingsService? _settings;
    /// <summary>
    /// Passed unchanged to the SFTP and SCP adapters and to the terminal, and may be null.
    /// </summary>
    private readonly ISshKeyboardInteractivePrompt? _interactivePrompt;

    public RemoteFileSystemFactory(
        ICredentialStore vault,
        ITrustStore trustStore,
        IHostTrustPolicy trustPolicy,
        IAppLogger logger,
        ISettingsService? settings = null,
        ISshKeyboardInteractivePrompt? interactivePrompt = null)
    {
        _interactivePrompt = interactivePrompt;
        _vault = vault;
        _trustStore = trustStore;
        _trustPolicy = trustPolicy;
        _logger = logger;
        _settings = settings;
    }

    /// <inheritdoc />
    public IRemoteFileSystem Create(SiteProfile site)
    {
        // Decrypting first means a bad saved secret throws before any adapter is constructed.
        var (password, keyPassphrase) = ResolveCredentials(site);
        var (connectTimeout, keepAlive) = ResolveTimeouts(site);

        // Resolved for every protocol, so the SFTP, SCP and FTP adapters all receive the same
        // proxy decision.
        var proxy = ResolveProxy(site);

        // Every protocol other than SFTP and SCP goes to the FTP adapter, so FTP and FTPS share
        // one path; only the FTP adapter receives the site's encoding name and client certificate.
        return site.Protocol switch
        {
            ProtocolKind.Sftp => new SftpRemoteFileSystem(
                site, password, keyPassphrase, _trustStore, _trustPolicy, _logger,
                connectTimeout, keepAlive, _interactivePrompt, proxy),
            ProtocolKind.Scp => new ScpRemoteFileSystem(
                site, password, keyPassphrase, _trustStore, _trustPolicy, _logger,
                connectTimeout, keepAlive, _interactivePrompt, proxy),
            _ => new FtpRemoteFileSystem(
                site, password, _trustStore, _trustPolicy, _logger, connectTimeout,
                keepAlive, site.EncodingName, proxy, Unprotect(site.ProtectedClientCertificatePassword, site, "client certificate password")),
        };
    }

    /// <inheritdoc />
    public ISshTerminal CreateTerminal(SiteProfile site)
    {
        // A non-SSH site fails here, before any secret is decrypted.
        if (!site.Protocol.UsesSsh())
        {
            throw new InvalidOperationException(
                "An interactive terminal is only available for SFTP and SCP sites. FTP and FTPS do not provide a shell.");
        }

        var (password, keyPassphrase) = ResolveCredentials(site);
        var (connectTimeout, keepAlive) = ResolveTimeouts(site);

        return new SshTerminal(
            site, password, keyPassphrase, _trustStore, _trustPolicy, _logger,
            connectTimeout, keepAlive, _interactivePrompt, ResolveProxy(site));
    }

    /// <summary>
    /// The site's own proxy wins; a site set to no proxy uses the default proxy from the settings,
    /// and a site set to SOCKS5, which has no proxy host of its own, the SOCKS proxy set there.
    /// </summary>
    private ProxyConfiguration ResolveProxy(SiteProfile site)
    {
        // Any explicit proxy other than SOCKS5, such as SOCKS4 or HTTP CONNECT, uses the site's
        // own host, port, user and decrypted password; a missing host becomes an empty string.
        if (site.ProxyKind is not (ProxyKind.None or ProxyKind.Socks5))
        {
            return new ProxyConfiguration(site.ProxyKind, site.ProxyHost ?? string.Empty, site.ProxyPort,
                site.ProxyUsername, Unprotect(site.ProtectedProxyPassword, site, "proxy password"));
        }

        var settings = _settings?.Current;
        // Example: a site set to SOCKS5 keeps that kind and takes host, port and user from
        // settings. A site set to none with a settings default of HttpConnect gets the HTTP proxy
        // from settings. No settings, or a resolved kind of none, gives Direct.
        var kind = site.ProxyKind == ProxyKind.Socks5 ? ProxyKind.Socks5 : settings?.DefaultProxyKind ?? ProxyKind.None;
        return settings is null || kind == ProxyKind.None
            ? ProxyConfiguration.Direct
            : new ProxyConfiguration(kind, settings.ProxyHost ?? string.Empty, settings.ProxyPort,
                settings.ProxyUsername, settings.ProtectedProxyPassword is { Length: > 0 } secret ? _vault.Unprotect(secret) : null);
    }

    /// <summary>
    /// Returns null for a null or empty value without calling the vault. Any vault failure is
    /// rewrapped with the site name and the kind of secret given in what, keeping the original as
    /// the inner exception.
    /// </summary>
    private string? Unprotect(string? protectedValue, SiteProfile site, string what)
    {
        try
        {
            return string.IsNullOrEmpty(protectedValue) ? null : _vault.Unprotect(protectedValue);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"The saved {what} for '{site.Name}' could not be read.", ex);
        }
    }

    /// <summary>
    /// The password falls back to an empty string and the passphrase to null when nothing is saved.
    /// Either decryption failure becomes an InvalidOperationException that names the site.
    /// </summary>
    private (string Password, string? KeyPassphrase) ResolveCredentials(SiteProfile site)
    {
        var password = string.Empty;
        if (!string.IsNullOrEmpty(site.ProtectedPassword))
        {
            try
            {
                // A null result from the vault is also treated as no password.
                password = _vault.Unprotect(site.ProtectedPassword) ?? string.Empty;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"The saved password for '{site.Name}' could not be read. Edit the site and enter the password again.", ex);
            }
        }

        string? keyPassphrase = null;
        if (!string.IsNullOrEmpty(site.ProtectedKeyPassphrase))
        {
            try
            {
                keyPassphrase = _vault.Unprotect(site.ProtectedKeyPassphrase);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"The saved private key passphrase for '{site.Name}' could not be read.", ex);
            }
        }

        return (password, keyPassphrase);
    }

    /// <summary>
    /// Example: a site ConnectTimeoutSeconds of 0 with settings at 15 gives 15; with no settings it
    /// gives 20.
    /// </summary>
    private (int ConnectTimeout, int KeepAlive) ResolveTimeouts(SiteProfile site)
    {
        var settings = _settings?.Current;
        var connectTimeout = site.ConnectTimeoutSeconds > 0
            ? site.ConnectTimeoutSeconds
            : settings?.ConnectTimeoutSeconds ?? 20;
        // This uses != 0 rather than > 0, so a negative site value is kept as set, and
        // SftpRemoteFileSystem maps a negative value to 0. Only exactly 0 defers to settings, and
        // then to 30.
        var keepAlive = site.KeepAliveSeconds != 0
            ? site.KeepAliveSeconds
            : settings?.KeepAliveSeconds ?? 30;
        return (connectTimeout, keepAlive);
    }
}
