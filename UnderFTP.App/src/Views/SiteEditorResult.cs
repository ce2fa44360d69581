/*
 * Holds an edited profile with the secrets typed alongside it; each secret stays null unless set,
 * and Site starts as an empty profile.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.App.Views;

public sealed class SiteEditorResult
{
    public SiteProfile Site { get; init; } = new();

    public string? Password { get; init; }

    public string? Passphrase { get; init; }

    public string? ProxyPassword { get; init; }

    public string? ClientCertificatePassword { get; init; }
}
