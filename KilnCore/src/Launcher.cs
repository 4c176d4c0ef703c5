/*
 * Prepares and starts a Java game process for an instance, or writes the same command out as a
 * batch script. Launch runs five job stages: precheck, sign-in, Java selection, file completion,
 * then argument assembly. BuildArguments merges version-JSON rules (Collect), memory, GC and CDS
 * flags (MemoryMB, PerformanceArguments), user arguments (Split) and ${...} placeholders.
 * GameProcessFactory starts the process and copies its redacted output to a per-launch log and the
 * GameProcess. It polls for a window, and on exit records the exit code, state and play time
 * before calling back. Settings are read from LauncherSettings.Shared throughout.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Kiln.Core;

/// <summary>Launch flow: arguments, natives, process, performance flags.</summary>
public static class Launcher
{
    /// <summary>准备并启动游戏。export != null 时不启动，写出脚本并返回 null。</summary>
    public static async Task<GameProcess?> Launch(McInstance instance, Account account, LaunchOptions options, Job job, LaunchCallbacks callbacks)
    {
        // Stage indices run 0 to 4 out of 5, one per step of this method.
        job.Enter(T.Invoke("检查版本", "Checking instance"), 0, 5);
        // Precheck throws LauncherException, so a bad path, a broken instance or an invalid
        // offline name stops the launch before sign-in or any download.
        Precheck(instance, account);

        job.Enter(T.Invoke("登录", "Signing in"), 1, 5);
        var login = await AccountStore.Shared.Login(account);

        job.Enter(T.Invoke("准备 Java", "Preparing Java"), 2, 5);
        var java = await JavaManager.Select(instance, job);
        Log.log($"[Launch] Java：{java.Path}（{java.Version}，{java.Arch}）");

        job.Enter(T.Invoke("检查文件", "Verifying files"), 3, 5);
        // Files are completed for the selected Java's architecture, so the native libraries chosen
        // below match the JVM that will load them.
        await Installer.CompleteFiles(instance, job, 3, 7, java.Arch, true);

        job.Enter(T.Invoke("正在启动", "Launching"), 4, 5);
        // This is the last cancellation check: after it, natives are rewritten and the process may
        // start.
        job.Token.ThrowIfCancellationRequested();

        // The context carries the Java architecture, the demo flag and whether the window is not
        // fullscreen; it drives both library selection and rule evaluation in Collect.
        var ctx = new RuleContext(java.Arch, options.Demo, LauncherSettings.Shared.WindowModeSetting != WindowMode.Fullscreen);
        var libs = instance.Libraries(ctx);
        // Extraction runs after file completion so the native jars it opens are already on disk.
        ExtractNatives(instance, libs, java.Arch);
        var pathAliases = GamePathAliases.Prepare(instance);
        // Aliases are applied only after placeholders are filled, and the same aliases go to the
        // working directory, so paths in arguments and the cwd agree.
        var args = pathAliases.Apply(BuildArguments(instance, java, login, libs, ctx, options));
        var workingDirectory = pathAliases.Apply(instance.GameDir);
        // 启动日志必须脱敏（对实例日志窗口同样脱敏）
        Log.log("[Launch] 启动参数：" + Redact(string.Join(" ", args), login));

        // A non-null export path writes the script and returns null, without starting a process or
        // touching settings.
        switch (options.ExportScript)
        {
            case { } script:
                ExportScript(java, args, workingDirectory, script);
                return null;
            default:
                break;
        }

        // Only a real launch records the selected instance and the LastPlayed time.
        LauncherSettings.Shared.SelectedInstance = instance.Name;
        var setup = instance.Setup;
        setup.LastPlayed = DateTime.UtcNow;
        LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir);

        var game = Run(instance, java, args, login, callbacks, workingDirectory);
        game.Instance = instance;
        game.Java = java;
        // The stored command line has the access token masked, like the log line above.
        game.CommandLine = Redact(string.Join(" ", args), login);
        // Legacy logins keep no secret, matching Redact, which leaves legacy command lines
        // unmasked.
        if (login.UserType != "legacy")
            game.Secret = login.AccessToken;
        return game;
    }

    public static void AddPlayTime(GameProcess game, McInstance instance)
    {
        // A game that is still running is measured up to now. For example, started 10:00 and ended
        // 10:30 UTC gives 1800 seconds.
        var duration = (game.EndedAt ?? DateTime.UtcNow).Subtract(game.StartedAt).TotalSeconds;
        // A non-positive duration, or a deleted instance directory, adds nothing, so no setup file
        // is written into a missing folder.
        if (duration <= 0 || !Directory.Exists(instance.Dir))
        {
            return;
        }

        var setup = instance.Setup;
        setup.PlayTime = (setup.PlayTime ?? 0) + duration;
        LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir);
    }

    // MARK: - Precheck

    public static void Precheck(McInstance instance, Account account)
    {
        // A '!' anywhere in the instance directory aborts the launch with a bilingual message.
        if (instance.Dir.Contains('!'))
            throw new LauncherException(T.Invoke("游戏路径中不能包含 !（" + instance.Dir + "）", "The game path can't contain ! (" + instance.Dir + ")"));
        if (instance.Error is { } error)
            throw new LauncherException(T.Invoke("该版本存在问题：" + error, "This instance is broken: " + error));
        // ValidateOffline returns an error message or null; only offline accounts are checked.
        if (account.Kind == Account.AccountKind.Offline && AccountStore.ValidateOffline(account.Name) is { } usernameError)
            throw new LauncherException(usernameError);
    }

    // MARK: - Natives

    public static void ExtractNatives(McInstance instance, IReadOnlyList<McLibrary> libs, string? arch)
    {
        // The natives folder is wiped and rebuilt on every launch. A failed delete, such as when
        // the folder does not exist yet, is ignored.
        var dir = instance.NativesDir;
        try
        {
            Directory.Delete(dir, true);
        }
        catch
        {
        }

        Directory.CreateDirectory(dir);
        // Libraries are taken when they are marked as natives or when their native architecture
        // equals the Java architecture.
        foreach (var lib in libs.Where(l => l.IsNatives || l.NativeArch == arch))
        {
            // Missing jars are skipped silently rather than failing the launch.
            if (!File.Exists(lib.Path))
                continue;
            try
            {
                using var zip = ZipFile.OpenRead(lib.Path);
                foreach (var entry in zip.Entries)
                {
                    // Only file entries ending in .dll (any case) are extracted; directory entries
                    // end with '/'.
                    if (entry.FullName.EndsWith('/') || !entry.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Entries are flattened to their file name, so a later jar with the same DLL
                    // name overwrites an earlier one. Unreadable archives are swallowed by the
                    // catch below.
                    entry.ExtractToFile(Path.Combine(dir, Path.GetFileName(entry.FullName)), true);
                }
            }
            catch
            {
            }
        }
    }

    // MARK: - Performance flags

    /// <summary>该实例的内存分配（MB）；未设置时按物理内存与 Mod 数量估算。</summary>
    public static int MemoryMB(McInstance instance)
    {
        // A per-instance size wins, e.g. 2.5 GB gives 2560 MB.
        if (instance.Setup.MemoryGB is > 0)
            return (int)(instance.Setup.MemoryGB.Value * 1024);
        // With auto sizing off, the global fixed size is used.
        if (!LauncherSettings.Shared.MemoryAuto)
            return (int)(LauncherSettings.Shared.MemoryGB * 1024);
        // Physical memory is in bytes; the fallback value gives 8.0 here.
        double gb = TotalPhysicalBytes / 1024.0 / 1024.0 / 1024.0;
        double memoryGb;
        if (instance.IsModded)
        {
            int mods;
            try
            {
                // Every file in the mods folder is counted, whatever its extension. A missing
                // folder counts as zero.
                mods = Directory.GetFiles(Path.Combine(instance.GameDir, "mods")).Length;
            }
            catch
            {
                mods = 0;
            }

            // Modded instances get 3 GB plus 0.025 GB per mod, capped at 10 GB and at half of RAM.
            // 120 mods on 16 GB gives min(6, 10, 8) = 6 GB.
            memoryGb = Math.Min(Math.Min(3.0 + mods * 0.025, 10.0), gb * 0.5);
        }
        else
        {
            // Unmodded instances get a quarter of RAM clamped to 2–4 GB: 8 GB gives 2, 32 GB gives
            // 4.
            memoryGb = Math.Min(4.0, Math.Max(2.0, gb * 0.25));
        }

        // The cast binds before the multiply, so the size is truncated to whole GB first: 3.7
        // becomes 3, giving 3072 MB.
        return (int)Math.Max(1.0, memoryGb) * 1024;
    }

    internal static ulong TotalPhysicalBytes
    {
        get
        {
            try
            {
                // Query returns a tuple whose first item may be null; null or any exception falls
                // back to 8 GiB.
                if (MemoryStatus.Query().Item1 is { } status)
                    return status.UllTotalPhys;
            }
            catch
            {
            }

            return 8UL * 1024 * 1024 * 1024;
        }
    }

    /// <summary>接近 shell 风格的自定义参数空格拆分（保留双引号内空格）。</summary>
    public static List<string> Split(string s)
    {
        // Both ' and " open a quote that only the same character closes, and quote characters are
        // dropped. For example, -Da="x y" -Db gives [-Da=x y, -Db]. There is no escape character.
        var result = new List<string>();
        var current = "";
        char? quote = null;
        var started = false;
        foreach (var ch in s)
        {
            if (quote != null)
            {
                // Inside double quotes a single quote is kept literally, and vice versa.
                if (ch == quote)
                    quote = null;
                else
                    current += ch;
            }
            else if (ch is '"' or '\'')
            {
                quote = ch;
                // Marking the token as started lets an empty quoted pair "" produce an empty
                // argument.
                started = true;
            }
            else if (char.IsWhiteSpace(ch))
            {
                if (started || current.Length > 0)
                {
                    result.Add(current);
                    current = "";
                    started = false;
                }
            }
            else
            {
                current += ch;
            }
        }

        // An unterminated quote takes the rest of the string as one argument.
        if (started || current.Length > 0)
            result.Add(current);
        return result;
    }

    /// <summary>评估 version.json 参数列表中的规则，收集适用的字符串参数。</summary>
    static List<string> Collect(IReadOnlyList<Json> list, RuleContext ctx)
    {
        var result = new List<string>();
        foreach (var el in list)
        {
            // Plain string entries are always included.
            if (el.String is { } s)
            {
                result.Add(s);
                continue;
            }

            // Object entries without rules are included; entries whose rules fail are skipped.
            if (el["rules"].Exists && !ctx.Check(el["rules"]))
                continue;
            var v = el["value"];
            // The value may be one string or an array; non-string array items are dropped.
            if (v.String is { } s2)
                result.Add(s2);
            else
                result.AddRange(v.Array.Select(e2 => e2.String).OfType<string>());
        }

        return result;
    }

    /// <summary>性能 JVM 参数：内存、GC 与 CDS/AOT（用户自定义中已有的项不重复添加）。</summary>
    public static List<string> PerformanceArguments(
        JavaInfo java,
        int memoryMB,
        McInstance instance,
        IReadOnlyList<string> custom,
        string classpath = "",
        IReadOnlyList<string>? existing = null)
    {
        // existing holds the arguments already assembled (version JSON plus login). Only the
        // unsafe-memory-access, javaagent and module-path checks look at it.
        existing ??= [];
        var result = new List<string>();
        var s = LauncherSettings.Shared;
        // A user -Xmx suppresses both heap flags. -Xms is half the heap with a 512 MB floor: 4096
        // gives 2048, 800 gives 512.
        if (!custom.Any(a => a.StartsWith("-Xmx")))
        {
            result.Add($"-Xmx{memoryMB}m");
            if (!custom.Any(a => a.StartsWith("-Xms")))
                result.Add($"-Xms{Math.Max(512, memoryMB / 2)}m");
        }

        // Any user -XX:+Use…GC… flag suppresses the GC choice entirely.
        if (!custom.Any(a => a.Contains("GC") && a.StartsWith("-XX:+Use")))
        {
            // ZGC needs Java 21 or later; with an older Java the ZGC setting falls back to G1.
            // Generational mode is enabled explicitly only on 21 and 22.
            if (s.GcMode == GCMode.Zgc && java.Major >= 21)
            {
                result.Add("-XX:+UseZGC");
                if (java.Major <= 22)
                    result.Add("-XX:+ZGenerational");
            }
            else
            {
                // G1 uses 16 MB regions from 6144 MB of heap upward and 8 MB below; 6144 gives
                // 16M.
                result.AddRange([
                    "-XX:+UseG1GC",
                    "-XX:+UnlockExperimentalVMOptions",
                    "-XX:G1NewSizePercent=20",
                    "-XX:G1ReservePercent=20",
                    "-XX:MaxGCPauseMillis=50",
                    $"-XX:G1HeapRegionSize={(memoryMB >= 6144 ? 16 : 8)}M",
                    "-XX:+ParallelRefProcEnabled",
                ]);
            }
        }

        result.Add("-XX:-OmitStackTraceInFastThrow");
        // On Java 24 and later this flag is added unless the user or the version JSON already sets
        // it.
        if (java.Major >= 24 && !Enumerable.Any(custom.Concat(existing), a => a.StartsWith("--sun-misc-unsafe-memory-access")))
            result.Add("--sun-misc-unsafe-memory-access=allow");
        // Compact object headers are used directly on 25 and later; on 24 they also need the
        // experimental unlock.
        if (s.CompactHeaders && java.Major >= 25)
            result.Add("-XX:+UseCompactObjectHeaders");
        else if (s.CompactHeaders && java.Major == 24)
            result.AddRange(["-XX:+UnlockExperimentalVMOptions", "-XX:+UseCompactObjectHeaders"]);

        // 有 javaagent 时不使用 CDS/AOT。
        bool cdsIncompatible = Enumerable.Any(custom.Concat(existing), a => a.StartsWith("-javaagent:"));
        // See DynamicCdsSupported: only one Windows/Java 21 module-path case is excluded.
        bool dynCdsUnsupported = !DynamicCdsSupported(java.Major, custom.Concat(existing), classpath);
        // In that case only a log line is written, and the JVM keeps its default base archive.
        if (s.ClassDataSharing && java.HasBaseCDS && !cdsIncompatible && dynCdsUnsupported)
            Log.log("[Java] This Java 21 module path cannot create a dynamic CDS archive; using the default base archive.");
        if (s.ClassDataSharing && java.HasBaseCDS && !cdsIncompatible && !dynCdsUnsupported)
        {
            var kiln = Path.Combine(instance.Dir, ".kiln");
            try
            {
                Directory.CreateDirectory(kiln);
            }
            catch
            {
            }

            // On Java 25 and later without ZGC, an AOT cache is used. The hash covers the Java
            // path, version, classpath and the flags built so far, so changing any of them yields
            // a new file name (first 12 hex characters).
            if (java.Major >= 25 && !Enumerable.Contains(result, "-XX:+UseZGC"))
            {
                var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(java.Path + java.Version + classpath + string.Join(" ", result)))).ToLowerInvariant();
                var file = $"aot-{hex[..12]}.aot";
                var archive = Path.Combine(kiln, file);
                // An existing cache is loaded; otherwise the old aot-* files are deleted and the
                // JVM is told to write a new one at this path.
                if (File.Exists(archive))
                {
                    result.Add("-XX:AOTCache=" + archive);
                }
                else
                {
                    try
                    {
                        foreach (var stale in Directory.EnumerateFiles(kiln).Where(f => Path.GetFileName(f).StartsWith("aot-")))
                        {
                            try
                            {
                                File.Delete(stale);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    result.Add("-XX:AOTCacheOutput=" + archive);
                }
            }
            else if (java.Major >= 19)
            {
                var jsa = Path.Combine(kiln, $"cds-{java.Major}-{java.Arch}.jsa");
                result.AddRange(["-XX:+AutoCreateSharedArchive", "-XX:SharedArchiveFile=" + jsa]);
            }
        }

        return result;
    }

    internal static bool DynamicCdsSupported(int javaMajor, IEnumerable<string> arguments, string classpath)
    {
        // Returns false only on Windows with Java 21, a module path passed as -p, --module-path or
        // --module-path=…, and a classpath containing a space, '%' or a non-ASCII character.
        if (OperatingSystem.IsWindows() && javaMajor == 21 &&
            arguments.Any(argument =>
                argument is "-p" or "--module-path" ||
                argument.StartsWith("--module-path=", StringComparison.Ordinal)) &&
            (classpath.Contains(' ') || classpath.Contains('%') ||
             classpath.Any(character => character > 127)))
        {
            return false;
        }

        return true;
    }

    // MARK: - Full argument assembly

    /// <summary>实例原版格式的完整参数：jvm（性能 + 版本 JSON）+ mainClass + game。</summary>
    public static List<string> BuildArguments(
        McInstance instance,
        JavaInfo java,
        LoginResult login,
        IReadOnlyList<McLibrary> libs,
        RuleContext ctx,
        LaunchOptions options)
    {
        var json = instance.Json;
        var settings = LauncherSettings.Shared;
        var setup = instance.Setup;
        var depsDir = instance.Folder;
        var assetsDir = Path.Combine(depsDir, "assets");
        List<string> jvm = [];
        // Newer JSON supplies arguments.jvm. Older JSON lacks it, so a minimal library path and
        // classpath with placeholders is inserted.
        if (json["arguments"]["jvm"].Exists)
            jvm.AddRange(Collect(json["arguments"]["jvm"].Array, ctx));
        else
            jvm.AddRange(["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);

        // Instance JVM arguments replace the global ones when non-empty; the two are never merged.
        var customJvm = Split(string.IsNullOrEmpty(setup.JvmArgs) ? settings.JvmArgs : setup.JvmArgs!);
        // This classpath, which includes natives and missing files, only feeds the CDS hash and
        // check; ${classpath} is built separately below.
        var classpath = string.Join(";", libs.Select(l => l.Path));
        jvm.AddRange(PerformanceArguments(
            java,
            MemoryMB(instance),
            instance,
            customJvm,
            classpath: classpath,
            existing: jvm.Concat(login.JvmArgs).ToList()));
        jvm.AddRange([
            "-Dfml.ignoreInvalidMinecraftCertificates=true",
            "-Dfml.ignorePatchDiscrepancies=true",
            "-Dlog4j2.formatMsgNoLookups=true",
            "-Dorg.lwjgl.librarypath=${natives_directory}",
        ]);
        // The logging config is added only when the JSON gives both the argument and the file id
        // and that file exists under assets/log_configs.
        if (json["logging"]["client"]["argument"].String is { } logArg &&
            json["logging"]["client"]["file"]["id"].String is { } logFileName)
        {
            var logConfig = Path.Combine(assetsDir, "log_configs", logFileName);
            if (File.Exists(logConfig))
                jvm.Add(logArg.Replace("${path}", logConfig));
        }

        // 旧版 Forge Mod 的 jar 为 SHA-1 签名：用独立的安全设置文件放行，不改 JDK 全局配置。
        if (java.Major == 8 && instance.Loaders.Contains("Forge") &&
            LegacyJarSecurity() is { } securityFile)
        {
            jvm.Add("-Djava.security.properties=" + securityFile);
        }

        // Login and user arguments come last among the JVM arguments, after all generated flags.
        jvm.AddRange(login.JvmArgs);
        jvm.AddRange(customJvm);

        // Without mainClass there is nothing to run, so the launch fails with a bilingual message.
        if (json["mainClass"].String is not { } mainClass)
            throw new LauncherException(T.Invoke("版本 JSON 中缺少 mainClass", "mainClass is missing from the version JSON"));

        List<string> game = [];
        if (json["minecraftArguments"].String is { } mca && mca.Length > 0)
        {
            // Legacy minecraftArguments are split on single spaces. Size flags are added in
            // windowed mode unless the JSON already has --width.
            game.AddRange(mca.Split(' '));
            if (settings.WindowModeSetting != WindowMode.Fullscreen && !game.Contains("--width"))
                game.AddRange(["--width", "${resolution_width}", "--height", "${resolution_height}"]);
        }

        // Both the legacy and the modern forms may contribute game arguments.
        if (json["arguments"]["game"].Exists)
            game.AddRange(Collect(json["arguments"]["game"].Array, ctx));

        var customInfo = string.IsNullOrEmpty(setup.CustomInfo) ? settings.CustomInfo : setup.CustomInfo;
        if (customInfo.Length == 0)
        {
            // With no custom info, --versionType and the value after it are removed; the bounds
            // check covers a trailing flag.
            int idx = game.IndexOf("--versionType");
            if (idx >= 0)
            {
                game.RemoveAt(idx);
                if (idx < game.Count)
                    game.RemoveAt(idx);
            }
        }

        // 全屏模式追加 --fullscreen
        if (settings.WindowModeSetting == WindowMode.Fullscreen)
            game.Add("--fullscreen");
        if (options.Demo && !game.Contains("--demo"))
            game.Add("--demo");
        // A world takes priority and clears the server. Otherwise the option's server wins over
        // the instance's saved server.
        var ip = options.World != null ? "" : options.ServerIp ?? setup.ServerEnter ?? "";
        // Without quick-play support, a requested world is not passed at all.
        if (options.World is { } world && instance.SupportsQuickPlay)
            game.AddRange(["--quickPlaySingleplayer", world]);
        if (ip.Length > 0)
        {
            if (instance.SupportsQuickPlay)
            {
                game.AddRange(["--quickPlayMultiplayer", ip]);
            }
            else
            {
                // Older versions get host and port split on ':', defaulting to 25565; host:25570
                // gives --server host --port 25570.
                var parts = ip.Split(':');
                game.AddRange(["--server", parts[0], "--port", parts.Length > 1 ? parts[1] : "25565"]);
            }
        }
        // User game arguments come last, replacing the global ones when the instance has its own.
        game.AddRange(Split(string.IsNullOrEmpty(setup.GameArgs) ? settings.GameArgs : setup.GameArgs!));

        // The real classpath excludes natives and files that don't exist, and puts the client jar
        // last.
        var classpathParts = libs
            .Where(l => !l.IsNatives && File.Exists(l.Path))
            .Select(l => l.Path)
            .ToList();
        var clientJar = instance.ClientJar;
        if (File.Exists(clientJar))
            classpathParts.Add(clientJar);

        // A custom size is clamped to at least 100×100; other modes use 854×480.
        var (width, height) = settings.WindowModeSetting == WindowMode.Custom
            ? (Math.Max(100, settings.WindowWidth), Math.Max(100, settings.WindowHeight))
            : (854, 480);
        var replace = new Dictionary<string, string>
        {
            ["${classpath_separator}"] = ";",
            ["${natives_directory}"] = instance.NativesDir,
            ["${library_directory}"] = Path.Combine(depsDir, "libraries"),
            ["${libraries_directory}"] = Path.Combine(depsDir, "libraries"),
            ["${launcher_name}"] = "Kiln",
            ["${launcher_version}"] = AppInfo.Version,
            ["${version_name}"] = instance.Name,
            ["${game_directory}"] = instance.GameDir,
            ["${assets_root}"] = assetsDir,
            ["${game_assets}"] = Path.Combine(assetsDir, "virtual", instance.AssetIndexId),
            ["${assets_index_name}"] = instance.AssetIndexId,
            ["${user_properties}"] = "{}",
            ["${auth_player_name}"] = login.Name,
            ["${auth_uuid}"] = login.Uuid,
            ["${auth_access_token}"] = login.AccessToken,
            ["${access_token}"] = login.AccessToken,
            ["${auth_session}"] = login.AccessToken,
            ["${auth_xuid}"] = login.Xuid,
            ["${clientid}"] = "",
            ["${user_type}"] = login.UserType,
            ["${version_type}"] = customInfo.Length == 0 ? "Kiln" : customInfo,
            ["${resolution_width}"] = width.ToString(),
            ["${resolution_height}"] = height.ToString(),
            ["${primary_jar}"] = clientJar,
            ["${classpath}"] = string.Join(";", classpathParts),
        };

        // Arguments without "${" pass through unchanged, and unknown placeholders are left as they
        // are.
        string Fill(string a)
        {
            if (!a.Contains("${"))
                return a;
            var filled = a;
            foreach (var (key, value) in replace)
                if (filled.Contains(key))
                    filled = filled.Replace(key, value);
            return filled;
        }

        // The final order is JVM arguments, then the main class, then the game arguments.
        var result = jvm.Select(Fill).ToList();
        result.Add(mainClass);
        result.AddRange(game.Select(Fill));
        return result;
    }

    /// <summary>旧版 Forge Mod 的 jar 为 SHA-1 签名，而 JDK 8 的较新版本默认禁用 SHA-1。
    /// 写出独立的安全设置文件传给 JVM：用文件覆盖 <c>jdk.jar.disabledAlgorithms</c>，
    /// 不改 JDK 全局配置。</summary>
    static string? LegacyJarSecurity()
    {
        // The file lives in the support folder and is rewritten only when its content differs.
        var file = Path.Combine(Paths.Support, "legacy-jar.security");
        const string properties =
            "# Kiln：旧版 Forge Mod 的 jar 签名（SHA-1）\n" +
            "jdk.jar.disabledAlgorithms=MD2, MD5, RSA keySize < 1024, DSA keySize < 1024, include jdk.disabled.namedCurves\n";
        try
        {
            if (File.ReadAllText(file) != properties)
                File.WriteAllText(file, properties);
            return file;
        }
        catch
        {
            // Reading fails when the file is missing, so the catch writes it; null is returned
            // only if that write also fails.
            try
            {
                File.WriteAllText(file, properties);
                return file;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>日志与错误报告中隐藏启动令牌。</summary>
    public static string Redact(string s, LoginResult login) =>
        login.UserType == "legacy" ? s : s.Replace(login.AccessToken, "********");

    /// <summary>将启动命令导出为可执行的 .bat。</summary>
    public static void ExportScript(JavaInfo java, IReadOnlyList<string> args, string cwd, string path)
    {
        // Each argument is wrapped in double quotes, with inner quotes doubled for cmd.
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var content =
            "@echo off\r\nrem Generated by Kiln\r\n" +
            "cd /d " + Q(cwd) + "\r\n" +
            Q(java.Path) + " " + string.Join(" ", args.Select(Q)) + "\r\n";
        // The script uses CRLF lines and is written as UTF-8 without a BOM. cd /d also switches
        // the drive.
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }

    public static GameProcess Run(
        McInstance instance,
        JavaInfo java,
        IReadOnlyList<string> args,
        LoginResult login,
        LaunchCallbacks callbacks,
        string? workingDirectory = null) =>
        GameProcessFactory(instance, java, args, login, callbacks, workingDirectory);

    static GameProcess GameProcessFactory(
        McInstance instance,
        JavaInfo java,
        IReadOnlyList<string> args,
        LoginResult login,
        LaunchCallbacks callbacks,
        string? workingDirectory)
    {
        var game = new GameProcess(instance.Name)
        {
            Instance = instance,
            Java = java,
            Secret = login.UserType == "legacy" ? null : login.AccessToken,
        };
        // Output is redirected and no shell is used, so ArgumentList passes each argument without
        // manual quoting.
        var psi = new ProcessStartInfo
        {
            FileName = java.Path,
            WorkingDirectory = workingDirectory ?? instance.GameDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        try
        {
            Directory.CreateDirectory(instance.GameDir);
        }
        catch
        {
        }

        // The log name combines a UTC timestamp with the game id, so launches in the same second
        // don't collide.
        var logPath = Path.Combine(Paths.Logs, $"Launch-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{game.Id:N}.log");
        try
        {
            File.WriteAllText(logPath, ""); // 先建空文件，日志窗口立刻可 tail
        }
        catch
        {
        }

        game.LogFilePath = logPath;
        var redactToken = login.UserType == "legacy" ? null : login.AccessToken;
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // FileMode.Create truncates the empty file made above, and FileShare.Read lets the log
        // window read it while it is written.
        var logWriter = TryOpenWrite(logPath);
        // The gate keeps writes from the stdout and stderr handlers from overlapping with the
        // disposal in the exit handler.
        object logGate = new();

        // Each line is masked, written and flushed at once, so a reader sees output live. Write
        // failures are ignored, and the in-memory copy still gets the text.
        void Append(string text)
        {
            if (redactToken is { } t)
                text = text.Replace(t, "********");
            lock (logGate)
            {
                try
                {
                    logWriter?.Write(Encoding.UTF8.GetBytes(text));
                    logWriter?.Flush();
                }
                catch
                {
                }
            }

            game.Append(text);
        }

        p.OutputDataReceived += (_, e) =>
        {
            // Null data marks the end of the stream and is skipped.
            if (e.Data is { } d) Append(d + "\n");
        };
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is { } d) Append(d + "\n");
        };
        game.Process = p;
        p.Exited += (_, _) =>
        {
            // The untimed WaitForExit also waits for the redirected streams to finish, so late
            // output is written before the log is closed.
            try { p.WaitForExit(); } catch { }
            lock (logGate)
            {
                try { logWriter?.Dispose(); }
                catch { }
            }

            var code = p.ExitCode;
            game.ExitCode = code;
            game.EndedAt = DateTime.UtcNow;
            // A non-zero exit counts as a crash unless the game was killed on purpose.
            game.State = code != 0 && !game.Killed ? GameProcess.GameState.Crashed : GameProcess.GameState.Exited;
            Log.log($"[Launch] 游戏已退出，返回值 {code}");
            AddPlayTime(game, instance);
            callbacks.OnExit(game);
        };

        // If the start fails, the writer and process are disposed and the exception is rethrown;
        // the empty log file is left behind.
        try
        {
            p.Start();
        }
        catch
        {
            logWriter?.Dispose();
            p.Dispose();
            throw;
        }

        // Async reads can only begin after Start.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Every 200 ms the task checks for a main window while the game runs, reports it once via
        // WindowReady, then stops. Handle errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                while (game.State == GameProcess.GameState.Running && !p.HasExited)
                {
                    p.Refresh();
                    if (p.MainWindowHandle != 0 && !p.HasExited)
                    {
                        game.WindowReady(callbacks.OnWindow);
                        return;
                    }

                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                Log.log("[Launch] Window detection: " + e.Message);
            }
        });
        return game;
    }

    static FileStream? TryOpenWrite(string path)
    {
        try
        {
            // Returns null on failure, so file logging is skipped while output still reaches the
            // GameProcess.
            return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        catch
        {
            return null;
        }
    }
}
