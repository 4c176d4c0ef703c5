/*
 * Installs a remote version as a named instance, then downloads the files it needs. Install writes
 * the instance's version JSON in one of three ways: a loader profile inheriting from the vanilla
 * JSON, the vanilla JSON itself, or the vanilla JSON under a new id. It then saves the instance
 * setup and calls CompleteFiles. CompleteFiles queues the client jar, libraries and logging
 * config, and CompleteAssets then fetches the asset index and objects. IsWithin keeps every path
 * built from JSON-supplied names inside its intended directory.
 */
namespace Kiln.Core;

/// <summary>安装任务：把远端版本落到一个实例目录</summary>
public static class Installer
{
    public static async Task Install(RemoteVersion version, string name, (ModLoaderKind kind, string version)? loader, string folder, Job job)
    {
        // The stages are the JSON download, the loader profile when there is a loader, and the
        // three stages that CompleteFiles reports.
        int total = loader == null ? 4 : 5;
        job.Enter(T.Invoke("下载版本 JSON", "Download version JSON"), 0, total);

        // 需要继承或改名时，先把原版 JSON 落进实例文件夹
        string metaDir = Path.Combine(folder, "versions", version.Id);
        string vanillaJsonPath = Path.Combine(metaDir, version.Id + ".json");
        // A loader profile names the vanilla JSON as its inheritsFrom parent, and a renamed
        // vanilla copies it, so both need it at versions/<id>/<id>.json; a file already there is
        // reused.
        if ((loader != null || name != version.Id) && !File.Exists(vanillaJsonPath))
            await DownloadVanillaJson(version, vanillaJsonPath);

        string targetDir = Path.Combine(folder, "versions", name);
        if (File.Exists(Path.Combine(targetDir, name + ".json")))
            throw new LauncherException(T.Invoke("已存在名为 " + name + " 的版本", "An instance named " + name + " already exists"));
        Directory.CreateDirectory(targetDir);
        string targetJson = Path.Combine(targetDir, name + ".json");

        if (loader is (var kind, var loaderVersion))
        {
            // 模组加载器版本描述（继承原版）
            job.Enter(T.Invoke("获取 " + kind.Id(), "Fetch " + kind.Id()), 1, total);
            var cs = Net.Candidates(kind.ProfileUrl(version.Id, loaderVersion), Net.Kind.VersionList);
            byte[] profile = await Net.data(cs);
            Json j = Json.Parse(profile);
            // Only id and inheritsFrom are overwritten in a copy of the profile's object, which
            // ties the new instance to the vanilla JSON fetched above.
            var patches = new Dictionary<string, Json>(j.Object);
            patches["id"] = Json.Of(name);
            patches["inheritsFrom"] = Json.Of(version.Id);
            File.WriteAllBytes(targetJson, Json.From(patches).Data(true));
        }
        else if (name == version.Id)
            await DownloadVanillaJson(version, targetJson);
        else
        {
            // 自定义名原版：把描述里的 id 换成名，clientVersion 标注原版
            byte[] data = File.ReadAllBytes(vanillaJsonPath);
            Json j = Json.Parse(data);
            var obj = new Dictionary<string, Json>(j.Object);
            obj["id"] = Json.Of(name);
            obj["clientVersion"] = Json.Of(version.Id);
            File.WriteAllBytes(targetJson, Json.From(obj).Data(true));
        }

        // 生成存档隔离开关（沿用全局）
        var instance = new McInstance(folder, name);
        var set = instance.Setup;
        set.Isolation = instance.Isolated;
        LauncherSettings.Shared.SaveInstanceSetup(set, targetDir);

        // With a loader, total is 5 and CompleteFiles reports stages 2, 3 and 4; without one,
        // total is 4 and it reports 1, 2 and 3.
        await CompleteFiles(instance, job, total - 3, total, null, false);

        // 按启动器语言预置游戏语言（仅在启用且选项文件不存在时写）
        if (LauncherSettings.Shared.GameLanguageAuto) WriteGameLanguage(instance);
    }

    static async Task DownloadVanillaJson(RemoteVersion version, string destination) =>
        await Downloader.Fetch(new DownloadItem(version.Url, destination, version.Sha1, null, Net.Kind.VersionList));

    /// <summary>按启动器语言写游戏选项 lang（仅在选项文件不存在时；2016-11 之前的版本把地区部分写成大写）</summary>
    public static void WriteGameLanguage(McInstance instance)
    {
        string file = Path.Combine(instance.GameDir, "options.txt");
        if (File.Exists(file)) return;
        string code = LauncherSettings.Shared.Language.GameLanguage();
        bool oldStyle = instance.ReleaseTime < new DateTime(2016, 11, 1, 0, 0, 0, DateTimeKind.Utc);
        // Older releases get the last two characters upper-cased, so a code such as zh_cn becomes
        // zh_CN.
        string langCode = oldStyle ? code[..3] + code[^2..].ToUpperInvariant() : code;
        try
        {
            Directory.CreateDirectory(instance.GameDir);
            File.WriteAllText(file, "lang:" + langCode + "\n");
        }
        catch { }
    }

    /// <summary>checkHash：安装阶段每次都校验（快速启动时跳过游戏文件校验）</summary>
    public static async Task CompleteFiles(McInstance instance, Job job, int stageOffset = 0, int stageCount = 3, string arch = null, bool quick = false)
    {
        // 外部实例缺父版本 → 先下父版本 JSON
        if (instance.MissingParent is { } parent)
        {
            // The parent JSON is downloaded and the instance reloaded before instance.Json is read
            // below, so the libraries and downloads it inherits are seen.
            var v = await VersionManifest.Find(parent);
            string pf = Path.Combine(instance.Folder, "versions", parent, parent + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(pf)!);
            await DownloadVanillaJson(v, pf);
            instance.Reload();
        }

        Json json = instance.Json;
        // A null arch falls back to PreferredArch, and then to the process arch inside the
        // RuleContext constructor.
        var context = new RuleContext(arch ?? instance.PreferredArch);
        job?.Enter(T.Invoke("下载游戏文件", "Downloading game files"), stageOffset, stageCount);

        var items = new List<DownloadItem>();
        var dl = json["downloads"];
        var client = dl["client"];
        if (client["url"].String is { } curl)
            items.Add(new DownloadItem(curl, instance.ClientJar, client["sha1"].String, client["size"].Double is { } d ? (long)d : null));
        foreach (McLibrary lib in instance.Libraries(context))
        {
            if (lib.Download is { } item) items.Add(item);
            else if (!File.Exists(lib.Path)) Log.log($"[Install] 支持库 {lib.Name} 缺失，且没有下载地址");
        }
        var log = json["logging"]["client"]["file"];
        string logConfigs = Path.Combine(instance.Folder, "assets", "log_configs");
        // The logging config is queued only when url and id both exist and id, which is used as
        // the file name, resolves inside log_configs.
        if (log["url"].String is { } lurl && log["id"].String is { } lid && IsWithin(logConfigs, Path.Combine(logConfigs, lid)))
            items.Add(new DownloadItem(lurl, Path.Combine(logConfigs, lid), log["sha1"].String));

        await Downloader.Run(items, job, checkHash: !quick);

        // 继承版本 → 复制基础版 jar 为自己的
        string jar = Path.Combine(instance.Dir, instance.Name + ".jar");
        // An inheriting instance gets a copy of ClientJar under its own name when that jar is
        // missing; copy errors are ignored.
        if (instance.Parents.Count > 0 && !File.Exists(jar) && File.Exists(instance.ClientJar))
            try { File.Copy(instance.ClientJar, jar); } catch { }

        job?.Enter(T.Invoke("下载资源文件", "Download assets"), stageOffset + 1, stageCount);
        // Assets are skipped only when quick and SkipAssetCheck are both set.
        if (!quick || !LauncherSettings.Shared.SkipAssetCheck)
            await CompleteAssets(instance, job, false);
        job?.Enter(T.Invoke("完成", "Done"), stageOffset + 2, stageCount);
    }

    public static async Task CompleteAssets(McInstance instance, Job job, bool checkHash)
    {
        Json json = instance.Json;
        string assets = Path.Combine(instance.Folder, "assets");
        var ai = json["assetIndex"];
        if (ai["url"].String is not { } url || ai["id"].String is not { } id) return;
        string indexFile = Path.Combine(assets, "indexes", id + ".json");
        if (!IsWithin(Path.Combine(assets, "indexes"), indexFile)) return;
        var indexItem = new DownloadItem(url, indexFile, ai["sha1"].String);
        // The index is downloaded only when the file on disk fails IsValid(true); either way it is
        // read from disk next.
        if (!indexItem.IsValid(true)) await Downloader.Fetch(indexItem);

        Json idx = Json.Parse(File.ReadAllBytes(indexFile));
        var items = new List<DownloadItem>();
        var copies = new List<(string From, string To)>();
        bool vr = idx["virtual"].Bool == true, ms = idx["map_to_resources"].Bool == true;
        string objectsDir = Path.Combine(assets, "objects");
        string virtualDir = Path.Combine(assets, "virtual", id);
        string resourcesDir = Path.Combine(instance.GameDir, "resources");
        foreach (var (name, o) in idx["objects"].Object)
        {
            // The first two hash characters name the subfolder, so hashes of two characters or
            // fewer are skipped; a hash starting with ab goes to objects/ab/<hash>.
            if (o["hash"].String is not { Length: > 2 } hash) continue;
            string sub = hash[..2], caddr = "https://resources.download.minecraft.net/" + sub + "/" + hash;
            string local = Path.Combine(objectsDir, sub, hash);
            if (!IsWithin(objectsDir, local)) continue;
            items.Add(new DownloadItem(caddr, local, hash, o["size"].Double is { } d ? (long)d : null));
            string virtualTarget = Path.Combine(virtualDir, name);
            // Virtual and map_to_resources indexes also need each object copied under its asset
            // name, and each such target is checked with IsWithin.
            if (vr && IsWithin(virtualDir, virtualTarget)) copies.Add((local, virtualTarget));
            string resourceTarget = Path.Combine(resourcesDir, name);
            if (ms && IsWithin(resourcesDir, resourceTarget)) copies.Add((local, resourceTarget));
        }
        await Downloader.Run(items, job, checkHash: checkHash);
        // Copies run after all downloads so that their sources exist; existing targets are kept
        // and failures are ignored.
        foreach (var (from, to) in copies)
            if (!File.Exists(to)) try { Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(from, to); } catch { }
    }

    static bool IsWithin(string baseDir, string path)
    {
        // The base ends in exactly one separator, so /x/indexes2/a does not count as inside
        // /x/indexes, and neither does the base itself; a name like ../a.json resolves outside and
        // fails.
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }
}
