/*
 * Declares two loader kinds: Forge and NeoForge.
 */
namespace Kiln.Core;

public enum ForgeKind
{
    Forge,
    NeoForge,
}
