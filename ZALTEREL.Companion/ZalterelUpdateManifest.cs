/*
 * Update entry: target version, package URL, expected SHA-256 hex digest and size. The strings
 * default to empty.
 */
namespace ZALTEREL.Companion;

internal sealed class ZalterelUpdateManifest
{
    public string Version
    {
        get; set;
    } = string.Empty;

    public string DownloadUrl
    {
        get; set;
    } = string.Empty;

    public string Sha256
    {
        get; set;
    } = string.Empty;

    public long Size
    {
        get; set;
    }
}
