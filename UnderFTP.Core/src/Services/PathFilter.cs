/*
 * Decides whether a file or folder is visible from user-entered patterns. Parse splits the pattern
 * text on newlines and semicolons and turns globs into anchored, case-insensitive regexes. It then
 * sorts them into include and exclude lists by a leading '!'. Allows rejects anything an exclusion
 * matches, and otherwise requires an inclusion match only when inclusions exist.
 */
using System.Text.RegularExpressions;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public sealed class PathFilter
{
    public static PathFilter Empty { get; } = new();

    public static IReadOnlyList<string> DefaultExclusions { get; } = new[]
    {
        ".git", ".svn", ".hg", "node_modules", "__pycache__", ".DS_Store", "Thumbs.db"
    };

    private readonly List<Regex> _include = new();
    private readonly List<Regex> _exclude = new();

    public bool IsEmpty => _include.Count == 0 && _exclude.Count == 0;

    public static PathFilter Parse(string? patterns, bool regex = false)
    {
        var filter = new PathFilter();
        if (string.IsNullOrWhiteSpace(patterns))
            return filter;

        foreach (var raw in patterns.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var value = raw.Trim();
            if (value.Length == 0)
                continue;

            // For example, *.log;!debug.log shows .log files but hides debug.log.
            var exclude = value.StartsWith('!');
            if (exclude)
                value = value[1..].Trim();
            if (value.Length == 0)
                continue;

            var pattern = regex ? value : GlobToRegex(value);
            try
            {
                var expression = new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                (exclude ? filter._exclude : filter._include).Add(expression);
            }
            catch (ArgumentException)
            {
                // A malformed user regex should not make a tree browser impossible
                // to use.
            }
        }
        return filter;
    }

    /// <summary>
    /// True when an item's name or site-relative path is visible.  Directories are
    /// matched the same way as files, allowing '/build/' and '.git' style patterns.
    /// </summary>
    public bool Allows(string name, string? relativePath = null)
    {
        if (IsEmpty)
            return true;

        var candidates = string.IsNullOrEmpty(relativePath) ? new[] { name } : new[] { name, relativePath };
        // Both the bare name and the relative path are tested, and a match on either counts.
        // Exclusions are checked before inclusions, so they take precedence.
        if (_exclude.Any(r => candidates.Any(c => r.IsMatch(c))))
            return false;

        return _include.Count == 0 || _include.Any(r => candidates.Any(c => r.IsMatch(c)));
    }

    public static string GlobToRegex(string glob)
    {
        // Only * and ? act as wildcards, and every other character is matched literally. For
        // example, *.txt becomes ^.*\.txt$.
        var escaped = Regex.Escape(glob)
            .Replace(@"\*", ".*", StringComparison.Ordinal)
            .Replace(@"\?", ".", StringComparison.Ordinal);
        return "^" + escaped + "$";
    }

    /// <summary>A site's skip patterns: every pattern, with or without '!', excludes what it matches.</summary>
    public static PathFilter ParseSkipPatterns(string? patterns)
    {
        var filter = Parse(patterns);
        filter._exclude.AddRange(filter._include);
        filter._include.Clear();
        return filter;
    }

    public static bool ShouldSkip(SiteProfile site, string relativePath, string name)
    {
        // The site's patterns are parsed again on every call.
        var filter = ParseSkipPatterns(site.SkipPatterns);
        return !filter.Allows(name, relativePath);
    }

    public static bool IsDefaultExcluded(string name)
        => DefaultExclusions.Contains(name, StringComparer.OrdinalIgnoreCase);
}
