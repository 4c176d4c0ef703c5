/*
 * Holds a fixed client ID string as a compile-time constant.
 */
namespace Kiln.Core;

public static class EmbeddedClientID
{
    public const string Value = "00000000-0000-0000-0000-000000000000";
}
