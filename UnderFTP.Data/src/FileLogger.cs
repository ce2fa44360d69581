using UnderFTP.Core.Abstractions;
using UnderFTP.Core.Services;

namespace UnderFTP.Data;

/// <summary>
/// Appends one line per message to a daily file in the log folder; secrets are scrubbed with
/// Redaction before anything is written.
/// </summary>
public sealed class FileLogger(string logDirectory) : IAppLogger
{
    private readonly object _gate = new();

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null)
        => Write("ERROR", exception is null ? message : $"{message} {exception}");

    public void Debug(string message) => Write("DEBUG", message);

    private void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {Redaction.Scrub(message)}{Environment.NewLine}";
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(Path.Combine(logDirectory, $"underftp-{now:yyyyMMdd}.log"), line);
            }
        }
        catch (IOException)
        {
            // Logging never breaks the operation it reports on.
        }
    }
}
