/*
 * Adds to IRemoteFileSystem a copy that goes straight to another IRemoteFileSystem: CanFxpTo tests
 * a destination, and TransferFileFxpAsync copies one path there with a resume offset and long
 * progress.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface IFxpSourceFileSystem : IRemoteFileSystem
{
    bool CanFxpTo(IRemoteFileSystem destination);

    Task TransferFileFxpAsync(
        string sourcePath,
        IRemoteFileSystem destination,
        string destinationPath,
        long resumeOffset,
        bool createRemoteDirectory,
        IProgress<long> progress,
        CancellationToken cancellationToken = default);
}
