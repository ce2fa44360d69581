/*
 * Keeps the settings in one JSON file and caches the last loaded or saved copy in Current. Loading
 * a missing file leaves Current as it was, which is the defaults until something is loaded or
 * saved. Saving writes a temporary file first and then moves it into place.
 */
using System.Text.Json;
using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Models;

namespace UnderFTP.Data;

/// <summary>The app's settings, kept as indented JSON in one file; a missing file gives the defaults.</summary>
public sealed class JsonSettingsService(string path) : ISettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public AppSettings Current { get; private set; } = new();

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(path))
        {
            await using var stream = File.OpenRead(path);
            // A file holding JSON null gives fresh defaults instead of null.
            Current = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, cancellationToken).ConfigureAwait(false) ?? new AppSettings();
        }

        return Current;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, settings, Options, cancellationToken).ConfigureAwait(false);
        }

        // Replacing the file in one move means a failed write leaves the old settings file intact.
        File.Move(temporary, path, overwrite: true);
        Current = settings;
    }
}
