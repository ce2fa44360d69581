/*
 * Enums for conflict handling, checksum algorithm and verification level. Values count from 0 in
 * declaration order, so the defaults are Ask, Proceed, Sha256 and None.
 */
namespace UnderFTP.Core.Models;

public enum ConflictPolicy
{
    Ask,
    Overwrite,
    Skip,
    Resume,
    Rename,
    OverwriteIfNewer,
    OverwriteIfDifferentSize
}

public enum ConflictAction
{
    Proceed,
    Resume,
    Skip,
    Rename,
    Abort
}

public enum ChecksumAlgorithm
{
    Sha256,
    Sha1,
    Md5
}

public enum TransferVerification
{
    None,
    SizeOnly,
    Checksum
}
