/*
 * Feeds PosixListingParser a mixed ls-style listing. It checks that the total line and a row that
 * is not a listing are dropped, that CRLF and LF endings both parse, and that a name with a space
 * survives whole.
 */
using UnderFTP.Core.Services;

namespace UnderFTP.Tests.Core;

public class PosixListingParserTests
{
    [Fact]
    public void Parse_ReadsRowsSkipsTotalAndSortsFoldersFirst()
    {
        var output = "total 8\n-rw-r--r--    1 1000     1000          12 Jan  5 10:30 b file.txt\r\n"
            + "drwxr-xr-x    2 0        0           4096 Feb 10  2023 zeta\n"
            + "lrwxrwxrwx    1 0        0              7 Mar  1 09:00 link -> target\n"
            + "not a listing row\n";

        var entries = PosixListingParser.Parse(output, "/home", new DateTime(2024, 6, 1));

        // The folder zeta comes ahead of both files, although it is listed second and sorts last
        // by name.
        Assert.Equal(new[] { "zeta", "b file.txt", "link" }, entries.Select(e => e.Name));
        Assert.True(entries[0].IsDirectory);
        Assert.Equal("/home/b file.txt", entries[1].FullPath);
        Assert.Equal(12, entries[1].Size);
        Assert.True(entries[2].IsLink);
        // Dec 20 would fall after the 5 Jan 2025 reference date, so the year-less date is put in
        // 2024.
        Assert.Equal(new DateTime(2024, 12, 20, 10, 0, 0), PosixListingParser.ParseModified("Dec", "20", "10:00", new DateTime(2025, 1, 5)));
    }
}
