/*
 * Decides asynchronously whether to accept an SSH host key or an FTPS certificate, and returns
 * each answer as a bool.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface IHostTrustPolicy
{
    Task<bool> VerifySshHostKeyAsync(SshHostKeyInfo hostKey, CancellationToken cancellationToken = default);
    Task<bool> VerifyFtpsCertificateAsync(FtpsCertificateInfo certificate, CancellationToken cancellationToken = default);
}
