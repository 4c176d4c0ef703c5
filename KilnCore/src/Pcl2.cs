namespace Kiln.Core;

/// <summary>
/// Taking over the settings of an installed PCL2 (Plain Craft Launcher 2). PCL2 keeps them in
/// PCL\Setup.ini beside its exe as "key:value" lines, and its game folder is the .minecraft beside
/// it. Accounts aren't taken over.
/// </summary>
public static class Pcl2
{
    public sealed record Installation(string Root, string GameFolder, IReadOnlyDictionary<string, string> Setup);

    /// <summary>What was applied (for the log), and the game folder Kiln now uses with its version count.</summary>
    public sealed record Result(IReadOnlyList<string> Applied, int VersionCount, string GameFolder);

    /// <summary>
    /// Looks in the remembered PCL2 folder, then in the usual places a portable launcher is put
    /// (desktop, downloads, documents, the profile, the root of each fixed drive) and in up to
    /// <paramref name="folders"/> of the most recently changed folders in each.
    /// </summary>
    public static Installation? Detect(int folders)
    {
        IEnumerable<string> places =
        [
            LauncherSettings.Shared.Pcl2Root,
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Paths.Downloads,
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            .. DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName),
        ];
        foreach (var place in places.Where(p => p.Length > 0))
            foreach (var dir in new[] { place }.Concat(Subfolders(place, folders)))
                if (At(dir) is { } found) return found;
        return null;
    }

    public static string DialogText(Installation found) =>
        T.Invoke($"在 {found.Root} 找到了 PCL2。要继承它的这些配置吗？", $"PCL2 was found at {found.Root}. Inherit these settings?")
        + "\n\n" + string.Join("\n", Changes(found).Select(c => "• " + c.Label)) + "\n\n"
        + T.Invoke("账号不会继承，需要在 Kiln 中重新登录。", "Accounts aren't inherited: sign in again inside Kiln.");

    public static Result TakeOver(Installation found)
    {
        var changes = Changes(found);
        foreach (var change in changes) change.Apply();
        LauncherSettings.Shared.Pcl2Root = found.Root;
        LauncherSettings.Shared.Pcl2TakenOver = true;
        return new Result([.. changes.Select(c => c.Label)], InstanceScanner.Scan(found.GameFolder).Count, found.GameFolder);
    }

    /// <summary>The game folder, and the settings PCL2 has a value for that Kiln has too.</summary>
    static List<(string Label, Action Apply)> Changes(Installation found)
    {
        var settings = LauncherSettings.Shared;
        var versions = InstanceScanner.Scan(found.GameFolder).Count;
        var changes = new List<(string, Action)>
        {
            (T.Invoke($"游戏文件夹：{found.GameFolder}（{versions} 个版本）", $"Game folder: {found.GameFolder} ({versions} versions)"), () =>
            {
                // The folder used so far stays listed, so its instances don't vanish from Kiln.
                if (!string.Equals(settings.MinecraftFolder, found.GameFolder, StringComparison.OrdinalIgnoreCase)
                    && !settings.ExtraFolders.Contains(settings.MinecraftFolder, StringComparer.OrdinalIgnoreCase))
                    settings.ExtraFolders = [.. settings.ExtraFolders, settings.MinecraftFolder];
                settings.MinecraftFolder = found.GameFolder;
            }),
        };
        if (found.Setup.GetValueOrDefault("LaunchArgumentInfo") is { Length: > 0 } info)
            changes.Add((T.Invoke("版本信息：" + info, "Version info: " + info), () => settings.CustomInfo = info));
        if (found.Setup.GetValueOrDefault("LaunchAdvanceJvm") is { Length: > 0 } jvm)
            changes.Add((T.Invoke("JVM 参数：" + jvm, "JVM arguments: " + jvm), () => settings.JvmArgs = jvm));
        if (found.Setup.GetValueOrDefault("LaunchAdvanceGame") is { Length: > 0 } game)
            changes.Add((T.Invoke("游戏参数：" + game, "Game arguments: " + game), () => settings.GameArgs = game));
        return changes;
    }

    /// <summary>A PCL2 folder: PCL\Setup.ini and .minecraft side by side.</summary>
    static Installation? At(string dir)
    {
        var setup = Path.Combine(dir, "PCL", "Setup.ini");
        var game = Path.Combine(dir, ".minecraft");
        if (!File.Exists(setup) || !Directory.Exists(game)) return null;
        try
        {
            var values = new Dictionary<string, string>();
            foreach (var line in File.ReadLines(setup))
                if (line.Split(':', 2) is [var key, var value]) values[key.Trim()] = value.Trim();
            return new Installation(dir, game, values);
        }
        catch { return null; }
    }

    static IEnumerable<string> Subfolders(string place, int count)
    {
        try
        {
            return new DirectoryInfo(place).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc)
                .Take(count).Select(d => d.FullName).ToList();
        }
        catch { return []; }
    }
}
