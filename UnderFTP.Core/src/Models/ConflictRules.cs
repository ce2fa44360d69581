namespace UnderFTP.Core.Models;

/// <summary>
/// Pure, protocol-independent resolution of what to do when a transfer's destination already
/// exists. The engine gathers <see cref="ConflictFacts"/> (destination existence, sizes, modified
/// times) from whatever protocol is on either side and asks this class for one decision.
/// Newer-file comparisons use <see cref="TimestampTolerance"/> so minute-precision FTP servers and
/// filesystem round-trip rounding don't cause spurious overwrites.
/// </summary>
public static class ConflictRules
{
    /// <summary>
    /// Two seconds covers rounding when timestamps round-trip through file systems; wider gaps
    /// count as real differences.
    /// </summary>
    public static readonly TimeSpan TimestampTolerance = TimeSpan.FromSeconds(2);

    public static ConflictOutcome Evaluate(ConflictPolicy policy, ConflictFacts facts)
    {
        // With no existing destination every policy just proceeds, so the facts are checked before
        // the policy.
        if (!facts.DestinationExists)
        {
            return ConflictOutcome.Proceed;
        }

        return policy switch
        {
            ConflictPolicy.Overwrite => ConflictOutcome.Proceed,
            ConflictPolicy.Skip => ConflictOutcome.Skip,
            ConflictPolicy.Resume => facts.CanResume && facts.DestinationSize > 0
                && facts.DestinationSize < facts.SourceSize
                ? ConflictOutcome.Resume
                : ConflictOutcome.Proceed,
            ConflictPolicy.Rename => ConflictOutcome.Rename(UniqueName(Path.GetFileName(facts.DestinationPath))),
            ConflictPolicy.OverwriteIfNewer => IsSourceNewer(facts)
                ? ConflictOutcome.Proceed
                : new ConflictOutcome { Action = ConflictAction.Skip, Reason = "Destination is newer; skipped." },
            ConflictPolicy.OverwriteIfDifferentSize => facts.SourceSize != facts.DestinationSize
                ? ConflictOutcome.Proceed
                : new ConflictOutcome { Action = ConflictAction.Skip, Reason = "Destination already has the same size; skipped." },
            _ => ConflictOutcome.Proceed
        };
    }

    public static bool IsSourceNewer(ConflictFacts facts)
    {
        // A missing time on either side counts as not newer, so OverwriteIfNewer skips when
        // timestamps are unavailable.
        if (facts.SourceModified is not { } source || facts.DestinationModified is not { } destination)
        {
            return false;
        }

        // The source must be newer by more than the tolerance: 12:00:03 against 12:00:00
        // overwrites, 12:00:02 does not.
        return source > destination + TimestampTolerance;
    }

    public static string UniqueName(string fileName, int attempt = 1)
    {
        // Attempts below 1 are clamped so names never contain zero or negative numbers.
        if (attempt < 1)
        {
            attempt = 1;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Guards a stem that comes back empty, so the original name is kept as the stem.
        if (string.IsNullOrEmpty(stem))
        {
            stem = fileName;
        }

        return $"{stem} ({attempt}){extension}";
    }

    /// <summary>Avoid System.IO.Path to stay small; supports mixed separators like remote paths.</summary>
    private static class Path
    {
        public static string GetFileName(string path)
        {
            // Blank paths yield the placeholder "file" so Rename still produces a usable name.
            if (string.IsNullOrWhiteSpace(path))
            {
                return "file";
            }

            // Backslashes are treated as separators too, so "dir\\a.txt" and "dir/a.txt" both give
            // "a.txt".
            var normalized = path.Replace('\\', '/');
            var index = normalized.LastIndexOf('/');
            return index < 0 ? normalized : normalized[(index + 1)..];
        }

        public static string GetFileNameWithoutExtension(string fileName)
        {
            var index = fileName.LastIndexOf('.');
            // A leading dot is not an extension: ".bashrc" keeps its whole name and gets "" as
            // extension, giving ".bashrc (1)".
            return index <= 0 ? fileName : fileName[..index];
        }

        public static string GetExtension(string fileName)
        {
            var index = fileName.LastIndexOf('.');
            return index <= 0 ? string.Empty : fileName[index..];
        }
    }
}
