/*
 * Declares four launcher actions: Launch, Tasks, Log and Show.
 */
namespace Kiln.Core;

public enum LauncherAction
{
    Launch,
    Tasks,
    Log,
    Show,
}
