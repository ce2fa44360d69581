/*
 * Comparison outcomes and follow-up actions; their zero-valued defaults are Same and None.
 */
namespace UnderFTP.Core.Models;

public enum ComparisonState
{
    Same,
    DifferentSize,
    DifferentTime,
    MissingLocal,
    MissingRemote,
    TypeMismatch
}

public enum ComparisonAction
{
    None,
    Upload,
    Download,
    DeleteLocal,
    DeleteRemote
}
