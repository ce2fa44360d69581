/*
 * Computes local file checksums as lowercase hex and compares checksum text given in loose
 * formats. Normalize reduces labelled or prefixed values to bare lowercase hex digits. Matches and
 * Short both work on that form, so a hash computed here can be compared with text pasted from
 * elsewhere.
 */
using System.Security.Cryptography;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public static class FileHash
{
    public static async Task<string> ComputeLocalAsync(
        string path,
        ChecksumAlgorithm algorithm,
        CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        using HashAlgorithm hasher = algorithm switch
        {
            ChecksumAlgorithm.Sha1 => SHA1.Create(),
            ChecksumAlgorithm.Md5 => MD5.Create(),
            _ => SHA256.Create()
        };

        var bytes = await hasher.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var text = value.Trim();
        // Text after the first colon is kept only when a colon exists and is not the last
        // character. Otherwise a leading algorithm name and then a 0x prefix are stripped. For
        // example, sha256: AB CD keeps " AB CD", which the filter below turns into abcd.
        var labelSeparator = text.IndexOf(':');
        if (labelSeparator >= 0 && labelSeparator < text.Length - 1)
            text = text[(labelSeparator + 1)..];
        else
        {
            foreach (var algorithm in new[] { "SHA-256", "SHA256", "SHA-1", "SHA1", "MD5" })
            {
                if (text.StartsWith(algorithm, StringComparison.OrdinalIgnoreCase))
                {
                    text = text[algorithm.Length..].Trim();
                    break;
                }
            }

            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text[2..];
        }

        var hex = new System.Text.StringBuilder(text.Length);
        // Every non-hex character, including spaces and dashes, is dropped, so AB-CD and abcd
        // normalize alike.
        foreach (var c in text)
            if (Uri.IsHexDigit(c))
                hex.Append(char.ToLowerInvariant(c));
        return hex.ToString();
    }

    public static bool Matches(string? expected, string? actual)
    {
        var left = Normalize(expected);
        var right = Normalize(actual);
        // Two empty or unparsable values never count as a match.
        return left.Length > 0 && right.Length > 0 &&
               string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static string Short(string? hash, int length = 12)
    {
        var normalized = Normalize(hash);
        return normalized.Length <= length ? normalized : normalized[..length];
    }
}
