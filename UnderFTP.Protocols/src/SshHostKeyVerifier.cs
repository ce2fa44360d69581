/*
 * Decides whether SSH.NET may accept a server's host key. A SHA-256 fingerprint already stored for
 * the same host and port, matching exactly, is accepted at once. Otherwise the key details, along
 * with any stored fingerprint, go to a trust policy, and a key the policy accepts is saved to the
 * store. The event callback is synchronous, so the async store and policy calls are blocked on.
 * Any exception rejects the key.
 */
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;
using Renci.SshNet.Common;

namespace UnderFTP.Protocols;

/// <summary>SSH.NET host-key callback bridged to UnderFTP's SHA-256 known-host trust store.</summary>
internal sealed class SshHostKeyVerifier
{
    private readonly string _host;
    private readonly int _port;
    private readonly ITrustStore _trustStore;
    private readonly IHostTrustPolicy _trustPolicy;
    private readonly IAppLogger _logger;

    public SshHostKeyVerifier(string host, int port, ITrustStore trustStore, IHostTrustPolicy trustPolicy, IAppLogger logger)
    {
        _host = host;
        _port = port;
        _trustStore = trustStore;
        _trustPolicy = trustPolicy;
        _logger = logger;
    }

    public void Verify(object? sender, HostKeyEventArgs e)
    {
        try
        {
            var known = RunSync(() => _trustStore.FindSshHostAsync(_host, _port));
            // Compared ordinally, so fingerprints that differ only in letter case count as
            // different keys.
            if (known is not null && string.Equals(known.FingerprintSha256, e.FingerPrintSHA256, StringComparison.Ordinal))
            {
                e.CanTrust = true;
                return;
            }

            var info = new SshHostKeyInfo(
                _host,
                _port,
                e.HostKeyName,
                e.FingerPrintSHA256,
                e.FingerPrintMD5,
                known?.FingerprintSha256);
            var trusted = RunSync(() => _trustPolicy.VerifySshHostKeyAsync(info));
            if (trusted)
            {
                RunSync(() => _trustStore.SaveSshHostAsync(new KnownSshHost
                {
                    Host = _host,
                    Port = _port,
                    KeyType = e.HostKeyName,
                    FingerprintSha256 = e.FingerPrintSHA256
                }));
            }

            e.CanTrust = trusted;
        }
        catch (Exception ex)
        {
            _logger.Warn($"SSH host key validation failed: {ex.Message}");
            e.CanTrust = false;
        }
    }

    /// <summary>
    /// The operation runs on the thread pool while the caller blocks on it. GetResult rethrows the
    /// original exception rather than an AggregateException.
    /// </summary>
    private static T RunSync<T>(Func<Task<T>> operation)
        => Task.Run(operation).GetAwaiter().GetResult();

    private static void RunSync(Func<Task> operation)
        => Task.Run(operation).GetAwaiter().GetResult();
}
