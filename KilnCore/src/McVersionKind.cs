/*
 * Declares four version kinds: Release, Snapshot, Old and AprilFool.
 */
namespace Kiln.Core;

public enum McVersionKind
{
    Release,
    Snapshot,
    Old,
    AprilFool,
}
