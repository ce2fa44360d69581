/*
 * Converts a plaintext string to a protected string form with Protect, and back again with
 * Unprotect.
 */
namespace UnderFTP.Core.Abstractions;

public interface ICredentialStore
{
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}
