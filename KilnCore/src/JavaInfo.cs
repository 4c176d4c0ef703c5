namespace Kiln.Core;

/// <summary>
/// 一个探测到的 Java 安装。
/// 运行时根目录 <see cref="Home"/> 一律从 <see cref="Path"/> 派生。
/// </summary>
public sealed record JavaInfo(string Path, string Version, int Major, string Arch, bool IsMojang)
{
    /// <summary>Java 可执行文件的路径（= <see cref="Path"/>）。</summary>
    public string Id => Path;

    /// <summary>运行时根目录 = exec 上溯两级（Path/../../）。</summary>
    public string Home =>
        System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Path)) ?? "";

    /// <summary>运行时目录里带有 CDS 基础归档。</summary>
    public bool HasBaseCDS =>
        new[]
        {
            System.IO.Path.Combine("bin", "server", "classes.jsa"),
            System.IO.Path.Combine("bin", "server", "classes_nocoops.jsa"),
            System.IO.Path.Combine("lib", "server", "classes.jsa"),
            System.IO.Path.Combine("lib", "server", "classes_nocoops.jsa"),
            System.IO.Path.Combine("jre", "lib", "server", "classes.jsa"),
        }.Any(p => File.Exists(System.IO.Path.Combine(Home, p)));

    /// <summary>选择器展示名（厂商 + 版本 + 架构）。</summary>
    public string DisplayName
    {
        // Example: Version "17.0.8", Arch "x86_64" on a Temurin path gives "Temurin 17.0.8 (x64)".
        get
        {
            // Path substrings come first, so a Zulu or Temurin path is named by vendor even when
            // IsMojang is true.
            var vendor = Path.Contains("zulu", StringComparison.OrdinalIgnoreCase) ? "Zulu"
                : Path.Contains("temurin", StringComparison.OrdinalIgnoreCase) ? "Temurin"
                : IsMojang ? "Mojang" : "Java";
            // Arch strings other than arm64, x86_64 and x86 are shown unchanged.
            var arch = Arch switch
            {
                "arm64" => "ARM64",
                "x86_64" => "x64",
                "x86" => "x86",
                _ => Arch,
            };
            // Home takes two directory levels up from Path, so "/jdk/bin/java" gives "/jdk"; a
            // path with fewer levels yields "".
            return $"{vendor} {Version} ({arch})";
        }
    }

    /// <summary>
    /// 是否满足指定 Java 主版本：
    ///   • 需要 Java 8 及以下时，只接受 Java 8；
    ///   • 否则主版本不低于所需即可。
    /// </summary>
    public bool Compatible(int need) => need > 8 ? Major >= need : Major == 8;
}
