/*
 * Answers host-trust checks for SSH host keys and FTPS certificates by showing the matching user
 * prompt and returning the user's yes-or-no choice as the verification result.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.App.Services;

public sealed class AppHostTrustPolicy : IHostTrustPolicy
{
    private readonly IUserInteraction _dialogs;

    public AppHostTrustPolicy(IUserInteraction dialogs)
    {
        _dialogs = dialogs;
    }

    public Task<bool> VerifySshHostKeyAsync(SshHostKeyInfo hostKey, CancellationToken cancellationToken = default)
        => _dialogs.ShowSshHostKeyPromptAsync(hostKey);

    public Task<bool> VerifyFtpsCertificateAsync(FtpsCertificateInfo certificate, CancellationToken cancellationToken = default)
        => _dialogs.ShowCertificatePromptAsync(certificate);
}
