/*
 * Paints a looping garden scene in two passes. PaintStatic draws the fixed backdrop: sky, mounds,
 * trunks, the pale drift ridge, the heart case, ground strata and chime posts. PaintDynamic draws
 * each frame from time t, running a 12-second schedule that moves the creaking between the tree
 * and the house, then swaps it for a stream of sparks near noon. Both passes share the Ground,
 * HeartTree and HeartY layout helpers. Both also find chimes with the same Noise(x, 0, 13) > 0.9
 * test, so the clappers land on the posts drawn statically.
 */
using static Kiln.Core.DotScene.DotMath;

namespace Kiln.Core.DotScene;

/// <summary>
/// A creaking tree creature that wanders between its heart case and a house through the day,
/// and is drawn back to the case as a stream of sparks around noon.
/// </summary>
public sealed class GardenAwakens : IDotScene
{
    public string Id => "1.21.4";
    public uint Background => 0x121418;

    private static readonly uint[] Bark = [0x5A5250, 0x4A4240, 0x3E3634, 0x6A625E];
    private static readonly uint[] PaleLeaves = [0x5A645A, 0x6E786E, 0x8A948A, 0xA4ACA2];

    /// <summary>
    /// The ground row sits two-thirds of the way down; with 180 rows, (int)118.8 gives 118.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);
    private int HeartTree(DotBuffer b) => (int)(b.Cols * 0.06);
    /// <summary>
    /// The heart case is 12 rows tall and starts 40 rows above the ground, so its bottom edge is 28
    /// rows above the ground.
    /// </summary>
    private int HeartY(DotBuffer b) => Ground(b) - 40;

    /// <summary>
    /// The sprite is 16 by 44, and null pixels are transparent. awake selects the eye colour. step
    /// picks which leg (0 or 1) lifts; any other value lifts neither.
    /// </summary>
    public static Sprite Creaking(bool awake, int step) => new(16, 44, (x, y) =>
    {
        uint[] bark = [0x483C3C, 0x3C3030, 0x544848, 0x302424];
        uint eye = awake ? 0xFF8A1Eu : 0x6A4630u;
        // tangled twigs
        (int X, int D)[] twigs = [(3, 2), (5, 0), (7, 3), (9, 1), (11, 0), (12, 3)];
        // Each twig fills column X from row D down to row 5, so the twigs start at different
        // heights.
        foreach (var (X, D) in twigs)
            if (x == X && y >= D && y < 6) return 0x302424;
        // low side branches
        if (y == 1 && (x == 4 || x == 10)) return 0x3C3030;
        // head with eyes
        if (x >= 4 && x <= 11 && y >= 6 && y <= 15)
        {
            // Three short two-pixel strokes make the eyes. They share one colour, which is bright
            // only when awake.
            if ((y == 9 && x >= 5 && x <= 6) || (y == 12 && x >= 5 && x <= 6) || (y == 10 && x >= 9 && x <= 10)) return eye;
            if (y <= 7 && x >= 8 && x <= 10) return 0xC8C0B8; // pale bark
            return Pick(bark, x, y, 3);
        }
        // trunk with a seam
        if (x >= 5 && x <= 10 && y >= 16 && y <= 29)
        {
            if (y >= 17 && y <= 19 && x >= 9 && x <= 10) return 0xD8D0C8; // seam glows paleish
            if (Noise(x, y, 4) < 0.12) return 0x545448;
            return Pick(bark, x, y, 5);
        }
        // long flat roots
        if (y >= 16 && y <= 33)
        {
            // The outer root columns 3 and 12 are shaded to 78% so the roots read as rounded.
            if (x == 3 || x == 4 || x == 11 || x == 12)
            { uint c = Pick(bark, x, y, 6); return x is 3 or 12 ? Shade(c, 0.78) : c; }
        }
        if (y == 34 && (x is 2 or 4 or 11 || x == 13)) return 0x302424;
        // two legs, the one matching step lifts
        (int leg, int Dx)[] legs = [(0, 5), (1, 9)];
        foreach (var (leg, dx) in legs)
        {
            // A lifted leg ends two rows higher, with bottomY 41 instead of 43.
            int lift = leg == step ? 2 : 0;
            int lx = dx, topY = 30, bottomY = 43 - lift;
            // The leg shaft runs from row 30 to two rows above the foot.
            if (x >= lx && x <= lx + 1 && y >= topY && y <= bottomY - 2) return Pick(bark, x, y, 7 + leg);
            if (y >= bottomY - 1 && y <= bottomY && x >= lx - 1 && x <= lx + 2)
                return y == bottomY && (x == lx || x == lx + 1) ? null : 0x302424;
        }
        return null;
    });

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, [0x2A2E34, 0x343A40, 0x40464C, 0x50565A, 0x62686A]);
        // treeline mounds in the distance
        for (int i = 0; i < 9; i++)
        {
            // The position and width are seeded by i, so the mounds land in the same place on
            // every paint.
            int mx = (int)(Noise(i, 0, 3) * b.Cols), mw = 6 + (int)(Noise(i, 1, 3) * 6);
            // The mounds run from the top row down to the ground, dithered at 0.6 so the sky shows
            // through.
            for (int dy = 0; dy < ground; dy++)
                for (int dx = 0; dx < mw; dx++)
                    if (Dither(mx + dx, dy, 0.6)) b.Set(mx + dx, dy, 0x3A3E44);
        }
        // three tall trunks with spreading roots
        (double Frac, int Rad)[] trunks = [(0.06, 24), (0.42, 16), (0.93, 20)];
        for (int i = 0; i < trunks.Length; i++)
        {
            (double frac, int rad) = trunks[i];
            // cx is the trunk's left edge, centred on its fraction: with 120 columns, frac 0.42
            // and rad 16 give 50 - 8 = 42.
            int cx = (int)(b.Cols * frac) - rad / 2;
            for (int y = 0; y < ground; y++)
                for (int dx = 0; dx < rad; dx++)
                {
                    // Dividing the coordinates by 2 and 3 makes each bark patch two columns wide
                    // and three rows tall.
                    uint c = Pick(Bark, (cx + dx) / 2, y / 3, 4 + i);
                    if (dx == 0 || dx == rad - 1) c = Shade(c, 0.75);
                    b.Set(cx + dx, y, c);
                }
            // Each root is a two-pixel segment that shifts one column per row over the last four
            // rows above the ground.
            for (int ly = 0; ly < 4; ly++)
            { b.Fill(cx - 3 + ly, ground - 4 + ly, 2, 1, Bark[2]); b.Fill(cx + rad + 1 - ly, ground - 4 + ly, 2, 1, Bark[2]); }
        }
        // drift ridge along the top
        int drift = (int)(ground * 0.24);
        for (int x = 0; x < b.Cols; x++)
        {
            // The ridge height per column is the base drift plus a sine wave and coarse noise,
            // which changes every 4 columns.
            int h = drift + (int)(Math.Sin(x * 0.09) * 5 + Noise(x / 4, 0, 6) * 7);
            for (int y = 0; y < h; y++)
            {
                // The ramp position falls from 1 at the top of each column to about 0.1 at its
                // bottom, grading the drift by depth.
                uint c = DitherRamp(PaleLeaves, 1 - y / (double)h * 0.9, x, y);
                b.Set(x, y, Noise(x, y, 7) < 0.1 ? Shade(c, 0.8) : c);
            }
            // Only some columns hang a gappy strand below the ridge; its length starts at 6 and is
            // set by noise.
            if (Noise(x, 1, 8) > 0.82)
                for (int ty = h, trunk = 6 + (int)(Noise(x, 2, 8) * 22); ty < h + trunk; ty++)
                    if (Noise(x, ty, 9) > 0.15) b.Set(x, ty, Pick([0x8A948A, 0x6E786E, 0xA4ACA2], x, ty, 10));
        }
        // heart case: a small dark box
        int hx = HeartTree(b) - 6, hy = HeartY(b);
        // The 12 by 12 box starts 6 columns left of HeartTree, centring it on the first trunk.
        // PaintDynamic draws its glowing seam in columns 5 and 6.
        for (int dy = 0; dy < 12; dy++)
            for (int dx = 0; dx < 12; dx++)
            {
                bool rim = dx is 0 or 11 || dy is 0 or 11;
                b.Set(hx + dx, hy + dy, rim ? 0x241818 : Pick([0x302424, 0x3C3024, 0x544848, 0x241818], dx, dy, 11));
            }
        Paint.Strata(b, ground, [0x6E786E, 0x86907E, 0x5E685E, 0x9AA294], 5, [0x4A3A2E, 0x3E3026, 0x54422F], 26, [0x3A3A3E, 0x2E2E32], 12);
        // wind chimes on low posts
        for (int x = 14; x < b.Cols - 4; x++)
            if (Noise(x, 0, 13) > 0.9)
            {
                // Each post is four rows tall with two side pegs. PaintDynamic hangs the chime
                // from ground - 7 to ground - 5 above it.
                b.Fill(x, ground - 4, 1, 4, 0x3C3030);
                b.Set(x - 1, ground - 2, 0x544848);
                b.Set(x + 1, ground - 3, 0x544848);
            }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        int playerX = (int)(b.Cols * 0.76);
        // chimes, each clapper flickering on its own beat
        for (int x = 14; x < b.Cols - 4; x++)
            if (Noise(x, 0, 13) > 0.9)
            {
                // Offsetting the phase by x makes each clapper flip colour on its own beat.
                uint clap = Math.Sin(t * 1.6 + x * 0.7) > 0 ? 0xFF9A2Eu : 0xC8642Au;
                b.Set(x - 1, ground - 6, 0x9C9090);
                b.Set(x + 1, ground - 6, 0x9C9090);
                b.Set(x, ground - 7, 0xA89CA8);
                b.Set(x, ground - 6, clap);
                b.Set(x, ground - 5, 0x786C78);
            }
        // pollen drifting on its own slow wind
        for (int y = ground - 16; y < ground + 2; y++)
        {
            // Density peaks at 1 on ground - 6 and reaches 0 ten rows away; for example, row
            // ground - 1 gets 0.5.
            double density = 1 - Math.Abs(y - (ground - 6)) / 10.0;
            if (density <= 0) continue;
            for (int x = 0; x < b.Cols; x++)
                if (Noise((x + (int)(t * 3)) / 5, y / 2, 21) * density > 0.42 && Dither(x, y, 0.35)) b.Set(x, y, 0x7A8282);
        }

        // the schedule: day / creaking to drift / day / creaking to house / noon
        double cycle = Paint.Mod(t, 12);
        // The day repeats every 12 seconds. With 120 columns, treeX is 7 + 16 = 23, houseX is 91
        // - 26 = 65 and midAir is 44.
        double treeX = HeartTree(b) + 16, houseX = playerX - 26, midAir = (treeX + houseX) / 2;
        double creakingX = treeX;
        bool aloft = false;
        // The phases run as follows: 0–2 at the tree, 2–3.6 gliding to midAir, 3.6–5.5 waiting
        // there, 5.5–7 gliding to the house, 7–11.4 at the house, then back at the tree. At cycle
        // 2.8, creakingX = 23 + 21 × 0.8 / 1.6 = 33.5.
        if (cycle < 2) creakingX = treeX; // day one
        else if (cycle < 3.6) { creakingX = treeX + (midAir - treeX) * (cycle - 2) / 1.6; aloft = true; } // flies to drift
        else if (cycle < 5.5) creakingX = midAir; // watching
        else if (cycle < 7.0) { creakingX = midAir + (houseX - midAir) * (cycle - 5.5) / 1.5; aloft = true; } // leads home
        else if (cycle < 11.4) creakingX = houseX; // home
        else creakingX = treeX; // back at the tree

        int hx = HeartTree(b) - 6, hy = HeartY(b);
        // it sleeps inside its little case
        bool noon = cycle is >= 9.4 and <= 11.4;
        // open is 1 at noon, and otherwise flips between 0.7 and 0.35 with a sine. The loop below
        // maps these three levels to three glow colours.
        double open = noon ? 1 : Math.Sin(t * 2.2) > 0.2 ? 0.7 : 0.35;
        for (int dy = 2; dy < 10; dy++)
        {
            uint glow = open > 0.8 ? 0xFFC04Au : open > 0.5 ? 0xFF8A1Eu : 0xA8501Eu;
            // Every third row of the right seam column is shaded to 80%, which breaks up the glow.
            b.Set(hx + 5, hy + dy, glow); b.Set(hx + 6, hy + dy, dy % 3 == 0 ? Shade(glow, 0.8) : glow);
        }

        if (!noon)
        {
            // While aloft, the eyes are dim and the legs alternate five times a second. On the
            // ground, step 0 always keeps leg 0 lifted.
            var creaking = Creaking(!aloft, aloft ? (int)(t * 5) % 2 : 0);
            if (cycle is >= 8.6 and <= 9.4) // waking scrape
            { double k = 1 - (cycle - 8.6) / 0.8; var src = creaking; creaking = new Sprite(src.Width, src.Height, (x, y) => { uint c = src.Px[y * src.Width + x]; return c != 0 ? (Dither(x, y, k * 0.6) ? 0xF4E8D8 : c & 0xFFFFFF) : null; }); }
            b.Blit(creaking, (int)creakingX, ground - 1);
        }
        else // sparks arc from the house back into the heart case
        {
            // phase runs from 0 to 1 across the two-second noon.
            double phase = (cycle - 9.4) / 2.0;
            for (int i = 0; i < 16; i++)
            {
                // Each spark starts 0.04 later than the one before. At phase 0.5, spark 0 is at p
                // 0.8 and spark 15 at 0.2. Spark 15 reaches p = 1 exactly when phase reaches 1.
                // Sparks clamped to 0 or 1 are not drawn.
                double p = Math.Max(0, Math.Min(1, phase * 1.6 - i * 0.04));
                if (p <= 0 || p >= 1) continue;
                double sx = houseX + 8 + ((hx + 6) - houseX - 8) * p;
                // The path runs straight from above the house to the case centre. A sine lifts its
                // midpoint 14 rows, and a per-spark offset of up to 2 rows spreads the stream.
                double sy = ground - 22 + ((hy + 6) - (ground - 22)) * p - Math.Sin(p * Math.PI) * 14 + Math.Sin(i * 2.1) * 2;
                b.Set((int)sx, (int)sy, i % 3 == 0 ? 0xFFC04Au : 0xFF8A1Eu);
            }
        }

        // the player stands by and watches
        var pose = Player.Idle(t, new PlayerProps(), 3);
        // The player looks back during both glides.
        pose.LookBack = (cycle >= 2 && cycle <= 3.6) || (cycle >= 5.5 && cycle <= 7); // watches it on the way over
        // The arm rises to 1.8 over the first 40% of this second, then falls back. At k 0.2 and at
        // k 0.7 it reads 0.9.
        if (cycle >= 8.2 && cycle <= 9.2) { double k = (cycle - 8.2) / 1.0; pose.ArmAngle = k < 0.4 ? 1.8 * k / 0.4 : 1.8 * (1 - (k - 0.4) / 0.6); }
        Player.Draw(b, cast.Player, null, pose, playerX, ground - 1, t);
    }
}
