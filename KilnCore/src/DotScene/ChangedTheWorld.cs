/*
 * Paints a pond scene in two passes: PaintStatic lays down the sky, banded cliffs, a leaning post
 * with a canopy and the pond, and PaintDynamic draws clouds, water glints and a 9-second fishing
 * loop on top each frame. The loop phase c = t mod 9 drives everything. The rod swings on the cast
 * and on the strike, the line and bobber fly out and bob, and then the pufferfish arcs to the
 * player and rests beside them. RodTip must get the same pose and position given to Player.Draw so
 * the line starts at the drawn rod.
 */
using static Kiln.Core.DotScene.Paint;
namespace Kiln.Core.DotScene;

/// <summary>1.7 — It's All Changed: fishing at a pond until a pufferfish is landed.</summary>
public sealed class ChangedTheWorld : IDotScene
{
    public string Id => "1.7";
    public uint Background => 7313644u;

    /// <summary>
    /// Both passes call this, so the water and figures line up with the static terrain; for example
    /// 90 rows puts the ground at row 59.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    /// <summary>
    /// The sprite has 26 rows: two top rows, 22 shaft rows where every third row (i % 3 == 0) takes
    /// the other wood tone, and a wider grip near the base. RodTip reads this height as the rod
    /// length.
    /// </summary>
    private static string[] RodRows()
    {
        var r = new System.Collections.Generic.List<string> { ".s.", ".s." };
        for (var i = 0; i < 22; i++) r.Add(i % 3 == 0 ? ".w." : ".W.");
        r.AddRange(new[] { "wWw", ".w." });
        return r.ToArray();
    }
    public static readonly HeldItem FishingRod = new HeldItem(new Sprite(RodRows(),
        new System.Collections.Generic.Dictionary<char, uint>
        { ['w'] = 0x6B4A2C, ['W'] = 0x8A6238, ['s'] = 0x4A4A4A }), true);

    public static readonly Sprite Pufferfish = new Sprite(new[]
    {
        "..y.y.y..", ".yYYYYYy.", "yYkYYYYYb", "yYYYYYYYb", ".wWWWWWw.", "..y.y.y..",
    }, new System.Collections.Generic.Dictionary<char, uint>
    {
        ['y'] = 0xE8A81E, ['Y'] = 0xF5C42E, ['k'] = 0x1E1E1D, ['b'] = 0x8AC8E8, ['w'] = 0xF0E0B0, ['W'] = 0xF8ECC8,
    });

    /// <summary>The tip of the rod, rotated with the rod around the arm
    /// by (armAngle − π/2 + bonus + item tilt).</summary>
    public static (double X, double Y) RodTip(int x, int feet, PlayerPose pose)
    {
        // The pivot (px, py) sits 10.5 units from the shoulder along ArmAngle, and the tip lies
        // size − 2 further along rot. For the rest pose (ArmAngle 0.8, ItemTilt −0.35), rot ≈
        // −0.671, so the 24-unit reach moves the tip about 14.9 left and 18.8 up. The result moves
        // from player-canvas coordinates to scene coordinates by offsetting from CanvasX and from
        // 60 rows above the feet.
        var size = FishingRod.Sprite.Height; double armX = Player.CanvasX;
        var px = armX - 1.5 - System.Math.Sin(pose.ArmAngle) * 10.5;
        var py = 37.0 + System.Math.Cos(pose.ArmAngle) * 10.5;
        var rot = pose.ArmAngle - System.Math.PI / 2 + 0.45 + pose.ItemTilt;
        return (x + pose.Dx - armX + System.Math.Floor(px) + (size - 2) * System.Math.Sin(rot),
                feet - 60 + System.Math.Floor(py) - (size - 2) * System.Math.Cos(rot));
    }

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        Sky(b, ground, new uint[] { 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6, 0xE8D8C0 });
        var grass = new uint[] { 0xB8622E, 0xD07A3A, 0xE8D8C8, 0xA8502A, 0xD8A84A, 0x9A4A2E, 0xC08A6A, 0xB8622E, 0x8A5A42, 0xD07A3A };
        for (var x = 0; x < b.Cols; x++)
        {
            // Outside 36%–82% of the width, the terrain is a tall cliff about 62% of the ground
            // height, with noise that changes every 12 columns. Between those edges it is a low
            // bank at 22% that ripples ±4 rows.
            var depth = (x < (int)(b.Cols * 0.36) || x > (int)(b.Cols * 0.82))
                ? (int)(ground * 0.62 + DotMath.Noise(x / 12, 0, 131) * 6)
                : (int)(ground * 0.22 + System.Math.Sin(x * 0.05) * 4);
            // The colour index changes every 4 rows, which gives horizontal bands. Dithered dots
            // in each band are shaded to 90%.
            for (var y = ground - depth; y < ground; y++)
            { var g = grass[((y + 3) / 4) % grass.Length]; b.Set(x, y, DotMath.Dither(x, y, 0.15) ? DotMath.Shade(g, 0.9) : g); }
            b.Set(x, ground - depth, 0x8A9A3A);
        }
        var ox = (int)(b.Cols * 0.6);
        // Each step up moves the post one column right every 4 rows, so it leans. The four canopy
        // rows below row ground − 46 each start one column further in and are 2 columns narrower.
        for (var k = 0; k < 22; k++) b.Fill(ox + k / 4, ground - 22 - k, 3, 1, 0x6A5A4A);
        for (var k = 0; k < 4; k++) b.Fill(ox - 8 + k, ground - 46 + k, 26 - k * 2, 1, k == 0 ? 0x7A9A2Eu : 0x5E7E22u);
        Strata(b, ground, new uint[] { 0xC86A2E, 0xD07A3A, 0xB85E26 }, 6, new uint[] { 0xB8622E, 0xA8502A, 0xD07A3A }, 24, new uint[] { 0x9A4A2E, 0x8A5A42 }, 0x84);
        int px1 = (int)(b.Cols * 0.18), px2 = (int)(b.Cols * 0.62);
        for (var x = px1; x < px2; x++)
            for (var y = ground; y < ground + 8; y++)
            {
                // The shore factor tapers the pond ends. At 4 columns from an end, shore = 0.5, so
                // only rows 0–3 below the ground are water. At an end column shore is 0, so
                // nothing is drawn there. The full 8 rows appear from 8 columns in.
                var shore = System.Math.Min(x - px1, px2 - x) / 8.0;
                if (y - ground >= 8 * System.Math.Min(1.0, shore)) continue;
                b.Set(x, y, y == ground ? 0x5A8AE0
                    : DotMath.Pick(new uint[] { 0x3A64C8, 0x3260BA, 0x4470D0 }, x, y, 0x85));
            }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);
        Clouds(b, t, ground / 3, 3, 0xF7F9FF, 0xD5E1FB, 0x29);
        for (var i = 0; i < 10; i++)                                       // glints on the water
        {
            // Each of the 10 glints has a fixed noise-based position in the pond band and sways ±3
            // columns. It only shows while sin(2t + i) > 0.3, so the glints blink out of step with
            // each other.
            var x = (int)(b.Cols * 0.2) + (int)(DotMath.Noise(i, 0, 134) * b.Cols * 0.4) + (int)(System.Math.Sin(t + i) * 3);
            if (System.Math.Sin(t * 2 + i) > 0.3) b.Fill(x, ground + 1 + i % 3, 3, 1, 0x9CC8F8);
        }
        // Phases of c: 0–0.6 cast swing, 0.6–6.1 line out, 4.6–6.0 bite, 6.0–6.5 strike, 6.1–7.3
        // fish in flight, 7.3–9 fish landed.
        var c = Mod(t, 9.0);
        var px = (int)(b.Cols * 0.76);
        var pl = new PlayerProps { Held = FishingRod };
        var pose = Player.Idle(t, pl, 0.0);
        // These lines replace the idle values with the rod rest pose; the two phase blocks below
        // add to them.
        pose.ArmAngle = 0.8; pose.ItemTilt = -0.35; pose.HeadDip = 0; pose.LookBack = false;
        // s rises from 0 to 1 and back over 0.6, so ArmAngle peaks at 1.8 at c = 0.3 and returns
        // to 0.8.
        if (c < 0.6) { var s = System.Math.Sin(c / 0.6 * System.Math.PI); pose.ArmAngle = 0.8 + 1.0 * s; pose.ItemTilt = -0.35 + 0.9 * s; }
        if (c >= 6.0 && c <= 6.5) { var s = System.Math.Sin((c - 6) / 0.5 * System.Math.PI); pose.ArmAngle = 0.8 + 0.7 * s; pose.ItemTilt = -0.35 + 0.6 * s; }
        Player.Draw(b, cast.Player, pl, pose, px, ground - 1, t);

        // This runs after every pose change so the line meets the rod as it was drawn.
        var (tipX, tipY) = RodTip(px, ground - 1, pose);
        var target = b.Cols * 0.46;
        var active = c >= 4.6 && c <= 6.0;
        // During the bite the bobber target sits at the ground row. Otherwise it flips between
        // ground − 1 and ground − 2 as sin(2t) crosses 0.4.
        var tgtY = ground + (active ? 2 : System.Math.Sin(t * 2) > 0.4 ? 1 : 0) - 2;
        if (c >= 0.6 && c <= 6.1)
        {
            // The cast: the bobber flies from the rod tip out to the water in an arc.
            var pull = System.Math.Min(1.0, (c - 0.6) / 0.6);
            var fx = tipX + (target - tipX) * pull;
            // pull goes from 0 to 1 over c 0.6–1.2 and then holds. The sine term lifts the bobber
            // up to 16 rows at mid-flight (pull 0.5) and is zero once it lands.
            var fy = tipY + (tgtY - tipY) * pull - System.Math.Sin(pull * System.Math.PI) * 16;
            for (var k = 0; k <= 40; k++)                                  // sagging line to the bobber
            {
                var f = k / 40.0;
                var x = tipX + (fx - tipX) * f;
                // The line sags up to 6 rows at its midpoint once fully cast. Only even samples
                // are plotted, so the line shows as 21 dots.
                var y = tipY + (fy - tipY) * f + System.Math.Sin(f * System.Math.PI) * 6 * pull;
                if (k % 2 == 0) b.Set((int)x, (int)y, 0xE8E8E8);
            }
            // Two red rows sit above a white row at fy.
            b.Fill((int)fx - 1, (int)fy - 2, 3, 2, 0xD8341F);     // bobber
            b.Fill((int)fx - 1, (int)fy, 3, 1, 0xF0F0F0);
            if (active)
                for (var k = 0; k < 5; k++)
                    b.Set((int)target - 4 + k * 2, ground - 1 - (int)(System.Math.Abs(System.Math.Sin(t * 8 + k)) * 3), 0xC8E4FF);
        }
        if (c >= 6.1 && c <= 7.3)
        {
            // f runs from 0 to 1 over 1.2. The fish moves from the bobber spot to 4 columns left
            // of the player, rises up to 30 rows mid-arc, and ends 10 rows above ground at f = 1.
            var f = (c - 6.1) / 1.2;                                        // fish lofts out of the water toward the player
            var x = target + (px - 4 - target) * f;
            var y = ground - System.Math.Sin(f * System.Math.PI) * 30 - 10 * f;
            b.Blit(Pufferfish, (int)x, (int)y, flipX: false);
        }
        // For the rest of the loop the fish lies on the ground 10 columns right of the player's x.
        if (c >= 7.3 && c <= 9.0) b.Blit(Pufferfish, px + 10, ground - 1, flipX: false);
    }
}
