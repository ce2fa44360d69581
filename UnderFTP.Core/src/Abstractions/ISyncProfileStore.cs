/*
 * Lists the sync profiles for one site's Guid; saves take a whole profile, and deletes take the
 * profile's own Guid.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ISyncProfileStore
{
    Task<IReadOnlyList<SyncProfile>> GetForSiteAsync(Guid siteId, CancellationToken cancellationToken = default);
    Task SaveAsync(SyncProfile profile, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
