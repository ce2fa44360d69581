/*
 * Reads one local folder into FileEntry records for display. List enumerates the folder once,
 * drops hidden entries unless asked, silently skips entries whose attributes cannot be read, and
 * sorts folders before files. Parent resolves the containing folder, or returns null.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Utility for reading local directory listing in a GUI-friendly format.</summary>
public static class LocalFileSystem {
    /// <summary>Lists directory entries ordered by directories first and then name.</summary>
    public static IReadOnlyList<FileEntry> List(string path, bool showHidden) {
        DirectoryInfo directory = new DirectoryInfo(path);
        if (!directory.Exists) {
            throw new DirectoryNotFoundException($"Local folder not found: {path}");
        }

        List<FileEntry> entries = new List<FileEntry>();
        foreach (FileSystemInfo item in directory.EnumerateFileSystemInfos()) {
            try {
                // An entry is hidden if it has the Hidden attribute or its name starts with a dot,
                // so `.git` counts as hidden even where the platform sets no attribute.
                bool hidden = (item.Attributes & FileAttributes.Hidden) != 0 || item.Name.StartsWith(".", StringComparison.Ordinal);
                if (!showHidden && hidden) {
                    continue;
                }
                bool isDirectory = (item.Attributes & FileAttributes.Directory) != 0;
                // Only files report a length; folders get a size of 0.
                long size = item is FileInfo file ? file.Length : 0;
                entries.Add(new FileEntry {
                    Name = item.Name,
                    FullPath = item.FullName,
                    IsDirectory = isDirectory,
                    IsHidden = hidden,
                    IsLink = (item.Attributes & FileAttributes.ReparsePoint) != 0,
                    Size = size,
                    Modified = item.LastWriteTime
                });
            } catch (Exception exception) when (exception is UnauthorizedAccessException or IOException) {
                // Skip unreadable entries.
            }
        }

        // OrderByDescending on a bool puts true first, so folders come before files; names then
        // compare by the current culture, ignoring case.
        return entries
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Returns parent directory path or null for root/failure.</summary>
    public static string? Parent(string path) {
        try {
            return Directory.GetParent(path)?.FullName;
        } catch {
            // Any exception from GetParent, such as one for a malformed path, gives null, the same
            // result as for a root.
            return null;
        }
    }
}
