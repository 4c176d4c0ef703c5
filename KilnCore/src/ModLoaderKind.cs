/*
 * Declares two mod loader kinds: Fabric and Quilt.
 */
namespace Kiln.Core;

public enum ModLoaderKind
{
    Fabric,
    Quilt,
}
