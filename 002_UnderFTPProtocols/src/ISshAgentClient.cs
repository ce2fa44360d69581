/*
 * Declares the contract for an SSH agent: a name, a list of identities, and signing data with a
 * chosen identity and flags.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Cryptography;

namespace UnderFTP.Protocols;

internal interface ISshAgentClient
{
    string Name { get; }
    IReadOnlyList<SshAgentIdentity> ListIdentities();
    byte[] Sign(SshAgentIdentity identity, byte[] data, uint flags);
}
