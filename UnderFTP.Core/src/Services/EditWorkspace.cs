/*
 * Maps a remote file to a local editing path inside a per-site folder under the application data
 * directory, and detects whether that local copy was later modified. A caller captures a snapshot
 * once the copy is written, then passes it to HasChanged for later comparison. The snapshot holds
 * only the length and last-write time, so an edit that keeps both the same goes unnoticed.
 */
namespace UnderFTP.Core.Services;

public static class EditWorkspace
{
    public const string DirectoryName = "edits";

    public static string Root(string dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
            throw new ArgumentException("An application data directory is required.", nameof(dataDirectory));
        return Path.Combine(dataDirectory, DirectoryName);
    }

    public static string CreateLocalPath(string root, Guid siteId, string remotePath)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("An edit root is required.", nameof(root));

        // Each segment is sanitized on its own. For example, a normalized path /docs/CON.txt under
        // root R becomes R/<site id as 32 hex digits>/docs/_CON.txt. A path with no segments falls
        // back to a fixed file name.
        var segments = RemotePath.Normalize(remotePath)
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Sanitize)
            .ToList();
        if (segments.Count == 0)
            segments.Add("remote-file");

        var local = Path.Combine(root, siteId.ToString("N"));
        foreach (var segment in segments)
            local = Path.Combine(local, segment);
        return local;
    }

    public static EditSnapshot Capture(string localPath)
    {
        var info = new FileInfo(localPath);
        if (!info.Exists)
            throw new FileNotFoundException("The editing copy does not exist.", localPath);
        return new EditSnapshot
        {
            LocalPath = localPath,
            Length = info.Length,
            LastWriteTimeUtc = info.LastWriteTimeUtc,
            CapturedUtc = DateTime.UtcNow
        };
    }

    public static bool HasChanged(EditSnapshot snapshot, string localPath)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var info = new FileInfo(localPath);
        // A missing copy reports no change rather than throwing, unlike Capture.
        if (!info.Exists)
            return false;

        return info.Length != snapshot.Length ||
               info.LastWriteTimeUtc != snapshot.LastWriteTimeUtc;
    }

    private static string Sanitize(string segment)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in a file name become underscores, and leading or trailing whitespace
        // plus trailing dots and spaces are removed. A segment left empty becomes a single
        // underscore.
        var sanitized = new string(segment.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (sanitized.Length == 0)
            return "_";
        return IsReserved(sanitized) ? "_" + sanitized : sanitized;
    }

    private static bool IsReserved(string name)
    {
        // Only the text before the first dot is checked, so CON.txt and com1.log get an underscore
        // prefix, while CONSOLE and COM0 do not.
        var root = name.Split('.', StringSplitOptions.None)[0].ToUpperInvariant();
        return root is "CON" or "PRN" or "AUX" or "NUL" ||
               (root.Length == 4 && root.StartsWith("COM", StringComparison.Ordinal) && root[3] is >= '1' and <= '9') ||
               (root.Length == 4 && root.StartsWith("LPT", StringComparison.Ordinal) && root[3] is >= '1' and <= '9');
    }
}
