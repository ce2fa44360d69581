/*
 * Direction of a sync, Upload or Download; Upload is the zero default.
 */
namespace UnderFTP.Core.Models;

public enum SyncDirection
{
    Upload,
    Download
}
