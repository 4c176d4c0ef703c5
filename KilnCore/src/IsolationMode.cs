/*
 * Declares three isolation levels: None, ModdedAndPreview and All.
 */
namespace Kiln.Core;

public enum IsolationMode
{
    None,
    ModdedAndPreview,
    All,
}
