/*
 * Turns a user-configured editor command line and a file path into a process launch request. An
 * empty command yields a shell-execute request on the file itself. Otherwise the leading
 * double-quoted span, or the first space-separated token, becomes the program and the rest become
 * arguments, with the quoted file path substituted for {path} or appended at the end.
 */
namespace UnderFTP.Core.Services;

public sealed record ExternalEditorLaunch(
    bool UseShellExecute,
    string Executable,
    string Arguments);

public static class ExternalEditorCommand
{
    /// <summary>
    /// Builds a process start request without invoking a shell.  The platform's
    /// associated application is used when the command is empty.
    /// </summary>
    public static ExternalEditorLaunch Parse(string? command, string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var trimmed = command?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return new ExternalEditorLaunch(true, filePath, string.Empty);

        string executable;
        string arguments;
        // Only a leading double quote groups the program name. An unquoted command splits at the
        // first space, so a program path containing spaces must be quoted.
        if (trimmed.StartsWith('"'))
        {
            var closing = trimmed.IndexOf('"', 1);
            if (closing < 0)
                throw new InvalidOperationException("The editor command has an unterminated quote.");
            executable = trimmed[1..closing];
            arguments = trimmed[(closing + 1)..].Trim();
        }
        else
        {
            var separator = trimmed.IndexOf(' ');
            executable = separator < 0 ? trimmed : trimmed[..separator];
            arguments = separator < 0 ? string.Empty : trimmed[(separator + 1)..].Trim();
        }

        if (executable.Length == 0)
            throw new InvalidOperationException("The editor command does not name a program.");

        // Double quotes inside the path are backslash-escaped before the path is wrapped in
        // quotes.
        var quotedPath = "\"" + filePath.Replace("\"", "\\\"") + "\"";
        // A placeholder the user already quoted is replaced whole so it is not quoted twice. For
        // example, code --wait "{path}" with C:\a b.txt gives the arguments --wait "C:\a b.txt".
        if (arguments.Contains("\"{path}\"", StringComparison.OrdinalIgnoreCase))
        {
            arguments = arguments
                .Replace("\"{path}\"", quotedPath, StringComparison.OrdinalIgnoreCase)
                .Replace("{path}", quotedPath, StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            arguments = arguments.Contains("{path}", StringComparison.OrdinalIgnoreCase)
                ? arguments.Replace("{path}", quotedPath, StringComparison.OrdinalIgnoreCase)
                : arguments.Length == 0 ? quotedPath : arguments + " " + quotedPath;
        }

        return new ExternalEditorLaunch(false, executable, arguments);
    }
}
