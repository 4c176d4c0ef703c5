/*
 * Declares three download-source preferences, from MirrorFirst to OfficialFirst.
 */
namespace Kiln.Core;

public enum DownloadSource
{
    MirrorFirst,
    OfficialSlowFallback,
    OfficialFirst,
}
