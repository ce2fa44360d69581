namespace UnderFTP.Core.Services;

/// <summary>Cross-platform remote path normalization and join helpers.</summary>
public static class RemotePath {
    /// <summary>Normalizes slashes, removes dot segments, and keeps a leading slash for absolute paths.</summary>
    public static string Normalize(string path) {
        if (string.IsNullOrWhiteSpace(path)) {
            // Empty or whitespace input maps to root.
            return "/";
        }
        // Backslashes become slashes so paths typed on Windows match server paths.
        string slashes = path.Replace('\\', '/').Trim();
        bool absolute = slashes.StartsWith('/');
        List<string> segments = new List<string>();
        foreach (string part in slashes.Split('/', StringSplitOptions.RemoveEmptyEntries)) {
            if (part == ".") {
                continue;
            }
            if (part == "..") {
                // ".." above the top is dropped, so "/../a" becomes "/a".
                if (segments.Count > 0) {
                    segments.RemoveAt(segments.Count - 1);
                }
                continue;
            }
            segments.Add(part);
        }
        string normalized = string.Join('/', segments);
        // A relative path that reduces to nothing also becomes root, e.g. "a/.." gives "/".
        return absolute ? "/" + normalized : normalized == string.Empty ? "/" : normalized;
    }

    /// <summary>Combines a normalized directory with a child name.</summary>
    public static string Combine(string directory, string name) {
        if (string.IsNullOrEmpty(name)) {
            return Normalize(directory);
        }
        // A name starting with a slash is already absolute and replaces the folder.
        if (name.StartsWith('/')) {
            return Normalize(name);
        }
        string normalized = Normalize(directory);
        // The name is not normalized, so "." or ".." in it stay as written.
        return normalized == "/" ? "/" + name.Replace('\\', '/') : normalized + "/" + name.Replace('\\', '/');
    }

    /// <summary>Parent directory of a normalized path.</summary>
    public static string Parent(string path) {
        string normalized = Normalize(path);
        if (normalized == "/" || normalized.Length == 0) {
            return "/";
        }
        int last = normalized.LastIndexOf('/');
        // A path with only one segment, such as "/a", gives root as its parent.
        return last > 0 ? normalized[..last] : "/";
    }

    /// <summary>Final path component after the last slash.</summary>
    public static string FileName(string path) {
        string normalized = Normalize(path);
        int last = normalized.LastIndexOf('/');
        return last < 0 ? normalized : normalized[(last + 1)..];
    }

    /// <summary>Indicates whether the normalized path is root (`/`).</summary>
    public static bool IsRoot(string path) => Normalize(path) == "/";

    /// <summary>Returns every non-root cumulative ancestor of a normalized absolute path.</summary>
    public static IReadOnlyList<string> Ancestors(string path) {
        string normalized = Normalize(path);
        if (normalized == "/") {
            return Array.Empty<string>();
        }

        string[] segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        List<string> result = new(segments.Length);
        string current = string.Empty;
        foreach (string segment in segments) {
            // For "/a/b" this yields "/a" then "/a/b".
            current += "/" + segment;
            result.Add(current);
        }

        return result;
    }
}
