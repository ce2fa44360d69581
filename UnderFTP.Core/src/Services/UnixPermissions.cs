/*
 * Converts permission modes between an int, octal text, rwx text, and the decimal-looking number
 * that SITE CHMOD takes. Each method rejects values outside 0 to MaxMode, which covers four octal
 * digits, so the setuid, setgid and sticky bits are allowed.
 */
using System.Globalization;

namespace UnderFTP.Core.Services;

/// <summary>
/// Handles the numeric Unix permission values used by FTP SITE CHMOD and
/// SFTP setstat. Mode values are up to four octal digits.
/// </summary>
public static class UnixPermissions
{
    /// <summary>
    /// Equal to octal 7777.
    /// </summary>
    public const int MaxMode = 0x0FFF;

    public static string Format(int mode)
    {
        if (mode is < 0 or > MaxMode)
        {
            throw new ArgumentOutOfRangeException(
                nameof(mode),
                $"Permission mode must be between 0 and 0{Convert.ToString(MaxMode, 8)}.");
        }

        // Example: 493 is "755" in octal and is padded to "0755".
        return Convert.ToString(mode, 8).PadLeft(4, '0');
    }

    public static bool TryParse(string? text, out int mode)
    {
        mode = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The length check applies after trimming, so " 755 " is accepted but "00755" is not.
        var value = text.Trim();
        if (value.Length is < 1 or > 4)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character is < '0' or > '7')
            {
                return false;
            }
        }

        var parsed = Convert.ToInt32(value, 8);
        if (parsed is < 0 or > MaxMode)
        {
            return false;
        }

        mode = parsed;
        return true;
    }

    public static string Symbolic(int mode)
    {
        if (mode is < 0 or > MaxMode)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Only the low nine bits are shown, so 04755 and 0755 both give rwxr-xr-x. Index 0 tests
        // bit 8 (owner read), and index 8 tests bit 0 (others execute).
        Span<char> characters = stackalloc char[9];
        for (var index = 0; index < 9; index++)
        {
            var mask = 1 << (8 - index);
            characters[index] = (mode & mask) != 0 ? "rwxrwxrwx"[index] : '-';
        }
        return new string(characters);
    }

    public static string Describe(int mode) =>
        string.Create(CultureInfo.InvariantCulture, $"{Format(mode)} ({Symbolic(mode)})");

    public static int ToFtpSiteMode(int mode)
    {
        if (mode is < 0 or > MaxMode)
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // The octal digits are reread as decimal: mode 493 (octal 755) becomes the integer 755,
        // whose printed digits are what the command expects.
        return int.Parse(Convert.ToString(mode, 8), NumberStyles.None, CultureInfo.InvariantCulture);
    }
}
