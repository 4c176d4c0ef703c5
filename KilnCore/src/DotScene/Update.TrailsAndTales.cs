/*
 * Paints an outdoor scene: PaintStatic draws sky, hills, three trees with elliptical canopies,
 * layered ground, scattered dots along the ground top and a 14-by-14 block, and PaintDynamic adds
 * clouds, falling particles, a creature that periodically digs, and a player working at the block.
 * A 5 s cycle picks the head offset passed to Sniffer, which rebuilds the sprite each frame, while
 * the player's brushing follows a separate 8 s cycle.
 */
using System;

namespace Kiln.Core.DotScene
{
    public sealed class TrailsAndTales : IDotScene
    {
        public string Id => "1.20";
        public uint Background { get; } = 0x9EC1F7;

        private int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

        /// <summary>
        /// Builds a 56-by-32 sprite pixel by pixel. Body columns 1 to 43 switch from the moss
        /// palette to the fur palette at a noisy per-column row, and are transparent below a noisy
        /// lower edge so the twelve leg columns show. The head value shifts the head block and
        /// snout down, and the neck's lower end extends with it so they stay joined.
        /// </summary>
        public static Sprite Sniffer(int head)
        {
            uint[] moss = { 0x1F6B4E, 0x2E8A60, 0x23784F, 0x3AA374 };
            uint[] fur = { 0x8A3A2A, 0xA44A32, 0x7A3222 };
            int[] legCols = { 5, 6, 7, 8, 18, 19, 20, 21, 31, 32, 33, 34 };
            return new Sprite(56, 32, (x, y) =>
            {
                if (y >= 27 && Array.Exists(legCols, c => c == x)) return y == 31 ? 0x2A1E18u : 0x3A2A22u;
                if (x >= 1 && x <= 43 && y >= 2 && y <= 26)
                {
                    int top = 13 + (int)(DotMath.Noise(x, 0, 5) * 4);
                    if (y < top) return y == 2 ? 0x3AA374 : DotMath.Pick(moss, x, y, 6);
                    int bot = 24 + (int)(DotMath.Noise(x, 1, 5) * 3);
                    if (y <= bot) return DotMath.Pick(fur, x, y, 7);
                    return null;
                }
                if (x == 0 && y >= 4 && y <= 20) return 0x154F3A;
                int head_ = y - head;
                if (x >= 40 && x <= 45 && y >= 10 && y <= 18 + head) return DotMath.Pick(fur, x, y, 10);
                if (x >= 42 && x <= 49 && head_ >= 10 && head_ <= 18)
                {
                    if (head_ == 13 && x == 47) return 0x1E1E1D;
                    return DotMath.Pick(fur, x, head_, 8);
                }
                if (x >= 44 && x <= 55 && head_ >= 17 && head_ <= 26)
                {
                    if (head_ == 20 && (x == 47 || x == 48 || x == 52 || x == 53)) return 0x5A3A12;
                    if (head_ == 17 || x == 55) return 0xC49422;
                    return DotMath.Noise(x, head_, 9) < 0.2 ? 0xF5CF55u : 0xE8B93Au;
                }
                return null;
            });
        }

        public void PaintStatic(DotBuffer b)
        {
            int ground = Ground(b);
            Paint.Sky(b, ground, new uint[] { 0x7FA6F2, 0x9EC1F7, 0xC2D6FA, 0xE6C9E8 });
            for (int x = 0; x < b.Cols; x++)
            {
                // Each column's hill height mixes a slow sine of 0 to 22 rows with noise held
                // constant across 7-column steps. The band starts ten rows above that height and
                // ramps its colour downward to the ground.
                int rise = (int)((Math.Sin(x * 0.025 + 1) * 0.5 + 0.5) * 22 + DotMath.Noise(x / 7, 0, 2) * 6);
                for (int y = ground - 10 - rise; y < ground; y++)
                {
                    var c = DotMath.DitherRamp(new uint[] { 0x8FA8C8, 0x7E9A7A, 0x6A8F5E },
                        (y - (ground - 10 - rise)) / (double)(rise + 10), x, y);
                    b.Set(x, y, c);
                }
            }
            double[] trees = { 0.06, 0.44, 0.93 };
            for (int s = 0; s < trees.Length; s++)
            {
                int cx = (int)(b.Cols * trees[s]);
                int trunkH = 34 + s * 6;
                b.Fill(cx, ground - trunkH, 4, trunkH, 0x5E3A3A);
                for (int y = ground - trunkH; y < ground; y++) if (DotMath.Noise(cx, y, 5) < 0.3) b.Set(cx + 1, y, 0x4A2C2E);
                for (int yy = -18; yy <= 6; yy++)
                    for (int xx = -24; xx <= 26; xx++)
                    {
                        // The canopy is an ellipse reaching about 24 columns and 12 rows from the
                        // trunk top, clipped at 6 rows below it. Noise at or under 0.1 punches
                        // holes, and colour runs by 1-k, so the centre takes the far end of the
                        // ramp.
                        double k = (xx * xx) / (100.0 * 6) + (yy * yy) / (20.0 * 7);
                        if (k >= 1 || DotMath.Noise(cx + xx, yy, 6 + s) <= 0.1) continue;
                        b.Set(cx + xx, ground - trunkH + yy, DotMath.DitherRamp(new uint[] { 0xE58FB8, 0xF5B3D2, 0xFAD0E3 },
                            1 - k + DotMath.Noise(cx + xx, yy, 7) * 0.2, cx + xx, yy));
                    }
            }
            Paint.Strata(b, ground, new uint[] { 0x6DB34A, 0x5DA03F, 0x7AC255 }, 3,
                new uint[] { 0x8A5A33, 0x6F4627, 0x9B6B3F }, 30,
                new uint[] { 0x7F7F7F, 0x6E6E6E }, 9);
            for (int x = 0; x < b.Cols; x++)
                if (DotMath.Noise(x, 0, 13) > 0.62)
                    b.Set(x, ground - 1, DotMath.Pick(new uint[] { 0xF5B3D2, 0xFAD0E3, 0xE58FB8 }, x, 0, 14));
            int bx = (int)(b.Cols * 0.66);
            // The block's rows run from ground-13 to ground, so its last row sits on the ground
            // row itself.
            for (int i = 0; i < 14; i++)
                for (int c = 0; c < 14; c++)
                    b.Set(bx + c, ground + 1 + i - 14,
                        DotMath.Noise(c, i, 15) < 0.12 ? 0xB59A5A : DotMath.Pick(new uint[] { 0xE3D7AE, 0xD6C99B }, c, i, 16));
        }

        public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
        {
            int ground = Ground(b);
            Paint.Clouds(b, t, ground / 3, 3, 0xF7F9FF, 0xD5E1FB, 41);
            Paint.Falling(b, t, 46, new uint[] { 0xF5B3D2, 0xFAD0E3, 0xE58FB8 }, 0, ground, 0.05, 21);

            double s = Paint.Mod(t, 5.0);
            bool digging = s > 2.2 && s < 4.0;
            // Within each 5 s cycle the head is still for the first second, bobs between 0 and 1
            // at other times, and lowers 4 to 5 rows while digging between 2.2 and 4.0.
            int head = digging ? (Math.Sin(t * 10) > 0 ? 5 : 4)
                : (s < 1.0 ? 0 : Math.Sin(t * 4) > 0 ? 1 : 0);
            int dx = (int)(b.Cols * 0.06);
            b.Blit(Sniffer(head), dx, ground - 1 + (digging ? 4 : 0) - (digging ? 4 : 0));

            if (digging)
                for (int i = 0; i < 7; i++)
                {
                    // Seven particles leave near the snout and travel 18 columns back toward the
                    // body on a 10-row arc, each staggered by 0.15 of a cycle.
                    double p = Paint.Mod(t * 3 + i * 0.15, 1);
                    b.Set(dx + 50 - (int)(p * 18), ground - 2 - (int)(4 * p * (1 - p) * 10),
                        (i % 2 == 0) ? 0x6F4627u : 0x8A5A33u);
                }

            var pose = new PlayerPose();
            // Brushing fills the first 5.5 s of each 8 s cycle, with the arm oscillating at 1.05 ±
            // 0.22 radians; at other times the arm takes the idle pose's angle.
            bool brushing = Paint.Mod(t, 8.0) < 5.5;
            pose.ArmAngle = brushing ? 1.05 + Math.Sin(t * 8) * 0.22 : Player.Idle(t, new PlayerProps { Held = HeldItem.Brush }, 0).ArmAngle;
            pose.ItemTilt = brushing ? -1.2 : 0;
            pose.HeadDip = brushing ? 1 : 0;
            int px = (int)(b.Cols * 0.66) + 20;
            Player.Draw(b, cast.Player, new PlayerProps { Held = HeldItem.Brush }, pose, px, ground - 1, t);
            if (brushing)
                for (int i = 0; i < 6; i++)
                {
                    // Dust rises 10 rows from above the player's spot, and each particle keeps a
                    // fixed horizontal offset taken from sin(i*2.1).
                    double p = Paint.Mod(t * 1.8 + i * 0.17, 1);
                    b.Set(px - 10 + (int)(Math.Sin(i * 2.1) * 4), ground - 15 - (int)(p * 10), 0xEAD9A6);
                }
        }
    }
}
