/*
 * Exposes the current AppSettings through Current and loads or saves them asynchronously;
 * LoadAsync also returns what it loaded.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ISettingsService
{
    AppSettings Current { get; }
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
