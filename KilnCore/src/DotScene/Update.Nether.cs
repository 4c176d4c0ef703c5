/*
 * Paints a nether scene in two passes: PaintStatic draws the wall, glow around two lava columns,
 * three capped pillars and a ground mound, and PaintDynamic animates the lava, rising particles, a
 * piglin and an armoured player. Ground and LavaX are shared, so the animated lava lands on its
 * static glow. A 9 s phase drives the exchange: the player swings, an ingot arcs into the piglin's
 * hand, the piglin inspects it and then throws a dirt item. The hand position comes from the same
 * angle used to rotate the arm, so held and flying items follow the arm.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kiln.Core.DotScene
{
    public sealed class NetherUpdate : IDotScene
    {
        public string Id => "1.16";
        public uint Background { get; } = 0x2A0A0A;

        /// <summary>
        /// Twelve rows by three columns, with the rows built by repetition as 2 + 9 + 1.
        /// </summary>
        public static readonly Sprite PiglinArm = new(
            Enumerable.Repeat("LLL", 2)
            .Concat(Enumerable.Repeat("PPp", 9))
            .Concat(new[] { "ppp" })
            .ToArray(),
            new Dictionary<char, uint> { ['L'] = 0x6A4026, ['P'] = 0xD9967C, ['p'] = 0xC27E64 });

        public static readonly Sprite GoldIngot = new(new[]
        {
            "..YYYY.",
            ".YyYYYY",
            "YYYYYYo",
            "ooooooo",
        }, new Dictionary<char, uint> { ['Y'] = 0xF5D74A, ['y'] = 0xFFF39A, ['o'] = 0xB08A1E });

        public static readonly Sprite DirtItem = new(new[]
        {
            ".dDdD.",
            "dDdDdD",
            "DdDDdD",
            "dDdDDd",
            "DDdDdD",
            ".dDDd.",
        }, new Dictionary<char, uint> { ['d'] = 0x6F4627, ['D'] = 0x8A5A33 });

        private int Ground(DotBuffer b) => (int)(b.Rows * 0.63);
        private int[] LavaX(DotBuffer b) => new[] { (int)(b.Cols * 0.30), (int)(b.Cols * 0.86) };

        /// <summary>
        /// Builds a 20-by-32 sprite pixel by pixel and returns null where a pixel is transparent.
        /// Only the head rows are offset by headDip, so a dip of 1 lowers the head one row over the
        /// torso's first row, while the torso (rows 8 to 19) and legs (rows 20 to 31) stay put.
        /// </summary>
        public static Sprite PiglinBody(int headDip) => new(20, 32, (x, y) =>
        {
            uint skin = 0xD9967C, shade = 0xC27E64, sHi = 0xA86A52;
            int yy = y - headDip;
            if (yy >= 0 && yy < 8)
            {
                if (x >= 3 && x <= 6) return yy < 2 ? shade : sHi;
                if (x >= 7 && x <= 16)
                {
                    int fx = x - 7;
                    if (yy == 3 && (fx == 1 || fx == 8)) return 0x2A1C14;
                    if (yy >= 4 && yy <= 6 && fx >= 3 && fx <= 6)
                    {
                        if (yy == 5 && (fx == 3 || fx == 6)) return 0x8A4A3A;
                        return 0xF0B7A0;
                    }
                    if (yy == 6 && (fx == 1 || fx == 8)) return 0xF2E6C8;
                    return yy < 2 ? 0xE5A68C : (DotMath.Noise(x, yy, 5) < 0.15 ? shade : skin);
                }
                if (x == 2 && yy >= 2 && yy <= 5) return 0xB4705A;
                if (x >= 17 && x <= 18 && yy >= 2 && yy <= 6) { if (!(x == 18 && yy == 2)) return shade; }
            }
            if (y >= 8 && y < 20)
            {
                if (x >= 8 && x <= 15)
                {
                    if (y == 14) return (x >= 11 && x <= 12) ? 0xF5C84Au : 0x4A2C18u;
                    if (y == 13 && (x >= 11 && x <= 12)) return 0xF5C84A;
                    return DotMath.Noise(x, y, 6) < 0.2 ? 0x5E3820u : 0x7A4A2Au;
                }
                if (x >= 6 && x <= 7) return 0x5E3820;
                if (x >= 2 && x <= 5) return y < 10 ? 0x6A4026 : (x == 2 ? sHi : shade);
            }
            if (y >= 20 && y < 32)
            {
                if (x >= 8 && x <= 15) return y >= 29 ? 0x3E2716u : ((x == 11 || x == 12) ? 0x57361Fu : 0x6E4428u);
                if (x >= 6 && x <= 7) return y >= 29 ? 0x2E1C10u : 0x4E3018u;
            }
            return null;
        });

        public void PaintStatic(DotBuffer b)
        {
            int top = Ground(b);
            for (int y = 0; y < top; y++)
                for (int x = 0; x < b.Cols; x++)
                {
                    // The wall colour ramps with height down to the ground, and noise sampled on
                    // 3-by-3 cells brightens scattered blocks.
                    uint c = DotMath.DitherRamp(new uint[] { 0x1E0606, 0x2E0A0A, 0x431212, 0x5A1A18 }, y / (double)top, x, y);
                    if (DotMath.Noise(x / 3, y / 3, 5) > 0.93) c = DotMath.Shade(c, 1.3);
                    b.Set(x, y, c);
                }
            foreach (int lx in LavaX(b))
                for (int yy = 0; yy < top; yy++)
                    for (int xx = lx - 20; xx < lx + 26; xx++)
                    {
                        // The glow peaks at lx+3, the centre of the seven-column lava stream drawn
                        // later, and fades to nothing 23 columns to either side. The dither odds
                        // are 0.6 times that value.
                        double d = 1 - Math.Abs(xx - lx - 3) / 23.0;
                        if (d <= 0) continue;
                        if (DotMath.Dither(xx, yy, d * 0.6)) b.Set(xx, yy, 0x7A2A14);
                    }
            double[] pillars = { 0.10, 0.50, 0.95 };
            for (int p = 0; p < pillars.Length; p++)
            {
                int cx = (int)(b.Cols * pillars[p]);
                int h = (int)(top * (0.45 + 0.10 * (p % 2)));
                b.Fill(cx, top - h, 5, h, 0x7B2E45);
                for (int y = top - h; y < top; y++) if (DotMath.Noise(cx, y, 61) < 0.3) b.Set(cx + 1, y, 0x5C2235);
                for (int yy = top - h - 14; yy < top - h + 3; yy++)
                    for (int xx = -14; xx <= 18; xx++)
                    {
                        // The cap spans 17 rows ending three rows below the stem top and is
                        // centred on the stem's middle column (xx 2). Its half width grows
                        // downward, from 6 at the first row to 14 at the last, plus two.
                        int half = 14 - (top - h + 3 - yy) / 2;
                        if (Math.Abs(xx - 2) <= half + 2)
                            b.Set(cx + xx, yy, DotMath.Noise(cx + xx, yy, 62) < 0.08 ? 0xFFAE45u : DotMath.Pick(new uint[] { 0xA31D1D, 0x8B1414, 0xB82A22 }, cx + xx, yy, 63));
                    }
                for (int k = 0; k < 5; k++)
                {
                    // Five hanging strands are placed six columns apart from cx-10, each 6 rows
                    // plus a noise-scaled length, with a distinct tip pixel.
                    int bx = cx - 10 + k * 6;
                    int bh = 6 + (int)(DotMath.Noise(bx, 0, 64) * 14);
                    for (int i = 0; i < bh; i++) b.Set(bx, top - h + 3 + i, i == bh - 1 ? 0xD9483Au : 0xA3241Du);
                }
            }
            int cacheX = (int)(b.Cols * 0.62);
            for (int x = 0; x < b.Cols; x++)
            {
                // Mound height peaks at 5 at cacheX+8 and drops by one every three columns,
                // reaching 0 at 15 columns out; for example, x = cacheX+14 gives 3.
                int mound = Math.Max(0, 5 - Math.Abs(x - cacheX - 8) / 3);
                for (int y = top - mound; y < b.Rows; y++)
                {
                    uint c = (y - (top - mound)) < 3 ? DotMath.Pick(new uint[] { 0x8F1F1F, 0xB02A2A, 0x7A1818 }, x, y, 66) : DotMath.Pick(new uint[] { 0x6E2626, 0x5A1E1E, 0x7A2C2C, 0x4E1A1A }, x, y, 67);
                    b.Set(x, y, DotMath.Dither(x, y, (y - top) / (double)(b.Rows - top) * 0.8) ? DotMath.Shade(c, 0.55) : c);
                }
                if (DotMath.Noise(x, 0, 68) > 0.6 && (x < cacheX - 2 || x > cacheX + 18))
                { b.Set(x, top - mound - 1, 0xC23A2E); if (DotMath.Noise(x, 1, 68) > 0.5) b.Set(x, top - mound - 2, 0xD9483A); }
            }
        }

        public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
        {
            int top = Ground(b);
            foreach (int lx in LavaX(b))
                for (int yy = 0; yy < top; yy++)
                    for (int xx = lx; xx < lx + 7; xx++)
                    {
                        double w = Math.Sin(yy * 0.5 - t * 6 + xx * 0.9);
                        b.Set(xx, yy, (uint)(w > 0.6 ? 0xFFE08A : (w > -0.2 ? 0xFF9A2E : 0xE0561C)));
                    }
            Paint.Rising(b, t, 40, new uint[] { 0xD9483A, 0xFF7A3A, 0xFFB45A }, 4, top - 2, 0.05, 3);
            double period = 9.0, phase = Paint.Mod(t, period);
            int bx = (int)(b.Cols * 0.22), cacheX = (int)(b.Cols * 0.62) + 4, cacheY = top - 6;
            // Timeline within each 9 s cycle: from 0 to 0.6 the player swings, from 0.35 to 1.0
            // the ingot is in flight, from 0.7 to 1.2 the piglin reaches, from 1.2 to 3.8 it
            // inspects with a dipping head, from 3.8 to 4.3 the arm rises further, and from 4.1 to
            // 8.4 the dirt is thrown and then lies on the ground.
            bool inspecting = phase >= 1.2 && phase <= 3.8;
            int headDip = inspecting && Math.Sin(t * 5) > 0 ? 1 : 0;
            int bob = Math.Sin(t * 2.2) > 0.5 ? 1 : 0;
            b.Blit(PiglinBody(headDip), bx, top - 1 - bob);
            double angle = 0.10 + Math.Sin(t * 1.4) * 0.06;
            // These angle assignments run in order, so later windows override earlier ones; the
            // 3.8 to 4.3 ramp goes from 1.5 to 2.1 radians.
            if (phase >= 0.7 && phase <= 1.2) angle = 0.9;
            if (inspecting) angle = 1.5;
            if (phase >= 3.8 && phase <= 4.3) angle = 1.5 + (phase - 3.8) / 0.5 * 0.6;
            // The shoulder is fixed relative to the body's blit position, including the bob, and
            // the arm rotates about its top centre (1.5, 0).
            double shoulderX = bx + 17, shoulderY = top - 1 - bob - 23;
            b.BlitRotated(PiglinArm, shoulderX, shoulderY, (1.5, 0), -angle);
            // The hand sits 10.5 dots along the arm. Angle 0 hangs straight down, and angle 1.5
            // puts the hand about 10.5 right of the shoulder and 0.7 below it.
            double handX = shoulderX + Math.Sin(angle) * 10.5, handY = shoulderY + Math.Cos(angle) * 10.5;
            if (inspecting || (phase >= 0.95 && phase <= 1.2))
                b.Blit(GoldIngot, (int)handX - 3, (int)handY + 2 - (inspecting ? 2 : 0));
            if (phase >= 0.35 && phase <= 1.0)
            {
                // f maps phase 0.35 to 1.0 onto 0 to 1. The ingot moves linearly from 18 rows
                // above the cache toward the current hand position, with a parabolic lift that
                // peaks at 18 rows when f is 0.5.
                double f = (phase - 0.35) / 0.65;
                double fx = cacheX - 4, fy = cacheY - 18;
                b.Blit(GoldIngot, (int)(fx + (handX - fx) * f) - 3, (int)(fy + (handY - fy) * f - 4 * f * (1 - f) * 18));
            }
            if (phase >= 4.1 && phase <= 8.4)
            {
                // The dirt flies for 0.8 s from the hand to 42% of the width on a 16-row arc. It
                // then bounces up to 3 rows during the 0.4 s after landing at phase 4.9, and
                // blinks from phase 7.6 onward.
                double f = Math.Min(1, (phase - 4.1) / 0.8);
                double sx = handX, ex = b.Cols * 0.42;
                double py = top - 7 - 4 * f * (1 - f) * 16;
                if (f >= 1) { double post = phase - 4.9; if (post < 0.4) py -= 4 * (post / 0.4) * (1 - post / 0.4) * 3; }
                if (!(phase > 7.6 && Math.Sin(t * 20) > 0)) b.Blit(DirtItem, (int)(sx + (ex - sx) * f), (int)py + 6);
            }
            var props = new PlayerProps
            {
                Held = HeldItem.NetheriteSword,
                Armor = new Armor { Chest = ArmorMaterial.Netherite, Legs = ArmorMaterial.Netherite, Boots = ArmorMaterial.Netherite },
                RemovableHelmet = ArmorMaterial.Netherite
            };
            var pose = Player.Idle(t, props, 1);
            // During the first 0.6 s the arm swings up and back down, peaking at 1.4 radians, and
            // overrides the idle pose.
            if (phase < 0.6) { pose.ArmAngle = 1.4 * Math.Sin(phase / 0.6 * Math.PI); pose.ItemTilt = 0; }
            Player.Draw(b, cast.Player, props, pose, cacheX, cacheY, t);
        }
    }
}
