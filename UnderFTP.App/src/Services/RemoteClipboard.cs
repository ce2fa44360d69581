/*
 * Holds one app-wide set of remote file entries copied or cut from a site, with that site's id and
 * a cut flag; Set replaces all three together and Clear resets them.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.App.Services;

static class RemoteClipboard
{
    static IReadOnlyList<FileEntry> _entries = Array.Empty<FileEntry>();

    public static Guid? SiteId { get; private set; }
    public static bool Cut     { get; private set; }

    public static IReadOnlyList<FileEntry> Entries => _entries;
    public static bool HasItems                    => _entries.Count > 0;

    public static void Set(Guid siteId, IEnumerable<FileEntry> entries, bool cut)
    {
        // ToList snapshots the sequence, so later changes to the caller's source don't alter the
        // clipboard.
        _entries = entries.ToList();
        SiteId   = siteId;
        Cut      = cut;
    }

    public static void Clear()
    {
        _entries = Array.Empty<FileEntry>();
        SiteId   = null;
        Cut      = false;
    }
}
