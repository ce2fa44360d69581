/*
 * Positional record of an FTPS certificate's details; StoredThumbprintSha256 is optional and stays
 * null unless given.
 */
namespace UnderFTP.Core.Models;

public sealed record FtpsCertificateInfo(
    string Host,
    int Port,
    string ThumbprintSha256,
    string Subject,
    string Issuer,
    DateTime? NotAfter,
    string PolicyErrors,
    string? StoredThumbprintSha256 = null);
