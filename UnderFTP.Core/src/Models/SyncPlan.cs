/*
 * Pairs the transfers a sync will queue with the comparison entries it will delete.
 */
namespace UnderFTP.Core.Models;

public sealed class SyncPlan
{
    public IReadOnlyList<TransferItem> Transfers { get; init; } = Array.Empty<TransferItem>();

    public IReadOnlyList<ComparisonEntry> Deletions { get; init; } = Array.Empty<ComparisonEntry>();
}
