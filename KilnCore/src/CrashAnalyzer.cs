using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>
/// Names the cause of a crash that a player can act on, from the game's output, the crash report it
/// points to and the instance's latest.log.
/// </summary>
public static class CrashAnalyzer
{
    public sealed record Finding(string Reason, string? Detail);

    /// <summary>
    /// Checked in order, and the first rule with a matching line wins: a wrong Java or too little
    /// memory makes everything after it fail too, so those come before the mod rules.
    /// </summary>
    static readonly (Regex Pattern, Func<Match, string> Reason)[] Rules =
    [
        (new(@"UnsupportedClassVersionError.*?class file version (\d+)"), m => T.Invoke(
            $"Java 版本过低：游戏或 Mod 需要 Java {JavaOf(m)} 或更高版本。请在版本设置中选择更新的 Java。",
            $"Java is too old: the game or a mod needs Java {JavaOf(m)} or newer. Choose a newer Java in the instance settings.")),
        // Old Forge and LaunchWrapper fail this way on a Java newer than they know.
        (new(@"Unsupported class file major version (\d+)|AppClassLoader cannot be cast to (?:class )?java\.net\.URLClassLoader"), m => T.Invoke(
            "Java 版本过高：这个游戏版本需要较旧的 Java（如 Java 8）。请在版本设置中选择较旧的 Java。",
            "Java is too new: this game version needs an older Java (such as Java 8). Choose an older Java in the instance settings.")),
        (new(@"Could not reserve enough space for .*object heap|Invalid maximum heap size"), _ => T.Invoke(
            "Java 无法分配设置的内存。请调小分配给游戏的内存，或使用 64 位 Java。",
            "Java couldn't reserve the memory set for the game. Lower the game's memory, or use a 64-bit Java.")),
        (new(@"java\.lang\.OutOfMemoryError"), _ => T.Invoke(
            "游戏内存不足。请在设置中为游戏分配更多内存，或减少 Mod。",
            "The game ran out of memory. Give it more memory in Settings, or use fewer mods.")),
        (new(@"Pixel format not accelerated|driver does not appear to support OpenGL|Couldn't set pixel format|GLFW error 6554[23]", RegexOptions.IgnoreCase), _ => T.Invoke(
            "显卡驱动不支持 OpenGL。请安装或更新显卡驱动。",
            "The graphics driver doesn't support OpenGL. Install or update the graphics driver.")),
        (new(@"duplicate (?:fabric )?mods?\b|DuplicateModsFoundException|has multiple instances", RegexOptions.IgnoreCase), _ => T.Invoke(
            "同一个 Mod 装了两次。请删除 mods 文件夹里重复的那个。",
            "The same mod is installed twice. Remove the duplicate from the mods folder.")),
        // Fabric: "requires version 1.20.1 of 'Minecraft' (minecraft)"; Forge: "Mod ID: 'minecraft'".
        (new(@"requires .*\bminecraft\b|Mod ID: 'minecraft'", RegexOptions.IgnoreCase), _ => T.Invoke(
            "有 Mod 需要另一个游戏版本。请换用适配这个游戏版本的 Mod。",
            "A mod needs a different game version. Use a version of the mod made for this game version.")),
        (new(@"which is missing|Actual version: '\[MISSING\]'|Currently, \S+ is not installed", RegexOptions.IgnoreCase), _ => T.Invoke(
            "有 Mod 缺少前置 Mod。请安装它需要的 Mod。",
            "A mod is missing a mod it depends on. Install the mod it needs.")),
        (new(@"Mixin apply for mod (?<which>\S+) failed|Mixin apply failed (?<which>[^\s:]+)|in config \[(?<which>[^\]]+)\] FAILED", RegexOptions.IgnoreCase), m => T.Invoke(
            $"Mod 的 Mixin 加载失败：{m.Groups["which"].Value}。请更新或移除这个 Mod。",
            $"A mod's mixin failed to load: {m.Groups["which"].Value}. Update or remove that mod.")),
        (new(@"provided by '(?<which>[^']+)'|Caught exception from (?<which>.+)|Failed to create mod instance\. ModID: (?<which>\S+)|Suspected Mods?: (?!NONE|Unknown)(?<which>.+)"), m => T.Invoke(
            $"Mod 加载失败：{m.Groups["which"].Value.Trim()}。请更新或移除这个 Mod。",
            $"A mod failed to load: {m.Groups["which"].Value.Trim()}. Update or remove that mod.")),
    ];

    /// <summary>The Java release that reads a class file version, e.g. 61 → 17.</summary>
    static int JavaOf(Match m) => int.Parse(m.Groups[1].Value) - 44;

    public static Finding? Analyze(IEnumerable<string> lines, string gameDir)
    {
        var all = lines.SelectMany(l => l.Split('\n')).Select(l => l.TrimEnd('\r')).ToList();
        // The game prints where it saved the crash report; the path may be an alias, so the file
        // name is also looked for in the instance's crash-reports folder.
        var saved = all.Select(l => Regex.Match(l, @"Crash report saved to:\s*(?:#@!@#\s*)?(.+)")).FirstOrDefault(m => m.Success);
        if (saved != null)
        {
            var path = saved.Groups[1].Value.Trim();
            all.AddRange(ReadLines(File.Exists(path) ? path : Path.Combine(gameDir, "crash-reports", Path.GetFileName(path))));
        }
        all.AddRange(ReadLines(Path.Combine(gameDir, "logs", "latest.log")));

        foreach (var (pattern, reason) in Rules)
            foreach (var line in all)
                if (pattern.Match(line) is { Success: true } m)
                    return new Finding(reason(m), line.Trim());
        return null;
    }

    /// <summary>Reads a log that the game may still hold open; a missing file reads as empty.</summary>
    internal static IEnumerable<string> ReadLines(string path)
    {
        try
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var lines = new List<string>();
            while (reader.ReadLine() is { } line) lines.Add(line);
            return lines;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
