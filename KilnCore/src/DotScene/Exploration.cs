/*
 * Stages a 10-second loop in front of a mansion. PaintStatic draws the night sky, a dark forest
 * band, the wooden mansion with its roof, windows and door, and the ground strata. PaintDynamic
 * draws the robed caster through Player.Draw using the Evoker look, with rising particles during
 * 0.8–2.6. Seven fang strikes then march from the caster toward the player starting at 2.0, while
 * two spirits circle the caster. From 3.1 to 5.5 the player flinches and the totem they held
 * bursts apart. The totem is back in hand after 6.5.
 */
using System;
using System.Linq;
using static Kiln.Core.DotScene.Paint;
namespace Kiln.Core.DotScene;

/// <summary>1.11 — Exploration: before a dark mansion a robed caster
/// summons fangs from the ground and circling spirits, while the player
/// flinches and a held totem bursts.</summary>
public sealed class Exploration : IDotScene
{
    public string Id => "1.11";
    public uint Background => 0x3A4A6A;

    /// <summary>
    /// This uses the same two-thirds ground line as the other scenes.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    /// <summary>
    /// Built once when the type initialises and shared by every frame.
    /// </summary>
    public static readonly PlayerLook Evoker = BuildEvoker();
    private static PlayerLook BuildEvoker()                              // robed caster with crossed arms
    {
        // Every part of the look gets a sprite here. HeadFrontBlink reuses HeadFront, so a blink
        // leaves the face unchanged.
        var lk = new PlayerLook();
        const string Hood = "SSSSSSSS", Ridge = "BBBBBBBB", Eyes = "SkGSSGkS", Jaw = "SSSnnSSS";
        lk.HeadFront = new Sprite(new[] { Hood, Hood, Hood, Ridge, Eyes, Jaw, Jaw, "SSMnnMSS", "sSSnnSSs", "sSSSSSSs" },
            new System.Collections.Generic.Dictionary<char, uint> { ['S'] = 0x9A9C9E, ['s'] = 0x868A8E, ['B'] = 0x3A3A3C, ['k'] = 0x1E1E1D, ['G'] = 0x8A8A8A, ['n'] = 0x7E8084, ['M'] = 0x5A5C60 });
        lk.HeadSide = new Sprite(new[] { "SSSs", "SSSs", "SSSs", "BSSs", "SSSs", "SSss", "SSSs", "SSSs", "SSSs", "ssss" },
            new System.Collections.Generic.Dictionary<char, uint> { ['S'] = 0x84868A, ['s'] = 0x707276, ['B'] = 0x343436 });
        const string Rb = "RRRggRRR", Rr = "rrrggrrr";
        const string Rb2 = "RRRRr", Rr2 = "RRr";
        // The front body is 11 plain robe rows plus one darker hem row, 12 in all. The middle 'g'
        // columns make a vertical trim stripe.
        lk.BodyFront = new Sprite(System.Linq.Enumerable.Repeat(Rb, 11).Concat(new[] { Rr }).ToArray(),
            new System.Collections.Generic.Dictionary<char, uint> { ['R'] = 0x1E1E22, ['r'] = 0x141418, ['g'] = 0xC8A030 });
        lk.BodySide = new Sprite(System.Linq.Enumerable.Repeat("Rr", 12).ToArray(),
            new System.Collections.Generic.Dictionary<char, uint> { ['R'] = 0x18181C, ['r'] = 0x101014 });
        lk.NearArm = new Sprite(System.Linq.Enumerable.Repeat(Rb2, 12).ToArray(),
            new System.Collections.Generic.Dictionary<char, uint> { ['R'] = 0x1E1E22, ['r'] = 0x141418 });
        lk.FarArm = new Sprite(System.Linq.Enumerable.Repeat(Rr2, 12).ToArray(),
            new System.Collections.Generic.Dictionary<char, uint> { ['R'] = 0x18181C, ['r'] = 0x101014 });
        // The legs sprite is 10 robe rows with a trim column, followed by two darker bottom rows.
        lk.Legs = new Sprite(System.Linq.Enumerable.Repeat("RRRgRRRRrr", 10).Concat(new[] { "GGGGGGGGgg", "GGGGGGGGgg" }).ToArray(),
            new System.Collections.Generic.Dictionary<char, uint> { ['R'] = 0x1E1E22, ['r'] = 0x141418, ['g'] = 0xC8A030, ['G'] = 0x3A3A3C });
        lk.Nose = new Sprite(new[] { "nN", "nN" }, new System.Collections.Generic.Dictionary<char, uint> { ['n'] = 0x8A8C90, ['N'] = 0x6E7074 });
        // A 12-by-4 band of folded sleeves, with 'h' marking the two pairs of hands.
        lk.CrossedArms = new Sprite(new[] { "AAAAAAAAAA..", "AhhAAAAAhhAA", "AAAAAAAAAAAa", ".aaaaaaaaaa." },
            new System.Collections.Generic.Dictionary<char, uint> { ['A'] = 0x2A2A2E, ['a'] = 0x1E1E22, ['h'] = 0x9A9C9E });
        lk.HeadFrontBlink = lk.HeadFront;
        return lk;
    }

    /// <summary>Golden totem with green eyes.</summary>
    public static readonly Sprite Totem = new Sprite(new[]
    {
        "...oooo...", "..oYYYYo..", "..oGYYGo..", "..oYYYYo..",
        "oooYyyYooo", "oYYYYYYYYo", "ooooYYoooo", "...oYYo...",
        "...oyyo...", "...oYYo...", "....oo....",
    }, new System.Collections.Generic.Dictionary<char, uint>
    {
        ['o'] = 0xA86A1E, ['Y'] = 0xF0D060, ['y'] = 0xD8A83A, ['G'] = 0x3AD860,
    });

    /// <summary>Small winged spirit.</summary>
    public static readonly Sprite Vex = new Sprite(new[]
    {
        "....bbb", "...bkbk", "w..bbbb", "ww.bBb.", ".wwbb..", "..ww...", "s..b...", ".s.....",
    }, new System.Collections.Generic.Dictionary<char, uint>
    {
        ['b'] = 0xA8B4C8, ['B'] = 0x8A98B0, ['k'] = 0x3A4A6A, ['w'] = 0xD8E4F4, ['s'] = 0xD8D8D8,
    });

    /// <summary>A pair of fang jaws rising from the ground, closed when biting.</summary>
    public static void Fangs(DotBuffer b, int x, int ground, int h, bool bite)
    {
        // A strike at height 0 or less draws nothing, which happens at the start of each rise.
        if (h <= 0) return;
        for (var row = 0; row < h; row++)
        {
            var y = ground - 1 - row;
            // Open jaws splay outward near the ground. The inset is 3 for rows 0–2, 2 for rows
            // 3–5, 1 for rows 6–8 and 0 from row 9 up. A bite forces 0, so both 4-column jaws
            // stand straight with a 2-column gap between them.
            var inset = bite ? 0 : Math.Max(0, 3 - row / 3);
            for (var k = 0; k < 4; k++)                                // left jaw
            { b.Set(x + k - inset, y, k == 0 ? 0x5A5A50u : 0x8A8A7Au);
              b.Set(x + 6 + k + inset, y, k == 3 ? 0x5A5A50u : 0x8A8A7Au); } // right jaw
            // Teeth go one row above the top row. The three at k = 0, 2, 4 follow the left jaw's
            // inset and the two at k = 6, 8 follow the right jaw's.
            if (row == h - 1)
                for (var k = 0; k < 10; k += 2) b.Set(x + k + (k < 5 ? -inset : inset), y - 1, 0xF0F0E0);
        }
    }

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        Sky(b, ground, new uint[] { 0x2A3050, 0x3A4A6A, 0x5A6A88, 0x8A94A8 });
        for (var x = 0; x < b.Cols; x++)                                // dark forest backdrop
        {
            // The forest band is 30% of the ground height plus up to 12 rows of noise, stepped
            // every 8 columns.
            var depth = (int)(ground * 0.30 + DotMath.Noise(x / 8, 0, 146) * 12);
            for (var y = ground - depth; y < ground; y++)
                b.Set(x, y, DotMath.Dither(x, y, 0.5) ? 0x1E3018u : 0x223A1Cu);
        }
        var mansionX = (int)(b.Cols * 0.02);                              // dark wooden wall
        const int mansionW = 96;
        var mansionTop = ground - 66;
        for (var y = mansionTop; y < ground; y++)
            for (var x = mansionX; x < mansionX + mansionW; x++)
            {
                // Plank colour is picked per 4×4 block, and every 16th column becomes a dark seam.
                // The bottom 9 rows are then overridden with stone, whatever the plank or seam
                // colour was.
                uint c = DotMath.Pick(new uint[] { 0x4A3220, 0x3E2A1A, 0x543A24 }, (x - mansionX) / 4, (y - mansionTop) / 4, 0x93);
                if ((x - mansionX) % 16 == 0) c = 0x2E1E12;
                if (y > ground - 10) c = DotMath.Pick(new uint[] { 0x7A7A7A, 0x6A6A6A, 0x8A8A8A }, x / 3, y / 3, 0x94);
                b.Set(x, y, c);
            }
        // Five 2-row tiers start 10 rows above the wall. Each lower tier is 2 columns narrower on
        // each side, from 104 columns down to 88. The eave drawn next covers the lowest tier at
        // the full 104 columns.
        for (var k = 0; k < 5; k++)                                       // stepped roof
            for (var y = mansionTop - 10 + k * 2; y < mansionTop - 8 + k * 2; y++)
                b.Fill(mansionX - 4 + k * 2, y, mansionW + 8 - k * 4, 1, 0x3A2416);
        b.Fill(mansionX - 4, mansionTop - 2, mansionW + 8, 2, 0x2A1A10);  // eave
        for (var row = 0; row < 2; row++)                                 // windows
            for (var col = 0; col < 4; col++)
            {
                // The 2×4 windows sit on a 22-column, 24-row pitch. Each is a 12×14 frame with a
                // 10×12 pane and a frame-coloured mullion at column 5. Where (row + col) % 3 == 0,
                // the left part of the pane is lit; that is (0,0), (0,3) and (1,2).
                var tx = mansionX + 8 + col * 22;
                var ty = mansionTop + 8 + row * 24;
                b.Fill(tx, ty, 12, 14, 0xD8D0B8);
                b.Fill(tx + 1, ty + 1, 10, 12, 0x6A88A8);
                b.Fill(tx + 5, ty + 1, 1, 12, 0xD8D0B8);               // mullion
                if ((row + col) % 3 == 0) b.Fill(tx + 1, ty + 1, 4, 12, 0xF0C060);
            }
        b.Fill(mansionX + 40, ground - 22,                               // door
            16, 22, 0x2A1A10);
        Strata(b, ground, new uint[] { 0x4F8F35, 0x3E7A2C, 0x5DA03F }, 4,
            new uint[] { 0x6F4627, 0x8A5A33 }, 30, new uint[] { 0x6E6E6E, 0x7F7F7F }, 0x95);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);
        var playerX = (int)(b.Cols * 0.78);
        var evokerX = (int)(b.Cols * 0.46);
        // All timing below reads this 10-second phase.
        var c = Mod(t, 10.0);
        var casting = c >= 0.8 && c <= 2.6;
        // The caster uses a default pose and no props, so it stands still apart from any motion
        // Player.Draw derives from t.
        Player.Draw(b, Evoker, null, new PlayerPose(), evokerX, ground - 1, t, true);
        if (casting)
            for (var k = 0; k < 8; k++)                                  // spell particles rising
            {
                // Each of the 8 particles is offset by k/8 of a cycle and climbs 14 rows 1.5 times
                // per unit of time before wrapping to the bottom. Its x wobbles ±7 columns.
                var f = Mod((c - 0.8) * 1.5 + k / 8.0, 1.0);
                b.Set(evokerX + 2 + (int)(Math.Sin(k * 2 + t * 3) * 7), ground - 34 - (int)(f * 14), k % 2 == 0 ? 0xB0B0C8u : 0x8A8AA8u);
            }

        var gx0 = evokerX + 16;
        var gx1 = playerX - 6;
        for (var k = 0; k < 7; k++)
        {
            // Strike k starts 0.18 after the previous one and lasts 0.9, so the seventh runs
            // 3.08–3.98. The height climbs to 10 over 0.25, holds until 0.6 and sinks over 0.3;
            // for example, wk = 0.1 gives h = 4. The jaws close once wk passes 0.3. Integer
            // division spaces k = 0…6 from gx0 to gx1.
            var start = 2.0 + k * 0.18;                                   // overlapping strikes
            var wk = c - start;
            if (wk <= 0 || wk >= 0.9) continue;
            var h = wk < 0.25 ? (int)(wk / 0.25 * 10) : wk < 0.6 ? 10 : (int)((0.9 - wk) / 0.3 * 10);
            Fangs(b, gx0 + (gx1 - gx0) * k / 6, ground, h, wk > 0.3);
        }
        for (var k = 0; k < 2; k++)                                        // spirits circling
        {
            // The two spirits are half a turn apart on a 30-column horizontal sweep. Their
            // vertical swing of ±10 rows runs 1.3 times as fast, so the path is not a closed
            // circle. The sprite flips while sin(a) > 0.
            var a = t * 1.4 + k * Math.PI;
            b.Blit(Vex, evokerX + 14 + (int)(Math.Cos(a) * 30), ground - 46 + (int)(Math.Sin(a * 1.3) * 10), flipX: Math.Sin(a) > 0);
        }

        var props = new PlayerProps();
        // The flinch window opens at 3.1, while the last fang strikes are still running.
        var Scared = c >= 3.1 && c <= 5.5;
        var pose = Player.Idle(t, props, 3.0);
        if (Scared)
        {
            // Hurt falls from 1 to 0 over the first 0.6 of the flinch, and Lift raises the player
            // 2 rows for the first 0.3.
            pose.Hurt = Math.Max(0, 1 - (c - 3.1) / 0.6);             // terror flinch
            pose.Lift = c < 3.4 ? 2 : 0;
        }
        // The hand is empty from 3.1 to 6.5, so the totem stays gone for a while after the burst
        // ends at 5.5.
        var stolen = new PlayerProps { Held = c < 3.1 || c > 6.5 ? new HeldItem(Totem) : null };
        Player.Draw(b, cast.Player, stolen, pose, playerX, ground - 1, t);
        if (Scared)
        {
            // burst goes from 0 to 1 over the 2.4-long flinch. The 36 particles spread out around
            // a noise-jittered circle whose radius grows with burst, and they droop by burst² × 10
            // rows.
            var burst = (c - 3.1) / 2.4;                                 // totem burst particles
            const uint A = 0xF0D060, N = 0x3AD860, S = 0xF8F0A0, W = 0x8AE85A;
            for (var k = 0; k < 36; k++)
            {
                var a = k / 36.0 * Math.PI * 2 + DotMath.Noise(k, 0, 150);
                var r = 4 + burst * 30 * (0.5 + DotMath.Noise(k, 1, 150));
                var px = playerX + 4 + (int)(Math.Cos(a) * r);
                var py = ground - 18 + (int)(Math.Sin(a) * r * 0.8 + burst * burst * 10);
                // The threshold 1.6·burst − 0.8 rises from −0.8 to 0.8. Early on most particles
                // show, and by the end only brief flickers pass.
                if (Math.Sin(t * 20 + k) > burst * 1.6 - 0.8) b.Set(px, py, new[] { A, N, S, W }[k % 4]);
            }
            // The totem is drawn at double size until burst reaches 0.7 and at normal size after.
            // It drifts up 20 rows × burst, flips every sixth of a unit to jitter, and disappears
            // from burst 0.85 (c ≈ 5.14). The −(scale − 1)·5 shift keeps the doubled sprite
            // centred.
            var scale = burst < 0.7 ? 2 : 1;
            var jitter = (int)(t * 6) % 2 == 0;
            if (burst < 0.85)
                b.Blit(Totem, playerX - 6 - (scale - 1) * 5, ground - 26 - (int)(burst * 20),
                    scaleX: Totem.Width * scale, scaleY: Totem.Height * scale, flipX: jitter);
        }
    }
}
