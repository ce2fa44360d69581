/*
 * Logging contract with info, warning, debug and error levels; only Error also takes an exception,
 * and it defaults to null.
 */
namespace UnderFTP.Core.Abstractions;

public interface IAppLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
    void Debug(string message);
}
