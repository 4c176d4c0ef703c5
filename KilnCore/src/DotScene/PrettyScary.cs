/*
 * Paints a night scene. PaintStatic draws the sky, moon, stars, bare trees and a mound.
 * PaintDynamic adds glowing faces, the three-headed sprite from Wither with its wisps, a falling
 * skull, bats, fireworks and the player each frame. Most motion comes from sines of t, or from
 * Paint.Mod cycles that are split into timed phases. The player stands at the fireworks' x, so the
 * raised arm lines up with each launch.
 */
namespace Kiln.Core.DotScene;

using System;
using System.Collections.Generic;

public sealed class PrettyScary : IDotScene
{
    public string Id => "1.4";
    public uint Background => 0x0E1028;

    int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    public static Sprite Wither(double t)
    {
        uint[] dark = [0x1E1E1E, 0x2A2A2A, 0x141414, 0x343434];
        // Rounding sin(t*2) away from zero gives -1, 0 or 1. The left head adds it and the right
        // head subtracts it, so the side heads bob in opposite directions.
        int sway = (int)Math.Round(Math.Sin(t * 2.0), MidpointRounding.AwayFromZero);
        uint? Head(int x, int y, int x0, int y0, int s)
        {
            if (x < x0 || x >= x0 + s || y < y0 || y >= y0 + s) return null;
            int a = x - x0, c = y - y0;
            // For a head of size s, the eyes sit in row s/2-1 at columns 1 and s-2, and the teeth
            // sit on even columns of row s-2. With s=8 the eyes are at (1,3) and (6,3) and the
            // teeth at columns 2, 4 and 6 of row 6.
            if (c == s / 2 - 1 && (a == 1 || a == s - 2)) return 0xC8C8C8;
            if (c == s - 2 && a >= 1 && a < s - 1 && a % 2 == 0) return 0x8A8A8A;
            return DotMath.Pick(dark, x, y, 114);
        }
        return new Sprite(30, 38, (x, y) =>
        {
            // centre head
            if (Head(x, y, 11, 0, 8) is { } h) return h;
            // left/right heads
            if (Head(x, y, 2, 3 + sway, 6) is { } l) return l;
            if (Head(x, y, 22, 3 - sway, 6) is { } r) return r;
            // shoulders
            if (x is >= 2 and <= 27 && y is >= 9 and <= 11) return DotMath.Pick(dark, x, y, 115);
            // spine
            if (x is >= 13 and <= 16 && y is >= 12 and <= 26) return DotMath.Pick(dark, x, y, 116);
            // ribs
            if (y is >= 14 and <= 25 && y % 3 == 0 && x is >= 8 and <= 21) return 0x2A2A2A;
            // tail
            int tail = 14 + (int)(Math.Sin(y * 0.3 + t * 2) * 2);
            if (y is >= 27 and <= 37 && x >= tail && x <= tail + 1) return 0x1E1E1E;
            return null;
        });
    }

    /// <summary>
    /// Both frames are 7 wide and share one palette. The flap frame puts the wing tips on the top
    /// row; the other frame drops them to the bottom two rows.
    /// </summary>
    public static Sprite Bat(bool flap) => flap
        ? new Sprite(["w.....w", "ww.b.ww", ".wbbbw.", "..bkb..", "...b..."], new Dictionary<char, uint> { ['w'] = 0x2A2018, ['b'] = 0x4A3A2E, ['k'] = 0x1E1E1D })
        : new Sprite([
            "..b.b..",
            ".wbbbw.",
            "wwbkbww",
            "w..b..w",
        ], new Dictionary<char, uint> { ['w'] = 0x2A2018, ['b'] = 0x4A3A2E, ['k'] = 0x1E1E1D });

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, [0x0A0A20, 0x10123A, 0x1A1C4E, 0x2A2A5E]);
        // full moon with craters
        int mx = (int)(b.Cols * 0.62), my = 14;
        b.Fill(mx, my, 16, 16, 0xE8ECF4);
        b.Fill(mx + 3, my + 4, 4, 3, 0xC8CEDA);
        b.Fill(mx + 9, my + 9, 3, 3, 0xC8CEDA);
        // stars
        for (int i = 0; i < 40; i++)
            b.Set((int)(DotMath.Noise(i, 0, 117) * b.Cols),
                (int)(DotMath.Noise(i, 1, 117) * ground * 0.5), 0xC8CCE8);
        // dead tree silhouettes
        foreach (var (fx, h) in new[] { (0.04, 50), (0.5, 38), (0.97, 46) })
        {
            int tx = (int)(b.Cols * fx), ty = ground - h;
            b.Fill(tx, ty, 3, h, 0x2A2030);
            // A branch with negative bo grows left from the trunk's left edge; otherwise it starts
            // bo columns right and grows right. It begins by rows below the treetop and climbs one
            // row every two pixels. Every listed by is below the shortest height, 38, so all four
            // branches are drawn on each tree.
            foreach (var (bo, by, bl) in new[] { (-1, 14, 8), (3, 20, 9), (-1, 28, 6), (3, 8, 5) })
                if (by < h)
                    for (int k = 0; k < bl; k++)
                        b.Set(tx + (bo < 0 ? -k : bo + k), ty + (by - k / 2), 0x2A2030);
        }
        // mound in the foreground left
        int wx = (int)(b.Cols * 0.14);
        b.Fill(wx, ground - 4, 16, 4, 0x4A3A2E);
        for (int x = wx; x < wx + 16; x += 3) b.Set(x + 1, ground - 3, 0x3A2A22);
        // ground
        Paint.Strata(b, ground, [0x3E6A2C, 0x325A24, 0x4A7A34], 4, [0x4A3222, 0x3E2A1C, 0x54382A], 30, [0x3E3E3E, 0x4A4A4A], 118);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        // three glowing faces on the ground
        double[] standX = [0.34, 0.46, 0.98];
        for (int k = 0; k < standX.Length; k++)
        {
            int px = (int)(b.Cols * standX[k]) - 4;
            b.Fill(px, ground - 9, 9, 8, 0xD8781E);
            b.Fill(px + 4, ground - 10, 1, 1, 0x4A6A2A);
            uint eye = Math.Sin(t * 5 + k * 2) > -0.3 ? 0xFFE04Au : 0xF0A02Au;
            b.Set(px + 2, ground - 7, eye); b.Set(px + 6, ground - 7, eye);
            b.Fill(px + 2, ground - 4, 5, 1, eye); b.Set(px + 4, ground - 5, eye);
        }
        // the wither hovers on the left
        int wx2 = (int)(b.Cols * 0.08);
        // Rounding sin(t*0.9)*4 bobs the sprite up to 4 rows up or down.
        int wy2 = ground - 14 + (int)(Math.Round(Math.Sin(t * 0.9) * 4, MidpointRounding.AwayFromZero));
        b.Blit(Wither(t), wx2, wy2, 48, 61);
        // The noise is keyed by (int)(t*3), so the wisps jump to new spots three times a second
        // instead of drifting.
        for (int k = 0; k < 14; k++)  // soul wisps
            b.Set(wx2 + (int)(DotMath.Noise(k, (int)(t * 3), 119) * 54) - 2,
                wy2 - (int)(DotMath.Noise(k, (int)(t * 3), 120) * 64), 0x1A1A1A);
        // every 3 s a skull arcs down from the wither and bursts on the ground
        double cd = Paint.Mod(t, 3);
        // Each 3 s cycle splits into a 1.2 s fall, 0.4 s of sparks and 1.4 s of nothing.
        if (cd < 1.2)
        {
            double u = cd / 1.2;
            // x moves 40 right linearly while y grows with u squared. At u=1 the skull reaches
            // wx2+64, ground-2, exactly where the sparks below are centred.
            int sx2 = wx2 + 24 + (int)(u * 40), sy2 = wy2 - 50 + (int)(u * u * (ground - wy2 + 48));
            b.Fill(sx2, sy2, 4, 4, 0x1E1E1E); b.Set(sx2 + 1, sy2 + 1, 0xC8C8C8);
        }
        else if (cd < 1.6)
        {
            double u = (cd - 1.2) / 0.4;  // hit sparks
            // Each of the 8 sparks uses angle k radians and spreads up to 10 columns sideways and
            // 6 rows up as u goes from 0 to 1.
            for (int k = 0; k < 8; k++)
                b.Set(wx2 + 64 + (int)(Math.Cos(k) * u * 10), ground - 2 - (int)(Math.Abs(Math.Sin(k)) * u * 6),
                    (k % 2 == 0) ? 0x3A3A3Au : 0x8A8A8Au);
        }
        // bats flitting
        for (int k = 0; k < 5; k++)
        {
            int bx2 = (int)(b.Cols * (0.2 + (DotMath.Noise(k, 0, 121) * 0.6))
                + Math.Sin(t * (1.1 + k * 0.3) + k) * 24);
            int by2 = (int)(ground * (0.2 + (DotMath.Noise(k, 1, 121) * 0.4))
                + Math.Cos(t * (1.7 + k * 0.2)) * 8);
            // The frame flips every tenth of a second. The integer k shifts the parity, so
            // neighbouring bats are always in opposite frames.
            b.Blit(Bat((int)(t * 10 + k) % 2 == 0), bx2, by2);
        }
        // fireworks on the right, a new one every 4 s
        int rx = (int)(b.Cols * 0.76);
        double phase = Paint.Mod(t, 4);
        // cycle counts whole 4 s periods. It picks the colour pair in turn and seeds the burst
        // position, so each launch keeps one spot and one colour for its whole period.
        int cycle = (int)(t / 4);
        uint[][] sparkCols = [[0xFF4A6A, 0xFFB0C0], [0x4AD8FF, 0xC8F4FF], [0xFFD84A, 0xFFF4B0], [0x8AFF5A, 0xD8FFC0]];
        uint[] sparkCol = sparkCols[cycle % sparkCols.Length];
        int cx = rx - 14 + (int)(DotMath.Noise(cycle, 0, 122) * 10);
        int cyy = (int)(ground * (0.22 + DotMath.Noise(cycle, 1, 122) * 0.15));
        if (phase < 1.2)  // rocket rises trailing sparks
        {
            // The rocket starts 20 rows above the ground and eases up to the burst height cyy over
            // 1.2 s. Its 7-pixel trail thins toward the tail as the dither level falls.
            int cyi = ground - 20 - (int)((ground - 20 - cyy) * DotMath.Ease(phase / 1.2));
            b.Fill(cx, cyi, 2, 4, 0xC8343A); b.Set(cx, cyi + 1, 0xF0F0F0);
            for (int i = 1; i < 8; i++)
                if (DotMath.Dither(cx, cyi + 4 + i, 1 - i / 8.0))
                    b.Set(cx + i % 2, cyi + 4 + i, 0xFFD06A);
        }
        else if (phase < 3)               // burst particles fan out and fade
        {
            double u = (phase - 1.2) / 1.8;
            for (int i = 0; i < 28; i++)
            {
                double off = i / 28.0 * 2 * Math.PI;
                double rr = 4 + u * 22;
                int px2 = cx + (int)(Math.Cos(off) * rr);
                int py2 = cyy + (int)(Math.Sin(off) * rr + u * u * 8);
                // The threshold (u-0.6)*2 starts at -1.2, below any sine, so every particle shows
                // at first. It rises to 0.8 at u=1 and hides most of them, which fades the burst
                // with a flicker.
                if (Math.Sin(t * 30 + i) > (u - 0.6) * 2)
                    b.Set(px2, py2, i % 3 == 0 ? sparkCol[1] : sparkCol[0]);
            }
        }
        // the player raises an arm at each launch
        var idle = Player.Idle(t, new(), 1);
        // The arm angle drops linearly from 0.9 at launch to 0 after 0.6 s.
        if (phase < 0.6) idle.ArmAngle = 0.9 * (1 - phase / 0.6);
        Player.Draw(b, cast.Player, null, idle, rx, ground - 1, t);
    }
}
