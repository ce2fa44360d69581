namespace UnderFTP.Core.Models;

public sealed class SiteProfile
{
    /// <summary>
    /// Settable, unlike Bookmark.Id, so a loaded profile can keep its stored identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string GroupName { get; set; } = "Sites";

    public ProtocolKind Protocol { get; set; } = ProtocolKind.Ftp;

    public string Host { get; set; } = string.Empty;

    public int Port { get; set; } = 21;

    public string Username { get; set; } = string.Empty;

    public AuthenticationMethod AuthMethod { get; set; }

    /// <summary>
    /// Stored in protected form only; WithoutSecrets clears this and the key passphrase.
    /// </summary>
    public string? ProtectedPassword { get; set; }

    public string? PrivateKeyPath { get; set; }

    public string? ProtectedKeyPassphrase { get; set; }

    public string InitialRemotePath { get; set; } = "/";

    public bool Passive { get; set; } = true;

    public bool ValidateCertificate { get; set; } = true;

    public string Notes { get; set; } = string.Empty;

    public bool IsFavorite { get; set; }

    public DateTime? LastConnectedUtc { get; set; }

    public int ConnectCount { get; set; }

    public string ColorHex { get; set; } = string.Empty;

    public string IconGlyph { get; set; } = string.Empty;

    public bool IsPinned { get; set; }

    public string LocalStartPath { get; set; } = string.Empty;

    public string EncodingName { get; set; } = "UTF-8";

    /// <summary>Seconds; 0 uses application default.</summary>
    public int ConnectTimeoutSeconds { get; set; }

    /// <summary>NOOP interval in seconds; 0 uses application default.</summary>
    public int KeepAliveSeconds { get; set; }

    /// <summary>Per-site concurrency when transferring this site; 0 uses the application default.</summary>
    public int MaxConcurrentTransfers { get; set; }

    /// <summary>Per-site bandwidth limit in KB/s applied to this site's transfers; 0 = unlimited.</summary>
    public int BandwidthLimitKBps { get; set; }

    /// <summary>Default conflict policy for this site's transfers.</summary>
    public ConflictPolicy DefaultConflictPolicy { get; set; }

    /// <summary>Verify transfers for this site; null falls back to the global setting.</summary>
    public bool? VerifyTransfers { get; set; }

    public string SkipPatterns { get; set; } = string.Empty;

    /// <summary>None uses the proxy from the application settings.</summary>
    public ProxyKind ProxyKind { get; set; }

    public string ProxyHost { get; set; } = string.Empty;

    public int ProxyPort { get; set; } = 1080;

    public string ProxyUsername { get; set; } = string.Empty;

    public string? ProtectedProxyPassword { get; set; }

    /// <summary>PKCS#12 file offered to FTPS servers that ask for a client certificate.</summary>
    public string ClientCertificatePath { get; set; } = string.Empty;

    public string? ProtectedClientCertificatePassword { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Ports 21 and 22 are hidden whatever the protocol, so an SFTP site on 21 also shows just the
    /// host; implicit FTPS on 990 shows "host:990".
    /// </summary>
    public string Endpoint => Port is 21 or 22 ? Host : $"{Host}:{Port}";

    public string DisplayTarget => $"{Protocol.ShortName()} · {Endpoint}";

    /// <summary>
    /// Shallow copy; every field is a value type or string, so editing the clone leaves the
    /// original unchanged.
    /// </summary>
    public SiteProfile Clone() => (SiteProfile)MemberwiseClone();

    /// <summary>
    /// Returns a copy with the protected password and key passphrase cleared, for export or
    /// display; the original keeps both.
    /// </summary>
    public SiteProfile WithoutSecrets()
    {
        var clone = Clone();
        clone.ProtectedPassword = null;
        clone.ProtectedKeyPassphrase = null;
        clone.ProtectedProxyPassword = null;
        clone.ProtectedClientCertificatePassword = null;
        return clone;
    }

    public override string ToString() => $"{Name} ({DisplayTarget})";
}
