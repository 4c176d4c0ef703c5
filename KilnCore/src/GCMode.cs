/*
 * Declares two garbage-collector choices: G1 and Zgc.
 */
namespace Kiln.Core;

public enum GCMode
{
    G1,
    Zgc,
}
