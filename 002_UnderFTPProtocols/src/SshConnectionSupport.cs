using UnderFTP.Core.Models;
using Renci.SshNet;

namespace UnderFTP.Protocols;

internal static class SshConnectionSupport
{
    public static Renci.SshNet.AuthenticationMethod[] BuildAuthenticationMethods(
        SiteProfile site,
        string password,
        string? keyPassphrase)
    {
        // With a private key only key authentication is offered; the password is not sent as a
        // fallback.
        if (site.AuthMethod == UnderFTP.Core.Models.AuthenticationMethod.PrivateKey)
        {
            // The path is checked before the key is loaded so a missing key gives a clear message
            // naming the file.
            if (string.IsNullOrWhiteSpace(site.PrivateKeyPath))
            {
                throw new InvalidOperationException("No SSH private key was configured for this site.");
            }

            if (!File.Exists(site.PrivateKeyPath))
            {
                throw new FileNotFoundException("The SSH private key file could not be found.", site.PrivateKeyPath);
            }

            // An empty or null passphrase loads the key without one.
            PrivateKeyFile key = string.IsNullOrEmpty(keyPassphrase)
                ? new PrivateKeyFile(site.PrivateKeyPath)
                : new PrivateKeyFile(site.PrivateKeyPath, keyPassphrase);
            PrivateKeyAuthenticationMethod privateKeyAuthentication = new(site.Username, key);
            return new Renci.SshNet.AuthenticationMethod[] { privateKeyAuthentication };
        }

        // Otherwise password authentication is offered alone, even when the password is empty.
        return
        [
            new PasswordAuthenticationMethod(site.Username, password),
        ];
    }
}
