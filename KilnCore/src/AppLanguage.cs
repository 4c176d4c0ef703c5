/*
 * Declares three language choices: ZhHans, ZhHant and En.
 */
namespace Kiln.Core;

public enum AppLanguage
{
    ZhHans,
    ZhHant,
    En,
}
