/*
 * Host and ThumbprintSha256 are required at initialization. Subject defaults to empty, Port to 0,
 * and AddedUtc to the UTC time of construction.
 */
namespace UnderFTP.Core.Models;

public sealed class TrustedFtpsCertificate
{
    public required string Host { get; init; }
    public int Port { get; init; }
    public required string ThumbprintSha256 { get; init; }
    public string Subject { get; init; } = string.Empty;
    public DateTime AddedUtc { get; init; } = DateTime.UtcNow;
}
