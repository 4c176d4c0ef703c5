/*
 * Declares five window-visibility behaviours, from CloseOnStart to Keep.
 */
namespace Kiln.Core;

public enum VisibilityMode
{
    CloseOnStart,
    HideAndClose,
    HideAndReopen,
    Minimize,
    Keep,
}
