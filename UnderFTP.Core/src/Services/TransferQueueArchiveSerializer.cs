/*
 * Saves and restores transfer queues as JSON files. FromItems copies live items into archive
 * records, and ToItems rebuilds items from them. SaveAsync and LoadAsync handle the file and share
 * one options instance, so enums are written as names and property names match case-insensitively
 * on load. A save writes a sibling .tmp file and then moves it over the target. A load rejects a
 * null document and versions newer than 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public static class TransferQueueArchiveSerializer
{
    /// <summary>
    /// Enum names rather than numbers keep the file readable, and null optional fields such as
    /// DestinationPath are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task SaveAsync(string path, TransferQueueArchive archive, CancellationToken cancellationToken = default)
    {
        // A bare file name gives an empty directory, meaning the current one, which needs no
        // creation.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits beside the target so the move stays within one folder.
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, archive, Options, cancellationToken).ConfigureAwait(false);
            // The using block ends before the move, so the temporary file's handle, opened with
            // FileShare.None, is closed first.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The move replaces the saved file in one step, so it is never missing.
        File.Move(temporary, path, overwrite: true);
    }
    public static async Task<TransferQueueArchive> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        // FileShare.Read lets other readers open the same file while it loads.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // The JSON literal null deserializes to null and is handled next; syntax errors throw
        // JsonException here instead.
        var archive = await JsonSerializer.DeserializeAsync<TransferQueueArchive>(stream, Options, cancellationToken).ConfigureAwait(false);
        if (archive is null)
        {
            throw new InvalidDataException("The queue file is empty or not valid JSON.");
        }
        // Versions of 1 or lower are accepted as they are.
        if (archive.Version > 1)
        {
            throw new InvalidDataException($"Queue file version {archive.Version} is newer than this build supports.");
        }
        return archive;
    }

    /// <summary>
    /// Copies each persisted field, including SortOrder. State is not stored.
    /// </summary>
    public static TransferQueueArchive FromItems(IEnumerable<TransferItem> items, string name)
    {
        var archive = new TransferQueueArchive { Name = name };
        foreach (var item in items)
        {
            archive.Items.Add(new TransferQueueArchiveItem
            {
                SiteId = item.SiteId,
                SiteName = item.SiteName,
                DestinationSiteId = item.DestinationSiteId,
                DestinationSiteName = item.DestinationSiteName,
                Direction = item.Direction,
                LocalPath = item.LocalPath,
                RemotePath = item.RemotePath,
                DestinationPath = item.DestinationPath,
                Size = item.Size,
                Conflict = item.Conflict,
                Priority = item.Priority,
                MaxRetries = item.MaxRetries,
                UseTempFile = item.UseTempFile,
                Verification = item.Verification,
                ChecksumAlgorithm = item.ChecksumAlgorithm,
                BandwidthLimitBytesPerSecond = item.BandwidthLimitBytesPerSecond,
                SortOrder = item.SortOrder
            });
        }
        return archive;
    }

    /// <summary>
    /// Stored SortOrder values are ignored, and items are renumbered from startOrder in archive
    /// order so an imported queue can follow existing items. For example, startOrder 10 with three
    /// items gives 10, 11 and 12. Every item starts Queued.
    /// </summary>
    public static IReadOnlyList<TransferItem> ToItems(TransferQueueArchive archive, int startOrder = 0)
    {
        var items = new List<TransferItem>(archive.Items.Count);
        var order = startOrder;
        foreach (var stored in archive.Items)
        {
            items.Add(new TransferItem
            {
                SiteId = stored.SiteId,
                SiteName = stored.SiteName,
                DestinationSiteId = stored.DestinationSiteId,
                DestinationSiteName = stored.DestinationSiteName,
                Direction = stored.Direction,
                LocalPath = stored.LocalPath,
                RemotePath = stored.RemotePath,
                DestinationPath = stored.DestinationPath,
                Size = stored.Size,
                Conflict = stored.Conflict,
                Priority = stored.Priority,
                MaxRetries = stored.MaxRetries,
                UseTempFile = stored.UseTempFile,
                Verification = stored.Verification,
                ChecksumAlgorithm = stored.ChecksumAlgorithm,
                BandwidthLimitBytesPerSecond = stored.BandwidthLimitBytesPerSecond,
                SortOrder = order++,
                State = TransferState.Queued
            });
        }
        return items;
    }
}
