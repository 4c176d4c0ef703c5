/*
 * Declares six JSON value kinds, from Null through Object.
 */
namespace Kiln.Core;

public enum JsonKind
{
    Null,
    Bool,
    Number,
    String,
    Array,
    Object,
}
