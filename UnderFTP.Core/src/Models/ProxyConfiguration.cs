namespace UnderFTP.Core.Models;

/// <summary>
/// How a connection reaches its server: directly or through a proxy.
/// </summary>
public enum ProxyKind
{
    None,
    Socks4,
    Socks5,
    HttpConnect,
    FtpSite
}

/// <summary>
/// Proxy a connection goes through; the password is plain text and lives only as long as the
/// connection that uses it.
/// </summary>
public sealed record ProxyConfiguration(ProxyKind Kind, string Host, int Port, string? Username = null, string? Password = null)
{
    public static ProxyConfiguration Direct { get; } = new(ProxyKind.None, string.Empty, 0);

    public bool IsEnabled => Kind != ProxyKind.None && !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;

    /// <summary>Never shows the credentials, so the text is safe to log.</summary>
    public override string ToString() => IsEnabled ? $"{Kind} proxy {Host}:{Port}" : "a direct connection";
}
