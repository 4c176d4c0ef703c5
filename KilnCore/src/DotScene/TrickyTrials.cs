/*
 * Paints an animated pixel scene in two passes. PaintStatic lays down a brick wall above a ground
 * row at 64% of the height, a coloured trim band, grated panels, layered ground and a 16×16 caged
 * block. PaintDynamic then draws, for time t, the blinking lamps, a flame in the cage, the Breeze
 * and its wind charge, and a player with a mace jump and shock ripple. Both passes derive ground,
 * trimY and sx from the buffer size in the same way, so the moving parts line up with the static
 * ones.
 */
namespace Kiln.Core.DotScene;

/// <summary>Tricky Trials · 1.21 — a trial chamber with a trial spawner, a hovering Breeze and the player slamming a mace.</summary>
public sealed class TrickyTrials : IDotScene
{
    public string Id => "1.21";
    public uint Background => 0x3A3D3E;

    /// <summary>
    /// Truncated 64% of the rows, so 100 rows gives a ground row of 64.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        for (int y = 0; y < ground; y++)
            for (int x = 0; x < b.Cols; x++)
            {
                int row = y / 8;
                // Bricks are 8 rows tall, with every eighth row as mortar. Vertical joints fall
                // every 16 columns and shift by 8 on odd brick rows, so the courses stagger. For
                // example, row 1 has joints at x = 7 and 23.
                uint c = (y % 8 == 7) || (((x + row % 2 * 8) % 16) == 15) ? 0x3E4142u
                       : DotMath.Pick([0x5F6162u, 0x6C6F70u, 0x56595Au, 0x646768u], x / 4, y / 4, 3);
                // The dither threshold falls from 0.45 at the top to 0 at the ground, so the
                // darkening thins out toward the floor.
                c = DotMath.Dither(x, y, 0.45 - y / (double)ground * 0.45) ? DotMath.Shade(c, 0.7) : c;
                b.Set(x, y, c);
            }

        int trimY = (int)(ground * 0.3);
        for (int y = trimY; y < trimY + 5; y++)
            for (int x = 0; x < b.Cols; x++)
            {
                // The colour is chosen per run of 6 columns (x / 6), so the trim alternates in
                // blocks. Its first row uses the lighter tone of the chosen colour.
                bool dark = DotMath.Noise(x / 6, 0, 9) > 0.6;
                b.Set(x, y,
                    y == trimY ? (dark ? 0x8FD6B8u : 0xF0A070u)
                    : dark ? DotMath.Pick([0x4FA88Au, 0x5DB89Au], x, y, 10)
                           : DotMath.Pick([0xC46A3Au, 0xB05A2Eu, 0xD07A48u], x, y, 11));
            }

        // A 16×16 panel is drawn every 60 columns from column 10, starting 9 rows below the trim.
        // Every fourth column and row of a panel is a bar.
        for (int bx = 10; bx < b.Cols; bx += 60)
            for (int y = trimY + 9; y < trimY + 25; y++)
                for (int x = bx; x < bx + 16; x++)
                    b.Set(x, y, (x - bx) % 4 == 0 || (y - trimY - 9) % 4 == 0 ? 0xB05A2Eu : 0x2A2C2Du);

        Paint.Strata(b, ground, [0x7A7D7Eu, 0x6C6F70u, 0x84878Au], 2, [0x5F6162u, 0x56595Au, 0x646768u], 16, [0x4F5152u, 0x46484Au], 12);
        // Dark seams run down every 16 columns for 18 rows below the surface.
        for (int gx = 0; gx < b.Cols; gx += 16)
            for (int y = ground; y < ground + 18; y++)
                b.Set(gx, y, 0x46484Au);

        int sx = (int)(b.Cols * 0.4);
        for (int py = 0; py < 16; py++)
            for (int px = 0; px < 16; px++)
            {
                bool edge = px is 0 or 15 || py is 0 or 15;
                // Corners are tested first, so the 2×2 corner squares override the dark edge.
                bool corner = (px < 2 || px > 13) && (py < 2 || py > 13);
                bool lash = (px % 4 == 1 || py % 4 == 1) && DotMath.Noise(px, py, 13) > 0.25;
                if (corner) b.Set(sx + px, ground - 16 + py, 0xE07A3Au);
                else if (edge) b.Set(sx + px, ground - 16 + py, 0x1E2E3Eu);
                else if (lash) b.Set(sx + px, ground - 16 + py, DotMath.Pick([0x2C4458u, 0x3E5A72u], px, py, 14));
                else b.Set(sx + px, ground - 16 + py, 0x12181Eu);
            }
    }

    /// <summary>The Breeze: gusting wind rings that breathe and sway around a small swirling column,
    /// under an 8×8 head.</summary>
    public static void Breeze(DotBuffer b, int cx, int top, double t)
    {
        // Gusting rings stacked below the head, each breathing in width and swaying sideways.
        int[] blobs = [20, 16, 12, 7];
        (int dy, bool inner)[] streaks = [(0, true), (3, true)];
        // Rings narrow from 20 to 7 wide, each 5 rows lower than the one before.
        for (int k = 0; k < blobs.Length; k++)
        {
            int size = blobs[k];
            double ph = t * 4.2 + k * 0.9;
            // Width breathes between 78% and 100% of size. For example, size 20 with cos = 0 gives
            // (int)15.6 = 15.
            int w = (int)(size * (0.78 + 0.22 * Math.Abs(Math.Cos(ph))));
            int y = top + 6 + k * 5 + (int)(Math.Sin(ph) * 1);
            int x = cx - w / 2 + (int)(Math.Sin(ph * 0.5) * 2);
            for (int i = 0; i < w; i++)
                foreach ((int dy, bool inner) s in streaks)
                    if (s.inner && (i + s.dy + (int)(t * 20)) % 2 == 0)
                        b.Set(x + i, y + s.dy, s.dy == 0 ? 0xFFFFFFu : 0xD6ECF5u);
            for (int i = 0; i <= 3; i++)
            {
                b.Set(x, y + i, 0xEAF6FBu);
                b.Set(x + w - 1, y + i, 0xEAF6FBu);
            }
        }

        // The swirling column of wind around it.
        int[] ring = [6, 6, 5, 4, 4, 3, 2, 2, 1];
        uint[] ringColors = [0xFFFFFFu, 0xB9CDF0u, 0x8F86D8u];
        // Drawn after the rings, so the column's rows top+8 to top+16 overwrite them. Row colours
        // cycle through the three entries.
        for (int r = 0; r < ring.Length; r++)
        {
            int w = ring[r];
            uint c = ringColors[r % ringColors.Length];
            for (int i = 0; i < w; i++) b.Set(cx - w / 2 + i, top + 8 + r, c);
        }

        // The head on top.
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
            {
                // Pale crown, darker face.
                uint c = y < 2
                    ? (DotMath.Noise(x, y, 3) < 0.4 ? 0xB4A8E8u : 0xA397DDu)
                    : (DotMath.Noise(x, y, 4) < 0.25 ? 0x4E519Eu : 0x6A6CC4u);
                // The eyes: a light row over a dark one.
                if (y == 4 && (x == 1 || x == 2 || x == 5 || x == 6)) c = 0xEAF6FFu;
                // The head is drawn last and covers rows top to top+7.
                if (y == 5 && (x == 1 || x == 2 || x == 5 || x == 6)) c = 0x2A2E5Au;
                b.Set(cx - 4 + x, top + y, c);
            }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        int trimY = (int)(ground * 0.3);

        // Lamps sit every 70 columns from 40, each phase-shifted by n × 1.7. A lamp is lit while
        // its sine exceeds −0.2, which is more than half the time.
        for (int ox = 40, n = 0; ox < b.Cols; ox += 70, n++)
        {
            bool on = Math.Sin(t * 0.9 + n * 1.7) > -0.2;
            // Placed directly under the 5-row trim band.
            b.Fill(ox, trimY + 5, 6, 6, on ? 0xF9C66Au : 0x8A5A2Eu);
            if (on) b.Fill(ox + 1, trimY + 6, 4, 4, 0xFFF0B0u);
        }

        int sx = (int)(b.Cols * 0.4);
        bool surge = Paint.Mod(t, 12) > 8;
        Paint.Flame(b, sx + 3, ground - 3, 10, 10, t,
            surge ? [0x1E5AD9, 0x3E8AF0, 0x8FD0FF, 0xE6F8FF] : [0xFF5A1F, 0xFF9A2E, 0xFFD54A, 0xFFF6B0]);

        // The Breeze bobbing in the air, now and then loosing a wind charge toward the player.
        double bx = b.Cols * 0.18, btop = ground - 34 + Math.Sin(t * 2) * 3;
        Breeze(b, (int)bx, (int)btop, t);
        // The charge flies while bp < 1, from bx + 10 across half the width. With 200 columns it
        // goes from 46 to about 146.
        double bp = Paint.Mod(t, 4.5) / 1.4;
        if (bp < 1)
        {
            int wx = (int)(bx + 10 + bp * b.Cols * 0.5);
            int wy = (int)(btop + 12 + Math.Sin(bp * 3) * 2);
            for (int k = 0; k < 6; k++)
            {
                double ph = t * 12 + k;
                b.Set(wx + (int)(Math.Cos(ph) * 2), wy + (int)(Math.Sin(ph) * 2), k % 2 == 0 ? 0xD9F4FAu : 0x9FD8E8u);
            }
        }

        // Mace smash: jumps with the mace raised and slams down, once a cycle.
        var cfg = new PlayerProps { Held = HeldItem.Mace };
        var pose = Player.Idle(t, cfg, 4);
        double loop = Paint.Mod(t, 9) - 6.2;
        if (loop >= 0 && loop <= 1.1)
        {
            // k reaches 1 at loop 0.9, so the jump covers only the first 0.9 of the 1.1 window.
            double k = loop / 0.9;
            if (k < 1)
            {
                // The parabola 4k(1−k)·18 peaks at 18 when k is 0.5. At k = 0.25 it gives 13.5,
                // rounded to 14.
                pose.Lift = (int)Math.Round(4 * k * (1 - k) * 18);
                // The mace is held at 2.4 for the first half, then swings down by 4 per unit of k,
                // reaching 0.4 at landing.
                pose.ArmAngle = k < 0.5 ? 2.4 : 2.4 - (k - 0.5) * 4;
                pose.ItemTilt = 0;
            }
        }
        int px = (int)(b.Cols * 0.74);
        Player.Draw(b, cast.Player, cfg, pose, px, ground - 1, t);

        if (loop >= 0.9 && loop <= 1.5)
        {
            // The ripple runs from landing at loop 0.9 to 1.5. Ten grey dots on each side move
            // outward by up to 26 plus i, staggered over three rows.
            double k = (loop - 0.9) / 0.6;
            for (int i = 0; i < 10; i++)
            {
                int rr = (int)(k * 26) + i;
                b.Set(px - 8 - rr, ground - 1 - (i % 3), 0xA8ABADu);
                b.Set(px + 14 + rr, ground - 1 - (i % 3), 0xA8ABADu);
            }
        }
    }
}
