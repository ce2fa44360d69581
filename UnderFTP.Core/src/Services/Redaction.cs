/*
 * Masks credential values in text such as protocol logs by regex replacement. It first hides the
 * argument of a PASS command and a Basic authorization token. Then, for each sensitive key, it
 * hides the value after the key and a ':' or '=', keeping the key and separator.
 */
using System.Text.RegularExpressions;

namespace UnderFTP.Core.Services;

/// <summary>
/// Redacts known credential shapes in text such as protocol transcripts.
/// </summary>
public static class Redaction
{
    private static readonly string[] SensitiveKeys =
    {
        "password", "passwd", "pwd", "pass", "secret", "token", "authorization",
        "privatekey", "passphrase", "credential"
    };

    public static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var result = text;
        result = Regex.Replace(result, @"(?i)(\bPASS\s+)\S+", "$1***redacted***");
        result = Regex.Replace(result, @"(?i)(\bBasic\s+)[A-Za-z0-9+/=]+", "$1***redacted***");
        foreach (var key in SensitiveKeys)
        {
            // A quoted value is replaced along with its quotes. For example, password: "a b"
            // becomes password: ***redacted***.
            result = Regex.Replace(result,
                @"(?i)(?<prefix>""?" + Regex.Escape(key) + @"""?\s*[:=]\s*)(?<value>""[^""]*""|'[^']*'|[^\s,;""'}]+)",
                m => m.Groups["prefix"].Value + "***redacted***");
        }
        return result;
    }
}
