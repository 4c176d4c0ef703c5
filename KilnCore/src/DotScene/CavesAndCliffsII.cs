using System;

namespace Kiln.Core.DotScene;

/// <summary>
/// Minecraft 1.18 "Caves &amp; Cliffs Part 2": snow-capped mountain ranges under
/// a blue sky with clouds and falling snow, and a goat charging Steve and
/// knocking him back on the ledge.
/// </summary>
public sealed class CavesAndCliffsII : IDotScene
{
    public string Id => "1.18";
    public uint Background => 0x8FB3FF;

    private static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);
    private static int RoundAway(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>Goat, 32x22. <paramref name="headDown"/> lowers the head
    /// four rows.</summary>
    public static Sprite Goat(bool headDown)
    {
        var W = new uint[] { 0xE8E6E0, 0xD8D4CC, 0xF2F0EA };
        // Two-column-wide legs: a front pair and a back pair.
        int[] legCols = { 4, 5, 9, 10, 17, 18, 21, 22 };
        return new Sprite(32, 22, (x, y) =>
        {
            if (x >= 2 && x <= 23 && y >= 7 && y <= 15) // body
                return y == 15 || x == 2 ? 0xC4C0B8 : DotMath.Pick(W, x, y, 3);
            if (y >= 16 && y <= 21 && Array.IndexOf(legCols, x) >= 0) // legs
                return y >= 20 ? 0x3A3A3A : DotMath.Pick(W, x, y, 4);
            // head/horns; headDown shifts the head four rows down
            int ry = headDown ? y - 4 : y;
            // The head box is tested before the neck and horns, so where they overlap the head
            // wins.
            if (x >= 22 && x <= 30 && ry >= 4 && ry <= 11)
            {
                if (ry == 7 && x == 28) return 0x1E1E1D;          // eye
                if (x >= 29 && ry >= 9) return 0x4A4A4A;          // jaw shadow
                return DotMath.Pick(W, x, ry, 5);
            }
            if (x >= 24 && x <= 26 && ry >= 12 && ry <= 14)       // neck
                return 0xD8D4CC;
            // horns curving up-back
            if (x >= 22 && x <= 24 && ry >= 0 && ry <= 3 || x >= 23 && x <= 25 && ry == 4)
                return ry < 2 ? 0x6E6E6Eu : 0x4A4A4Au;
            return null;
        });
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);

        // --- sky: flat bands ---
        Paint.Sky(b, ground, new uint[] { 0x5B87E0, 0x7FA6F2, 0xA5C1F6, 0xD2E0FA });

        // --- mountain: three ranges drawn far to near, zigzag ridges with
        // snow caps; the two farther ranges are dithered toward the sky ---
        double[] peaks = { 0.55, 0.72, 0.9 };
        for (int i = 0; i < 3; i++) // far → near
        {
            // amp is 0.55, 0.7 or 0.85, so the far range gets 45% sky dither and the middle range
            // 30%; the near range (i == 2) is not dithered.
            double amp = 0.55 + 0.15 * i;
            for (int x = 0; x < b.Cols; x++)
            {
                double z = Math.Abs(Math.Sin(x * (0.045 + 0.010 * i) + i * 1.7));
                // Height is a scaled sine wave plus up to 6 rows of noise, on an 18% base, so no
                // range drops below the horizon.
                int h = (int)(ground * (peaks[i] - 0.2) * z + DotMath.Noise(x / 3, i, 7) * 6) + (int)(ground * 0.18);
                int top = ground - h;
                // Clamped to zero so peaks taller than the horizon don't write rows above the top
                // edge.
                for (int y = Math.Max(0, top); y < ground; y++)
                {
                    uint c = y - top < 4 + (int)(DotMath.Noise(x, 0, 8 + i) * 6)
                        ? DotMath.Pick(new uint[] { 0xF4F8FF, 0xE6EEFA }, x, y, 9) // snow cap
                        : DotMath.Pick(new uint[] { 0x7A7A7A, 0x8A8A8A, 0x6E6E6E, 0x949494 }, x / 2, y / 2, 10 + i);
                    if (i < 2) c = DotMath.Dither(x, y, 1 - amp) ? 0xB4C8EA : c;
                    b.Set(x, y, c);
                }
            }
        }

        // --- snowy floor (Steve's ledge raised on the left) ---
        for (int x = 0; x < b.Cols; x++)
        {
            // The left 30% of the floor is 6 rows higher; the goat's exited offset below depends
            // on this edge.
            int lip = x < (int)(b.Cols * 0.3) ? 6 : 0;
            for (int y = ground - lip; y < b.Rows; y++)
            {
                uint c = y - (ground - lip) < 5 ? DotMath.Pick(new uint[] { 0xF4F8FF, 0xE6EEFA, 0xFFFFFF }, x, y, 11)
                    : DotMath.Pick(new uint[] { 0x8A8A8A, 0x7A7A7A, 0x949494 }, x, y, 12);
                b.Set(x, y, DotMath.Dither(x, y, (y - ground) / (double)(b.Rows - ground) * 0.7) ? DotMath.Shade(c, 0.6) : c);
            }
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);

        // drifting clouds
        Paint.Clouds(b, t, ground / 3, 3, 0xF7F9FF, 0xD5E1FB, 41);

        // snow falling: light particles drifting down
        Paint.Falling(b, t, 30, new uint[] { 0xFFFFFF, 0xE6EEFA }, 0, ground, 0.04, 71);

        // --- goat on a 7 s loop: lowers its head at 1.5 s, charges 2.3-2.9,
        // holds 2.9-3.4, backs off mirrored 3.4-5.5; it stands on the raised
        // ledge when far enough left ---
        double m = Paint.Mod(t, 7.0);
        // Goat rest and impact positions at 10% and 62% of the width; the player stands at 74%.
        double G = b.Cols * 0.1, Pl = b.Cols * 0.62;
        double goatX = G; bool headLow = false;
        if (m >= 1.5 && m <= 2.3) headLow = true;
        if (m >= 2.3 && m <= 2.9) { headLow = true; goatX = G + (Pl - G) * DotMath.Ramp(m, 2.3, 2.9); }
        if (m >= 2.9 && m <= 3.4) goatX = Pl;
        if (m >= 3.4 && m <= 5.5) goatX = Pl - (Pl - G) * DotMath.Ramp(m, 3.4, 5.5);
        // At 20 columns left of the ledge edge, the goat is treated as standing on the ledge and
        // lifted the same 6 rows.
        bool exited = goatX < b.Cols * 0.3 - 20;
        // While charging, the goat hops 0 to 1 rows. The cast truncates, so a value of 2 is
        // reached only at the sine peak.
        int impactS = m >= 2.3 && m <= 2.9 ? (int)(Math.Abs(Math.Sin(m * 20)) * 2) : 0;
        b.Blit(Goat(headLow), (int)goatX, ground - 1 - (exited ? 6 : 0) - impactS, flipX: m >= 3.4 && m <= 5.5);
        var pose = Player.Idle(t, new PlayerProps(), 8);
        if (m >= 2.85 && m <= 4.2) // hurt, knocked back and lifted by the charge
        {
            pose.Hurt = Math.Max(0, 1 - (m - 2.85) / 0.30);
            // Knockback eases to 10 columns by 3.2 s, holds, then returns between 3.6 and 4.2 s.
            pose.Dx = RoundAway(10.0 * DotMath.Ramp(m, 2.85, 3.2) * (1 - DotMath.Ramp(m, 3.6, 4.2)));
            // Half a sine over 0.35 s lifts the player up to 5 rows and lands it at 3.2 s.
            if (m < 3.2) pose.Lift = RoundAway(Math.Sin((m - 2.85) / 0.35 * Math.PI) * 5);
        }
        Player.Draw(b, cast.Player, null, pose, (int)(b.Cols * 0.74), ground - 1, t);
    }
}
