/*
 * Turns a SiteProfile into an IRemoteFileSystem through a single Create method.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface IRemoteFileSystemFactory
{
    IRemoteFileSystem Create(SiteProfile site);
}
