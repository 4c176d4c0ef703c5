/*
 * Guards and performs cache clearing. One check refuses while any job is running or any game is
 * idle, running or visible. Another deletes every entry inside a folder but keeps the folder. A
 * third reports whether any game folder equals the cache folder or lies inside it.
 */
using Kiln.Core;

namespace Kiln.App;

internal static class CacheMaintenance
{
    internal static void EnsureIdle(IEnumerable<Job> jobs, IEnumerable<GameProcess> games)
    {
        if (jobs.Any(j => j.State == Job.JobState.Running) ||
            games.Any(g => g.State is GameProcess.GameState.Idle or GameProcess.GameState.Running or GameProcess.GameState.Visible))
            throw new LauncherException(
                "请先结束正在运行的任务和游戏，再清理缓存。".T("Finish running tasks and games before clearing the cache."));
    }

    internal static void ClearContents(string directory)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Refuses a volume root, whose contents would be a whole drive.
        if (Directory.GetParent(full) == null || full == Path.GetPathRoot(full))
            throw new ArgumentException("A volume root is not a cache directory.");
        // A missing cache folder has nothing to clear, so this returns without error.
        if (!Directory.Exists(full)) return;
        // Deletes only the folder's contents; the folder itself stays.
        foreach (var entry in Directory.EnumerateFileSystemEntries(full))
        {
            var item = Path.GetFullPath(entry);
            // Guards against an enumerated entry resolving outside the cache folder.
            if (!string.Equals(Path.GetDirectoryName(item), full, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unexpected cache entry.");
            var attributes = File.GetAttributes(item);
            if ((attributes & FileAttributes.Directory) != 0)
                Directory.Delete(item, (attributes & FileAttributes.ReparsePoint) == 0);
            else File.Delete(item);
        }
    }

    internal static bool ContainsGameData(string cache, IEnumerable<string> games)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cache));
        // Blank paths are skipped. The separator is appended so that a sibling such as "cache2" is
        // not treated as inside "cache".
        return games.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
            .Any(p => p.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }
}
