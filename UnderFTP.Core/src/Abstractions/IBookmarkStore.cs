/*
 * Stores bookmarks. Reads return either the local set or the set tied to one site's Guid. Saves
 * take a whole Bookmark, and deletes take only its Guid.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface IBookmarkStore
{
    Task<IReadOnlyList<Bookmark>> GetLocalAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Bookmark>> GetForSiteAsync(Guid siteId, CancellationToken cancellationToken = default);
    Task SaveAsync(Bookmark bookmark, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
