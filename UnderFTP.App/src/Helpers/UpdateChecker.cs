using System.Net.Http;

namespace UnderFTP.App.Helpers;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}

public sealed record UpdateCheckResult(UpdateCheckStatus Status, Version CurrentVersion, Version? LatestVersion, string? Error = null);

/// <summary>
/// Reads the latest version number, a plain text such as "1.4.2", from the download site, or from
/// the address in UNDERFTP_UPDATE_URL when that is set, and compares it with this build.
/// </summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Uri FeedUri => new(Environment.GetEnvironmentVariable("UNDERFTP_UPDATE_URL") is { Length: > 0 } url
        ? url : "https://downloads.example/underftp/latest.txt");

    public static Version CurrentVersion => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 2, 0);

    public static string FormatVersion(Version? version) => version is null ? "unknown" : version.ToString(3);

    public static async Task<UpdateCheckResult> CheckAsync(Version currentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var text = (await Http.GetStringAsync(FeedUri, cancellationToken).ConfigureAwait(true)).Trim();
            if (!Version.TryParse(text.TrimStart('v', 'V'), out var latest))
            {
                return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion, null, "The update server sent no version number.");
            }

            return new UpdateCheckResult(Normalize(latest) > Normalize(currentVersion) ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
                currentVersion, latest);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return new UpdateCheckResult(UpdateCheckStatus.Failed, currentVersion, null, "The update check failed: " + exception.Message);
        }
    }

    /// <summary>Missing parts count as 0, so 1.4 and 1.4.0.0 are the same version.</summary>
    private static Version Normalize(Version version) =>
        new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build), Math.Max(0, version.Revision));
}
