/*
 * Models one folder under versions: the constructor parses its name.json into Raw, then Reload
 * follows inheritsFrom links and folds each parent into Json through Merge. Nearly every other
 * member is computed on each access from Json or Raw. Loaders come from library names, loader
 * versions from game arguments or library coordinates, and Kind feeds the default icon and the
 * isolation default. Libraries turns the merged library list into download entries for a given
 * RuleContext. Equality and hashing both use Dir with case ignored, so instances for the same
 * folder match in sets and dictionaries.
 */
using System.IO;

namespace Kiln.Core;

public sealed class McInstance : IEquatable<McInstance> {
    /// <summary>
    /// Holds the file exactly as parsed, with no parent data merged in; it is Json.Null when the
    /// file could not be read or parsed.
    /// </summary>
    public readonly Json Raw;
    public Json Json { get; private set; } = Json.Null;
    public IReadOnlyList<string> Parents { get; private set; } = [];
    public string Name { get; }
    public string Folder { get; }
    public string Dir { get; }
    public string? Error { get; private set; }
    /// <summary>
    /// Compares Dir with case ignored, consistent with GetHashCode, so two paths differing only in
    /// letter case count as one instance.
    /// </summary>
    public bool Equals(McInstance? other) => other != null && string.Equals(Dir, other.Dir, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object? obj) => obj is McInstance other && Equals(other);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Dir);

    public McInstance(string folder, string name) {
        Folder = folder;
        Name = name;
        Dir = Path.Combine(folder, "versions", name);
        string path = Path.Combine(Dir, name + ".json");
        Json raw;
        // On any read or parse failure Raw becomes Json.Null and Error is set; Reload then returns
        // at once, so Json stays Json.Null and Kind reports Error.
        try { raw = Json.Parse(File.ReadAllBytes(path)); }
        catch { raw = Json.Null; Error = T.Invoke("缺少版本 JSON 文件", "Missing version JSON"); }
        Raw = raw;
        Reload();
    }

    /// <summary>
    /// Rebuilds Json from Raw. For A inheriting B and B inheriting C, the first pass merges A with
    /// B and the second merges that result with C, giving Parents [B, C]. The next parent name is
    /// read from root, the last raw parent, rather than from the merged result.
    /// </summary>
    public void Reload() {
        if (!Raw.Exists) return;
        Error = null;
        var chain = new List<string>();
        Json self = Raw;
        Json root = Raw;
        // Stops when inheritsFrom is absent or empty, or after 8 parents, so a cycle such as A to
        // B to A cannot loop forever.
        for (int d = 0; root["inheritsFrom"].String is { Length: > 0 } parent && d < 8; d++) {
            chain.Add(parent);
            string p = Path.Combine(Folder, "versions", parent, parent + ".json");
            Json parentJson;
            // When a parent cannot be read, the chain keeps its name as the last entry and Json
            // keeps only what was merged so far; Error stays null, and MissingParent reports that
            // name.
            try { parentJson = Json.Parse(File.ReadAllBytes(p)); }
            catch { Parents = chain; Json = self; return; }
            self = Merge(self, parentJson);
            root = parentJson;
        }
        Parents = chain;
        Json = self;
    }

    /// <summary>
    /// Only the last chain entry is checked, because Reload stops at the first parent it cannot
    /// read, which makes that the failing one.
    /// </summary>
    public string? MissingParent =>
        Parents.Count > 0 && Parents[^1] is { } top && !File.Exists(Path.Combine(Folder, "versions", top, top + ".json")) ? top : null;

    // Child values override parent ones; libraries and argument lists are concatenated
    public static Json Merge(Json child, Json parent) {
        // Starts from a copy of the parent so every key the child lacks is inherited. Libraries
        // put the child first, so child [x] and parent [y] give [x, y].
        var out_ = new Dictionary<string, Json>(parent.Object);
        foreach ((var key, var val) in child.Object) {
            if (key == "libraries") {
                var libs = new List<Json>(val.Array);
                libs.AddRange(parent["libraries"].Array);
                out_[key] = Json.From(libs);
            } else if (key == "arguments") {
                var parentArgs = parent["arguments"];
                // Each argument list the child names becomes the parent's list followed by the
                // child's, so game [a] in the parent plus [b] in the child gives [a, b]; lists
                // found only in the parent are kept unchanged.
                var args = new Dictionary<string, Json>(parentArgs.Object);
                foreach ((var listName, var childList) in val.Object) {
                    var list = new List<Json>(args.TryGetValue(listName, out var ev) ? ev.Array : Array.Empty<Json>());
                    list.AddRange(childList.Array);
                    args[listName] = Json.From(list);
                }
                out_[key] = Json.From(args);
            } else if (key != "inheritsFrom") {
                out_[key] = val;
            }
        }
        // The result carries the parent's own link, or no link once the parent is the root.
        if (parent["inheritsFrom"].Exists) out_["inheritsFrom"] = parent["inheritsFrom"];
        else out_.Remove("inheritsFrom");
        // The id always comes from the child, so the merged document keeps the child's identity.
        out_["id"] = child["id"];
        return Json.From(out_);
    }

    /// <summary>
    /// Falls back from releaseTime to time, then to UnixEpoch when neither parses, which places
    /// such instances last in the scanner's newest-first order.
    /// </summary>
    public DateTime ReleaseTime => VersionManifest.ParseDate(Json["releaseTime"].String ?? Json["time"].String ?? "") ?? DateTime.UnixEpoch;
    public string Type => Json["type"].String ?? "release";

    /// <summary>
    /// An instance with no parseable time gets the epoch and therefore reports false.
    /// </summary>
    public bool SupportsQuickPlay => ReleaseTime > new DateTime(2023, 4, 4, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Reads Raw, so inherited fields are ignored. The order is clientVersion, then the last parent
    /// in the chain, then jar, then the version of a patches entry whose id is game, then the raw
    /// id, then the folder name.
    /// </summary>
    public string VanillaVersion {
        get {
            if (Raw["clientVersion"].String is { Length: > 0 } cv) return cv;
            if (Parents.Count > 0) return Parents[^1];
            if (Raw["jar"].String is { Length: > 0 } jar) return jar;
            foreach (var p in Raw["patches"].Array)
                if (p["id"].String == "game" && p["version"].String is { } v) return v;
            return Raw["id"].String ?? Name;
        }
    }

    /// <summary>
    /// Entries without a name become an empty string, so every prefix test on them fails.
    /// </summary>
    IReadOnlyList<string> LibraryNames => Json["libraries"].Array.Select(l => l["name"].String ?? "").ToList();

    /// <summary>
    /// Each loader is tested on its own, so an instance can list several. Forge is reported only
    /// when no net.neoforged library exists, so a NeoForge instance is not also listed as Forge.
    /// The OptiFine test lower-cases the name, so it ignores case.
    /// </summary>
    public IReadOnlyList<string> Loaders {
        get {
            var l = new List<string>();
            var names = LibraryNames;
            if (names.Any(n => n.StartsWith("net.fabricmc:fabric-loader:", StringComparison.Ordinal))) l.Add("Fabric");
            if (names.Any(n => n.StartsWith("org.quiltmc:quilt-loader:", StringComparison.Ordinal))) l.Add("Quilt");
            if (names.Any(n => n.StartsWith("net.neoforged", StringComparison.Ordinal))) l.Add("NeoForge");
            else if (names.Any(n => n.StartsWith("net.minecraftforge:forge:", StringComparison.Ordinal)
                                 || n.StartsWith("net.minecraftforge:fmlloader:", StringComparison.Ordinal)
                                 || n.StartsWith("net.minecraftforge:minecraftforge:", StringComparison.Ordinal))) l.Add("Forge");
            if (names.Any(n => n.ToLowerInvariant().StartsWith("optifine:optifine"))) l.Add("OptiFine");
            if (names.Any(n => n.StartsWith("com.mumfrey:liteloader:", StringComparison.Ordinal))) l.Add("LiteLoader");
            return l;
        }
    }

    /// <summary>
    /// Fabric and Quilt return the rest of the coordinate, so net.fabricmc:fabric-loader:0.15.0
    /// gives 0.15.0. Forge and NeoForge try the value after the game-argument flag first and fall
    /// back to a library coordinate. Any other loader name returns null.
    /// </summary>
    public string? LoaderVersion(string loader) {
        if (loader is "Fabric" or "Quilt") {
            string prefix = loader == "Fabric" ? "net.fabricmc:fabric-loader:" : "org.quiltmc:quilt-loader:";
            foreach (var n in LibraryNames)
                if (n.StartsWith(prefix, StringComparison.Ordinal)) return n[prefix.Length..];
            return null;
        }
        if (loader is "Forge" or "NeoForge") {
            string flag = loader == "Forge" ? "--fml.forgeVersion" : "--fml.neoForgeVersion";
            // Non-string argument entries such as rule objects are dropped, so IndexOf sees only
            // plain strings.
            var game = Json["arguments"]["game"].Array.Select(a => a.String).Where(s => s != null).ToList();
            int i = game.IndexOf(flag);
            if (i >= 0 && i + 1 < game.Count) return game[i + 1];
            // A NeoForge instance that carries only --fml.forgeVersion still yields the value
            // after that flag.
            if (loader == "NeoForge" && (i = game.IndexOf("--fml.forgeVersion")) >= 0 && i + 1 < game.Count) return game[i + 1];
            string[] libs = loader == "Forge" ? ["net.minecraftforge:forge:"] : ["net.neoforged:neoforge:", "net.neoforged:forge:"];
            var name = LibraryNames.FirstOrDefault(n => libs.Any(l => n.StartsWith(l, StringComparison.Ordinal)));
            // Finds which candidate prefix matched name, so the right number of characters is cut
            // off.
            var prefix = libs.FirstOrDefault(l => name != null && name.StartsWith(l, StringComparison.Ordinal));
            if (name == null || prefix == null) return null;
            // Example: forge:1.20.1-47.2.0 with vanilla 1.20.1 leaves 1.20.1-47.2.0; the first
            // colon part keeps it whole, and stripping the leading 1.20.1- leaves 47.2.0. A
            // trailing -1.20.1 is removed the same way.
            var v = name[prefix.Length..].Split(':')[0];
            string vanilla = VanillaVersion;
            if (v.StartsWith(vanilla + "-")) v = v[(vanilla.Length + 1)..];
            if (v.EndsWith("-" + vanilla)) v = v[..^(vanilla.Length + 1)];
            return v;
        }
        return null;
    }

    /// <summary>
    /// OptiFine on its own does not make an instance modded.
    /// </summary>
    public bool IsModded => Loaders.Any(l => l != "OptiFine");

    public enum Category { Modded, Release, Snapshot, Old, AprilFool, Error }
    /// <summary>
    /// Unreadable JSON gives Error. Otherwise modded beats April Fools, which beats the type field;
    /// snapshot and pending map to Snapshot, and any unknown type maps to Old. An instance whose
    /// parent is missing still has Json, so it does not count as Error.
    /// </summary>
    public Category Kind => Error == null && Json.Exists
        ? (IsModded ? Category.Modded
            : McVersionKinds.IsAprilFool(VanillaVersion) ? Category.AprilFool
            : Type switch { "release" => Category.Release, "snapshot" or "pending" => Category.Snapshot, _ => Category.Old })
        : Category.Error;

    /// <summary>
    /// A non-empty per-instance icon setting overrides the derived one.
    /// </summary>
    public string Icon => Setup.Icon is { Length: > 0 } s ? s : DefaultIcon;
    /// <summary>
    /// Checks loaders in a fixed order, so an instance with NeoForge and OptiFine gets the NeoForge
    /// icon; Quilt shares the Fabric icon.
    /// </summary>
    public string DefaultIcon {
        get {
            if (Kind == Category.Error) return "RedstoneBlock";
            var ls = Loaders;
            if (ls.Contains("NeoForge")) return "NeoForge";
            if (ls.Contains("Fabric") || ls.Contains("Quilt")) return "Fabric";
            if (ls.Contains("Forge")) return "Anvil";
            if (ls.Contains("OptiFine")) return "GrassPath";
            return Kind switch { Category.Snapshot => "CommandBlock", Category.Old => "CobbleStone", Category.AprilFool => "GoldBlock", _ => "Grass" };
        }
    }

    // Vanilla name + loader + version + release category
    public string Description {
        // Lists each loader with its version when one is found, for example 1.20.1, Fabric 0.15.0.
        // A category label is added only when there is no loader entry after the vanilla version.
        get {
            if (Error != null) return Error;
            var parts = new List<string> { VanillaVersion };
            foreach (var l in Loaders) { var v = LoaderVersion(l); parts.Add(v != null ? l + " " + v : l); }
            if (parts.Count == 1) parts.Add(Kind switch {
                Category.Release => T.Invoke("正式版", "Release"),
                Category.Snapshot => T.Invoke("快照", "Snapshot"),
                Category.Old => T.Invoke("远古版", "Old Alpha/Beta"),
                Category.AprilFool => T.Invoke("愚人节版", "April Fools"),
                _ => ""
            });
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Defaults to Java 8 and the jre-legacy component when javaVersion is absent.
    /// </summary>
    public int JavaMajor => (int)(Json["javaVersion"]["majorVersion"].Int ?? 8);
    public string JavaComponent => Json["javaVersion"]["component"].String ?? "jre-legacy";
    public LauncherSettings.InstanceSetup Setup => LauncherSettings.Shared.InstanceSetupOf(Dir);

    /// <summary>
    /// Returns null for null or anything under one second. Seconds are cut down to whole minutes,
    /// so 5400 seconds is 90 minutes: compact gives 1.5 h (one decimal below 100 hours, whole hours
    /// above), and full gives 1 h 30 min.
    /// </summary>
    public static string? FormatPlayTime(double? seconds, bool compact = false) {
        if (seconds is null or < 1) return null;
        int minutes = (int)(seconds.Value / 60);
        if (minutes < 1) return T.Invoke("不到 1 分钟", "< 1 min");
        if (minutes < 60) return T.Invoke($"{minutes} 分钟", $"{minutes} min");
        double hours = minutes / 60.0;
        if (compact) {
            string h = hours < 100 ? hours.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : ((int)hours).ToString();
            return T.Invoke(h + " 小时", h + " h");
        }
        int hh = minutes / 60, mm = minutes % 60;
        return mm == 0 ? T.Invoke($"{hh} 小时", $"{hh} h") : T.Invoke($"{hh} 小时 {mm} 分钟", $"{hh} h {mm} min");
    }

    /// <summary>
    /// An explicit per-instance setting wins. Otherwise any mods, saves, resourcepacks or
    /// options.txt inside Dir marks the instance isolated. Failing both, the global mode decides:
    /// the default isolates modded, snapshot, old and April Fools instances, but not errored ones.
    /// </summary>
    public bool Isolated {
        get {
            if (Setup.Isolation is { } b) return b;
            foreach (var marker in new[] { "mods", "saves", "resourcepacks", "options.txt" }) {
                string markerPath = Path.Combine(Dir, marker);
                if (File.Exists(markerPath) || Directory.Exists(markerPath)) return true;
            }
            return LauncherSettings.Shared.Isolation switch {
                IsolationMode.None => false, IsolationMode.All => true, _ => IsModded || Kind == Category.Snapshot
                    || Kind == Category.Old || Kind == Category.AprilFool
            };
        }
    }

    public string GameDir => Isolated ? Dir : Folder;
    /// <summary>
    /// Falls back from the instance's own jar to the jar named in Raw, then to the jar of the last
    /// parent. If there is none, it returns the instance's own path even when that file does not
    /// exist.
    /// </summary>
    public string ClientJar {
        get {
            string own = Path.Combine(Dir, Name + ".jar");
            if (File.Exists(own)) return own;
            if (Raw["jar"].String is { Length: > 0 } jar) return Path.Combine(Folder, "versions", jar, jar + ".jar");
            return Parents.Count > 0 ? Path.Combine(Folder, "versions", Parents[^1], Parents[^1] + ".jar") : own;
        }
    }

    public string NativesDir => Path.Combine(Dir, Name + "-natives");

    /// <summary>
    /// Keeps the first entry for each key, and Merge puts child libraries before parent ones, so a
    /// child entry hides a parent entry with the same key. Entries whose rules fail ctx.Check are
    /// skipped.
    /// </summary>
    public IReadOnlyList<McLibrary> Libraries(RuleContext ctx) {
        var result = new List<McLibrary>();
        var seen = new HashSet<string>();
        string libDir = Path.Combine(Folder, "libraries");

        void AddOnce(McLibrary lib, string key) { if (seen.Add(key)) result.Add(lib); }

        // A URL is built from the library's url, or a default base, plus the path only when the
        // library has no downloads block. A natives-windows artifact is classed as arm64, x86 or
        // x86_64 by its suffix and dropped unless that matches ctx.Arch.
        McLibrary? make(string name, Json art, Json lib) {
            string? path = art["path"].String ?? Maven.Path(name, null);
            if (path == null) return null;
            string? url = art["url"].String;
            if (url == null && !lib["downloads"].Exists) {
                string fallback = lib["url"].String ?? "https://libraries.minecraft.net/";
                url = (fallback.EndsWith('/') ? fallback : fallback + "/") + path;
            }
            string? arch = null;
            if (name.Contains(":natives-windows")) {
                arch = name.EndsWith("arm64") ? "arm64" : name.EndsWith("-x86") ? "x86" : "x86_64";
                if (arch != ctx.Arch) return null;
            }
            return new McLibrary {
                Name = name, Path = Path.Combine(libDir, path), Url = url,
                Sha1 = art["sha1"].String, Size = art["size"].Double is { } d ? (long)d : null, IsNatives = false, NativeArch = arch
            };
        }

        foreach (var lib in Json["libraries"].Array) {
            if (lib["name"].String is not { } name) continue;
            if (lib["rules"].Exists && !ctx.Check(lib["rules"])) continue;
            // A library with a natives block adds its main artifact and the Windows classifier
            // artifact. The classifier's arch placeholder becomes 32 for x86 and 64 otherwise, and
            // adding the classifier to the key keeps the two from colliding.
            if (lib["natives"].Exists) {
                if (lib["downloads"]["artifact"].Exists && make(name, lib["downloads"]["artifact"], lib) is { } main) AddOnce(main, Maven.Key(name));
                if (lib["natives"]["windows"].String is { } rawClassifier) {
                    string classifier = rawClassifier.Replace("${arch}", ctx.Arch == "x86" ? "32" : "64");
                    var info = lib["downloads"]["classifiers"][classifier];
                    string path = info["path"].String ?? Maven.Path(name, classifier) ?? "";
                    string fallback = lib["url"].String ?? "https://libraries.minecraft.net/";
                    var nat = new McLibrary {
                        Name = name, Path = Path.Combine(libDir, path),
                        Url = info["url"].String ?? ((fallback.EndsWith('/') ? fallback : fallback + "/") + path),
                        Sha1 = info["sha1"].String, Size = info["size"].Double is { } d ? (long)d : null,
                        IsNatives = true, NativeArch = null,
                        Exclude = lib["extract"]["exclude"].Array.Select(e => e.String ?? "").Where(s => s.Length > 0).ToList()
                    };
                    AddOnce(nat, Maven.Key(name) + ":" + classifier);
                }
                // Stops natives entries from being added a second time as plain artifacts.
                continue;
            }
            if (make(name, lib["downloads"]["artifact"], lib) is { } lb) AddOnce(lb, Maven.Key(name));
        }
        return result;
    }

    public string? LwjglVersion {
        get {
            // Takes the third coordinate part of the first LWJGL core library under either group
            // name.
            foreach (var name in LibraryNames)
                if (name.StartsWith("org.lwjgl:lwjgl:", StringComparison.Ordinal)
                    || name.StartsWith("org.lwjgl.lwjgl:lwjgl:", StringComparison.Ordinal)) {
                    var parts = name.Split(':');
                    if (parts.Length >= 3) return parts[2];
                }
            return null;
        }
    }
    /// <summary>
    /// Reports false when no LWJGL library is found.
    /// </summary>
    public bool IsLwjgl2 => LwjglVersion?.StartsWith("2.") ?? false;

    public bool NeedsNatives => Json["libraries"].Array.Any(l => l["natives"].Exists || (l["name"].String ?? "").Contains("natives-windows"));

    /// <summary>
    /// Prefers the assetIndex id, then assets, then legacy.
    /// </summary>
    public string AssetIndexId => Json["assetIndex"]["id"].String ?? Json["assets"].String ?? "legacy";

    public string PreferredArch => ArchInfo.Native;
}
