/*
 * Appends TransferHistoryEntry records and reads them back, up to 500 unless another limit is
 * passed. ClearHistoryAsync empties the history, and TrimHistoryAsync takes a count to keep and
 * returns an int.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ITransferHistoryStore
{
    Task AddHistoryAsync(TransferHistoryEntry entry, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TransferHistoryEntry>> GetHistoryAsync(int limit = 500, CancellationToken cancellationToken = default);
    Task ClearHistoryAsync(CancellationToken cancellationToken = default);
    Task<int> TrimHistoryAsync(int keep, CancellationToken cancellationToken = default);
}
