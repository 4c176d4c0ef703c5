/*
 * End scene. The static pass paints a speckled void, two stepped platforms, four capped pillars
 * and ground strata. The dynamic pass bobs a crystal above each pillar and flies the dragon across
 * and back on a 14-unit cycle. A dashed beam joins the dragon to the third pillar's crystal while
 * the dragon is near it. The dynamic pass also moves a figure between two spots every 5 units and
 * gives the player a sword with a sweeping gloss. Both passes get pillar positions from Pillars,
 * so crystals line up with caps. Dragon and Crystal draw straight into the buffer around a given
 * point.
 */
namespace Kiln.Core.DotScene;

/// <summary>End scene: the dragon sweeping over end-crystal pillars, a tall
/// figure hopping between two spots, and the player holding an enchanted sword.</summary>
public sealed class TheEnd : IDotScene
{
    public string Id => "1.0";
    public uint Background => 0x0C0814;

    private int Ground(DotBuffer b) => (int)(b.Rows * 0.68);

    // The dragon, drawn around (x, y) and mirrored when facing left.
    public static void Dragon(DotBuffer b, int x, int y, double flap, bool facingRight)
    {
        uint[] hide = { 0x1A1A1E, 0x141418, 0x222226, 0x0E0E10 };
        // Every offset is written as if facing right; facing left negates dx around x.
        void P(int dx, int dy, uint c) => b.Set(x + (facingRight ? dx : -dx), y + dy, c);
        // Wings: a shaded membrane triangle from the shoulder, with finger bones.
        void Wing((double, double) tip, (double, double) back, double tone)
        {
            var u = (2.0, (double)-4); // shoulder
            int minx = (int)Math.Min(Math.Min(u.Item1, tip.Item1), back.Item1), maxx = (int)Math.Max(Math.Max(u.Item1, tip.Item1), back.Item1);
            int miny = (int)Math.Min(Math.Min(u.Item2, tip.Item2), back.Item2), maxy = (int)Math.Max(Math.Max(u.Item2, tip.Item2), back.Item2);
            // The sign of this 2D cross product says which side of line p to q the point r lies
            // on.
            double Cross((double, double) p, (double, double) q, (double, double) r) => (q.Item1 - p.Item1) * (r.Item2 - p.Item2) - (q.Item2 - p.Item2) * (r.Item1 - p.Item1);
            for (int wy = miny; wy <= maxy; wy++)
                for (int wx = minx; wx <= maxx; wx++)
                {
                    var pt = ((double)wx, (double)wy);
                    double c1 = Cross(u, tip, pt), c2 = Cross(tip, back, pt), c3 = Cross(back, u, pt);
                    // A pixel is inside when all three signs agree, either all non-negative or all
                    // non-positive. This accepts either winding order and includes pixels on an
                    // edge.
                    if ((c1 >= 0 && c2 >= 0 && c3 >= 0) || (c1 <= 0 && c2 <= 0 && c3 <= 0))
                        P(wx, wy, DotMath.Shade(DotMath.Noise(wx, wy, 2) < 0.15 ? (uint)0x3A3A46 : 0x2E2E38u, tone));
                }
            // Finger bones: shoulder to tip, and two struts from the leading edge towards the back corner.
            for (int i = 0; i <= 30; i++)
            {
                double a = i / 30.0;
                P((int)(u.Item1 + (tip.Item1 - u.Item1) * a), (int)(u.Item2 + (tip.Item2 - u.Item2) * a), DotMath.Shade(0x6A6A72, tone));
                foreach (double m in new[] { 0.45, 0.75 })
                {
                    // Struts are plotted on every other step only, so they read as dotted.
                    if (i % 2 != 0) continue;
                    double px = u.Item1 + (tip.Item1 - u.Item1) * m, py = u.Item2 + (tip.Item2 - u.Item2) * m;
                    double end = px + (back.Item1 - px) * a * 0.9, endy = py + (back.Item2 - py) * a * 0.9;
                    P((int)end, (int)endy, DotMath.Shade(0x4A4A54, tone));
                }
            }
        }
        // flap is a sine in -1 to 1, so flapAmt runs from -0.4 to 1. At -0.4 the far wing's tip y
        // is -6 + 10.4, below the shoulder, and the wing sweeps down.
        double flapAmt = 0.3 + 0.7 * flap;
        // The far wing is drawn first so the tail and body cover it; the near wing is drawn last,
        // over them.
        Wing((0, -6 - 26 * flapAmt), (-26, -4), 0.65); // far wing (back)
        // Whip tail.
        for (int i = 0; i < 40; i++)
        {
            // The tail runs 40 columns leftward from dx -16 to -55.
            int tx = -16 - i;
            int tty = (int)Math.Round(Math.Sin(i * 0.16 + flap) * 2, MidpointRounding.AwayFromZero);
            // d runs from -th to th - 1, so the tail is 6, then 4, then 2 rows thick.
            int th = i < 10 ? 3 : i < 26 ? 2 : 1;
            for (int d = -th; d < th; d++) P(tx, tty + d, DotMath.Pick(hide, i, d, 1));
            if (i % 4 == 0) P(tx, tty - th - 1, 0x6A6A70);
        }
        // Body: rounded torso.
        for (int dx = -16; dx <= 14; dx++)
            for (int dy = -6; dy <= 5; dy++)
                if (dx * dx / 240.0 + dy * dy / 34.0 < 1)
                    P(dx, dy, DotMath.Pick(hide, dx, dy, 2));
        // A double-row back spike every 4 columns along the top of the torso.
        for (int s = -14; s <= 12; s += 4) { P(s, -7, 0x6A6A70); P(s, -8, 0x5A5A60); }
        // Neck + head.
        for (int i = 0; i < 14; i++)
            for (int d = -2; d <= 2; d++)
                P(14 + i, -3 - i / 3 + d, DotMath.Pick(hide, i, d, 3));
        // Head block 14 columns by 7 rows, just ahead of the neck's end.
        for (int i = 0; i < 14; i++)
            for (int d = -4; d <= 2; d++)
            {
                uint c = DotMath.Pick(hide, i, d, 4);
                if (i > 6 && d == 1) c = 0x0A0A0C; // mouth
                P(28 + i, -9 + d, c);
            }
        // Spikes, horns, eyes, legs.
        for (int i = 15; i < 28; i += 4) P(i, -6 - (i - 14) / 3, 0x6A6A70);
        P(31, -14, 0x6A6A70); P(34, -14, 0x6A6A70); P(32, -11, 0xD06AF0); P(33, -11, 0xE8A8FF);
        foreach (var (lx, ly) in new[] { (-8, 6), (-8, 7), (-7, 8), (8, 6), (8, 7), (9, 8) }) P(lx, ly, 0x141418);
        Wing((-6, -6 - 34 * flapAmt), (-34, -1), 1.0); // near wing (fore)
    }

    // An end crystal: a flickering frame around a pulsing core.
    public static void Crystal(DotBuffer b, int x, int y, double t)
    {
        // ph cycles 0 to 3, six steps per time unit, moving the frame's lit edge pixels and
        // flipping the core's checkerboard.
        int ph = (int)(t * 6) % 4;
        for (int cy = 0; cy < 8; cy++)
            for (int cx = 0; cx < 8; cx++)
            {
                // An 8 by 8 tile: edge is the outer ring and core the inner 4 by 4, so the ring
                // between them stays unpainted.
                bool edge = cx == 0 || cy == 0 || cx == 7 || cy == 7, core = cx >= 2 && cx <= 5 && cy >= 2 && cy <= 5;
                if (edge && (cx + cy + ph) % 3 == 0) b.Set(x + cx, y + cy, 0xE8F0FF);
                else if (core) b.Set(x + cx, y + cy, (uint)((cx + cy + ph) % 2 == 0 ? 0xE85AD8 : 0xB83AB0));
                else if (edge) b.Set(x + cx, y + cy, 0xA8B8E0);
            }
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        for (int y = 0; y < ground; y++) for (int x = 0; x < b.Cols; x++)
        {
            // One Noise sample per 2 by 2 block gives chunky specks.
            double n = DotMath.Noise(x / 2, y / 2, 90);
            b.Set(x, y, (uint)(n < 0.08 ? 0x2A1E3A : n < 0.3 ? 0x16101E : 0x0E0A16));
        }
        // Two stepped floating platforms.
        foreach (var (frac, y0, w) in new[] { (0.66, 0.30, 26), (0.20, 0.18, 16) })
        {
            int x0 = (int)(b.Cols * frac), y = (int)(ground * y0);
            // Row i spans i*2 to w-i*2, so each row is 2 shorter per side, and the tier count is
            // capped at w / 4: w = 26 gives 6 rows, w = 16 gives 4.
            for (int i = 0; i < Math.Min(6, w / 4); i++)
                for (int dx = i * 2; dx < w - i * 2; dx++) b.Set(x0 + dx, y + i, (uint)(i == 0 ? 0xC8C88E : 0x8A8A60));
        }
        // Pillars with a cap on top — the crystals hover above.
        foreach (var (px, h) in Pillars(b))
        {
            // A 14-column shaft from ground-h to the ground line, with a light left edge and a
            // dark right edge.
            for (int i = ground - h; i < ground; i++)
                for (int d = 0; d < 14; d++)
                {
                    uint c = DotMath.Pick(new[] { 0x14101Cu, 0x241A30u, 0x0E0A14u, 0x2E2040u }, px + d, i, 91);
                    b.Set(px + d, i, d == 0 ? 0x3A2A4E : d == 13 ? 0x0A0810u : c);
                }
            b.Fill(px + 3, ground - h - 2, 8, 2, 0x4A4A4A); // cap
        }
        Paint.Strata(b, ground, new uint[] { 0xDCDEA0, 0xE8E8B0, 0xC8C88E, 0xD4D49A }, 20,
            new uint[] { 0xC8C88E, 0xB8B880, 0xD0D096 }, 16, new uint[] { 0xA8A876, 0x98986A }, 92);
    }

    private (int, int)[] Pillars(DotBuffer b)
    {
        // Recomputed from Cols on every call; index 2, the tallest at 70 rows, anchors the beam.
        return new[] { ((int)(b.Cols * 0.08), 62), ((int)(b.Cols * 0.30), 48), ((int)(b.Cols * 0.50), 70), ((int)(b.Cols * 0.92), 54) };
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        foreach (var (px, h) in Pillars(b))
            Crystal(b, px + 3, ground - h - 11 + (int)(Math.Round(Math.Sin(t * 2 + px) * 1.5, MidpointRounding.AwayFromZero)), t);

        // The dragon sweeps right, then back left, bobbing up and down on the way.
        double cyc = Paint.Mod(t, 14) / 14;
        // The first half of the 14-unit cycle flies right, the second flies left; u restarts at 0
        // for each half.
        bool phA = cyc < 0.5;
        double u = phA ? cyc * 2 : (cyc - 0.5) * 2;
        // The dragon enters and leaves 40 columns off screen. With 200 columns at cyc = 0.25, u =
        // 0.5 and dx = -40 + 0.5 * 280 = 100.
        double dx = phA ? -40 + u * (b.Cols + 80) : b.Cols + 40 - u * (b.Cols + 80);
        // One full vertical wave of 10 rows per pass, around 34% of ground.
        double dy = ground * 0.34 + Math.Sin(u * Math.PI * 2) * 10;
        Dragon(b, (int)dx, (int)dy, Math.Sin(t * 3.2), phA);
        // Near the third pillar, a dashed beam links its crystal to the dragon.
        var anchor = Pillars(b)[2];
        int ax = anchor.Item1, ah = anchor.Item2;
        // The beam shows only while the dragon is within 40 columns of the pillar's left edge.
        if (Math.Abs(dx - ax) < 40)
        {
            // The start is the pillar's middle column, 4 rows above the crystal's unbobbed top at
            // ground - ah - 11.
            double tipx = ax + 7, tipy = ground - ah - 7;
            for (int i = 0; i < 60; i++)
            {
                double a = i / 60.0;
                int sx = (int)(tipx + (dx - tipx) * a), sy = (int)(tipy + (dy - tipy) * a);
                // Every third dot is skipped, and the t * 20 shift moves the gaps along the beam
                // over time.
                if ((i + (int)(t * 20)) % 3 == 0) continue;
                b.Set(sx, sy, i % 2 == 0 ? (uint)0xF0C8FF : 0xD06AF0);
            }
        }

        // A tall dark figure that hops between two spots.
        double pt = Paint.Mod(t, 10);
        // Two spots, at 18% and 40% of the width, five units each, plus a slow sway of up to 6
        // columns.
        int figureX = (int)(b.Cols * (pt < 5 ? 0.18 : 0.40)) + (int)(Math.Sin(t * 0.5) * 6);
        // 8 by 46 figure: head in rows 0 to 7 with eye pixels in row 4, torso to row 19, arms at
        // columns 0 and 7 to row 29, legs at columns 2 and 5 from row 20.
        var figure = new Sprite(8, 46, (x, y) =>
        {
            if (y < 8) return y == 4 && (x == 1 || x == 2 || x == 5 || x == 6) ? (x == 2 || x == 5 ? 0xE8A8FFu : 0xC86AE0u) : 0x141414u;
            if (y < 20) return (x >= 2 && x <= 5) ? (uint?)0x0E0E0E : (x == 0 || x == 7 ? (uint?)0x161616u : null);
            if (y < 30 && (x == 0 || x == 7)) return 0x161616u;
            if ((x == 2 || x == 5) && y >= 20) return 0x121212u;
            return null;
        });
        b.Blit(figure, figureX, ground - 1);
        // The windows surround both hops: 4.6 to 5.4 around the switch at 5, and 9.6 to 0.4 across
        // the wrap.
        if (pt >= 4.6 && pt <= 5.4 || pt > 9.6 || pt < 0.4)   // burst as it lands
            for (int k = 0; k < 14; k++)
                b.Set(figureX - 4 + (int)(DotMath.Noise(k, (int)(t * 8), 93) * 16),
                      ground - 4 - (int)(DotMath.Noise(k, (int)(t * 8), 94) * 46), 0xC86AE0);
        // 🗡 An enchantment gloss sweeping the player's sword — a diagonal
        // glint pass, then rest, on a beat.
        int band = (int)(t * 8) % 18;
        Sprite inner = HeldItem.DiamondSword.Sprite;
        var gloss = new Sprite(inner.Width, inner.Height, (x, y) =>
        {
            // Pixels are stored row by row, Width per row.
            uint c = inner.Px[y * inner.Width + x];
            // Zero pixels are left out, so the gloss keeps the sword's outline.
            if (c == 0) return null;
            // Pixels within 1 of the diagonal x + y = band take the gloss colour. band cycles 0 to
            // 17, so once it passes the sprite's largest x + y no pixel matches, which gives the
            // rest.
            return Math.Abs(x + y - band) < 2 ? (uint?)0xC88AF8 : c & 0xFFFFFF;
        });
        // The glossed copy replaces the plain sword and keeps swings on.
        var enchanted = new PlayerProps { Held = new HeldItem(gloss, swings: true) };
        Player.Draw(b, cast.Player, enchanted, Player.Idle(t, enchanted, 2), (int)(b.Cols * 0.76), ground - 1, t);
    }
}
