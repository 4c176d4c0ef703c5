/*
 * Installs a Forge or NeoForge client instance from the loader's installer jar and lists the
 * loader builds available for a game version. Install first makes sure the vanilla version json
 * and its files exist, then downloads the installer and reads its install_profile.json. Profiles
 * with an "install" section go through InstallLegacy, which copies one embedded library and writes
 * the filtered versionInfo. All other profiles go through InstallModern, which fetches libraries,
 * resolves data entries, runs the client-side processors as Java subprocesses and writes the
 * bundled version json. Both paths write through WriteVersionJson, after which Install saves the
 * instance setup and completes the new instance's files, reporting progress as stages out of
 * InstallStages.
 */
using System.Text;

namespace Kiln.Core;

/// <summary>安装 NeoForge / Forge 客户端（安装器 jar → 创建实例）</summary>
public static class ForgeInstaller
{
    /// <summary>进度阶段数</summary>
    private const int InstallStages = 9;

    public sealed record Version(string VersionString)
    {
        public string Id => VersionString;
        /// <summary>
        /// Strips the game prefix only when the string starts with "1." and contains a hyphen:
        /// "1.20.1-47.2.0" shows as "47.2.0", while "21.1.77" shows unchanged.
        /// </summary>
        public string Display => VersionString.IndexOf('-') is var i and >= 0 && VersionString.StartsWith("1.")
            ? VersionString[(i + 1)..] : VersionString;
        /// <summary>
        /// Plain substring test, so any version string containing "beta" or "alpha" anywhere
        /// counts.
        /// </summary>
        public bool IsBeta => VersionString.Contains("beta") || VersionString.Contains("alpha");
    }

    /// <summary>
    /// Each branch turns the fetched metadata into Version records in reversed listing order,
    /// dropping entries that are not strings. Net.json is given a list of URLs, and how it picks
    /// among them is decided there.
    /// </summary>
    public static async Task<IReadOnlyList<Version>> Versions(ForgeKind kind, string game)
    {
        if (kind == ForgeKind.Forge)
        {
            var metadata = await Net.json(["https://files.minecraftforge.net/net/minecraftforge/forge/maven-metadata.json",
                "https://bmclapi2.bangbang93.com/maven/net/minecraftforge/forge/maven-metadata.json"]);
            // Forge metadata is an object keyed by game version, so the game string selects the
            // array of builds directly.
            return metadata[game].Array.Select(v => v.String).Where(s => s is not null).Reverse()
                .Select(v => new Version(v!)).ToList();
        }
        // NeoForge 1.20.1 走独立端点
        if (game == "1.20.1")
        {
            // This artifact's listing is not limited to one game version, so only entries with the
            // "1.20.1-" prefix are kept.
            Json lj = await Net.json(["https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/forge"]);
            return lj["versions"].Array.Select(v => v.String)
                .Where(s => s is not null && s.StartsWith("1.20.1-"))
                .Reverse().Select(v => new Version(v!)).ToList();
        }
        Json root = await Net.json(["https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge",
                                    "https://bmclapi2.bangbang93.com/neoforge/meta/api/maven/details/releases/net/neoforged/neoforge"]);
        // NeoForge builds carry no game prefix, so each one is mapped back to a game version with
        // NeoForgeGameVersion and compared with the request.
        return root["versions"].Array.Select(v => v.String)
            .Where(s => s is not null && NeoForgeGameVersion(s) == game)
            .Reverse().Select(v => new Version(v!)).ToList();
    }

    /// <summary>
    /// True for either naming of the 1.20.1 line: the prefixed "1.20.1-…" form or a bare "47."
    /// build number.
    /// </summary>
    public static bool IsLegacyNeoForge(string version)
        => version.StartsWith("1.20.1-") || version.StartsWith("47.");

    /// <summary>
    /// Takes the text before the first '-', splits it on '.', and keeps only the parts that parse
    /// as integers.
    /// </summary>
    public static string? NeoForgeGameVersion(string v)
    {
        List<int> nums = v.Split('-')[0].Split('.').Select(p => int.TryParse(p, out int n) ? (int?)n : null)
            .Where(n => n is not null).Select(n => n!.Value).ToList();
        // With fewer than two numbers no game version can be built, for example "abc" or "21".
        if (nums.Count < 2) return null;
        if (nums[0] >= 26) return nums.Count >= 4 && nums[2] != 0 ? $"{nums[0]}.{nums[1]}.{nums[2]}" : $"{nums[0]}.{nums[1]}";
        // Older builds encode the game version without its leading "1.": "21.1.77" gives "1.21.1"
        // and "21.0.10" gives "1.21".
        return nums[1] != 0 ? $"1.{nums[0]}.{nums[1]}" : $"1.{nums[0]}";
    }

    public static async Task Install(ForgeKind kind, string version, RemoteVersion game, string name,
        string folder, Job job)
    {
        // Stops before any file is touched if the job was already cancelled.
        job.Token.ThrowIfCancellationRequested();
        string libraries = Path.Combine(folder, "libraries");
        job.Enter(T.Invoke($"准备原版 {game.Id}", $"Preparing vanilla {game.Id}"), 0, InstallStages);
        string vjson = Path.Combine(folder, "versions", game.Id, game.Id + ".json");
        // The vanilla json is downloaded with its SHA-1 only when it is absent, so an existing
        // copy is reused as is.
        if (!File.Exists(vjson))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(vjson)!);
            await Downloader.Fetch(new DownloadItem(game.Url, vjson, game.Sha1, kind: Net.Kind.VersionList), null, null, job.Token);
        }
        var vanilla = new McInstance(folder, game.Id);
        // 先补齐原版游戏本体：
        // 模组安装器会假定基础版 jar / 资源 / 原版库已经就绪，
        // 不能只写一个 version json 就指望后续启动时自愈。
        await Installer.CompleteFiles(vanilla, job, 0, InstallStages);

        job.Enter(T.Invoke($"下载 {kind.Id()} 安装器", $"Downloading the {kind.Id()} installer"), 3, InstallStages);
        // The installer is cached under Paths.Cache with a name built from the kind and version,
        // so the same build maps to the same file.
        var installer = Path.Combine(Paths.Cache, $"{kind.Id().ToLowerInvariant()}-{version}-installer.jar");
        await Downloader.Fetch(new DownloadItem(kind.InstallerUrl(version), installer, kind: Net.Kind.File), null, null, job.Token);
        var profileBytes = Zip.Read(installer, "install_profile.json")
            ?? throw new LauncherException(T.Invoke("安装器中缺少 install_profile.json", "install_profile.json is missing from the installer"));
        var profile = Json.Parse(Encoding.UTF8.GetString(profileBytes)
            .Replace("http://files.minecraftforge.net/maven/", "https://maven.minecraftforge.net/"));
        string targetDir = Path.Combine(folder, "versions", name);
        // The name check runs after the installer has been downloaded and read, but before
        // anything is written into the instance folder.
        if (File.Exists(Path.Combine(targetDir, name + ".json")))
            throw new LauncherException(T.Invoke($"已存在名为 {name} 的版本", $"An instance named {name} already exists"));
        Directory.CreateDirectory(targetDir);
        // The presence of the "install" section is what selects the legacy path.
        if (profile["install"].Exists)
            await InstallLegacy(profile, installer, game, name, targetDir, libraries, job);
        else
            await InstallModern(profile, installer, vanilla, game, name, targetDir, folder, libraries, job);
        // 记录隔离偏好
        job.Enter(T.Invoke("检查文件", "Verifying files"), 6, InstallStages);
        // A fresh McInstance is built here because the version json for name has only just been
        // written.
        var instance = new McInstance(folder, name);
        // Isolated is copied into the setup before saving, so the preference is stored with the
        // instance.
        var setup = instance.Setup; setup.Isolation = instance.Isolated;
        LauncherSettings.Shared.SaveInstanceSetup(setup, targetDir);
        await Installer.CompleteFiles(instance, job, 6, InstallStages);
        if (LauncherSettings.Shared.GameLanguageAuto) Installer.WriteGameLanguage(instance);
    }

    /// <summary>
    /// Copies the top-level entries, forces "id" to the instance name, and adds "inheritsFrom"
    /// pointing at the vanilla id only when the source has none. "jar" is removed, and the result
    /// is written pretty-printed as name.json, replacing any file already there.
    /// </summary>
    private static void WriteVersionJson(Json json, string name, string game, string dir)
    {
        var doc = new Dictionary<string, Json>(json.Object) { ["id"] = Json.Of(name) };
        if (!doc.ContainsKey("inheritsFrom")) doc["inheritsFrom"] = Json.Of(game);
        doc.Remove("jar");
        File.WriteAllBytes(Path.Combine(dir, name + ".json"), Json.From(doc).Data(pretty: true));
    }

    private static async Task InstallLegacy(Json profile, string installer, RemoteVersion game, string name,
        string targetDir, string libraries, Job job)
    {
        job.Enter(T.Invoke("安装支持库", "Installing libraries"), 4, InstallStages);
        var info = profile["install"];
        // If any of path, filePath or the maven path lookup is missing, no library is extracted
        // and installation continues silently.
        if (info["path"].String is { } raw && info["filePath"].String is { } file &&
            Maven.Path(raw) is { } path)
            Zip.Extract(installer, file, Path.Combine(libraries, path));
        var version = new Dictionary<string, Json>(profile["versionInfo"].Object);
        // A library is dropped only when clientreq is explicitly false, so entries without the
        // flag are kept.
        var libs = profile["versionInfo"]["libraries"].Array
            .Where(l => l["clientreq"].Bool != false).ToList();
        version["libraries"] = Json.From(libs);
        WriteVersionJson(Json.From(version), name, game.Id, targetDir);
        // Nothing else in this method awaits, so this line only completes the async signature.
        await Task.CompletedTask;
    }

    private static async Task InstallModern(Json profile, string installer, McInstance vanilla,
        RemoteVersion game, string name, string targetDir, string folder, string libraries, Job job)
    {
        // Defaults to "/version.json", and the leading slash is removed because zip entry names
        // are relative.
        string location = profile["json"].String ?? "/version.json";
        if (location.StartsWith('/')) location = location[1..];
        var versionData = Zip.Read(installer, location)
            ?? throw new LauncherException(T.Invoke("安装器中缺少 version.json", "version.json is missing from the installer"));
        Json versionJson = Json.Parse(versionData);
        job.Enter(T.Invoke("下载支持库", "Downloading libraries"), 4, InstallStages);
        var libraryItems = new List<DownloadItem>();
        // Libraries from the installer profile and from the version json are handled in one pass.
        foreach (Json library in profile["libraries"].Array.Concat(versionJson["libraries"].Array))
        {
            if (library["name"].String is not { } libName) continue;
            Json artifact = library["downloads"]["artifact"];
            // An explicit artifact path wins, otherwise the path is derived from the maven
            // coordinate.
            string? path = artifact["path"].String ?? Maven.Path(libName);
            if (path is null) continue;
            string localPath = Path.Combine(libraries, path);
            string? url = artifact["url"].String;
            // Entries with a URL are queued for download with their hash and size, while entries
            // without one are taken from the installer's maven/ folder if not already present.
            // Extraction errors are ignored.
            if (!string.IsNullOrEmpty(url))
                libraryItems.Add(new DownloadItem(url, localPath, artifact["sha1"].String,
                    artifact["size"].Double is { } size ? (long)size : null, kind: Net.Kind.File));
            else if (!File.Exists(localPath))
            {
                try { Zip.Extract(installer, "maven/" + path, localPath); }
                catch { }
            }
        }
        await Downloader.Run(libraryItems, job);
        // 安装器工具用独立目录（处理完即删）
        string work = Path.Combine(Paths.Cache, $"forge-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var data = new Dictionary<string, string>
        {
            ["SIDE"] = "client", ["MINECRAFT_JAR"] = vanilla.ClientJar, ["MINECRAFT_VERSION"] = game.Id,
            ["ROOT"] = folder, ["INSTALLER"] = installer, ["LIBRARY_DIR"] = libraries,
        };
        // A bracketed maven coordinate becomes a path under libraries; otherwise every {KEY} is
        // replaced from data, for example "{MINECRAFT_JAR}" becomes vanilla.ClientJar. Because
        // data is captured, entries added from profile["data"] below are also substituted.
        string ResolveArgument(string s)
        {
            if (s.StartsWith('[') && s.EndsWith(']') && Maven.Path(s[1..^1]) is { } p)
                return Path.Combine(libraries, p);
            string result = s;
            foreach (var (key, value) in data)
                result = result.Replace("{" + key + "}", value);
            return result;
        }
        foreach (var (key, val) in profile["data"].Object)
            if (val["client"].String is { } v) data[key] = ResolveData(v, installer, libraries, work);
        // A processor runs on the client when it lists no sides or lists "client".
        var processors = profile["processors"].Array
            .Where(p => { var sides = p["sides"].Array.Select(s => s.String).Where(s => s is not null).Cast<string>().ToList(); return sides.Count == 0 || sides.Contains("client"); })
            .ToList();
        if (processors.Count > 0)
        {
            // A Java runtime is selected only when at least one processor will run.
            JavaInfo java = await JavaManager.Select(vanilla, job);
            for (int i = 0; i < processors.Count; i++)
            {
                job.Token.ThrowIfCancellationRequested();
                job.Enter(T.Invoke($"运行安装处理器 {i + 1}/{processors.Count}", $"Running processor {i + 1}/{processors.Count}"), 5, InstallStages);
                job.FileFraction = (double)i / processors.Count;
                var p = processors[i];
                if (p["jar"].String is not { } jarCoord || Maven.Path(jarCoord) is not { } jarPath) continue;
                string jar = Path.Combine(libraries, jarPath);
                // Output paths and their expected hashes are both resolved, and hashes may arrive
                // wrapped in single quotes, which the comparison strips.
                var outputs = p["outputs"].Object.Select(kv => (path: ResolveArgument(kv.Key), sha1: ResolveArgument(kv.Value.String ?? ""))).ToList();
                // The processor is skipped only when it declares outputs and every one exists with
                // a matching SHA-1. With no declared outputs it always runs.
                if (outputs.Count == 0 || !outputs.All(o => File.Exists(o.path) && Hash.Sha1File(o.path) == o.sha1.Trim('\'')))
                {
                    string? main = Zip.MainClass(jar)
                        ?? throw new LauncherException(T.Invoke($"无法读取处理器 {jarCoord}", $"Couldn't read processor {jarCoord}"));
                    // The processor jar comes first on the classpath, followed by its resolvable
                    // classpath coordinates.
                    var cp = new List<string> { jar };
                    foreach (Json c in p["classpath"].Array)
                    {
                        if (c.String is { } cs && Maven.Path(cs) is { } cp2)
                        {
                            cp.Add(Path.Combine(libraries, cp2));
                        }
                    }
                    // The classpath is joined with the platform's path separator.
                    string cpath = string.Join(Path.PathSeparator, cp);
                    var args = p["args"].Array.Select(a => a.String).Where(s => s is not null)
                        .Cast<string>().Select(ResolveArgument).ToList();
                    await RunProcessor(java.Path, cpath, main, args, work, job.Token);
                    job.FileFraction = (double)(i + 1) / processors.Count;
                }
            }
        }
        // The version json is written only after all processors have finished.
        WriteVersionJson(versionJson, name, game.Id, targetDir);
        try { Directory.Delete(work, true); }
        catch { }
    }

    /// <summary>
    /// Bracketed values become library paths and single-quoted values become their inner text.
    /// Values starting with '/' are extracted from the installer into the work directory, and that
    /// local path is returned. Anything else is returned unchanged.
    /// </summary>
    private static string ResolveData(string v, string installer, string libraries, string work)
    {
        if (v.StartsWith('[') && v.EndsWith(']') && Maven.Path(v[1..^1]) is { } p)
            return Path.Combine(libraries, p);
        if (v.StartsWith('\'') && v.EndsWith('\''))
            return v[1..^1];
        if (v.StartsWith('/'))
        {
            string local = Path.Combine(work, v[1..]);
            Zip.Extract(installer, v[1..], local);
            return local;
        }
        return v;
    }

    /// <summary>运行安装处理器子进程，并记录其输出方便排查。</summary>
    internal static async Task RunProcessor(string java, string classpath, string mainClass,
        IReadOnlyList<string> args, string cwd, CancellationToken cancellationToken)
    {
        Log.log($"[Forge] 运行处理器 {mainClass} {string.Join(" ", args)}");
        // Runs "java -cp classpath mainClass args…" in cwd with a 15-minute limit and the job's
        // cancellation token.
        var result = await JavaCommand.Run(java,
            new[] { "-cp", classpath, mainClass }.Concat(args),
            TimeSpan.FromMinutes(15), cancellationToken, cwd).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            string output = result.Output;
            // Only the end of the output is kept: a 10,000-character output logs its last 4,000
            // characters, and the exception message carries the last 600.
            string tail = output.Length > 4000 ? output[^4000..] : output;
            Log.log($"[Forge] 处理器失败：{tail}");
            throw new LauncherException(T.Invoke($"安装处理器运行失败（{mainClass}）：", $"Processor failed ({mainClass}): ") +
                (tail.Length > 600 ? tail[^600..] : tail));
        }
    }
}
