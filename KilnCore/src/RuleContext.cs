/*
 * Evaluates rule arrays from version JSON against an arch string and the demo and
 * custom-resolution flags, returning whether the rules allow the entry.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>规则求值上下文（操作系统 / 架构 / 特性）</summary>
public struct RuleContext
{
    public string Arch;
    public bool Demo;
    public bool CustomResolution;

    public RuleContext(string arch = null, bool demo = false, bool customResolution = true)
    {
        // A null arch becomes the process arch, which is arm64 or x86_64.
        Arch = arch ?? ArchInfo.Native;
        Demo = demo;
        CustomResolution = customResolution;
    }

    /// <summary>Windows 版本串（规则里的 os.version 是正则）</summary>
    public static string OsVersion => Environment.OSVersion.Version.ToString();

    /// <summary>规则数组求值：逐条求值，最后一条匹配的规则定结果；无规则则允许</summary>
    public bool Check(Json rules)
    {
        IReadOnlyList<Json> rs = rules.Array;
        if (rs.Count == 0) return true;
        bool result = false;
        foreach (Json rule in rs)
        {
            bool match = true;
            var os = rule["os"];
            if (os["name"].String is { } osName)
            {
                // Only windows, checked against the os.version regex when one is given, and
                // unknown keep the rule matching; any other OS name makes it miss.
                if (osName == "windows") { if (os["version"].String is { } pat && !Regex.IsMatch(OsVersion, pat)) match = false; }
                else if (osName != "unknown") match = false;
            }
            if (os["arch"].String is { } arch)
                match = arch switch
                {
                    "x86" => match && Arch == "x86",
                    "arm64" or "aarch64" => match && Arch == "arm64",
                    "x86_64" or "x64" or "amd64" => match && Arch == "x86_64",
                    _ => match
                };
            var features = rule["features"].Object;
            if (features.Count > 0)
            {
                foreach (var (k, v) in features)
                {
                    // A feature with no boolean value is treated as wanted, and keys other than
                    // the two known ones count as absent, so a rule that wants them misses.
                    bool want = v.Bool ?? true, have = k == "is_demo_user" ? Demo : k == "has_custom_resolution" ? CustomResolution : false;
                    if (want != have) match = false;
                }
            }
            // Any action other than allow clears the result when it matches. For example, an
            // unconditional allow followed by a disallow for os osx yields true, because the
            // second rule misses and leaves the result alone.
            if (rule["action"].String == "allow") { if (match) result = true; }
            else if (match) result = false;
        }
        return result;
    }
}
