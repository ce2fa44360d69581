/*
 * Checks a site profile for missing or out-of-range settings and adjusts a profile when its
 * protocol changes. Validate collects every problem instead of stopping at the first, so an empty
 * list means the profile passed. ApplyProtocolDefaults moves the port to the new protocol's
 * default only when the current port still looks unchosen.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public static class SiteValidator
{
    public static IReadOnlyList<string> Validate(SiteProfile site)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(site.Name))
        {
            errors.Add("Enter a site name.");
        }

        if (string.IsNullOrWhiteSpace(site.Host))
        {
            errors.Add("Enter a server host name or IP address.");
        }

        // The pattern rejects 0 and negative ports as well as values above the 16-bit range;
        // ApplyProtocolDefaults treats 0 or less as unset.
        if (site.Port is < 1 or > 65535)
        {
            errors.Add("Port must be between 1 and 65535.");
        }

        if (site.Protocol == ProtocolKind.Sftp && string.IsNullOrWhiteSpace(site.Username))
        {
            errors.Add("SFTP requires a user name.");
        }

        if (site.AuthMethod == AuthenticationMethod.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(site.PrivateKeyPath))
            {
                errors.Add("Choose an SSH private key file.");
            }
            else if (!File.Exists(site.PrivateKeyPath))
            {
                // File.Exists also returns false when the path cannot be accessed, so this message
                // covers that case too.
                errors.Add("The SSH private key file does not exist.");
            }
        }

        return errors;
    }

    public static void ApplyProtocolDefaults(SiteProfile site, ProtocolKind protocol)
    {
        // This is read before Protocol is overwritten. A port equal to the old protocol's default
        // is treated as never chosen and follows the new protocol. Any other positive port is
        // kept.
        var previousDefaultPort = site.Protocol.DefaultPort();
        site.Protocol = protocol;
        if (site.Port == previousDefaultPort || site.Port <= 0)
        {
            site.Port = protocol.DefaultPort();
        }

        if (protocol == ProtocolKind.Sftp && string.IsNullOrWhiteSpace(site.InitialRemotePath))
        {
            site.InitialRemotePath = "/";
        }
    }
}
