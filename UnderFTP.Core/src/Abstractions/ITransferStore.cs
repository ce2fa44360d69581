/*
 * Stores TransferItem records. InitializeAsync is declared apart from LoadAllAsync, and items are
 * added, updated, deleted by Guid, or removed in bulk through ClearCompletedAsync.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ITransferStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TransferItem>> LoadAllAsync(CancellationToken cancellationToken = default);
    Task AddAsync(TransferItem item, CancellationToken cancellationToken = default);
    Task UpdateAsync(TransferItem item, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task ClearCompletedAsync(CancellationToken cancellationToken = default);
}
