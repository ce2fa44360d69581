/*
 * Holds the application-wide preferences as one mutable object, with defaults set by the property
 * initializers. It covers layout, transfer behaviour (concurrency, timeouts, retries,
 * verification, conflict policy, bandwidth), editing, temp storage and proxy settings. Several of
 * these also exist on SiteProfile, where a zero or None value there falls back to the value here.
 * Clone gives a separate copy that can be edited and then kept or discarded.
 */
namespace UnderFTP.Core.Models;

public sealed class AppSettings
{
    public ThemePreference Theme { get; set; }

    /// <summary>
    /// Default of two parallel transfers. A site's own MaxConcurrentTransfers replaces this only
    /// when that site value is non-zero.
    /// </summary>
    public int MaxConcurrentTransfers { get; set; } = 2;

    public string DefaultLocalPath { get; set; } = string.Empty;

    public bool ShowHiddenFiles { get; set; }

    public bool SidebarCollapsed { get; set; }

    public bool TransfersCollapsed { get; set; }

    public string LastSiteGroup { get; set; } = string.Empty;

    public double SidebarWidth { get; set; } = 240;

    public bool Use24HourClock { get; set; } = true;

    public bool ConfirmOverwrite { get; set; } = true;

    /// <summary>
    /// Like the other timing settings here, this is in seconds. A site's ConnectTimeoutSeconds of 0
    /// falls back to this value.
    /// </summary>
    public int ConnectTimeoutSeconds { get; set; } = 20;

    public int MaxRetries { get; set; } = 3;

    public int RetryDelaySeconds { get; set; } = 3;

    public int StallTimeoutSeconds { get; set; } = 90;

    /// <summary>
    /// Defaults to 0. SiteProfile also keeps a per-site KB/s limit of its own.
    /// </summary>
    public int BandwidthLimitKBps { get; set; }

    public bool VerifyTransfers { get; set; } = true;

    public bool VerifyWithChecksum { get; set; }

    public bool UseTempUploads { get; set; } = true;

    public ConflictPolicy DefaultConflictPolicy { get; set; }

    public bool AutoStartQueue { get; set; } = true;

    public int KeepAliveSeconds { get; set; } = 30;

    public bool WarnOnPlainFtp { get; set; } = true;

    public int HistoryLimit { get; set; } = 2000;

    public bool NotifyOnCompletion { get; set; } = true;

    public int MaxRelaySizeMB { get; set; }

    public bool AllowDirectFxp { get; set; } = true;

    public string DefaultEditor { get; set; } = string.Empty;

    public bool BackupEditedFiles { get; set; } = true;

    public bool AutoUploadEditedFiles { get; set; }

    /// <summary>Directory for relay staging and temporary downloads. Empty uses the user temp location.</summary>
    public string TempDirectory { get; set; } = string.Empty;

    /// <summary>Proxy for sites that set none of their own.</summary>
    public ProxyKind DefaultProxyKind { get; set; }

    public string ProxyHost { get; set; } = string.Empty;

    /// <summary>
    /// 1080 is the common SOCKS port and matches SiteProfile.ProxyPort's default.
    /// </summary>
    public int ProxyPort { get; set; } = 1080;

    public string ProxyUsername { get; set; } = string.Empty;

    public string? ProtectedProxyPassword { get; set; }

    public bool CheckForUpdatesOnStartup { get; set; }

    /// <summary>
    /// MemberwiseClone copies each property's current value, so assigning a property on the clone
    /// leaves the original unchanged.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
