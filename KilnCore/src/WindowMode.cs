/*
 * Declares three window modes: Fullscreen, DefaultSize and Custom.
 */
namespace Kiln.Core;

public enum WindowMode
{
    Fullscreen,
    DefaultSize,
    Custom,
}
