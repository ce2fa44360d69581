/*
 * Host, KeyType and FingerprintSha256 must be set in the initializer. Port falls back to 0, and
 * AddedUtc to the UTC time of construction.
 */
namespace UnderFTP.Core.Models;

public sealed class KnownSshHost
{
    public required string Host { get; init; }
    public int Port { get; init; }
    public required string KeyType { get; init; }
    public required string FingerprintSha256 { get; init; }
    public DateTime AddedUtc { get; init; } = DateTime.UtcNow;
}
