namespace UnderFTP.Data;

/// <summary>
/// Where the app keeps its data: beside the executable when a portable.marker file is there,
/// otherwise in the user's local application data folder. The folders are created if missing.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
    {
        DataDirectory = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.marker"))
            ? Path.Combine(AppContext.BaseDirectory, "Data")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "UnderFTP");
        LogDirectory = Path.Combine(DataDirectory, "Logs");
        Directory.CreateDirectory(LogDirectory);
    }

    public string DataDirectory { get; }
    public string LogDirectory { get; }
    public string DatabasePath => Path.Combine(DataDirectory, "underftp.db");
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");
}
