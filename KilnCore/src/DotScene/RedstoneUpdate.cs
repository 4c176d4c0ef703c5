/*
 * Paints a stone-brick room with a redstone setup. PaintStatic draws the wall, pillars, a diagonal
 * chain of three hoppers and the block they feed. PaintDynamic moves items down the chain and
 * drives a signal that lights torches, a wire and lamps. hx and dx are computed the same way in
 * both methods, and the item path stays on the static hoppers only while the two agree.
 */
namespace Kiln.Core.DotScene;

using System;
using System.Collections.Generic;

public sealed class RedstoneUpdate : IDotScene
{
    public string Id => "1.5";
    public uint Background => 0x1A1A1E;

    /// <summary>Quartz held item.</summary>
    public static readonly HeldItem Quartz = new(new Sprite([
        "..w..",
        ".wQq.",
        "wQQQq",
        ".qQq.",
        "..q..",
    ], new Dictionary<char, uint> { ['w'] = 0xFFFFFF, ['Q'] = 0xE8E0D8, ['q'] = 0xB8ACA0 }));

    /// <summary>Hopper sprite: 16x10 funnel over a 4-wide stem</summary>
    public static readonly Sprite Hopper = new(16, 16, (x, y) =>
    {
        // Rows 0-9 form the funnel: a rim on row 0 and on the outer columns, then a dark opening
        // across rows 1-2. Below that the sides slope, with i = (y-3)/2 moving each side in one
        // column every two rows, from 0 at row 3 to 3 at row 9. Rows 10-15 are the 4-wide stem.
        if (y < 10)
        {
            if (y == 0 || x == 0 || x == 15) return 0x3A3A3E;
            if (y < 3) return x is >= 2 and <= 13 ? 0x1E1E22u : 0x4A4A4Eu;
            // funnel slopes: empty outside the diagonal
            int i = (y - 3) / 2;
            if (x < i || x > 15 - i) return null;
            return x == i || x == 15 - i ? 0x2E2E32u : 0x4A4A4Eu;
        }
        if (x < 6 || x > 9) return null;
        return x == 6 ? 0x3A3A3Eu : 0x4A4A4Eu;
    });

    int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        // stone brick backdrop
        for (int y = 0; y < ground; y++)
            for (int x = 0; x < b.Cols; x++)
            {
                int row = y / 8;
                // Bricks are 8 rows tall and 16 wide, with mortar on row 7 and column 15 of each.
                // Odd rows shift the joint by 8 to give a running bond, and Dither at 0.25 picks
                // the pixels that are darkened to 0.8.
                uint c = (y % 8 == 7 || (x + row % 2 * 8) % 16 == 15) ? 0x3A3A3E
                    : DotMath.Pick([0x6E6E72, 0x7A7A7E, 0x626266, 0x84848A], x / 16 + row * 7, row, 123);
                b.Set(x, y, DotMath.Dither(x, y, 0.25) ? DotMath.Shade(c, 0.8) : c);
            }
        // pillars flanking the room
        foreach (double f in new[] { 0.03, 0.98 })
        {
            int bx = (int)(b.Cols * f) - 6;
            for (int y = 0; y < ground; y++)
                for (int x = 0; x < 12; x++)
                    b.Set(bx + x, y, x is 0 or 11 ? 0xC8C0B4u : (x % 4 == 1 ? 0xE0D8CCu : 0xEAE4DAu));
        }
        int hx = (int)(b.Cols * 0.1);
        for (int i = 0; i < 3; i++)
            b.Blit(Hopper, hx + i * 16, ground - 1 - 32 + i * 16);
        // block at the end of the hopper chain
        int dx = hx + 46;
        b.Fill(dx, ground - 14, 16, 14, 0x9A6A2E);
        b.Fill(dx, ground - 14, 16, 1, 0x6A4A22);
        b.Fill(dx, ground - 9, 16, 1, 0x6A4A22);
        b.Fill(dx + 7, ground - 11, 2, 4, 0xB8B8B8);
        // ground
        Paint.Strata(b, ground, [0x8A8A8E, 0x7A7A7E, 0x949498], 3, [0x6E6E72, 0x7A7A7E, 0x626266], 20, [0x4A4A4E, 0x3E3E42], 124);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        int hx = (int)(b.Cols * 0.1);
        int dx = hx + 46;
        // items falling down successive hoppers
        uint[] qCol = [0xE8E0D8, 0xD8341F, 0x4AEDD9, 0xF5D74A, 0x5DA03F];
        for (int i = 0; i < 4; i++)
        {
            // The i/4 offsets space the four items a quarter of the path apart. The integer part
            // of the same sum steps each time an item wraps, which gives it the next colour.
            double ph = Paint.Mod(t * 0.5 + i / 4.0, 1);
            uint c = qCol[((int)(t * 0.5 + i / 4.0) + i) % qCol.Length];
            // path: top of stack → funnel → stem bottom → into the block
            var path = new (double X, double Y)[] {
                (hx + 6, ground-60), (hx+6, ground-40), (hx+22, ground-24), (hx+38, ground-8), (dx+6, ground-10) };
            double f = ph * (path.Length - 1);
            // f runs from 0 to 4 across the four segments, and Min keeps seg+1 inside the array if
            // ph reaches 1. For ph 0.6, f is 2.4, so the item is 40% of the way from (hx+22,
            // ground-24) to (hx+38, ground-8).
            int seg = Math.Min(path.Length - 2, (int)f);
            double u = f - seg;
            var (ax, ay) = path[seg]; var (bx, by) = path[seg + 1];
            double qx = ax + (bx - ax) * u, qy = ay + (by - ay) * u;
            b.Fill((int)qx, (int)qy, 4, 4, c);
            b.Set((int)qx, (int)qy, DotMath.Shade(c, 1.2));
        }
        // torches lit by the signal strength
        double signal = Math.Sin(t * 0.8) * 0.5 + 0.5;
        int nx = dx + 18;
        b.Fill(nx, ground - 3, 14, 3, 0xB8B8B8);
        foreach (var (rx2, lit) in new[] { (2, signal > 0.2), (10, signal > 0.2), (6, signal > 0.6) })
        {
            b.Fill(nx + rx2, ground - 7, 2, 4, 0x8A6A3A);
            b.Fill(nx + rx2, ground - 8, 2, 2, lit ? 0xFF3A2Au : 0x6A1A1Au);
        }
        int sx = nx + 15;
        // redstone line powers the lamps as the signal rises
        double[] lampFracs = [0.38, 0.5, 0.62];
        int targetX = (int)(b.Cols * 0.66);
        // The lit part of the wire grows from sx with the signal, and a lamp turns on once that
        // length passes the lamp's left edge. For a 100-long wire at signal 0.5, litLength is 50,
        // so a lamp 40 columns past sx is lit.
        int litLength = (int)((targetX - sx) * signal);
        for (int x = sx; x < targetX; x++)
            b.Set(x, ground - 1, (x - sx) < litLength ? (x % 3 == 0 ? 0xFF4A2Au : 0xD8241Au) : 0x5A1010u);
        for (int i = 0; i < lampFracs.Length; i++)
        {
            int lampX = (int)(b.Cols * lampFracs[i]);
            bool lampLit = lampX - sx < litLength;
            for (int yy = 0; yy < 14; yy++)
                for (int xx = 0; xx < 14; xx++)
                {
                    bool bord = xx == 0 || yy == 0 || xx == 13 || yy == 13;
                    uint col = lampLit
                        ? bord ? 0x9A5A2Au : ((xx + yy + i) % 5 == 0 ? 0xFFF0B0u : 0xF8C860u)
                        : bord ? 0x5A3418u : ((xx + yy) % 5 == 0 ? 0x8A5A30u : 0x6A4224u);
                    // yy counts upward, so each 14x14 lamp fills rows ground-15 up to ground-28.
                    b.Set(lampX + xx, ground - 15 - yy, col);
                }
            if (lampLit) for (int k = 0; k < 6; k++)
                if (DotMath.Dither(lampX + k * 3, ground - 20, 0.5))
                    b.Set(lampX - 2 + k * 3, ground - 17 - (int)(DotMath.Noise(k, (int)(t * 4), 125) * 4), 0xFFE08A);
        }
        // player holding a quartz item
        var props = new PlayerProps { Held = Quartz };
        // The quartz props go both to Idle for the pose and to Draw.
        Player.Draw(b, cast.Player, props, Player.Idle(t, props, 6), (int)(b.Cols * 0.8), ground - 1, t);
    }
}
