/*
 * Creates an ISshTerminal from a SiteProfile through one CreateTerminal method.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Abstractions;

public interface ISshTerminalFactory
{
    ISshTerminal CreateTerminal(SiteProfile site);
}
