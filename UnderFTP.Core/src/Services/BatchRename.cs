using System.IO;

namespace UnderFTP.Core.Services;

/// <summary>
/// Everything the batch renamer can be told to do to one name.
/// </summary>
public sealed record BatchRenameOptions(
    string Pattern = "{name}",
    string Find = "",
    string Replace = "",
    bool CaseSensitive = true,
    bool PreserveExtension = true,
    int StartNumber = 1,
    int NumberPadding = 0);

/// <summary>One row of the preview: what a file is called now, what it would be called.</summary>
public sealed record BatchRenameRow(string OriginalName, string NewName, string? Error)
{
    /// <summary>Whether this row actually changes the name.</summary>
    public bool ChangesName => !string.Equals(OriginalName, NewName, StringComparison.Ordinal);

    /// <summary>Valid, and different.</summary>
    public bool IsValid => Error is null && ChangesName;
}

/// <summary>
/// The whole preview, plus the reasons applying can be refused as a whole.
/// </summary>
public sealed class BatchRenamePreview
{
    /// <summary>One row per name, in the order it was given — the preview has to line up with the list.</summary>
    public required IReadOnlyList<BatchRenameRow> Rows { get; init; }

    /// <summary>Any row that cannot be applied. One of these disables Apply for the whole batch.</summary>
    public bool HasErrors => Rows.Any(row => row.Error is not null);

    /// <summary>How many rows would change.</summary>
    public int ChangedCount => Rows.Count(row => row.IsValid);

    /// <summary>True when there is something to apply and no row blocks it.</summary>
    public bool CanApply => ChangedCount > 0 && !HasErrors;
}

/// <summary>
/// Batch rename as a pure computation: give it names and options, get back what each name would
/// become, with wildcard expansion and a validation error per row. No file system, no remote
/// system, no UI.
/// </summary>
public static class BatchRename
{
    /// <summary>Longest name we will produce.</summary>
    public const int MaxNameLength = 255;

    /// <summary>Characters a name may not contain. Both slash kinds are refused regardless of the
    /// host OS — a renamed remote file must not be able to smuggle in a path separator.</summary>
    private static readonly char[] Separators = ['/', '\\'];

    // ------------------------------------------------------------------------------- preview ---

    /// <summary>
    /// What every name becomes, valid or not. Duplicates within the batch are themselves an
    /// error on every row involved — after a partial rename the second one would overwrite the
    /// first, so that is refused rather than reported as a success.
    /// </summary>
    /// <param name="names">The current names, in a firm order (the counter's order).</param>
    /// <param name="options">What to do to them.</param>
    /// <param name="existingNames">Names already in the folder that are not part of the batch.
    /// When supplied, a rename onto one of these is an error too.</param>
    public static BatchRenamePreview Preview(
        IReadOnlyList<string> names, BatchRenameOptions options,
        IReadOnlyCollection<string>? existingNames = null)
    {
        // A blank or whitespace pattern falls back to the original name, so an empty box never
        // produces empty names for the whole batch.
        string pattern = string.IsNullOrWhiteSpace(options.Pattern) ? "{name}" : options.Pattern;
        // Case sensitivity governs Find/Replace, the existing-name check and the in-batch
        // duplicate grouping alike, so all three agree on what counts as the same name.
        StringComparison comparison = options.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        StringComparer comparer = options.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        // First pass: expand and validate each name on its own.
        var rows = new List<BatchRenameRow>(names.Count);
        for (int i = 0; i < names.Count; i++)
        {
            string original = names[i];
            // The counter follows list position, not sort order: with StartNumber 1, the third
            // name gets 3, and padding 3 turns that into "003".
            string produced = Expand(pattern, original, options.StartNumber + i, options.NumberPadding, options.PreserveExtension);

            // Find/Replace last, so it can act on a name the pattern built as well as the original.
            if (!string.IsNullOrEmpty(options.Find))
                produced = produced.Replace(options.Find, options.Replace ?? string.Empty, comparison);

            // Trimming happens after Find/Replace, so a replacement that leaves leading or
            // trailing spaces cannot produce a name that differs only by whitespace.
            produced = produced.Trim();
            string? error = Validate(produced);

            // A name that stays the same, even if only under case folding, is not checked against
            // the folder; otherwise every unchanged row would clash with itself.
            if (error is null && existingNames is not null && !string.Equals(produced, original, comparison)
                && existingNames.Contains(produced, comparer))
                error = "Already exists in this folder";

            rows.Add(new BatchRenameRow(original, produced, error));
        }

        // Second pass: duplicates inside the batch. Rows that keep their name are left out of the
        // count, but their names stay taken, so no other row may be renamed onto one of them.
        var kept = rows.Where(row => !row.ChangesName).Select(row => row.OriginalName).ToHashSet(comparer);
        foreach (var group in rows.Where(row => row.Error is null && row.ChangesName).GroupBy(row => row.NewName, comparer))
        {
            // Only changed, otherwise valid rows are grouped, so two files that both keep their
            // name never count as duplicates.
            if (group.Count() <= 1 && !kept.Contains(group.Key)) continue;
            foreach (var row in group.ToList())
            {
                // Records compare by value, so IndexOf finds the first equal row. A row here has a
                // unique OriginalName only when the input names are unique.
                int index = rows.IndexOf(row);
                rows[index] = row with { Error = "Duplicate name" };
            }
        }

        return new BatchRenamePreview { Rows = rows };
    }

    // -------------------------------------------------------------------- single expansion ---

    /// <summary>The new name for one name under a pattern, ignoring any Find/Replace.</summary>
    public static string Expand(
        string pattern, string originalName, int number, int numberPadding, bool preserveExtension = true)
    {
        // Only the last extension is split off: "a.tar.gz" yields name "a.tar" and ext "gz". A
        // leading-dot name such as ".env" has no name part and ext "env".
        string name = Path.GetFileNameWithoutExtension(originalName);
        string extension = Path.GetExtension(originalName).TrimStart('.');
        string counter = numberPadding > 0
            ? number.ToString("D" + numberPadding.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture)
            : number.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Tokens are replaced in this order and case-insensitively, so "{NAME}" works. A file name
        // that itself contains "{ext}" or "{n}" gets expanded by the later replacements.
        string produced = pattern
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{ext}", extension, StringComparison.OrdinalIgnoreCase)
            .Replace("{n}", counter, StringComparison.OrdinalIgnoreCase);

        // Keep the extension when the pattern did not mention it, and the original had one — the
        // common case (`backup-{n}`) wants to stay a .zip, not lose its type.
        if (preserveExtension && !pattern.Contains("{ext}", StringComparison.OrdinalIgnoreCase)
            && extension.Length > 0 && !produced.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
            produced += "." + extension;

        // For example, pattern "backup-{n}" with "data.zip" and number 2 gives "backup-2.zip". The
        // EndsWith check stops "{name}.zip" from becoming "data.zip.zip".
        return produced;
    }

    // ------------------------------------------------------------------------- validation ---

    /// <summary>
    /// Why a produced name cannot be applied, or null when it can.
    /// </summary>
    public static string? Validate(string name)
    {
        // Whitespace-only names are already trimmed away by Preview, but Validate is public and
        // may be called directly.
        if (string.IsNullOrWhiteSpace(name))
            return "Name is empty";
        if (name is "." or "..")
            return "Name cannot be '.' or '..'";
        if (name.IndexOfAny(Separators) >= 0)
            return "Name cannot contain a path separator";
        // Path separators and control characters are refused, but other characters some hosts
        // forbid (such as ':' or '*') are not.
        if (name.Any(char.IsControl))
            return "Name contains a control character";
        // The length is counted in UTF-16 chars, not bytes, so a server with a byte limit may
        // still reject a name under 255.
        if (name.Length > MaxNameLength)
            return $"Name is longer than {MaxNameLength} characters";
        return null;
    }
}
