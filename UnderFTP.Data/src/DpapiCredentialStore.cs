using System.Security.Cryptography;
using System.Text;
using UnderFTP.Core.Abstractions;

namespace UnderFTP.Data;

/// <summary>
/// Protects saved secrets with Windows' data protection for the current user, as Base64 text.
/// There is no fallback: on other systems Protect and Unprotect throw PlatformNotSupportedException.
/// </summary>
public sealed class DpapiCredentialStore : ICredentialStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("UnderFTP credentials");

    public string Protect(string plaintext)
    {
        EnsureWindows();
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser));
    }

    public string Unprotect(string protectedValue)
    {
        EnsureWindows();
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser));
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Saved passwords are protected with Windows data protection, which this system does not have.");
        }
    }
}
