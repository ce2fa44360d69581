/*
 * Gathers the public keys held by the SSH agents reachable by the user, trying the OpenSSH agent
 * before Pageant, and drops any key already found through the earlier agent by comparing SHA-256
 * fingerprints of the key blobs. Each key is wrapped as one or more signature algorithms for
 * SSH.NET, and the private-key operation is handed back to the agent that listed the key. When no
 * key is found at all, the connect fails with an authentication error.
 */
using System.Collections;
using System.Security.Cryptography;
using UnderFTP.Core.Services;
using Renci.SshNet;
using Renci.SshNet.Security;

namespace UnderFTP.Protocols;

/// <summary>
/// A key held by an SSH agent. The private part never leaves the agent:
/// signing is delegated to it through <see cref="ISshAgentClient.Sign"/>.
/// </summary>
internal sealed class SshAgentIdentity
{
    /// <summary>
    /// The blob is both the deduplication input in AddIdentities and the public key that
    /// AgentHostAlgorithm hands to SSH.NET as Data.
    /// </summary>
    public required byte[] PublicKeyBlob { get; init; }

    public required string KeyType { get; init; }

    public required string Comment { get; init; }

    /// <summary>
    /// The agent that listed this key, so signing requests go back to the same agent that holds the
    /// private part.
    /// </summary>
    public required ISshAgentClient Client { get; init; }
}

internal static class SshAgentSupport
{
    /// <summary>
    /// Builds a key source over the keys of the agents available to the
    /// current Windows user: the OpenSSH agent service first, then Pageant.
    /// The environment variable UNDERFTP_SSH_AGENT selects openssh-only or
    /// pageant-only.
    /// </summary>
    public static IPrivateKeySource CreateKeySource()
    {
        var identities = new List<SshAgentIdentity>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var preference = Environment.GetEnvironmentVariable("UNDERFTP_SSH_AGENT")?.Trim().ToLowerInvariant();
        // "pageant" or "pageant-only" turns off the OpenSSH agent, and "openssh" or "openssh-only"
        // turns off Pageant. Unset or any other value keeps both, so for example "both" or a typo
        // uses both agents.
        var openSsh = preference is not ("pageant" or "pageant-only");
        var pageant = preference is not ("openssh" or "openssh-only");

        if (openSsh)
        {
            AddIdentities(new OpenSshAgentClient(), identities, seen);
        }

        if (pageant)
        {
            AddIdentities(new PageantAgentClient(), identities, seen);
        }

        // The check only counts keys, so both agents being down and both agents being empty
        // produce the same error.
        if (identities.Count == 0)
        {
            throw new RemoteAuthenticationException(
                "No SSH agent keys are available. Start the Windows OpenSSH Authentication Agent service or Pageant, add a key to it, and try again.");
        }

        return new SshAgentKeySource(identities);
    }

    private static void AddIdentities(ISshAgentClient client, List<SshAgentIdentity> identities, HashSet<string> seen)
    {
        try
        {
            foreach (var identity in client.ListIdentities())
            {
                // The same key loaded in both agents hashes to the same fingerprint, and only the
                // first copy (from the OpenSSH agent when both are on) is kept.
                var fingerprint = Convert.ToHexString(SHA256.HashData(identity.PublicKeyBlob));
                if (seen.Add(fingerprint))
                {
                    identities.Add(identity);
                }
            }
        }
        catch (Exception ex)
        {
            // One agent being down or empty must not hide the keys of the
            // other actionable agents.
            if (Environment.GetEnvironmentVariable("UNDERFTP_SSH_AGENT_DEBUG") == "1")
            {
                // Keys listed before the failure stay in the list. The error text is written only
                // when UNDERFTP_SSH_AGENT_DEBUG is exactly "1".
                Console.Error.WriteLine($"[agent:{client.Name}] {ex.Message}");
            }
        }
    }
}

/// <summary>
/// Exposes the agent's keys to SSH.NET as one <see cref="HostAlgorithm"/>
/// per signature the agent can make. For an RSA key the library negotiates the
/// SHA-2 variants the server accepts instead of the deprecated ssh-rsa.
/// </summary>
internal sealed class SshAgentKeySource : IPrivateKeySource
{
    public SshAgentKeySource(IEnumerable<SshAgentIdentity> identities)
    {
        var algorithms = new List<HostAlgorithm>();
        foreach (var identity in identities)
        {
            // An RSA key yields three entries, ordered from strongest to the legacy ssh-rsa. The
            // flag values 4 and 2 are the agent's request flags for SHA-512 and SHA-256
            // signatures, and 0 asks for the key's default signature.
            if (string.Equals(identity.KeyType, "ssh-rsa", StringComparison.Ordinal))
            {
                algorithms.Add(new AgentHostAlgorithm(identity, "rsa-sha2-512", 4));
                algorithms.Add(new AgentHostAlgorithm(identity, "rsa-sha2-256", 2));
                algorithms.Add(new AgentHostAlgorithm(identity, "ssh-rsa", 0));
            }
            else
            {
                // Every other key type signs under its own type name with no flags.
                algorithms.Add(new AgentHostAlgorithm(identity, identity.KeyType, 0));
            }
        }

        HostKeyAlgorithms = algorithms;
    }

    public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; }
}

/// <summary>
/// One (key, signature algorithm) pairing. SSH.NET authenticates by pulling
/// these objects — the key blob goes into the USERAUTH_REQUEST and
/// <see cref="Sign"/> into the signature field — so the agent supplies both.
/// </summary>
internal sealed class AgentHostAlgorithm : HostAlgorithm
{
    private readonly SshAgentIdentity _identity;
    private readonly uint _flags;

    public AgentHostAlgorithm(SshAgentIdentity identity, string name, uint flags) : base(name)
    {
        _identity = identity;
        _flags = flags;
    }

    public override byte[] Data => _identity.PublicKeyBlob;

    /// <summary>
    /// The stored flags travel with each request, so the agent produces the signature variant
    /// matching this object's algorithm name.
    /// </summary>
    public override byte[] Sign(byte[] data) => _identity.Client.Sign(_identity, data, _flags);

    public override bool VerifySignature(byte[] data, byte[] signature) => false;
}
