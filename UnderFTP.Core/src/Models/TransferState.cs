/*
 * Transfer states, directions and priorities; Queued, Upload and Low come first, so they are the
 * zero defaults.
 */
namespace UnderFTP.Core.Models;

public enum TransferState
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Canceled,
    Skipped,
    Retrying
}

public enum TransferDirection
{
    Upload,
    Download,
    ServerToServer
}

public enum TransferPriority
{
    Low,
    Normal,
    High
}
