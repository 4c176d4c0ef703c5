namespace Kiln.Core;

/// <summary>
/// Fabric / Quilt 加载器（Kotlin: Common/.../modloader/LoaderMeta.kt）。
/// </summary>
public static class ModLoaderKindExtensions
{
    public sealed record LoaderVersion(string Version, bool Stable)
    {
        public string Id => Version;
    }

    /// <summary>加载器 id。</summary>
    public static string Id(this ModLoaderKind kind) => kind switch
    {
        ModLoaderKind.Fabric => "Fabric",
        _ => "Quilt",
    };

    /// <summary>元数据服务根地址（含 /v2 或 /v3，后接 /versions/loader/{game}）。</summary>
    public static string MetaBase(this ModLoaderKind kind) => kind switch
    {
        ModLoaderKind.Fabric => "https://meta.fabricmc.net/v2",
        _ => "https://meta.quiltmc.org/v3",
    };

    /// <summary>
    /// 某加载器在某 MC 版本上可选的列表
    /// （Kotlin: <c>ModLoaderKind.versions(game)</c>）。
    /// </summary>
    public static async Task<IReadOnlyList<ModLoaderKindExtensions.LoaderVersion>> Versions(this ModLoaderKind kind, string game)
    {
        // The Fabric base carries /v2 and the Quilt base /v3, so the same path suffix works for
        // both; game is inserted into the URL as given.
        var body = await Net.json($"{kind.MetaBase()}/versions/loader/{game}", Net.Kind.VersionList);
        var list = new List<ModLoaderKindExtensions.LoaderVersion>();
        foreach (var item in body.Array)
        {
            var loader = item["loader"];
            var version = loader["version"].String;
            // Entries with no loader version are skipped.
            if (version == null) continue;
            // 没有 "stable" 字段时，靠版本号猜一次 beta
            var stable = loader["stable"].Bool ?? !(version.Contains("beta") || version.Contains("pre"));
            list.Add(new ModLoaderKindExtensions.LoaderVersion(version, stable));
        }
        // Order follows the server's response; nothing is sorted or deduplicated here.
        return list;
    }

    /// <summary>
    /// 这个加载器 × MC 版本组合在 meta 上的 profile 地址
    /// （Kotlin: <c>profileUrl(game, loader)</c>）。
    /// </summary>
    public static string ProfileUrl(this ModLoaderKind kind, string game, string loader) =>
        $"{kind.MetaBase()}/versions/loader/{game}/{loader}/profile/json";
}
