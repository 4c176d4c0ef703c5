namespace Kiln.Core;

/// <summary>
/// Instances of other launchers brought in as Kiln instances: the same game and loader are
/// installed anew, then the instance's own files are copied; the source is never changed.
/// </summary>
public static class LauncherImport
{
    public enum Source { PrismLauncher, MultiMC, PolyMC, CurseForge, Official, HMCL, XMCL, MRDIS }

    public sealed class Candidate
    {
        public string Name { get; set; } = "";
        /// <summary>The game folder of the instance: where its mods, saves and options are.</summary>
        public string ContentDir { get; set; } = "";
        public string GameVersion { get; set; } = "";
        public Source Source { get; set; }
        /// <summary>Why the instance can't be imported; null when it can.</summary>
        public string? Unsupported { get; set; }
        public string? Warning { get; internal init; }
        /// <summary>Kind ("Fabric", "Quilt", "Forge", "NeoForge") and version, as in <see cref="Modpack.Info"/>.</summary>
        internal (string Kind, string Version)? Loader { get; init; }
        /// <summary>The archive this candidate was unpacked from, and the temporary folder it went to.</summary>
        internal string? Archive { get; set; }
        internal string? Temporary { get; set; }

        /// <summary>An archive is known by its own path, since its temporary folder changes with each unpacking.</summary>
        public string Id => Archive ?? ContentDir;
        public string Summary => Loader is { } l ? $"{GameVersion}, {l.Kind} {l.Version}" : GameVersion;
        public int ModCount => Count(() => Directory.EnumerateFiles(Path.Combine(ContentDir, "mods"), "*.jar"));
        public int WorldCount => Count(() => Directory.EnumerateDirectories(Path.Combine(ContentDir, "saves")));

        static int Count(Func<IEnumerable<string>> entries)
        {
            try { return entries().Count(); } catch { return 0; }
        }
    }

    public sealed record PlannedImport(Candidate Candidate, string Name);

    public static string DisplayName(Source source) => source switch
    {
        Source.PrismLauncher => "Prism Launcher",
        Source.Official => T.Invoke("官方启动器", "Official launcher"),
        _ => source.ToString(),
    };

    /// <summary>What is copied from the instance's game folder: mods and their settings, worlds, packs and options.</summary>
    static readonly string[] Copied =
    [
        "mods", "config", "saves", "resourcepacks", "shaderpacks",
        "options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat",
    ];

    /// <summary>The instances of the supported launchers in their default places on Windows.</summary>
    public static IReadOnlyList<Candidate> Discover()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var found = new List<Candidate>();
        // MultiMC is portable and has no installed place; these are where it is usually unpacked.
        foreach (var (root, source) in new[]
        {
            (Path.Combine(appData, "PrismLauncher"), Source.PrismLauncher),
            (Path.Combine(appData, "PolyMC"), Source.PolyMC),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "MultiMC"), Source.MultiMC),
            (Path.Combine(home, "MultiMC"), Source.MultiMC),
        })
            foreach (var dir in Folders(Path.Combine(root, "instances")))
                if (MultiMC(dir, source) is { } c) found.Add(c);
        foreach (var dir in Folders(Path.Combine(home, "curseforge", "minecraft", "Instances")))
            if (CurseForge(dir) is { } c) found.Add(c);
        found.AddRange(Profiles(Paths.DefaultMinecraft));
        return found;
    }

    /// <summary>The instance in this folder: a MultiMC-style or CurseForge instance, or the first official launcher profile with its own game folder.</summary>
    public static Candidate? Inspect(string folder)
    {
        if (File.Exists(Path.Combine(folder, "instance.cfg")))
        {
            // The launcher is told apart by its settings file beside the instances folder.
            var root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar))) ?? "";
            var source = File.Exists(Path.Combine(root, "prismlauncher.cfg")) ? Source.PrismLauncher
                : File.Exists(Path.Combine(root, "polymc.cfg")) ? Source.PolyMC : Source.MultiMC;
            return MultiMC(folder, source);
        }
        if (File.Exists(Path.Combine(folder, "minecraftinstance.json"))) return CurseForge(folder);
        return Profiles(folder).FirstOrDefault();
    }

    /// <summary>MultiMC, Prism Launcher and PolyMC export an instance as a zip holding its instance.cfg.</summary>
    public static bool IsInstanceArchive(string path) =>
        Zip.List(path).Any(e => e.Split('/') is var parts && parts.Length <= 2 && parts[^1] == "instance.cfg");

    public static Candidate InspectArchive(string path)
    {
        var temp = Path.Combine(Paths.Cache, "import-" + Guid.NewGuid().ToString("N"));
        try
        {
            Zip.ExtractAll(path, temp);
            // The instance sits at the top of the archive or in one folder named after it.
            var dir = File.Exists(Path.Combine(temp, "instance.cfg")) ? temp
                : Directory.GetDirectories(temp).FirstOrDefault(d => File.Exists(Path.Combine(d, "instance.cfg")));
            var candidate = (dir is null ? null : MultiMC(dir, Source.MultiMC))
                ?? throw new LauncherException(T.Invoke("压缩包里没有支持的启动器实例。", "The archive holds no supported launcher instance."));
            candidate.Archive = path;
            candidate.Temporary = temp;
            return candidate;
        }
        catch
        {
            try { Directory.Delete(temp, true); } catch { }
            throw;
        }
    }

    /// <summary>Removes the folder an archive was unpacked to; other candidates are left alone.</summary>
    public static void ReleaseTemporary(Candidate candidate)
    {
        if (candidate.Temporary is not { } temp) return;
        try { Directory.Delete(temp, true); } catch { }
    }

    /// <summary>A free name for each candidate, no two alike.</summary>
    public static IReadOnlyList<PlannedImport> Plan(IReadOnlyList<Candidate> candidates, string folder)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var plan = new List<PlannedImport>();
        foreach (var candidate in candidates)
        {
            var name = Available(candidate.Name, folder, taken);
            taken.Add(name);
            plan.Add(new PlannedImport(candidate, name));
        }
        return plan;
    }

    /// <summary><paramref name="name"/> made fit for a folder name, or its first variant "name (2)", "name (3)", … not yet in the game folder.</summary>
    public static string AvailableName(string name, string folder) => Available(name, folder, new HashSet<string>());

    static string Available(string name, string folder, HashSet<string> taken)
    {
        // Names from other launchers may hold what InstanceManager.ValidateName refuses in a folder name.
        var clean = string.Concat(name.Select(c => char.IsControl(c) || "/\\:!*?\"<>|".Contains(c) ? '_' : c)).Trim('.', ' ');
        if (clean.Length == 0) clean = "Minecraft";
        var result = clean;
        for (var n = 2; taken.Contains(result) || Directory.Exists(Path.Combine(folder, "versions", result)); n++) result = $"{clean} ({n})";
        return result;
    }

    /// <summary>Installs the candidate's game and loader as <paramref name="name"/>, then copies its files into the new instance's own game folder.</summary>
    public static async Task Run(Candidate candidate, string name, string folder, Job job)
    {
        var dir = Path.Combine(folder, "versions", name);
        if (Directory.Exists(dir)) throw new LauncherException(T.Invoke("已存在名为 " + name + " 的版本", "An instance named " + name + " already exists"));
        // A half-made version folder would block the name for the next attempt, so a failure removes it.
        var finished = false;
        try
        {
            await Modpack.InstallGame(candidate.GameVersion, candidate.Loader, name, folder, job);
            var instance = new McInstance(folder, name);
            var setup = instance.Setup;
            // The copied mods and worlds belong to this instance alone.
            setup.Isolation = true;
            setup.ImportedFrom = candidate.Id;
            LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir);
            job.Enter(T.Invoke("复制 Mod、存档与设置", "Copying mods, worlds and settings"), 0, 1);
            foreach (var entry in Copied)
            {
                job.Token.ThrowIfCancellationRequested();
                var from = Path.Combine(candidate.ContentDir, entry);
                if (File.Exists(from)) File.Copy(from, Path.Combine(instance.Dir, entry), true);
                else if (Directory.Exists(from)) InstanceManager.CopyDirectory(from, Path.Combine(instance.Dir, entry));
            }
            finished = true;
        }
        finally
        {
            if (!finished) try { Directory.Delete(dir, true); } catch { }
            ReleaseTemporary(candidate);
        }
    }

    static string[] Folders(string path)
    {
        try { return Directory.GetDirectories(path); } catch { return []; }
    }

    /// <summary>Loaders a launcher may list that Kiln doesn't install again.</summary>
    static string? NotInstalled(IEnumerable<string> loaders) => loaders.FirstOrDefault() is { } l
        ? T.Invoke(l + " 不会一同安装", l + " isn't installed with it") : null;

    /// <summary>
    /// A MultiMC-style instance: instance.cfg holds "key=value" lines (name among them),
    /// mmc-pack.json the components by uid, and the game folder is ".minecraft" or "minecraft".
    /// </summary>
    static Candidate? MultiMC(string dir, Source source)
    {
        try
        {
            var cfg = File.ReadLines(Path.Combine(dir, "instance.cfg")).Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2).GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
            var components = Json.Parse(File.ReadAllBytes(Path.Combine(dir, "mmc-pack.json")))["components"].Array
                .Where(c => c["uid"].String is not null && c["version"].String is not null)
                .GroupBy(c => c["uid"].String!).ToDictionary(g => g.Key, g => g.First()["version"].String!);
            (string, string)? loader = new[]
            {
                ("net.fabricmc.fabric-loader", "Fabric"), ("org.quiltmc.quilt-loader", "Quilt"),
                ("net.neoforged", "NeoForge"), ("net.minecraftforge", "Forge"),
            }.Where(x => components.ContainsKey(x.Item1)).Select(x => ((string, string)?)(x.Item2, components[x.Item1])).FirstOrDefault();
            var game = components.GetValueOrDefault("net.minecraft");
            var gameDir = Path.Combine(dir, ".minecraft");
            if (!Directory.Exists(gameDir) && Directory.Exists(Path.Combine(dir, "minecraft"))) gameDir = Path.Combine(dir, "minecraft");
            return new Candidate
            {
                Name = cfg.GetValueOrDefault("name") ?? Path.GetFileName(dir),
                ContentDir = gameDir,
                GameVersion = game ?? "",
                Source = source,
                Loader = loader,
                Unsupported = game is null ? T.Invoke("没有找到 Minecraft 版本", "No Minecraft version found") : null,
                Warning = NotInstalled(components.ContainsKey("com.mumfrey.liteloader") ? ["LiteLoader"] : []),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// A CurseForge app instance: minecraftinstance.json beside the game files, with the loader
    /// as baseModLoader ("forge-47.2.0", "fabric-0.15.11-1.20.1", …; the version in forgeVersion).
    /// </summary>
    static Candidate? CurseForge(string dir)
    {
        try
        {
            var json = Json.Parse(File.ReadAllBytes(Path.Combine(dir, "minecraftinstance.json")));
            var baseLoader = json["baseModLoader"];
            var id = baseLoader["name"].String ?? "";
            var dash = id.IndexOf('-');
            var kind = dash > 0 ? id[..dash].ToLowerInvariant() switch
            {
                "forge" => "Forge", "neoforge" => "NeoForge", "fabric" => "Fabric", "quilt" => "Quilt", var other => other,
            } : null;
            return new Candidate
            {
                Name = json["name"].String ?? Path.GetFileName(dir),
                ContentDir = dir,
                GameVersion = json["gameVersion"].String ?? baseLoader["minecraftVersion"].String ?? "",
                Source = Source.CurseForge,
                Loader = kind is null ? null : (kind, baseLoader["forgeVersion"].String ?? id[(dash + 1)..]),
                Unsupported = kind is null or "Forge" or "NeoForge" or "Fabric" or "Quilt" ? null
                    : T.Invoke("不支持的加载器：" + kind, "Unsupported loader: " + kind),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// The official launcher's profiles (launcher_profiles.json in its .minecraft) that have their
    /// own game folder; the game and loader are read from the version the profile starts.
    /// </summary>
    static IEnumerable<Candidate> Profiles(string minecraft)
    {
        Json profiles;
        try { profiles = Json.Parse(File.ReadAllBytes(Path.Combine(minecraft, "launcher_profiles.json")))["profiles"]; }
        catch { return []; }
        var found = new List<Candidate>();
        foreach (var (_, profile) in profiles.Object)
        {
            if (profile["gameDir"].String is not { Length: > 0 } gameDir || !Directory.Exists(gameDir)) continue;
            var id = profile["lastVersionId"].String ?? "";
            var version = new McInstance(minecraft, id);
            var loaders = version.Loaders;
            var loader = loaders.FirstOrDefault(l => l is "Fabric" or "Quilt" or "Forge" or "NeoForge");
            found.Add(new Candidate
            {
                Name = profile["name"].String is { Length: > 0 } n ? n : Path.GetFileName(gameDir.TrimEnd('/', '\\')),
                ContentDir = gameDir,
                // A version the launcher hasn't downloaded yet has no JSON; its id is the game version.
                GameVersion = version.Raw.Exists ? version.VanillaVersion : id,
                Source = Source.Official,
                Loader = loader is not null && version.LoaderVersion(loader) is { } lv ? (loader, lv) : null,
                Warning = NotInstalled(loaders.Where(l => l is "OptiFine" or "LiteLoader")),
            });
        }
        return found;
    }
}
