/*
 * Maps McVersionKind values to bilingual titles and item-icon names through switch expressions,
 * and classifies version ids as April Fools releases using a fixed id set plus a "20w14…infinite"
 * pattern. Any kind other than Release, Snapshot or Old gets the April Fools title and the
 * "GoldBlock" icon.
 */
namespace Kiln.Core;

public static class McVersionKindExtensions
{
    /// <summary>分类的显示名（Kotlin: <c>McVersionKind.title</c>）。</summary>
    public static string Title(this McVersionKind kind) => kind switch
    {
        McVersionKind.Release => T.Invoke("正式版", "Release"),
        McVersionKind.Snapshot => T.Invoke("快照", "Snapshot"),
        McVersionKind.Old => T.Invoke("远古版", "Alpha/Beta"),
        _ => T.Invoke("愚人节版", "April Fools"),
    };

    /// <summary>折叠组标头的物品图标（Kotlin: <c>McVersionKind.icon</c>）。</summary>
    public static string Icon(this McVersionKind kind) => kind switch
    {
        McVersionKind.Release => "Grass",
        McVersionKind.Snapshot => "CommandBlock",
        McVersionKind.Old => "CobbleStone",
        _ => "GoldBlock",
    };
}

public static class McVersionKinds
{
    /// <summary>愚人节 / 彩蛋版本 id 写死在这里 —— 清单里 type 仍是 "snapshot"，
    /// 按 API 标志会把它们和普通快照混进同一堆。</summary>
    public static readonly HashSet<string> AprilFoolIds = new()
    {
        "15w14a",
        "1.RV-Pre1",
        "3D Shareware v1.34",
        "20w14infinite", "20w14∞",
        "22w13oneblockatatime",      // One Block At A Time
        "23w13a_or_b",
        "24w14potato",
        "25w14craftmine",            // Craftmine
        "2.0",
    };

    /// <summary>
    /// The "infinite" test ignores case, but the "20w14" prefix test does not, so "20w14infinite_x"
    /// matches even though it is not in the set, while "20W14infinite" does not.
    /// </summary>
    public static bool IsAprilFool(string id) =>
        AprilFoolIds.Contains(id) || (id.ToLowerInvariant().Contains("infinite") && id.StartsWith("20w14"));
}
