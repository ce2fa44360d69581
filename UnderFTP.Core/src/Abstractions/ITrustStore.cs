/*
 * Two parallel sets of operations, one for KnownSshHost and one for TrustedFtpsCertificate. Find
 * and remove take a host and port, while save takes the whole record. Find results are nullable,
 * so a miss must be handled.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ITrustStore
{
    Task<KnownSshHost?> FindSshHostAsync(string host, int port, CancellationToken cancellationToken = default);

    Task SaveSshHostAsync(KnownSshHost hostKey, CancellationToken cancellationToken = default);

    Task RemoveSshHostAsync(string host, int port, CancellationToken cancellationToken = default);

    Task<TrustedFtpsCertificate?> FindCertificateAsync(string host, int port, CancellationToken cancellationToken = default);

    Task SaveCertificateAsync(TrustedFtpsCertificate certificate, CancellationToken cancellationToken = default);

    Task RemoveCertificateAsync(string host, int port, CancellationToken cancellationToken = default);
}
