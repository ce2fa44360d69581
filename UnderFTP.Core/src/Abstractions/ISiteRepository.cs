/*
 * Asynchronous store of SiteProfile records keyed by Guid, with list, fetch, upsert and delete.
 * The GetAsync result is nullable, so callers must handle a missing site.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ISiteRepository
{
    Task<IReadOnlyList<SiteProfile>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<SiteProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task UpsertAsync(SiteProfile site, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
