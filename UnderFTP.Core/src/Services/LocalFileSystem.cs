/*
 * Lists one local folder for the file manager and finds a folder's parent. List reads only the
 * immediate children, turns each readable one into a FileEntry, and returns folders ahead of files
 * sorted by name; Parent returns null instead of throwing.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

/// <summary>Immediate local-directory listing for the local side of the file manager.</summary>
public static class LocalFileSystem
{
    /// <summary>
    /// Lists the directory at <paramref name="path"/>, folders first then files, case-insensitive.
    /// Entries that cannot be accessed are skipped rather than failing the whole listing.
    /// </summary>
    public static IReadOnlyList<FileEntry> List(string path, bool showHidden)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException($"Local folder not found: {path}");
        }

        var entries = new List<FileEntry>();
        foreach (var info in directory.EnumerateFileSystemInfos())
        {
            try
            {
                // An entry is hidden if it has the Hidden attribute or its name starts with a dot,
                // so '.git' counts as hidden even when no attribute is set.
                var isHidden = (info.Attributes & FileAttributes.Hidden) != 0 || info.Name.StartsWith(".", StringComparison.Ordinal);
                if (!showHidden && isHidden)
                {
                    continue;
                }

                var isDirectory = (info.Attributes & FileAttributes.Directory) != 0;
                // Size is the file length for files and 0 for folders; a reparse point is flagged
                // as a link but still listed.
                entries.Add(new FileEntry
                {
                    Name = info.Name,
                    FullPath = info.FullName,
                    IsDirectory = isDirectory,
                    IsHidden = isHidden,
                    IsLink = (info.Attributes & FileAttributes.ReparsePoint) != 0,
                    Size = info is FileInfo file ? file.Length : 0,
                    Modified = info.LastWriteTime,
                });
            }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException)
            {
                // Skip unreadable entries instead of failing the whole listing.
            }
        }

        // Sorting descending on the bool puts folders (true) before files (false), so folder
        // 'zeta' comes before file 'Alpha.txt'.
        return entries
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The parent folder of <paramref name="path"/>, or null at a filesystem root.</summary>
    public static string? Parent(string path)
    {
        try
        {
            // Any exception from GetParent also yields null.
            return Directory.GetParent(path)?.FullName;
        }
        catch
        {
            return null;
        }
    }
}
