/*
 * Formats a site profile and a remote path as an sftp, ftps or ftp URL, with the escaped user name
 * as the user info and each path segment escaped.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Builds a scheme URI for a site profile.</summary>
public static class RemoteUrl {
    /// <summary>Returns a URI for the site profile and normalized remote path.</summary>
    public static string ForSite(SiteProfile site, string remotePath) {
        ArgumentNullException.ThrowIfNull(site);
        if (string.IsNullOrWhiteSpace(site.Host)) {
            throw new InvalidOperationException("The site has no host name.");
        }

        string scheme;
        switch (site.Protocol) {
            case ProtocolKind.Sftp:
                scheme = "sftp";
                break;
            case ProtocolKind.Ftps:
            case ProtocolKind.FtpsImplicit:
                scheme = "ftps";
                break;
            default:
                scheme = "ftp";
                break;
        }

        // The port is left out when it matches the scheme's default; implicit FTPS uses 990, so an
        // Sftp site on 22 gives no port, while one on 2222 gives ":2222".
        int defaultPort = scheme switch {
            "sftp" => 22,
            "ftp" => 21,
            "ftps" => site.Protocol == ProtocolKind.FtpsImplicit ? 990 : 21,
            _ => 21
        };
        // A zero or negative port is also left out.
        string port = site.Port == defaultPort || site.Port <= 0 ? string.Empty : $":{site.Port}";
        string userInfo = string.IsNullOrWhiteSpace(site.Username)
            ? string.Empty
            : Uri.EscapeDataString(site.Username) + "@";
        string normalized = RemotePath.Normalize(remotePath);
        // Escaping each segment separately keeps the slashes as separators: "/my file" becomes
        // "/my%20file".
        string escapedPath = string.Join("/", normalized.Split('/').Select(Uri.EscapeDataString));
        if (escapedPath.Length == 0) {
            escapedPath = "/";
        }

        return $"{scheme}://{userInfo}{site.Host}{port}{escapedPath}";
    }
}
