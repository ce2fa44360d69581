/*
 * Defines the data passed around when a transfer's destination already exists. ConflictFacts
 * describes both sides, ConflictRules.Evaluate turns those facts and a policy into a
 * ConflictOutcome, and ConflictRequest/ConflictResolution carry a pending item out to a prompt and
 * bring back the chosen policy, an optional new path and an apply-to-all flag. SshHostKeyInfo
 * holds a host key's type and fingerprints, with an optional stored fingerprint to compare
 * against.
 */
namespace UnderFTP.Core.Models;

/// <summary>Protocol-independent snapshot of a pending transfer's destination and source.</summary>
public sealed class ConflictFacts
{
    public required string DestinationPath { get; init; }

    /// <summary>
    /// When false, Evaluate returns Proceed whatever the policy is, and the other facts are not
    /// consulted.
    /// </summary>
    public bool DestinationExists { get; init; }

    public required string SourcePath { get; init; }

    public long SourceSize { get; init; }

    /// <summary>
    /// Resume is chosen only when CanResume is set and 0 &lt; DestinationSize &lt; SourceSize. For
    /// example, 400 of 1000 bytes gives Resume, but 0 or 1000 gives Proceed, which overwrites.
    /// </summary>
    public long DestinationSize { get; init; }

    /// <summary>
    /// If either timestamp is null, IsSourceNewer returns false, so OverwriteIfNewer skips the
    /// file.
    /// </summary>
    public DateTime? SourceModified { get; init; }

    public DateTime? DestinationModified { get; init; }

    public bool IsRemoteDestination { get; init; }

    /// <summary>Whether the destination protocol supports resuming a partial upload.</summary>
    public bool CanResume { get; init; }
}

public sealed class ConflictOutcome
{
    public ConflictAction Action { get; init; }

    public string Reason { get; init; } = string.Empty;

    /// <summary>New destination file name when <see cref="Action"/> is <see cref="ConflictAction.Rename"/>.</summary>
    public string? RenameSuggestion { get; init; }

    /// <summary>
    /// Proceed, Resume and Skip each return one shared instance, so every caller gets the same
    /// object. It cannot change because its properties are init-only.
    /// </summary>
    public static ConflictOutcome Proceed { get; } = new() { Action = ConflictAction.Proceed };

    public static ConflictOutcome Resume { get; } = new() { Action = ConflictAction.Resume };

    public static ConflictOutcome Skip { get; } = new() { Action = ConflictAction.Skip, Reason = "Skipped by conflict policy." };

    /// <summary>
    /// Builds a new outcome on every call, because each one carries its own suggested name.
    /// </summary>
    public static ConflictOutcome Rename(string name) => new()
    {
        Action = ConflictAction.Rename,
        RenameSuggestion = name,
        Reason = "Renamed because the destination exists."
    };
}

public sealed record SshHostKeyInfo(
    string Host,
    int Port,
    string KeyType,
    string FingerprintSha256,
    string FingerprintMd5,
    string? StoredFingerprintSha256 = null);

/// <summary>Asks the user (or a prompt provider) how to resolve a destination conflict.</summary>
public sealed class ConflictRequest
{
    public required TransferItem Item { get; init; }

    public required ConflictFacts Facts { get; init; }

    public bool IsRemoteDestination => Facts.IsRemoteDestination;

    public string DirectionText => Item.Direction switch
    {
        TransferDirection.Upload => "Upload",
        TransferDirection.Download => "Download",
        _ => "Server-to-server"
    };
}

public sealed class ConflictResolution
{
    /// <summary>
    /// Defaults to Skip, so a resolution built without a policy leaves the destination alone.
    /// </summary>
    public ConflictPolicy Policy { get; init; } = ConflictPolicy.Skip;

    public string? NewPath { get; init; }

    public bool ApplyToAll { get; init; }
}
