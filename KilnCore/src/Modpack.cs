/*
 * Reads Modrinth (.mrpack) and CurseForge modpack archives, installs them as a new instance,
 * tracks the files the user must fetch by hand, and exports an instance back as a Modrinth pack.
 * Inspect parses the archive's manifest into an Info record. Install calls Inspect, builds the
 * game and loader through InstallGame, merges the override folders, downloads the listed files and
 * returns the ones that need a manual download. CollectManualDownloads takes that list, moves
 * matching files from the downloads folder into place and returns what is still missing. SafePath
 * checks every path that comes from a manifest, an override folder or a download name, and
 * ExportItems lists the top-level entries whose chosen names Export then packs.
 */
namespace Kiln.Core;

public static class Modpack
{
    public enum Format { Modrinth, CurseForge }

    /// <summary>
    /// Manifest holds the whole parsed manifest, so Install can read its files and overrides
    /// without opening the archive again. Loader is null when no supported loader is found, and
    /// Kind uses the capitalized names that InstallGame switches on.
    /// </summary>
    public sealed record Info(
        Format FormatKind,
        string Name,
        string Version,
        string Summary,
        string GameVersion,
        (string Kind, string Version)? Loader,
        int FileCount,
        Json Manifest
    );

    /// <summary>
    /// Tries modrinth.index.json first, then a CurseForge manifest.json. JSON that fails to parse
    /// becomes Json.Null and falls through to the next format instead of throwing, so
    /// LauncherException comes only from a missing Minecraft version or from no recognized
    /// manifest.
    /// </summary>
    public static Info Inspect(string archive)
    {
        // Modrinth 优先：现在不少 CurseForge 整合包也同时塞了 modrinth.index.json。
        if (Zip.Read(archive, "modrinth.index.json") is { } mrData)
        {
            Json mr;
            try { mr = Json.Parse(mrData); } catch { mr = Json.Null; }
            if (mr.Exists)
            {
                // Loader keys are checked in the order fabric-loader, quilt-loader, neoforge,
                // forge, and the first one present wins. For example, dependencies {minecraft:
                // 1.20.1, forge: 47.2.0} gives Loader (Forge, 47.2.0).
                var deps = mr["dependencies"];
                var mc = deps["minecraft"].String ?? throw new LauncherException(T.Invoke("整合包缺少 Minecraft 版本", "The modpack doesn't specify a Minecraft version"));
                (string Kind, string Version)? loader = new[]
                {
                    ("fabric-loader", "Fabric"), ("quilt-loader", "Quilt"),
                    ("neoforge", "NeoForge"), ("forge", "Forge"),
                }.Select(x => deps[x.Item1].String is { } v ? (x.Item2, v) : default((string, string)?)).FirstOrDefault(x => x is not null);
                // Name falls back to the archive's file name without its extension. FileCount
                // counts only entries whose env.client is not unsupported, which are the same
                // files Install downloads.
                return new Info(
                    Format.Modrinth,
                    mr["name"].String ?? Path.GetFileNameWithoutExtension(archive),
                    mr["versionId"].String ?? "",
                    mr["summary"].String ?? "",
                    mc,
                    loader,
                    mr["files"].Array.Where(f => f["env"]["client"].String != "unsupported").ToList().Count,
                    mr);
            }
        }

        if (Zip.Read(archive, "manifest.json") is { } cfData)
        {
            Json cf;
            try { cf = Json.Parse(cfData); } catch { cf = Json.Null; }
            // A manifest.json without manifestType minecraftModpack is not treated as a CurseForge
            // pack, so the method ends with the unsupported-format error.
            if (cf.Exists && cf["manifestType"].String == "minecraftModpack")
            {
                var mc = cf["minecraft"];
                var mcv = mc["version"].String ?? throw new LauncherException(T.Invoke("整合包缺少 Minecraft 版本", "The modpack doesn't specify a Minecraft version"));
                var mlArr = mc["modLoaders"].Array;
                // The loader flagged primary wins, and otherwise the first listed loader is used.
                // Its id is split at the first dash: forge-47.2.0 yields (Forge, 47.2.0), while an
                // id with no dash, a leading dash or an unknown prefix yields no loader.
                var primary = mlArr.FirstOrDefault(l => l["primary"].Bool == true);
                if (!primary.Exists) primary = mlArr.FirstOrDefault();
                (string, string)? loader =
                    primary["id"].String is { } id && id.IndexOf('-') is > 0 and var dash
                        ? id[..dash].ToLowerInvariant() switch
                        {
                            "forge" => ("Forge", id[(dash + 1)..]),
                            "neoforge" => ("NeoForge", id[(dash + 1)..]),
                            "fabric" => ("Fabric", id[(dash + 1)..]),
                            "quilt" => ("Quilt", id[(dash + 1)..]),
                            _ => default((string, string)?),
                        }
                        : null;
                // Summary is built from the author field. FileCount here counts every listed file,
                // including optional ones that Install skips.
                return new Info(
                    Format.CurseForge,
                    cf["name"].String ?? Path.GetFileNameWithoutExtension(archive),
                    cf["version"].String ?? "",
                    cf["author"].String is { } au ? T.Invoke("作者：" + au, "By " + au) : "",
                    mcv,
                    loader,
                    cf["files"].Array.Count,
                    cf);
            }
        }

        throw new LauncherException(T.Invoke("不是支持的整合包（需要 Modrinth 的 .mrpack 或 CurseForge 整合包）", "Not a supported modpack (expected a Modrinth .mrpack or a CurseForge modpack)"));
    }

    /// 装出新的版本并把整合包内容灌进去。需要手动下载的文件会返回，启动器去引导。
    public static async Task<IReadOnlyList<ManualFile>> Install(string archive, string name, string folder, Job job)
    {
        // Inspect runs first, so a bad archive fails before anything is written to disk.
        var info = Inspect(archive);
        var dir = Path.Combine(folder, "versions", name);
        // This check sits outside the try, so when an instance of the same name already exists it
        // is rejected without the cleanup below deleting it.
        if (Directory.Exists(dir)) throw new LauncherException(T.Invoke("已存在名为 " + name + " 的版本", "An instance named " + name + " already exists"));

        // 任何一步失败都把目录清掉——半截的版本目录会让后续创建/扫描都重名失败。
        bool finished = false;
        try
        {
            // Builds the game and loader under the new name first; the pack contents are then
            // written into that instance's directory.
            await InstallGame(info.GameVersion, info.Loader, name, folder, job);

            var instance = new McInstance(folder, name);
            LauncherSettings.InstanceSetup setup = instance.Setup;
            // Isolation is set and saved for the new instance, and every pack file below is
            // written under instance.Dir.
            setup.Isolation = true;
            LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir);
            var gameDir = instance.Dir;

            // overrides 直接解出来（已存在的文件用整合包的版本覆盖旧版本）
            job.Enter(T.Invoke("解压整合包", "Extracting the modpack"), 0, 2);
            // A unique folder name under the cache keeps concurrent installs from sharing an
            // extraction folder, and the finally below removes it even when merging fails.
            var tmp = Path.Combine(Paths.Cache, "modpack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                Zip.ExtractAll(archive, tmp);
                // For Modrinth, overrides is merged before client-overrides, so when both hold a
                // file the client one wins because Merge replaces existing files. CurseForge uses
                // the manifest's overrides name, defaulting to overrides, and SafePath drops a
                // name that would lead outside the temporary folder.
                foreach (var ov in info.FormatKind == Format.Modrinth
                    ? ["overrides", "client-overrides"]
                    : (IEnumerable<string>)[info.Manifest["overrides"].String ?? "overrides"])
                    if (SafePath(ov, tmp) is { } ovDir) Merge(ovDir, gameDir);
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }

            job.Enter(T.Invoke("下载整合包文件", "Downloading modpack files"), 1, 2);
            var manual = new List<ManualFile>();
            if (info.FormatKind == Format.Modrinth)
            {
                var items = new List<DownloadItem>();
                foreach (var f in info.Manifest["files"].Array)
                {
                    // Files the client does not support, and entries without a path, a safe
                    // destination or any download URL, are skipped silently.
                    if (f["env"]["client"].String == "unsupported") continue;
                    if (f["path"].String is not { } path) continue;
                    var dest = SafePath(path, gameDir);
                    if (dest is null) continue;
                    var urls = f["downloads"].Array.Select(u => u.String).Where(u => u is not null).Select(u => u!).ToList();
                    if (urls.Count == 0) continue;
                    // fileSize is read as a double and cast, so a missing size stays null. The
                    // first URL is the primary one and the full list is passed as Urls.
                    var size = (long?)f["fileSize"].Double;
                    items.Add(new DownloadItem(urls[0], dest, f["hashes"]["sha1"].String, size, Net.Kind.File) { Urls = urls });
                }
                await Downloader.Run(items, job);
            }
            else
            {
                // Entries whose required field is absent or true are kept; only an explicit false
                // drops an optional file.
                var entries = info.Manifest["files"].Array.Where(e => e["required"].Bool != false).ToList();
                var fileIds = entries.Select(e => e["fileID"].Int).Where(i => i.HasValue).Select(i => (int)i!.Value).ToList();
                // 项目类型（mod/光影/材质包）——放错目录 mod 不会被加载。
                var idsList = entries.Select(e => e["projectID"].Int).Where(i => i.HasValue).Select(i => (int)i!.Value).Distinct().ToList();
                // Both lookups start before either is awaited, so they run at the same time. A
                // failed file lookup propagates and aborts the install. A failed project lookup
                // gives an empty map, which sends every file into mods and points blocked files at
                // the generic project page.
                var filesTask = CurseForge.FilesByIds(fileIds);
                var projectsTask = CurseForge.ProjectsByIds(idsList);
                var files = await filesTask;
                var projects = await Task.Run(async () => { try { return await projectsTask; } catch { /* 拿不到就都当 MOD 放 */ return []; } });
                var items = new List<DownloadItem>();
                var missing = new List<string>();
                foreach (var e in entries)
                {
                    // Entries missing either ID are skipped and not logged as missing.
                    if (e["fileID"].Int is not { } fileIdL || e["projectID"].Int is not { } projectIdL) continue;
                    var fileId = (int)fileIdL;
                    var projectId = (int)projectIdL;
                    if (!files.TryGetValue(fileId, out var v))
                    {
                        // CurseForge 上查不到这个文件（比如作者下架了），记下来排查。
                        missing.Add($"{projectId}/{fileId}");
                        continue;
                    }
                    // 按项目类型放目录：光影/材质包放进 mods/ 不会生效。
                    int cls = projects.TryGetValue(projectId, out var proj) ? proj.Item2 : 6;
                    // Example: class 12 gives resourcepacks/ plus the file name, and 6552 gives
                    // shaderpacks/. Any other class, including the fallback 6 used for unknown
                    // projects, gives mods/.
                    string sub = (cls == 12 ? "resourcepacks" : cls == 6552 ? "shaderpacks" : "mods") + "/" + v.FileName;
                    // The file name comes from the API response, so a name that SafePath rejects
                    // drops the file entirely.
                    var dest = SafePath(sub, gameDir);
                    if (dest is null) continue;
                    // Blocked files are not downloaded. Each one becomes a ManualFile carrying a
                    // page to open and the destination already computed above.
                    if (v.Blocked)
                    {
                        // With project data, the link is the project page plus /files/ and the
                        // file ID; otherwise it is a URL built from the project ID alone.
                        var pageUrl = projects.TryGetValue(projectId, out var prj) ? $"{CurseForge.PageUrl(cls, prj.Item1.Slug)}/files/{fileId}" : $"https://www.curseforge.com/projects/{projectId}";
                        manual.Add(new ManualFile(projects.TryGetValue(projectId, out var pp) ? pp.Item1.TitleText : v.FileName, v.FileName, pageUrl, dest, v.Sha1));
                        continue;
                    }
                    items.Add(new DownloadItem(v.FileUrl, dest, v.Sha1, v.Size, Net.Kind.File) { Urls = CurseForge.DownloadUrls(v) });
                }
                if (missing.Count > 0) Log.log("[Modpack] CurseForge 上找不到 " + missing.Count + " 个文件：" + string.Join(", ", missing));

                // 作者不许第三方分发的文件只能手动下载；但同一个文件（SHA-1 一致）常常在 Modrinth 上也有，
                // 能从那里拿到就不必让用户逐个打开网页下载。对不上的照旧留给手动下载。
                var sha1List = manual.Select(m => m.Sha1).Where(h => h is not null).Select(h => h!).ToList();
                // Only manual files that have a SHA-1 are looked up. Because of ToList the filter
                // runs once: each match adds a download item and drops the file from manual. A
                // version with no file of that hash, or with no URL, keeps the entry manual, and
                // any lookup failure leaves manual unchanged.
                if (sha1List.Count > 0)
                {
                    try
                    {
                        var found = await Modrinth.VersionsByHash(sha1List);
                        manual = manual.Where(m =>
                        {
                            if (m.Sha1 is not { } h || !found.TryGetValue(h, out var v)) return true;
                            var f = v["files"].Array.FirstOrDefault(x => x["hashes"]["sha1"].String == h);
                            if (f["url"].String is not { } url) return true;
                            items.Add(new DownloadItem(url, m.Destination, h, (long?)f["size"].Double, Net.Kind.File));
                            Log.log("[Modpack] " + m.FileName + " 改从 Modrinth 下载（SHA-1 一致）");
                            return false;
                        }).ToList();
                    }
                    catch { /* 查不到就保持原状，让用户手动下载 */ }
                }
                // One download run covers both the CurseForge items and any Modrinth replacements
                // added above.
                await Downloader.Run(items, job);
            }

            // Records the pack's format, name and version in .kiln/modpack.json. A failed write is
            // ignored and does not undo the install.
            var modpackMeta = Json.From(new Dictionary<string, Json>
            {
                ["format"] = Json.Of(info.FormatKind == Format.Modrinth ? "Modrinth" : "CurseForge"),
                ["name"] = Json.Of(info.Name),
                ["version"] = Json.Of(info.Version),
            });
            try { File.WriteAllBytes(Path.Combine(instance.Dir, ".kiln", "modpack.json"), modpackMeta.Data(true)); } catch { }
            // Set only after every step has succeeded, so any exception or cancellation before
            // this point makes the finally delete the half-built versions/name directory.
            finished = true;
            return manual;
        }
        finally
        {
            if (!finished) { try { Directory.Delete(dir, true); } catch { } }
        }
    }

    /// 手动下载的整合包文件。`Id` 就是目标路径，`PageUrl` 是原始的下载页面。
    public sealed record ManualFile(string Title, string FileName, string PageUrl, string Destination, string? Sha1)
    {
        public string Id => Destination;
    }

    /// 把手动下载的文件从下载目录收进实例目录，返回还没收到的。
    /// 只有内容校验通过才收进去；文件名来自整合包清单，不能信任。
    public static IReadOnlyList<ManualFile> CollectManualDownloads(IReadOnlyList<ManualFile> files, string? downloadsDirectory = null)
    {
        // Each entry is checked on its own, and any file-system error just leaves that entry
        // pending.
        var downloads = downloadsDirectory ?? Paths.Downloads;
        return files.Where(m =>
        {
            // 已经放到位的就不用再管。
            try
            {
                // An entry whose destination already exists with a matching hash counts as done,
                // even if the user placed it there by hand.
                if (Ready(m.Destination)) return false;
            }
            catch { }
            // A name containing separators, or one that SafePath rejects, is never looked up in
            // the downloads folder, so it stays pending on every call.
            if (m.FileName.Contains('/') || m.FileName.Contains('\\')) return true;
            if (SafePath(m.FileName, downloads) is null) return true;
            // 下载器改过文件名的情况（空格换成 + 或下划线）一起认。
            foreach (var name in new[] { m.FileName, m.FileName.Replace(" ", "+"), m.FileName.Replace(" ", "_") })
            {
                // Example: My Mod.jar is looked for as My Mod.jar, My+Mod.jar and My_Mod.jar. The
                // first one that passes Ready is moved into place, overwriting a stale
                // destination, after its parent folder is created.
                var src = Path.Combine(downloads, name);
                try
                {
                    if (!Ready(src)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(m.Destination!)!);
                    File.Move(src, m.Destination!, overwrite: true);
                    return false;
                }
                catch { continue; }
            }
            // When no variant is ready the entry stays pending. Ready treats a null Sha1 as
            // matching any existing file and compares hashes case-insensitively.
            return true;

            // 存在 + 内容对得上（还在下载中的半截文件过不了这关，不会被抢走）。
            bool Ready(string path) => File.Exists(path) && (m.Sha1 is null || string.Equals(Hash.Sha1File(path), m.Sha1, StringComparison.OrdinalIgnoreCase));
        }).ToList();
    }

    /// 按游戏版本和加载器装出名为 name 的版本；不认识的加载器就只装原版。
    public static async Task InstallGame(string gameVersion, (string Kind, string Version)? loader, string name, string folder, Job job)
    {
        // Resolves the vanilla version first. Fabric and Quilt go through Installer with the
        // loader version as given; Forge and NeoForge go through ForgeInstaller after MavenVersion
        // maps the version.
        var v = await VersionManifest.Find(gameVersion);
        if (loader is { } l)
        {
            switch (l.Kind)
            {
                case "Fabric" or "Quilt":
                    await Installer.Install(v, name, (l.Kind == "Fabric" ? ModLoaderKind.Fabric : ModLoaderKind.Quilt, l.Version), folder, job);
                    break;
                case "Forge" or "NeoForge":
                {
                    var kind = l.Kind == "Forge" ? ForgeKind.Forge : ForgeKind.NeoForge;
                    var maven = await MavenVersion(kind, l.Version, gameVersion);
                    await ForgeInstaller.Install(kind, maven, v, name, folder, job);
                    break;
                }
                default:
                    await Installer.Install(v, name, null, folder, job);
                    break;
            }
        }
        else await Installer.Install(v, name, null, folder, job);
    }

    /// 整合包里的加载器版本号到 Maven 版本：Forge 的是 “1.21.1-52.0.20”，
    /// NeoForge 的是 “21.1.77”；查询信息能拿到就用它，拿不到再按格式拼。
    public static async Task<string> MavenVersion(ForgeKind kind, string v, string game)
    {
        IReadOnlyList<ForgeInstaller.Version> versions;
        // A failed version query is treated as an empty list, so the format-based fallback still
        // returns a result.
        try { versions = await ForgeInstaller.Versions(kind, game); }
        catch { versions = []; }
        // Matches are tried in order: an exact version string, display name or game-prefixed
        // string; then a version string that starts with v or game-v followed by a dash; else the
        // composed string. Example: Forge 52.0.20 for game 1.21.1 with no list gives
        // 1.21.1-52.0.20, while 1.21.1-52.0.20 is kept unchanged.
        return versions.FirstOrDefault(x => x.VersionString == v || x.Display == v || x.VersionString == game + "-" + v)?.VersionString
               ?? versions.FirstOrDefault(x => x.VersionString.StartsWith(v + "-") || x.VersionString.StartsWith(game + "-" + v + "-"))?.VersionString
               ?? (kind == ForgeKind.Forge && !v.StartsWith(game) ? game + "-" + v : v);
    }

    /// 合法的相对路径才往目标目录里放（防止清单里的 ../../ 跳出去）。
    public static string? SafePath(string path, string root)
    {
        // Absolute paths, backslashes, colons and NUL characters are rejected outright, and
        // rejecting colons also excludes drive letters.
        if (path.StartsWith('/') || path.Contains('\\') || path.Contains(':') || path.Contains('\0')) return null;
        // Empty segments are dropped, so a//b.jar is treated as a and b.jar, and an empty path is
        // rejected.
        var parts = path.Split('/').Where(p => p.Length > 0).ToList();
        // Segments of . or .., names ending in a dot or a space, and names with characters invalid
        // in a file name all return null. For example, mods/../x.jar is rejected, while mods/a.jar
        // under root R becomes R/mods/a.jar.
        if (parts.Count == 0 || parts.Any(p => p is "." or ".." || p.EndsWith('.') || p.EndsWith(' ') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) return null;
        return parts.Aggregate(root, Path.Combine);
    }

    /// <summary>
    /// Copies every file under src into dst, keeping relative paths and checking each one with
    /// SafePath. An existing file is deleted before the copy so the pack's version replaces it. Any
    /// exception stops the merge and is logged, leaving already copied files in place; a missing
    /// src does nothing.
    /// </summary>
    static void Merge(string src, string dst)
    {
        try
        {
            if (!Directory.Exists(src)) return;
            foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                // The relative path is converted to forward slashes because SafePath rejects
                // backslashes.
                var dest = SafePath(Path.GetRelativePath(src, f).Replace('\\', '/'), dst);
                if (dest is null) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest)) { try { File.Delete(dest); } catch { } }
                File.Copy(f, dest);
            }
        }
        catch (Exception ex) { Log.log("[Modpack] 合并覆盖文件失败：" + ex.Friendly()); }
    }

    /// 导出时默认排除的东西：游戏启动/外设缓存、系统文件和本启动器自己的元数据。
    static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "logs", "crash-reports", "versions", "assets", "libraries", "natives", ".kiln", ".fabric",
        ".mixin.out", "debug", "downloads", "usercache.json", "usernamecache.json", "launcher_profiles.json",
        "launcher_accounts.json", "launcher_settings.json", "command_history.txt", ".DS_Store", "backups",
        ".cache", "local",
    };
    /// 玩家自己的东西（存档、截图、个人设置、地图数据……）：能导出，但默认不勾选。
    static readonly HashSet<string> Personal = new(StringComparer.OrdinalIgnoreCase)
    {
        "saves", "screenshots", "servers.dat", "servers.dat_old", "options.txt", "optionsof.txt", "optionsshaders.txt",
        "schematics", "replay_recordings", "journeymap", "xaero", "XaeroWorldMap", "XaeroWaypoints",
    };

    /// <summary>
    /// Path is a top-level name under GameDir, which is the form Export expects in its include set.
    /// </summary>
    public sealed record ExportItem(string Path, long Size, bool IsDirectory, bool Suggested) { public string Id => Path; }

    /// 实例目录下可以打进整合包的顶层文件和文件夹，文件夹排在前面。
    public static IReadOnlyList<ExportItem> ExportItems(McInstance instance)
    {
        var dir = instance.GameDir;
        string[] entries;
        // If the game directory can't be listed, the result is empty.
        try { entries = Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).Where(n => n is not null).Select(n => n!).ToArray(); }
        catch { return []; }
        return entries.SelectMany(n =>
        {
            // Names in Excluded, .log files and any dot-prefixed name are left out. For an
            // isolated instance, the instance's own json, jar and natives folder are left out too.
            if (Excluded.Contains(n) || n.EndsWith(".log", StringComparison.OrdinalIgnoreCase) || n.StartsWith('.')) return [];
            if (instance.Isolated && (n == instance.Name + ".json" || n == instance.Name + ".jar" || n == instance.Name + "-natives")) return [];
            var p = Path.Combine(dir, n);
            var isDirectory = Directory.Exists(p) && !File.Exists(p);
            // Size is computed for every entry, which walks whole folders such as saves.
            return new[] { new ExportItem(n, SizeOf(p), isDirectory, !Personal.Contains(n)) };
        }).OrderBy(i => i.IsDirectory ? 0 : 1).ThenBy(i => i.Path.ToLowerInvariant()).ToList();
    }

    /// <summary>
    /// Returns a file's length, or the summed length of all files below a folder, skipping reparse
    /// points and inaccessible entries. Any error, including a path that no longer exists, yields
    /// 0.
    /// </summary>
    static long SizeOf(string path)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            return Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true }).Sum(f => new FileInfo(f).Length);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Linked counts files listed by URL in the index; Embedded counts files copied under
    /// overrides/.
    /// </summary>
    public sealed record ExportResult(int Linked, int Embedded);

    /// <summary>
    /// Writes the chosen top-level items of the instance as a Modrinth .mrpack. Mods, resource
    /// packs and shaders that Modrinth knows by hash are listed with their download link; every
    /// other file is packed under overrides/. The pack is written beside the output and moved
    /// there only when complete, so a failed or cancelled export leaves no file.
    /// </summary>
    public static async Task<ExportResult> Export(McInstance instance, string name, string version, string summary, IReadOnlySet<string> include, string output, Job job)
    {
        var ct = job.Token;
        var root = instance.GameDir;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
        // Included names are sorted case-insensitively. A folder contributes every file below it
        // with reparse points skipped, a file contributes itself, and a missing name contributes
        // nothing. Rel is the forward-slash path relative to the game directory and serves both
        // for matching and as the archive path.
        var files = include.Order(StringComparer.OrdinalIgnoreCase).SelectMany(item =>
        {
            var p = Path.Combine(root, item);
            return Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", options) : File.Exists(p) ? new[] { p } : Array.Empty<string>();
        }).Select(f => (Full: f, Rel: Path.GetRelativePath(root, f).Replace('\\', '/'))).ToList();

        job.Enter(T.Invoke("在 Modrinth 上查找文件", "Looking up files on Modrinth"), 0, 2);
        // Only files directly inside mods, resourcepacks or shaderpacks can be linked: mods/a.jar
        // qualifies, but mods/sub/a.jar does not and is embedded. Files whose hash can't be
        // computed are embedded as well.
        var linkable = files.Where(f => f.Rel.Split('/') is [ "mods" or "resourcepacks" or "shaderpacks", _ ])
            .Select(f => (f.Rel, Sha1: Hash.Sha1File(f.Full))).Where(f => f.Sha1 is not null).ToList();
        // Hashes are deduplicated before the lookup, and cancellation is excluded from the catch
        // so it still ends the export.
        Dictionary<string, Json> found;
        // Without Modrinth the pack is still complete: those files are packed instead of linked.
        try { found = await Modrinth.VersionsByHash(linkable.Select(f => f.Sha1!).Distinct().ToList(), ct); }
        catch (Exception e) when (e is not OperationCanceledException) { Log.log("[Modpack] 导出时查询 Modrinth 失败：" + e.Friendly()); found = []; }
        var linked = new Dictionary<string, Json>();
        foreach (var (rel, sha1) in linkable)
        {
            if (!found.TryGetValue(sha1!, out var v)) continue;
            var f = v["files"].Array.FirstOrDefault(x => x["hashes"]["sha1"].String == sha1);
            // A match is linked only when its file has both a URL and a SHA-512, because the entry
            // written below carries both hashes; otherwise the file is embedded. fileSize falls
            // back to the local file's length.
            if (f["url"].String is not { } url || f["hashes"]["sha512"].String is not { } sha512) continue;
            linked[rel] = Json.From(new Dictionary<string, Json>
            {
                ["path"] = Json.Of(rel),
                ["hashes"] = Json.From(new Dictionary<string, Json> { ["sha1"] = Json.Of(sha1), ["sha512"] = Json.Of(sha512) }),
                ["downloads"] = Json.From(new[] { Json.Of(url) }),
                ["fileSize"] = Json.Of(f["size"].Double ?? new FileInfo(Path.Combine(root, rel)).Length),
            });
        }

        // The dependency keys are the ones Inspect reads back.
        var deps = new Dictionary<string, Json> { ["minecraft"] = Json.Of(instance.VanillaVersion) };
        // Each loader with a known name and a known version adds its key, so Fabric 0.15.11
        // becomes fabric-loader: 0.15.11. Other loaders are left out of the dependencies.
        foreach (var loader in instance.Loaders)
            if (loader switch { "Fabric" => "fabric-loader", "Quilt" => "quilt-loader", "Forge" => "forge", "NeoForge" => "neoforge", _ => null } is { } key
                && instance.LoaderVersion(loader) is { } lv)
                deps[key] = Json.Of(lv);
        // The index lists only linked files; every other file goes into overrides/.
        var index = Json.From(new Dictionary<string, Json>
        {
            ["formatVersion"] = Json.Of(1), ["game"] = Json.Of("minecraft"), ["versionId"] = Json.Of(version),
            ["name"] = Json.Of(name), ["summary"] = Json.Of(summary),
            ["files"] = Json.From(linked.Values.ToList()), ["dependencies"] = Json.From(deps),
        });

        job.Enter(T.Invoke("打包整合包", "Packing the modpack"), 1, 2);
        var part = output + ".part";
        try
        {
            int embedded = 0;
            // The using block closes the archive before the rename, so its directory is written
            // and the file handle is released.
            using (var zip = new System.IO.Compression.ZipArchive(File.Create(part), System.IO.Compression.ZipArchiveMode.Create))
            {
                using (var s = zip.CreateEntry("modrinth.index.json").Open()) s.Write(index.Data());
                foreach (var (full, rel) in files.Where(f => !linked.ContainsKey(f.Rel)))
                {
                    ct.ThrowIfCancellationRequested();
                    System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, full, "overrides/" + rel);
                    // Progress is the number of embedded files over the number of files to embed:
                    // 10 files with 4 linked advance by one sixth each. Math.Max keeps the divisor
                    // at least 1 when every file is linked.
                    job.FileFraction = (double)++embedded / Math.Max(1, files.Count - linked.Count);
                }
            }
            // A final cancellation check after the archive is closed means a cancel during
            // finalization still discards the pack. File.Move overwrites an existing output.
            ct.ThrowIfCancellationRequested();
            File.Move(part, output, true);
            return new ExportResult(linked.Count, embedded);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial file and rethrows the
            // original exception.
            try { File.Delete(part); } catch { }
            throw;
        }
    }
}
