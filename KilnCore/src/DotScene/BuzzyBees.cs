/*
 * Paints an outdoor dot scene in two passes: PaintStatic lays down sky, oak, beehive, ground
 * strata, flowers and a furnace base, and PaintDynamic draws clouds, falling honey, flame, smoke,
 * five orbiting bees and the player on top for time t. Both passes take the ground row from
 * Ground. PaintDynamic recomputes the hive corner and furnace column with the same formulas as
 * PaintStatic, so the two sets of numbers must change together.
 */
using static Kiln.Core.DotScene.DotMath;

namespace Kiln.Core.DotScene;

public sealed class BuzzyBees : IDotScene
{
    public string Id => "1.15";
    public uint Background => 0x86AAF2;

    /// <summary>
    /// Places the ground row at 64% of the buffer height, truncated; for example, 100 rows gives
    /// row 64.
    /// </summary>
    static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    /// <summary>
    /// Builds a 9-wide, 7-row sprite from character rows. flap switches the two wing rows, and
    /// pollen swaps the bottom row for one with two 'p' dots.
    /// </summary>
    public static Sprite Bee(bool flap, bool pollen) => new(
        flap
            ? new[] { "...ww.ww.", "...ww.ww.", ".YYBYYBYY", "YYYBYYBkY", "YYYBYYBYY", ".YYBYYBYY", pollen ? "..p..p..." : "........." }
            : new[] { ".........", "..www.ww.", ".YYBYYBYY", "YYYBYYBkY", "YYYBYYBYY", ".YYBYYBYY", pollen ? "..p..p..." : "........." },
        new Dictionary<char, uint>
        {
            ['Y'] = 0xF2C640,
            ['B'] = 0x2A2A2A,
            ['w'] = 0xE8F4F8,
            ['k'] = 0x1E1E1D,
            ['p'] = 0xFFE27A
        });

    public void PaintStatic(DotBuffer b)
    {
        int gy = Ground(b);
        Paint.Sky(b, gy, 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6);
        // oak: trunk and crown
        int ox = (int)(b.Cols * 0.3);
        b.Fill(ox, gy - 44, 5, 44, 0x6B5133);
        for (int y = gy - 74; y < gy - 38; y++)
            for (int x = ox - 26; x < ox + 30; x++)
            {
                // d < 1 keeps an ellipse centred at (ox + 2, gy - 56) with semi-axes of about 27.6
                // columns (√760) and 17.3 rows (√300). Cells where Noise is 0.1 or less stay
                // unpainted.
                double d = Math.Pow(x - ox - 2, 2) / 760 + Math.Pow(y - gy + 56, 2) / 300;
                if (d < 1 && Noise(x, y, 3) > 0.1)
                    b.Set(x, y, Pick(new uint[] { 0x3E7A2C, 0x4A8A34, 0x356A26 }, x, y, 4));
            }
        // beehive: rings in three colours
        int cx = ox + 8, cy = gy - 38;
        for (int ry = 0; ry < 14; ry++)
            for (int rx = 0; rx < 14; rx++)
            {
                int r = Math.Max(Math.Abs(rx - 7), Math.Abs(ry - 7));
                // r is the Chebyshev distance from (7, 7), so colours go in square rings in a
                // three-step cycle; the outer ring r = 7 gives 7 % 3 = 1, which is yellow.
                uint c = r % 3 == 0 ? (uint)0x8A5A2A : r % 3 == 1 ? 0xF2C640u : 0xE0AE30;
                if (rx is >= 5 and <= 8 && ry is >= 8 and <= 11) c = 0x3A2412;
                b.Set(cx + rx, cy + ry, c);
            }
        Paint.Strata(b, gy, new uint[] { 0x5DA03F, 0x6DB34A, 0x4F8F35 }, 3, new uint[] { 0x8A5A33, 0x6F4627, 0x9B6B3F }, 30, new uint[] { 0x7F7F7F, 0x6E6E6E }, 23);
        var flw = new uint[] { 0xF2E64A, 0xE53B2C, 0xF4F4F4, 0x8E6FD6, 0xF29A3A, 0x4A78EE };
        // Tries a flower every fifth column from x = 2. Each one has a stem 2 or more rows tall, a
        // bloom on top and two side petals one row lower.
        for (int x = 2; x < b.Cols; x += 5)
        {
            if (Noise(x, 0, 24) <= 0.3) continue;
            int h = 2 + (int)(Noise(x, 1, 24) * 4);
            for (int y = 0; y < h; y++)
                b.Set(x, gy - 1 - y, 0x3E8A2A);
            // The trailing % flw.Length keeps the index in range even if the scaled noise reaches
            // the array length.
            uint c = flw[(int)(Noise(x, 2, 24) * flw.Length) % flw.Length];
            b.Set(x, gy - 1 - h, c);
            b.Set(x - 1, gy - h, c);
            b.Set(x + 1, gy - h, c);
        }
        // furnace beside the hive, under the same tree
        int fx = (int)(b.Cols * 0.32);
        b.Fill(fx - 7, gy - 3, 15, 3, 0x6B4A2C);       // base course
        b.Fill(fx - 5, gy - 5, 11, 2, 0x8A5A33);       // stone step
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int gy = Ground(b);
        Paint.Clouds(b, t, gy / 3, 3, 0xF7F9FF, 0xD5E1FB, 41);
        // Must match the hive corner in PaintStatic (ox + 8, gy - 38).
        int cx = (int)(b.Cols * 0.3) + 8, cy = gy - 38;
        // honey drips from the hive
        double hp = Paint.Mod(t, 2.4) / 2.4;
        // hp repeats from 0 to 1 every 2.4 time units. Squaring it makes the drop speed up. It
        // falls from cy + 14 by at most 20 rows, ending near gy - 4.
        b.Set(cx + 7, cy + 14 + (int)(hp * hp * (gy - cy - 18)), 0xF5A42E);
        // fire below the hive
        int fx = (int)(b.Cols * 0.32);
        Paint.Flame(b, fx - 5, gy - 6, 11, 9, t);
        // smoke
        for (int k = 0; k < 10; k++)
        {
            // Ten puffs with phases k/10 apart each rise 30 rows from gy - 14. Their sideways
            // swing widens as pk grows, while the Dither argument 1 - pk shrinks.
            double pk = Paint.Mod(t * 0.2 + k / 10.0, 1);
            int sx = fx + (int)(Math.Sin(t + k) * (1 + pk * 5));
            int sy = gy - 14 - (int)(pk * 30);
            if (Dither(sx, sy, 1 - pk))
                b.Set(sx, sy, 0xC8C8CC);
        }
        // bees orbit the hive, several altitudes at once, wings flickering
        for (int k = 0; k < 5; k++)
        {
            double ang = t * (0.9 + k * 0.13) + k * 1.3;
            double x = cx + Math.Cos(ang) * (18 + k * 9) + k * 6;
            double y = cy + 6 + Math.Sin(ang * 1.7) * (8 + k * 2) + k * 3;
            // x moves as cos(ang), whose rate of change is -sin(ang), so flipX is set while a bee
            // moves left. Even-numbered bees carry pollen.
            b.Blit(Bee(Math.Sin(t * 22 + k) > 0, k % 2 == 0), (int)x, (int)y, flipX: -Math.Sin(ang) < 0);
        }

        var props = new PlayerProps { Held = HeldItem.HoneyBottle };
        Player.Draw(b, cast.Player, props, Player.Idle(t, props, 10), (int)(b.Cols * 0.7), gy - 1, t);
    }
}
