/*
 * Maps ProtocolKind values to display labels, short labels, standard ports and capability flags,
 * so callers don't need their own protocol switches.
 */
namespace UnderFTP.Core.Models;

public static class ProtocolKindExtensions
{
    /// <summary>
    /// An unlisted value falls back to its enum name.
    /// </summary>
    public static string DisplayName(this ProtocolKind protocol) =>
        protocol switch
        {
            ProtocolKind.Ftp => "FTP",
            ProtocolKind.FtpsExplicit => "FTPS (explicit)",
            ProtocolKind.FtpsImplicit => "FTPS (implicit)",
            ProtocolKind.Sftp => "SFTP",
            ProtocolKind.Scp => "SCP",
            _ => protocol.ToString()
        };

    /// <summary>
    /// Both FTPS variants collapse to "FTPS". SiteProfile.DisplayTarget uses this label.
    /// </summary>
    public static string ShortName(this ProtocolKind protocol) =>
        protocol switch
        {
            ProtocolKind.Ftp => "FTP",
            ProtocolKind.FtpsExplicit => "FTPS",
            ProtocolKind.FtpsImplicit => "FTPS",
            ProtocolKind.Sftp => "SFTP",
            ProtocolKind.Scp => "SCP",
            _ => protocol.ToString()
        };

    /// <summary>
    /// Implicit FTPS uses 990 because TLS starts as soon as the connection opens. Explicit FTPS
    /// shares port 21 with plain FTP. Unlisted values also get 21.
    /// </summary>
    public static int DefaultPort(this ProtocolKind protocol) =>
        protocol switch
        {
            ProtocolKind.Ftp => 21,
            ProtocolKind.FtpsExplicit => 21,
            ProtocolKind.FtpsImplicit => 990,
            ProtocolKind.Sftp => 22,
            ProtocolKind.Scp => 22,
            _ => 21
        };

    /// <summary>
    /// Defined by exclusion, so any value other than Ftp counts as secure, including values not
    /// listed above.
    /// </summary>
    public static bool IsSecure(this ProtocolKind protocol) => protocol != ProtocolKind.Ftp;

    /// <summary>SFTP and SCP run over SSH and so offer key logins and a terminal.</summary>
    public static bool UsesSsh(this ProtocolKind protocol) => protocol is ProtocolKind.Sftp or ProtocolKind.Scp;
}
