using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>Finds, inspects and downloads Java runtimes, and picks the one an instance launches with.</summary>
public static class JavaManager
{
    /// <summary>Mojang's index of the runtimes its own launcher installs, per platform and component.</summary>
    const string RuntimeIndex = "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    /// <summary>The instance's Java, else the global choice, else a compatible Java on this machine,
    /// else Mojang's runtime for the instance, downloaded with the job's progress.</summary>
    public static async Task<JavaInfo> Select(McInstance instance, Job job)
    {
        // A Java the user picked is used as it is; one that can't run is an error rather than
        // silently replaced by another.
        foreach (var chosen in new[] { instance.Setup.JavaPath, LauncherSettings.Shared.JavaPath })
        {
            if (string.IsNullOrEmpty(chosen)) continue;
            return await Task.Run(() => Inspect(chosen)) ?? throw new LauncherException(T.Invoke("所选的 Java 无法使用：" + chosen, "The selected Java can't be used: " + chosen));
        }

        var need = instance.JavaMajor;
        var custom = LauncherSettings.Shared.CustomJavas;
        // The Javas added in settings go first; then the exact major version, then the nearest
        // newer one: mods are tested against the version the game asks for.
        var found = (await Search())
            .Where(j => j.Compatible(need) && j.Arch == instance.PreferredArch)
            .OrderBy(j => !custom.Contains(j.Path, StringComparer.OrdinalIgnoreCase))
            .ThenBy(j => j.Major != need)
            .ThenBy(j => j.Major)
            .FirstOrDefault();
        if (found != null) return found;
        return await Download(instance.JavaComponent, instance.PreferredArch, job);
    }

    /// <summary>The Javas on this machine: the ones added in settings, the launcher's downloads, JAVA_HOME, PATH
    /// and the usual install folders. Each is inspected, so only runnable ones are listed, once each.</summary>
    public static async Task<IReadOnlyList<JavaInfo>> Search()
    {
        var exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var candidates = new List<string>(LauncherSettings.Shared.CustomJavas);
        // Runtime folders hold one Java each (bin\java.exe two levels down); vendor folders hold
        // one per installed version.
        IEnumerable<string> Homes(string root, int depth)
        {
            try
            {
                return depth == 0 ? [root] : Directory.EnumerateDirectories(root).SelectMany(d => Homes(d, depth - 1)).ToList();
            }
            catch { return []; }
        }

        candidates.AddRange(Homes(Paths.Runtime, 1).Select(h => Path.Combine(h, "bin", exe)));
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
            candidates.Add(Path.Combine(javaHome, "bin", exe));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir, exe));
        if (OperatingSystem.IsWindows())
        {
            foreach (var programs in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }.Where(p => p.Length > 0).Distinct())
                foreach (var vendor in new[] { "Java", "Eclipse Adoptium", "Zulu", "Microsoft", "BellSoft", "Amazon Corretto" })
                    candidates.AddRange(Homes(Path.Combine(programs, vendor), 1).Select(h => Path.Combine(h, "bin", exe)));
            // The official launcher keeps its runtimes as runtime\<component>\windows-x64\<component>.
            var official = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "runtime");
            candidates.AddRange(Homes(official, 3).Select(h => Path.Combine(h, "bin", exe)));
        }

        // A PATH entry is often a link into a JDK, so candidates are compared by their real file.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = candidates.Where(File.Exists).Select(RealPath).Where(seen.Add).ToList();
        var inspected = await Task.WhenAll(unique.Select(path => Task.Run(() => Inspect(path))));
        return inspected.OfType<JavaInfo>().ToList();
    }

    static string RealPath(string path)
    {
        try
        {
            return File.ResolveLinkTarget(path, true)?.FullName ?? Path.GetFullPath(path);
        }
        catch
        {
            return Path.GetFullPath(path);
        }
    }

    /// <summary>Runs the executable once and reads its version and arch from the properties it reports;
    /// null when it isn't a Java that runs.</summary>
    public static JavaInfo? Inspect(string exe)
    {
        if (!File.Exists(exe)) return null;
        string output;
        try
        {
            var result = JavaCommand.Run(exe, ["-XshowSettings:properties", "-version"], TimeSpan.FromSeconds(20), CancellationToken.None,
                Path.GetDirectoryName(Path.GetFullPath(exe))!).GetAwaiter().GetResult();
            output = result.Output;
        }
        catch (Exception e)
        {
            Log.log($"[Java] 无法运行 {exe}：{e.Message}");
            return null;
        }

        string? Property(string name) =>
            Regex.Match(output, @"^\s*" + Regex.Escape(name) + @" = (.*)$", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value.Trim() : null;
        if (Property("java.version") is not { Length: > 0 } version) return null;
        // "1.8.0_392" is Java 8; from 9 on the major version comes first ("17.0.8", "21").
        var parts = version.Split('.', '_', '-', '+');
        if (!int.TryParse(parts[0] == "1" && parts.Length > 1 ? parts[1] : parts[0], out var major)) return null;
        var arch = Property("os.arch") switch
        {
            "amd64" or "x86_64" => "x86_64",
            "aarch64" or "arm64" => "arm64",
            "x86" or "i386" or "i686" => "x86",
            var other => other ?? ArchInfo.Native,
        };
        var path = Path.GetFullPath(exe);
        var isMojang = path.StartsWith(Path.GetFullPath(Paths.Runtime) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        return new JavaInfo(path, version, major, arch, isMojang);
    }

    /// <summary>Downloads Mojang's runtime <paramref name="component"/> for Windows into <see cref="Paths.Runtime"/>.</summary>
    static async Task<JavaInfo> Download(string component, string arch, Job job)
    {
        var platform = arch switch { "arm64" => "windows-arm64", "x86" => "windows-x86", _ => "windows-x64" };
        Log.log($"[Java] 下载 Java 运行时 {component}（{platform}）");
        var index = await Net.json(RuntimeIndex, Net.Kind.VersionList, job.Token);
        var entry = index[platform][component].Array.FirstOrDefault();
        if (entry["manifest"]["url"].String is not { } manifestUrl)
            throw new LauncherException(T.Invoke($"没有适用于 {platform} 的 Java 运行时 {component}", $"No Java runtime {component} for {platform}"));
        var manifest = await Net.json(manifestUrl, Net.Kind.VersionList, job.Token);

        var home = Path.Combine(Paths.Runtime, component);
        var items = new List<DownloadItem>();
        foreach (var (name, file) in manifest["files"].Object)
        {
            var target = Path.GetFullPath(Path.Combine(home, name));
            // Paths come from the manifest, so one that leaves the runtime folder is skipped.
            if (!target.StartsWith(Path.GetFullPath(home) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            if (file["type"].String == "directory")
                Directory.CreateDirectory(target);
            else if (file["downloads"]["raw"] is { Exists: true } raw && raw["url"].String is { } url)
                items.Add(new DownloadItem(url, target, raw["sha1"].String, raw["size"].Double is { } size ? (long)size : null));
        }

        await Downloader.Run(items, job);
        var exe = Path.Combine(home, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
        return Inspect(exe) ?? throw new LauncherException(T.Invoke("下载的 Java 运行时无法启动：" + exe, "The downloaded Java runtime doesn't start: " + exe));
    }
}
