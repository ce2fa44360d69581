namespace UnderFTP.Core.Models;

public static class ChecksumAlgorithmExtensions
{
    /// <summary>Algorithm name as a server reports it in checksum commands (e.g. "SHA-256").</summary>
    public static string Name(this ChecksumAlgorithm algorithm) => algorithm switch
    {
        ChecksumAlgorithm.Sha1 => "SHA-1",
        ChecksumAlgorithm.Md5 => "MD5",
        _ => "SHA-256"
    };

    /// <summary>Identifier as SFTP servers use it over the wire (e.g. "sha256").</summary>
    public static string ShortName(this ChecksumAlgorithm algorithm) => algorithm switch
    {
        ChecksumAlgorithm.Sha1 => "sha1",
        ChecksumAlgorithm.Md5 => "md5",
        _ => "sha256"
    };
}
