/*
 * The stores the app builds on UnderFtpDatabase. Each keeps its records as JSON and passes every
 * value to SQLite as a parameter.
 */
using System.Text.Json;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Data;

/// <summary>
/// Uses the default serializer options; one malformed row throws JsonException and fails the whole
/// read.
/// </summary>
internal static class Json
{
    public static string Write<T>(T value) => JsonSerializer.Serialize(value);

    public static List<T> Read<T>(IEnumerable<string> rows) => rows.Select(row => JsonSerializer.Deserialize<T>(row)!).ToList();
}

/// <summary>
/// The name column is copied from the profile on each save for ordering; the JSON holds the whole
/// profile, protected secrets included.
/// </summary>
public sealed class SqliteSiteRepository(UnderFtpDatabase database) : ISiteRepository
{
    /// <summary>
    /// Ordered by the stored name column; SQLite's NOCASE folds only ASCII letters.
    /// </summary>
    public async Task<IReadOnlyList<SiteProfile>> GetAllAsync(CancellationToken cancellationToken = default)
        => Json.Read<SiteProfile>(await database.QueryAsync("SELECT json FROM sites ORDER BY name COLLATE NOCASE", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Null when no row has that id.
    /// </summary>
    public async Task<SiteProfile?> GetAsync(Guid id, CancellationToken cancellationToken = default)
        => Json.Read<SiteProfile>(await database.QueryAsync("SELECT json FROM sites WHERE id = $id", cancellationToken, ("$id", id.ToString())).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// An existing row with the same key is replaced, so saving an edited profile overwrites its
    /// earlier row and refreshes the name used for ordering.
    /// </summary>
    public Task UpsertAsync(SiteProfile site, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO sites (id, name, json) VALUES ($id, $name, $json)", cancellationToken,
            ("$id", site.Id.ToString()), ("$name", site.Name), ("$json", Json.Write(site)));

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM sites WHERE id = $id", cancellationToken, ("$id", id.ToString()));
}

/// <summary>
/// A bookmark is either local, with is_local set and no site, or tied to one site through site_id.
/// </summary>
public sealed class SqliteBookmarkStore(UnderFtpDatabase database) : IBookmarkStore
{
    /// <summary>
    /// Rowid order follows the order in which rows were inserted.
    /// </summary>
    public async Task<IReadOnlyList<Bookmark>> GetLocalAsync(CancellationToken cancellationToken = default)
        => Json.Read<Bookmark>(await database.QueryAsync("SELECT json FROM bookmarks WHERE is_local = 1 ORDER BY rowid", cancellationToken).ConfigureAwait(false));

    public async Task<IReadOnlyList<Bookmark>> GetForSiteAsync(Guid siteId, CancellationToken cancellationToken = default)
        => Json.Read<Bookmark>(await database.QueryAsync("SELECT json FROM bookmarks WHERE is_local = 0 AND site_id = $site ORDER BY rowid", cancellationToken, ("$site", siteId.ToString())).ConfigureAwait(false));

    /// <summary>
    /// A local bookmark has no SiteId, so site_id is saved as null; is_local holds IsLocal, which
    /// the two queries compare with 1 and 0.
    /// </summary>
    public Task SaveAsync(Bookmark bookmark, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO bookmarks (id, site_id, is_local, json) VALUES ($id, $site, $local, $json)", cancellationToken,
            ("$id", bookmark.Id.ToString()), ("$site", bookmark.SiteId?.ToString()), ("$local", bookmark.IsLocal), ("$json", Json.Write(bookmark)));

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM bookmarks WHERE id = $id", cancellationToken, ("$id", id.ToString()));
}

/// <summary>A profile belongs to a site when the site is its source or its destination.</summary>
public sealed class SqliteSyncProfileStore(UnderFtpDatabase database) : ISyncProfileStore
{
    /// <summary>
    /// Every profile is read and then filtered in memory, because the site_id column holds only the
    /// source site and a destination match can be found only in the JSON.
    /// </summary>
    public async Task<IReadOnlyList<SyncProfile>> GetForSiteAsync(Guid siteId, CancellationToken cancellationToken = default)
        => Json.Read<SyncProfile>(await database.QueryAsync("SELECT json FROM sync_profiles ORDER BY rowid", cancellationToken).ConfigureAwait(false))
            .Where(p => p.SourceSiteId == siteId || p.DestinationSiteId == siteId).ToList();

    /// <summary>
    /// site_id takes SourceSiteId and may be null; the read above does not use it.
    /// </summary>
    public Task SaveAsync(SyncProfile profile, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO sync_profiles (id, site_id, json) VALUES ($id, $site, $json)", cancellationToken,
            ("$id", profile.Id.ToString()), ("$site", profile.SourceSiteId?.ToString()), ("$json", Json.Write(profile)));

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM sync_profiles WHERE id = $id", cancellationToken, ("$id", id.ToString()));
}

/// <summary>The queue's items and the history of finished transfers, newest first.</summary>
public sealed class SqliteTransferStore(UnderFtpDatabase database) : ITransferStore, ITransferHistoryStore
{
    public Task InitializeAsync(CancellationToken cancellationToken = default) => database.InitializeAsync(cancellationToken);

    /// <summary>
    /// Queue order is sort_order, with rowid breaking ties between equal values.
    /// </summary>
    public async Task<IReadOnlyList<TransferItem>> LoadAllAsync(CancellationToken cancellationToken = default)
        => Json.Read<TransferItem>(await database.QueryAsync("SELECT json FROM transfers ORDER BY sort_order, rowid", cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Adding and updating share one upsert, so adding an item whose id is already stored replaces
    /// that item.
    /// </summary>
    public Task AddAsync(TransferItem item, CancellationToken cancellationToken = default) => UpdateAsync(item, cancellationToken);

    /// <summary>
    /// State and SortOrder are copied into columns so SQL can filter and order on them without
    /// parsing JSON. The state is stored as the enum's number, so reordering TransferState would
    /// change what stored rows mean.
    /// </summary>
    public Task UpdateAsync(TransferItem item, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO transfers (id, state, sort_order, json) VALUES ($id, $state, $order, $json)", cancellationToken,
            ("$id", item.Id.ToString()), ("$state", (int)item.State), ("$order", item.SortOrder), ("$json", Json.Write(item)));

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM transfers WHERE id = $id", cancellationToken, ("$id", id.ToString()));

    /// <summary>Removes the items that the queue clears: completed, canceled and skipped.</summary>
    public Task ClearCompletedAsync(CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM transfers WHERE state IN ($completed, $canceled, $skipped)", cancellationToken,
            ("$completed", (int)TransferState.Completed), ("$canceled", (int)TransferState.Canceled), ("$skipped", (int)TransferState.Skipped));

    /// <summary>
    /// A plain INSERT: each call appends a new entry, even for a transfer that already has one.
    /// </summary>
    public Task AddHistoryAsync(TransferHistoryEntry entry, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT INTO transfer_history (json) VALUES ($json)", cancellationToken, ("$json", Json.Write(entry)));

    /// <summary>
    /// Newest first by seq, and at most limit rows.
    /// </summary>
    public async Task<IReadOnlyList<TransferHistoryEntry>> GetHistoryAsync(int limit = 500, CancellationToken cancellationToken = default)
        => Json.Read<TransferHistoryEntry>(await database.QueryAsync("SELECT json FROM transfer_history ORDER BY seq DESC LIMIT $limit", cancellationToken, ("$limit", limit)).ConfigureAwait(false));

    public Task ClearHistoryAsync(CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM transfer_history", cancellationToken);

    /// <summary>Keeps the newest entries and returns how many older ones were removed.</summary>
    public Task<int> TrimHistoryAsync(int keep, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM transfer_history WHERE seq NOT IN (SELECT seq FROM transfer_history ORDER BY seq DESC LIMIT $keep)", cancellationToken, ("$keep", keep));
}

/// <summary>Known SSH host keys and trusted FTPS certificates, one of each per host and port.</summary>
public sealed class SqliteTrustStore(UnderFtpDatabase database) : ITrustStore
{
    /// <summary>
    /// The host is normalized with Key, so the lookup ignores case and surrounding spaces.
    /// </summary>
    public async Task<KnownSshHost?> FindSshHostAsync(string host, int port, CancellationToken cancellationToken = default)
        => Json.Read<KnownSshHost>(await database.QueryAsync("SELECT json FROM ssh_hosts WHERE host = $host AND port = $port", cancellationToken, ("$host", Key(host)), ("$port", port)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The host column holds the normalized key while the JSON keeps Host as given; saving again
    /// for the same host and port replaces the earlier key.
    /// </summary>
    public Task SaveSshHostAsync(KnownSshHost hostKey, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO ssh_hosts (host, port, json) VALUES ($host, $port, $json)", cancellationToken,
            ("$host", Key(hostKey.Host)), ("$port", hostKey.Port), ("$json", Json.Write(hostKey)));

    /// <summary>
    /// Removes by the same normalized host and port, so it matches the row that SaveSshHostAsync
    /// stored.
    /// </summary>
    public Task RemoveSshHostAsync(string host, int port, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM ssh_hosts WHERE host = $host AND port = $port", cancellationToken, ("$host", Key(host)), ("$port", port));

    /// <summary>
    /// Same lookup as for SSH hosts, against the certificate table.
    /// </summary>
    public async Task<TrustedFtpsCertificate?> FindCertificateAsync(string host, int port, CancellationToken cancellationToken = default)
        => Json.Read<TrustedFtpsCertificate>(await database.QueryAsync("SELECT json FROM ftps_certificates WHERE host = $host AND port = $port", cancellationToken, ("$host", Key(host)), ("$port", port)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// One trusted certificate per normalized host and port; saving a new one replaces the old one.
    /// </summary>
    public Task SaveCertificateAsync(TrustedFtpsCertificate certificate, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("INSERT OR REPLACE INTO ftps_certificates (host, port, json) VALUES ($host, $port, $json)", cancellationToken,
            ("$host", Key(certificate.Host)), ("$port", certificate.Port), ("$json", Json.Write(certificate)));

    public Task RemoveCertificateAsync(string host, int port, CancellationToken cancellationToken = default)
        => database.ExecuteAsync("DELETE FROM ftps_certificates WHERE host = $host AND port = $port", cancellationToken, ("$host", Key(host)), ("$port", port));

    /// <summary>Host names match without regard to case.</summary>
    private static string Key(string host) => host.Trim().ToLowerInvariant();
}
