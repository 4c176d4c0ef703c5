/*
 * Builds an McInstance for each subfolder of versions whose name does not start with a dot, keeps
 * those with parsed JSON or a same-named jar, and sorts them by category, newest release first
 * within each; an unreadable versions folder yields an empty list.
 */
namespace Kiln.Core;

public static class InstanceScanner {
    public static IReadOnlyList<McInstance> Scan(string folder) {
        string dir = Path.Combine(folder, "versions");
        string[] dirs;
        try { dirs = Directory.GetDirectories(dir); } catch { return Array.Empty<McInstance>(); }
        return dirs.Select(Path.GetFileName).Where(n => n is { Length: > 0 } && !n.StartsWith('.'))
            .Select(n => new McInstance(folder, n!))
            .Where(i => i.Raw.Exists || File.Exists(Path.Combine(i.Dir, i.Name + ".jar")))
            .OrderBy(i => (int)i.Kind).ThenByDescending(i => i.ReleaseTime)
            .ToList();
    }
}
