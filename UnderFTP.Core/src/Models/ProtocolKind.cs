/*
 * Enumerates protocols and authentication methods; the zero-valued defaults are Ftp and Password.
 */
namespace UnderFTP.Core.Models;

public enum ProtocolKind
{
    Ftp,
    FtpsExplicit,
    FtpsImplicit,
    Sftp,
    Scp
}

public enum AuthenticationMethod
{
    Password,
    PrivateKey,
    KeyboardInteractive,
    Agent
}
