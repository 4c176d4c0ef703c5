using System.IO.Compression;
using Kiln.Core;
using Windows.Graphics.Imaging;
using WinRT;

namespace Kiln.App.DotScene;

/// <summary>Per-instance block textures, decoded from the client jar.
///
/// Minecraft recolours grass tops, foliage and water at render time, so the
/// jar's own PNGs come out flat grey — we apply the same tints the world itself
/// uses.  Anything missing just keeps the hand-drawn palette, so a pack can swap
/// textures in without breaking the picture.</summary>
public sealed class BlockTextures
{
    public static readonly BlockTextures Shared = new();

    /// <summary>Fires once the textures have been (re)decoded — the dot-scene
    /// must drop its cached still and redraw.</summary>
    public event Action? Changed;

    private readonly Dictionary<string, Faces> _faces = [];
    private readonly HashSet<string> _missing        = [];
    private readonly object _gate = new();
    private List<string> _jars = [];

    public sealed class Faces(
        byte[] top, int topW, int topH,
        byte[] left, int leftW, int leftH,
        byte[] right, int rightW, int rightH)
    {
        public readonly byte[] Top = top;   public readonly int TopW = topW;     public readonly int TopH = topH;
        public readonly byte[] Left = left; public readonly int LeftW = leftW;   public readonly int LeftH = leftH;
        public readonly byte[] Right = right; public readonly int RightW = rightW; public readonly int RightH = rightH;
    }

    public bool HasTextures { get { lock (_gate) return _faces.Count > 0; } }

    // ───────────── palette sources ─────────────

    public static readonly string[] Picker =
    [
        "Grass",
        "block:dirt", "block:podzol", "block:mycelium",
        "block:stone", "block:cobblestone", "block:mossy_cobblestone", "block:deepslate",
        "block:sand", "block:gravel",
        "block:oak_log", "block:birch_log", "block:cherry_log",
        "block:oak_planks", "block:cherry_planks", "block:bricks", "block:stone_bricks",
        "block:moss_block", "block:snow", "block:ice", "block:packed_ice",
        "block:crafting_table", "block:furnace", "block:bookshelf", "block:jukebox",
        "block:note_block", "block:barrel", "block:tnt", "block:pumpkin",
        "block:melon", "block:hay_block", "block:honey_block", "block:slime_block",
        "block:glowstone", "block:sea_lantern", "block:amethyst_block",
        "block:iron_block", "block:gold_block", "block:diamond_block",
        "block:emerald_block", "block:lapis_block", "block:redstone_block",
        "block:copper_block", "block:netherite_block",
        "block:diamond_ore", "block:ancient_debris",
        "block:obsidian", "block:crying_obsidian",
        "block:netherrack", "block:soul_sand", "block:end_stone", "block:purpur_block",
        "block:prismarine", "block:sculk",
        // loader logos — the smithing table doubles as the mod anvil, command
        // block / anvil / loom read as unmistakable banners
        "block:command_block", "block:anvil", "block:smithing_table", "block:loom",
    ];

    // top / left (front) / right textures for every special kind plus the
    // loader-logo block origins (furnace for Kiln, smithing table for NeoForge,
    // loom for Fabric, purple wool for Quilt); any other block:<id> icon falls
    // back to textures/block/<id>.png candidates.
    // tint, when present, is multiplied into the TOP face: grass_block_top is
    // grey in the jar and only turned green by the game at render time.
    private static readonly Dictionary<string, (string[] Top, string[] Left, string[] Right, uint? Tint)> Specs = new()
    {
        // grass_block_top is pure white; the true plains-biome tint is 0x91BD59
        ["Grass"]        = (["grass_block_top"], ["grass_block_side"],  ["grass_block_side"],  0x91BD59u),
        ["CommandBlock"] = (["command_block_side"], ["command_block_front"], ["command_block_side"], null),
        ["CobbleStone"]  = (["cobblestone"],    ["cobblestone"],        ["cobblestone"],        null),
        ["GoldBlock"]    = (["gold_block"],     ["gold_block"],         ["gold_block"],         null),
        ["Anvil"]        = (["anvil_top"],      ["anvil"],              ["anvil"],              null),
        ["NeoForge"]     = (["smithing_table_top"],   ["smithing_table_front"],   ["smithing_table_side"], null),
        ["Fabric"]       = (["loom_top"],       ["loom_front"],         ["loom_side"],          null),
        ["Quilt"]        = (["purple_wool"],    ["purple_wool"],        ["purple_wool"],        null),
        ["GrassPath"]    = (["dirt_path_top"],  ["dirt_path_side"],     ["dirt_path_side"],     null),
        ["RedstoneBlock"]= (["redstone_block"], ["redstone_block"],     ["redstone_block"],     null),
        ["Kiln"]         = (["furnace_top"],    ["furnace_front_on"],   ["furnace_side"],       null),
        ["block:bookshelf"] = (["oak_planks"],  ["bookshelf"],          ["bookshelf"],          null),
    };

    // ───────────── loading ─────────────

    /// <summary>Resolve every version's jar once.  Sequential decode, but OFF
    /// the UI thread — and idempotent, so re-entry skips the work.</summary>
    public async Task Load(IReadOnlyList<McInstance> instances)
    {
        // Only unmodded instances whose client jar exists on disk count, newest release first;
        // extraction reads only _jars[0], so the newest jar supplies every texture.
        _jars = [.. instances.Where(i => i.Kind != McInstance.Category.Modded).OrderByDescending(i => i.ReleaseTime)
                              .Select(i => i.ClientJar).Where(File.Exists)];
        var kinds = Specs.Keys.ToList();
        // plus every icon an instance ACTUALLY uses
        var used = instances.Select(i => i.Setup.Icon)
                            .Where(icon => icon != null && icon.StartsWith("block:"))
                            .Select(icon => icon!).ToList();
        await Ensure([.. kinds, .. used]);
    }

    /// <summary>Decode just these kinds (if not already) and swap them in,
    /// firing Changed once — the dot-scene repaints with the new faces.</summary>
    public async Task Ensure(IReadOnlyList<string> kinds)
    {
        // Reads _faces and _missing outside _gate; a kind decoded by an overlapping call can be
        // decoded twice, which only overwrites the entry with equal faces.
        var todo = kinds.Distinct().Where(k => !_faces.ContainsKey(k) && !_missing.Contains(k)
                        && (Specs.ContainsKey(k) || k.StartsWith("block:"))).ToList();
        // Nothing new to decode means no Changed event, so repeated calls with known kinds do not
        // force a redraw.
        if (todo.Count == 0) return;
        // Decoding runs on a pool thread; the merge below happens back on the caller's context
        // after the await.
        var (faces, missing) = await Task.Run(() => LoadSync(todo));
        lock (_gate)
        {
            foreach (var (k, f) in faces) _faces[k] = f;
            // Misses are remembered only when a jar was available; with no jar they stay
            // retryable, so a jar that turns up later can still fill them.
            if (_jars.Count > 0) _missing.UnionWith(missing);
        }
        // Raised outside the lock so handlers can call GetTexture without re-entering _gate.
        Changed?.Invoke();
    }

    private (Dictionary<string, Faces> Faces, List<string> Missing) LoadSync(List<string> todo)
    {
        // build the candidate-name table for every kind we might draw
        var table = new Dictionary<string, string[][]>();
        foreach (var k in todo)
        {
            // Spec kinds use their fixed name lists; other kinds must start with "block:" because
            // Ensure filters out everything else.
            if (Specs.TryGetValue(k, out var s)) table[k] = [s.Top, s.Left, s.Right];
            else
            {
                // "block:Oak_Log" becomes "oak_log", giving the candidates oak_log_top, oak_log,
                // oak_log_side for the top face.
                var id = k["block:".Length..].ToLowerInvariant();
                // top / front / side candidates, most specific name first
                table[k] = [[id + "_top", id, id + "_side"], [id + "_front", id + "_side", id], [id + "_side", id]];
            }
        }
        // Every candidate of every face is gathered, because which one wins is only known after
        // decoding.
        var needed = table.Values.SelectMany(c => c.SelectMany(x => x)).ToHashSet();

        // extract straight to the on-disk cache
        var cacheDir = CacheDir;
        // Names already on disk are never re-extracted, so a cached PNG outlives the jar it came
        // from.
        var uncached = needed.Where(n => !File.Exists(Path.Combine(cacheDir, n + ".png"))).ToList();
        if (uncached.Count > 0 && _jars.Count > 0)
        {
            try
            {
                // A missing entry yields null and is skipped; that name then just fails to decode
                // and the next candidate is tried.
                using var zip = System.IO.Compression.ZipFile.OpenRead(_jars[0]);
                foreach (var name in uncached)
                    zip.GetEntry($"assets/minecraft/textures/block/{name}.png")?.ExtractToFile(Path.Combine(cacheDir, name + ".png"), true);
            }
            catch { /* corrupt or folder-based jar — keep the code palette */ }
        }

        var images = new Dictionary<string, (byte[] Px, int W, int H)>();
        foreach (var name in needed)
        {
            // DecodePng returns null for absent or unreadable files, so an empty cache leaves
            // images empty rather than throwing.
            var img = DecodePng(Path.Combine(cacheDir, name + ".png")); if (img != null) images[name] = img.Value;
        }

        var faces = new Dictionary<string, Faces>();
        var missing = new List<string>();
        foreach (var (k, cand) in table)
        {
            var top = SelectFirst(cand[0], images); var left = SelectFirst(cand[1], images); var right = SelectFirst(cand[2], images);
            // A kind needs all three faces; one absent face marks the whole kind missing, and the
            // hand-drawn palette is used.
            if (top == null || left == null || right == null) { missing.Add(k); continue; }
            // tinted entries (the grass block) — applied to the top face only,
            // to match in-world rendering
            if (Specs.TryGetValue(k, out var s) && s.Tint is { } tint) top = Tint(top.Value, tint);
            faces[k] = new(top.Value.Px, top.Value.W, top.Value.H, left.Value.Px, left.Value.W, left.Value.H, right.Value.Px, right.Value.W, right.Value.H);
        }
        return (faces, missing);
    }

    /// <summary>First candidate that exists in the jar wins.</summary>
    private static (byte[] Px, int W, int H)? SelectFirst(string[] names, Dictionary<string, (byte[] Px, int W, int H)> images)
    {
        foreach (var name in names)
            if (images.TryGetValue(name, out var got)) return got;
        return null;
    }

    // ───────────── lookup ─────────────

    public Faces? GetTexture(string kind)
    { lock (_gate) return _faces.GetValueOrDefault(kind); }

    public bool Exists(string kind) => GetTexture(kind) is not null;

    // ───────────── png ─────────────

    private static string CacheDir
    {
        // Creates the folder on every read, so extraction never fails for a missing directory.
        get { var d = Path.Combine(Kiln.Core.Paths.Cache, "block-textures"); Directory.CreateDirectory(d); return d; }
    }

    private static (byte[] Px, int W, int H)? DecodePng(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Blocks on the WinRT async calls; safe here only because LoadSync runs inside
            // Task.Run, not on the UI thread.
            var dec = BitmapDecoder.CreateAsync(fs.AsRandomAccessStream()).AsTask().GetAwaiter().GetResult();
            var data = dec.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode. Straight,
                                             new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation,
                                             ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult();
            var px = data.DetachPixelData(); var w = (int)dec.PixelWidth; var h = (int)dec.PixelHeight;
            // vertical / frame-strip textures (water_flow, magma, …): top square is frame 0
            if (h > w) { var sq = new byte[w * w * 4]; Array.Copy(px, sq, sq.Length); return (sq, w, w); }
            return (px, w, h);
        }
        catch { return null; }
    }

    // ───────────── tint ─────────────

    /// <summary>Multiply BGRA by an RGB tint — alpha stays, so foliage fades to nothing.</summary>
    private static (byte[] Px, int W, int H) Tint((byte[] Px, int W, int H) img, uint color)
    {
        // 0x91BD59 splits into r=0x91, g=0xBD, b=0x59.
        int r = (int)(color >> 16 & 0xFF), g = (int)(color >> 8 & 0xFF), b = (int)(color & 0xFF);
        var px = (byte[])img.Px.Clone();
        // Bytes are B,G,R,A; each channel becomes channel*tint/255, so white 255 under g=0xBD
        // gives 189, and alpha (i+3) is left alone.
        for (int i = 0; i < px.Length; i += 4) { px[i] = (byte)(px[i] * b / 255); px[i+1] = (byte)(px[i+1] * g / 255); px[i+2] = (byte)(px[i+2] * r / 255); }
        return (px, img.W, img.H);
    }
}
