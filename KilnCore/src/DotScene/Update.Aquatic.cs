/*
 * Paints an underwater scene: PaintStatic lays down sky, sand and coral, and PaintDynamic overlays
 * clouds, kelp, animated water, a dolphin, bubbles, a turtle and a player for time t. Both passes
 * take the same floor, water and trench values from Layout, and Seabed turns them into a
 * per-column bed depth that every layer sits on. Kelp is drawn before the dithered water, so it
 * shows through the water.
 */
using System;
using System.Collections.Generic;

namespace Kiln.Core.DotScene
{
    /// <summary>1.13 Update Aquatic: kelp and coral, a deep-ocean trench, a passing dolphin and a sea turtle.</summary>
    public sealed class UpdateAquatic : IDotScene
    {
        public string Id => "1.13";
        public uint Background { get; } = 0x86AAF2;

        public static readonly Sprite Turtle = new(new[]
        {
            ".......dSSSSd.........",
            "....dSSsSlSSsSSd......",
            "..dSslSSSSsSSlSSd..hh.",
            ".dSSSSsSSlSSSSSsSd.hHH",
            "dddddddddddddddddd.hkH",
            "..ff..........ffhhhHHh",
            ".ff.............ff....",
            "ff................ff..",
        }, new Dictionary<char, uint>
        {
            ['d'] = 0x2A7A33, ['S'] = 0x3BAA45, ['s'] = 0x2E8A3A, ['l'] = 0x55C25A,
            ['h'] = 0x4FAE52, ['H'] = 0x6CC46A, ['k'] = 0x1E1E1D, ['f'] = 0x4FAE52,
        });

        public static readonly Sprite Dolphin = new(new[]
        {
            "......FF........",
            ".....FFG........",
            "..GGGGGGGGGGG...",
            ".GGGGGGGGGGGGG.T",
            "GGkGGGGGGGGGGGTT",
            "BBWWWWWWWWGGG..T",
            "..WWWWWW.F......",
            ".........F......",
        }, new Dictionary<char, uint>
        {
            ['G'] = 0x9FB3C8, ['F'] = 0x8299B0, ['W'] = 0xD5DEE8, ['B'] = 0x7A8FA6, ['k'] = 0x1E2A3A, ['T'] = 0x8299B0,
        });

        /// <summary>
        /// The floor sits at 62% of the rows, the water three rows above it, and the trench edge at
        /// half the columns: 100 rows by 200 columns gives 62, 59 and 100.
        /// </summary>
        private (int Floor, int Water, int Trench) Layout(DotBuffer b)
        {
            int floor = (int)(b.Rows * 0.62);
            int water = floor - 3;
            int trench = (int)(b.Cols * 0.5);
            return (floor, water, trench);
        }

        /// <summary>
        /// Right of the trench edge the bed is flat. To the left, depth grows with the fractional
        /// distance f and saturates at 34 rows once f reaches 0.625. With trench 100, x = 50 gives
        /// f 0.5 and 27 extra rows, plus a small sine ripple.
        /// </summary>
        private int Seabed(int x, DotBuffer b)
        {
            var (floor, _, trench) = Layout(b);
            if (x >= trench) return floor;
            // drop steeply into the trench on the left
            double f = (double)(trench - x) / trench;
            return floor + (int)(Math.Min(1, f * 1.6) * 34) + (int)(Math.Sin(x * 0.11) * 2);
        }

        public void PaintStatic(DotBuffer b)
        {
            var (floor, water, trench) = Layout(b);
            Paint.Sky(b, water, new uint[] { 0x4F7FE0, 0x6F98EC, 0x8FB3FF, 0xB6CDFB });

            for (int x = 0; x < b.Cols; x++)
            {
                int bed = Seabed(x, b);
                for (int y = bed; y < b.Rows; y++)
                {
                    // The first ten rows below the bed use the lighter palette. The odds of a
                    // darkened dot grow with depth below the floor and reach 0.7 at the bottom
                    // row.
                    uint c = (y - bed) < 10
                        ? DotMath.Pick(new uint[] { 0xE8DCAE, 0xDBCFA3, 0xF0E4B8 }, x, y, 2)
                        : DotMath.Pick(new uint[] { 0xD8C78E, 0xC9B67A }, x, y, 3);
                    b.Set(x, y, DotMath.Dither(x, y, (y - floor) / (double)(b.Rows - floor) * 0.7) ? DotMath.Shade(c, 0.6) : c);
                }
            }

            // colourful tufts along the seabed
            uint[] coral = { 0xD9579B, 0x3D5BD9, 0xD8341F, 0xF1C232, 0xA34ED9 };
            for (int s = 0; s < 14; s++)
            {
                int x = (int)(DotMath.Noise(s, 0, 31) * (trench - 12)) + 4;
                int baseY = Seabed(x, b);
                // The flat shallows lie only three rows under the water, so this skip keeps coral
                // on the trench slope.
                if (baseY <= water + 6) continue;
                uint col = coral[s % coral.Length];
                int blades = 3 + (int)(DotMath.Noise(s, 1, 31) * 6);
                for (int i = 0; i < blades; i++)
                {
                    for (int w = -2; w <= 2; w++)
                    {
                        // The centre column is always drawn; side columns drop out where the noise
                        // is at most 0.35.
                        if (DotMath.Noise(x + w, i, 32 + s) <= 0.35 && w != 0) continue;
                        b.Set(x + w, baseY - 1 - i, i == blades - 1 ? DotMath.Shade(col, 1.2) : col);
                    }
                }
            }
        }

        public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
        {
            var (floor, water, trench) = Layout(b);
            Paint.Clouds(b, t, water / 2, 4, 0xF7F9FF, 0xD5E1FB, 41);

            // kelp sway
            for (int s = 0; s < 9; s++)
            {
                int x = (int)(DotMath.Noise(s, 0, 41) * (trench - 20)) + 6;
                int baseY = Seabed(x, b);
                // Height is capped so the top stays three rows below the water, and stalks of four
                // rows or fewer are dropped.
                int h = Math.Min(baseY - water - 3, 10 + (int)(DotMath.Noise(s, 1, 41) * 18));
                if (h <= 4) continue;
                for (int i = 0; i < h; i++)
                {
                    // Sway scales with the row index, so the base stays put while the tip bends,
                    // by about two columns at row 20.
                    int sway = (int)Math.Round(Math.Sin(t * 1.4 + s + i * 0.18) * i * 0.12);
                    b.Set(x + sway, baseY - 1 - i, (uint)(i % 4 == 0 ? 0x6FAE3A : 0x4E8C2A));
                }
            }

            // water over the seabed
            for (int x = 0; x < trench + 14; x++)
            {
                int bed = Seabed(x, b);
                // The surface row lifts by one where the sine crest passes 0.6, which gives moving
                // wavelets.
                int y0 = water + (Math.Sin(x * 0.4 + t * 2.2) > 0.6 ? -1 : 0);
                if (bed <= y0) continue;
                for (int y = y0; y < bed; y++)
                {
                    double w = Math.Sin(x * 0.18 + y * 0.4 - t * 1.5);
                    if (y == y0) b.Set(x, y, 0xD9F1FF); // surface shimmer
                    else if (DotMath.Dither(x, y, 0.55 + w * 0.15))
                        b.Set(x, y, (uint)((y - y0) < 6 ? 0x3F86E0 : 0x2E64C8));
                }
            }

            // dolphin leaps across on the surface
            double ph = Paint.Mod(t, 7.5) / 1.6;
            // The dolphin is visible only in the first 1.6 s of each 7.5 s cycle. Over that time
            // ph goes from 0 to 1 while the dolphin moves from 8% to 30% of the width, on an arc
            // that peaks 22 rows above the water.
            if (ph < 1)
            {
                int sx = (int)(b.Cols * (0.08 + ph * 0.22));
                int sy = water - (int)(4 * ph * (1 - ph) * 22);
                b.Blit(Dolphin, sx, sy, null, null, true);
            }

            // bubbles drifting up from the seabed
            for (int i = 0; i < 8; i++)
            {
                double rise = Paint.Mod(t * 0.25 + DotMath.Noise(i, 0, 51), 1);
                int bx = (int)(DotMath.Noise(i, 1, 51) * (trench - 10)) + 4;
                int bed = Seabed(bx, b);
                // Rise wraps every four seconds with a per-bubble offset, moving the bubble from
                // the bed toward the water; a bubble that reaches the water row is not drawn.
                int by = bed - (int)(rise * (bed - water));
                if (by > water) b.Set(bx, by, 0xCFEFFF);
            }

            // a sea turtle glides along in the shallows
            double cycle = Paint.Mod(t / 18, 1);
            bool right = cycle < 0.5;
            // Over 18 s the turtle swims right from trench+4 to trench+34 in the first half, then
            // back again.
            double tx = trench + 4 + (right ? cycle * 2 : (1 - cycle) * 2) * 30;
            b.Blit(Turtle, (int)tx, floor - 1 + (Math.Sin(t * 6) > 0.5 ? 0 : 0), null, null, !right);

            // a diver with a trident on the shallow seabed
            var dived = new PlayerProps { Held = HeldItem.Trident, RemovableHelmet = ArmorMaterial.Turtle };
            Player.Draw(b, cast.Player, dived, Player.Idle(t, dived, 6), (int)(b.Cols * 0.8), floor - 1, t);
        }
    }
}
