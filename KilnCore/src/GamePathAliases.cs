using System.Runtime.InteropServices;
using System.Text;

namespace Kiln.Core;

/// <summary>
/// Stand-ins for the instance's folders where their path holds a space, a '%' or a non-ASCII
/// character: Java and its agents take some of these apart (a module path, a .bat line, a native
/// library path under a legacy code page), so such a folder is passed by its 8.3 short name,
/// which Windows keeps in plain ASCII. A '!' survives even there, which is why Precheck refuses
/// it outright.
/// </summary>
public sealed class GamePathAliases
{
    /// <summary>Real folder → short name, longest first so a folder inside another is replaced whole.</summary>
    readonly List<(string Path, string Alias)> _aliases;

    GamePathAliases(List<(string Path, string Alias)> aliases) => _aliases = aliases;

    public static GamePathAliases Prepare(McInstance instance)
    {
        var aliases = new List<(string Path, string Alias)>();
        foreach (var dir in new[] { instance.Dir, instance.GameDir, instance.Folder }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!NeedsAlias(dir)) continue;
            try
            {
                // The game writes into these folders, so they must exist before they get a short
                // name.
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            // Short names exist only on Windows, and only on volumes that keep them; without one
            // the path is passed as it is.
            if (ShortName(dir) is { } alias && alias != dir && !NeedsAlias(alias))
                aliases.Add((dir, alias));
        }

        return new GamePathAliases(aliases.OrderByDescending(a => a.Path.Length).ToList());
    }

    static bool NeedsAlias(string path) => path.Any(c => c is ' ' or '%' or > (char)127);

    public List<string> Apply(List<string> args) => args.Select(Apply).ToList();

    public string Apply(string s)
    {
        foreach (var (path, alias) in _aliases)
            s = s.Replace(path, alias, StringComparison.OrdinalIgnoreCase);
        return s;
    }

    static string? ShortName(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var buffer = new StringBuilder(1024);
        var length = GetShortPathNameW(path, buffer, buffer.Capacity);
        return length > 0 && length < buffer.Capacity ? buffer.ToString() : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);
}
