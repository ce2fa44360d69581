/*
 * Turns the text of an ls -l style listing into file entries for one remote directory. Parse
 * splits the output into lines, skips blanks and the total line, and hands each row to ParseLine.
 * It then sorts directories first, then by name. ParseLine matches a fixed column layout and
 * derives link, hidden, size, date and octal mode values. Rows it cannot read return null and are
 * left out.
 */
using System.Text.RegularExpressions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>
/// Parser for the common BusyBox/GNU <c>ls -l</c> rows with numeric owner and group.
/// </summary>
public static class PosixListingParser
{
    /// <summary>
    /// Owner and group must be numeric ids, so rows showing user names do not match and are
    /// skipped. The stamp column is either HH:MM or a four-digit year, and the name takes the rest
    /// of the line, spaces included.
    /// </summary>
    private static readonly Regex LinePattern = new(
        @"^(?<mode>[-dlbcps][rwxstST-]{9})\s+(?<links>\d+)\s+(?<uid>\d+)\s+(?<gid>\d+)\s+(?<size>\d+)\s+(?<month>[A-Za-z]{3})\s+(?<day>\d{1,2})\s+(?<stamp>\d{1,2}:\d{2}|\d{4})\s+(?<name>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] Months =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    public static IReadOnlyList<FileEntry> Parse(string? output, string? directory, DateTime now)
    {
        var normalizedDirectory = RemotePath.Normalize(directory);
        var entries = new List<FileEntry>();
        if (string.IsNullOrEmpty(output))
            return entries;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith("total ", StringComparison.Ordinal))
                continue;

            var entry = ParseLine(line, normalizedDirectory, now);
            if (entry is not null)
                entries.Add(entry);
        }

        // Descending order on the boolean puts directories (true) ahead of files.
        return entries
            .OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static FileEntry? ParseLine(string line, string? directory, DateTime now)
    {
        var match = LinePattern.Match(line);
        if (!match.Success)
            return null;

        var permissions = match.Groups["mode"].Value;
        var name = match.Groups["name"].Value;
        var isLink = permissions[0] == 'l';

        // GNU names links as "name -> target"; the target must not be treated
        // as the file's path.
        if (isLink)
        {
            var arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0)
                name = name[..arrow];
        }

        // Dropping . and .. keeps the directory itself and its parent out of the entries.
        if (name.Length == 0 || name == "." || name == "..")
            return null;

        var isDirectory = permissions[0] == 'd';
        long size = 0;
        // Directories always report size 0. A size too large for long also leaves 0.
        if (!isDirectory && long.TryParse(match.Groups["size"].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedSize))
        {
            size = parsedSize;
        }

        return new FileEntry
        {
            Name = name,
            FullPath = RemotePath.Combine(directory, name),
            IsDirectory = isDirectory,
            IsLink = isLink,
            IsHidden = name.StartsWith(".", StringComparison.Ordinal),
            Size = size,
            Modified = ParseModified(match.Groups["month"].Value, match.Groups["day"].Value, match.Groups["stamp"].Value, now),
            Permissions = permissions,
            UnixMode = ModeFromPermissions(permissions)
        };
    }

    /// <summary>
    /// Converts the symbolic permission columns into standard octal mode bits.
    /// The leading special-file character is ignored.
    /// </summary>
    public static int ModeFromPermissions(string permissions)
    {
        if (string.IsNullOrEmpty(permissions) || permissions.Length < 10)
            return 0;

        // Bits are written in hex. For rwsr-xr-T, s sets both owner execute 0x040 and set-uid
        // 0x800, and T sets only sticky 0x200. Together with the read and execute bits the result
        // is 0xBEC, which is octal 5754.
        var mode = 0;
        if (permissions[1] == 'r') mode |= 0x100;
        if (permissions[2] == 'w') mode |= 0x080;
        if (permissions[3] is 's' or 'x') mode |= 0x040;
        if (permissions[3] is 'S' or 's') mode |= 0x800;
        if (permissions[4] == 'r') mode |= 0x020;
        if (permissions[5] == 'w') mode |= 0x010;
        if (permissions[6] is 's' or 'x') mode |= 0x008;
        if (permissions[6] is 'S' or 's') mode |= 0x400;
        if (permissions[7] == 'r') mode |= 0x004;
        if (permissions[8] == 'w') mode |= 0x002;
        if (permissions[9] is 't' or 'x') mode |= 0x001;
        if (permissions[9] is 'T' or 't') mode |= 0x200;
        return mode;
    }

    public static DateTime? ParseModified(string month, string day, string stamp, DateTime now)
    {
        var monthIndex = Array.FindIndex(Months, m => string.Equals(m, month, StringComparison.OrdinalIgnoreCase));
        if (monthIndex < 0 || !int.TryParse(day, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var dayValue))
        {
            return null;
        }

        int year, hour = 0, minute = 0;
        // A row with a time carries no year and lies within the last months, so the year of now
        // is used, or the year before for a month later than now's. A row with a year gets
        // midnight.
        if (stamp.Contains(':', StringComparison.Ordinal))
        {
            year = monthIndex + 1 > now.Month ? now.Year - 1 : now.Year;
            var time = stamp.Split(':');
            if (time.Length != 2
                || !int.TryParse(time[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out hour)
                || !int.TryParse(time[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out minute))
                return null;
        }
        else if (!int.TryParse(stamp, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out year))
        {
            return null;
        }

        // Impossible values such as Feb 30 or hour 25 make the constructor throw, and they come
        // back as null.
        try { return new DateTime(year, monthIndex + 1, dayValue, hour, minute, 0, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
