/*
 * Builds a shareable URI from a site profile and a remote path: it maps the protocol to a scheme,
 * omits the port when it equals that scheme's default, and percent-encodes the username and each
 * path segment.
 */
using System.Linq;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>
/// Renders a site and the current remote path into a URI.
/// </summary>
/// <remarks>
/// Format: <c>{scheme}://[user@]host[:port]/path</c>. Only a non-default port is embedded.
/// Username and path segments are percent-encoded so unusual chars (<c>@</c>, <c>:</c>, <c>/</c>)
/// inside a real account name cannot break the URI.
/// </remarks>
public static class RemoteUrl
{
    public static string ForSite(SiteProfile site, string remotePath)
    {
        ArgumentNullException.ThrowIfNull(site);
        if (string.IsNullOrWhiteSpace(site.Host))
        {
            throw new InvalidOperationException("The site has no host name.");
        }

        // Any protocol not listed falls back to 'ftp'.
        var scheme = site.Protocol switch
        {
            ProtocolKind.Sftp => "sftp",
            ProtocolKind.Scp => "scp",
            ProtocolKind.FtpsExplicit or ProtocolKind.FtpsImplicit => "ftps",
            _ => "ftp",
        };

        // Default port per scheme — only write the port when the site overrides it. The implicit-TLS
        // FTPS port is 990.
        var defaultPort = scheme switch
        {
            "sftp" or "scp" => 22,
            "ftp" => 21,
            "ftps" => site.Protocol switch
            {
                ProtocolKind.FtpsImplicit => 990,
                _ => 21,
            },
            _ => 21,
        };
        var portPart = site.Port == defaultPort || site.Port <= 0 ? string.Empty : $":{site.Port}";

        var userInfo = string.IsNullOrWhiteSpace(site.Username)
            ? string.Empty
            : Uri.EscapeDataString(site.Username) + "@";

        var normalized = RemotePath.Normalize(remotePath);
        // A path starting with '/' splits into an empty first segment, so the leading slash
        // survives and only segments are encoded: '/a b/c' becomes '/a%20b/c'.
        var encodedPath = string.Join("/", normalized.Split('/').Select(Uri.EscapeDataString));
        // An empty result still becomes '/', so the URI always has a path.
        if (encodedPath.Length == 0)
        {
            encodedPath = "/";
        }

        return $"{scheme}://{userInfo}{site.Host}{portPart}{encodedPath}";
    }
}
