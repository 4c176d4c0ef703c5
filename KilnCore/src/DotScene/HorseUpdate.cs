/*
 * Paints a pasture with three horses. PaintStatic lays down the sky, hills, a fence and hay bales.
 * PaintDynamic then adds clouds, the horses, a lead rope and the riding player each frame. Every
 * horse comes from one per-pixel function in Horse, which finds its rotated parts with OnBar and
 * colours them with Brown. The fence position at 3% of the width is computed in both paint
 * methods, so the rope's start has to move with the fence.
 */
namespace Kiln.Core.DotScene;

using System;

public sealed class HorseUpdate : IDotScene
{
    public string Id => "1.6";
    public uint Background => 0x6F98EC;

    int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    /// <summary>
    /// 40x34 paintable side-view horse. Faces right.
    /// </summary>
    public static Sprite Horse(uint[] coat, uint mane, bool graze, int step,
        bool ears = false, uint? muzzle = null, uint[]? armor = null, bool saddle = false, double toss = 0) => new(40, 34, (x, y) =>
        {
            // neck as a thick stem
            double neckAngle = graze ? 2.05 : 0.55 - toss;   // down ~117° vs up 31°
            double headAngle = graze ? 2.9 : 2.0 - toss * 0.5;
            var neckBase = (23.0, 16.0);
            double neckLen = graze ? 12 : 13;
            // Angles run clockwise from straight up, because the offset is (sin, -cos) with y
            // growing downward. At 0.55 the neck top lands about 6.8 right of and 11.1 above
            // (23,16).
            var neckTop = (neckBase.Item1 + Math.Sin(neckAngle) * neckLen, neckBase.Item2 - Math.Cos(neckAngle) * neckLen);

            uint? Brown(int cx, int cy, double k = 1)
                => HorseUpdate.Brown(coat, cx, cy, k);

            // ear
            var ear = OnBar(x, y, neckTop.Item1 - 1, neckTop.Item2 + 1, neckAngle - 0.35, ears ? 7 : 3, 2);
            // Parts are tested front to back and the first hit wins, so the ear must come before
            // the head it overlaps. Body, tail and legs show only where no earlier part claimed
            // the pixel.
            if (ear.HasValue) return Brown(x, y, 0.85);

            // head
            if (OnBar(x, y, neckTop.Item1 - 2, neckTop.Item2 + 2, headAngle, 11, 6) is { } o)
            {
                // t is the distance along the head from its base and w the signed offset across
                // it. Armour covers the first 6 units, the muzzle starts past 8, and the eye sits
                // where t truncates to 2 or 3 on the negative side.
                var (t, w) = o;
                if (armor is { } r && t < 6) return w < -1.5 ? r[1] : r[0];
                if (t > 8) return muzzle ?? Brown(x, y, 0.7);
                if ((int)t is >= 2 and <= 3 && w < -0.5 && w > -2) return 0x1E1E1D;  // eye
                return Brown(x, y, w > 1.8 ? 0.85 : 1);
            }
            // neck
            if (OnBar(x, y, neckBase.Item1, neckBase.Item2, neckAngle, neckLen + 1.5, 7) is { } n)
            {
                if (n.Item2 < -1.8) return mane;
                if (armor is { } a) return n.Item2 > 2 ? a[1] : a[0];
                return Brown(x, y);
            }
            // body
            if (x is >= 3 and <= 24 && y is >= 12 and <= 21)
            {
                // Inside the body only rows 12 and 13 reach this test, with row 13 as the darker
                // lower edge.
                if (saddle && x is >= 9 and <= 16 && y is >= 11 and <= 13) return y == 13 ? 0x5A3A22u : 0x7A4E2Eu;
                if (armor is { } a2 && y <= 15 && x >= 14) return y == 12 ? a2[1] : a2[0];
                return y == 21 ? Brown(x, y, 0.82) : Brown(x, y);
            }
            // saddle blanket, strap and tail
            if (saddle && x is >= 9 and <= 16 && y == 11) return 0x8A5A34;   // blanket
            if (saddle && x == 12 && y is >= 14 and <= 19) return 0x4A3A2A;  // stirrup strap
            // The tail is a 3-wide strip with two corners cut off, x 0 above row 16 and x 2 below
            // row 24, so it tapers.
            if (x is >= 0 and <= 2 && y is >= 13 and <= 27 && !(x == 0 && y < 16 || x == 2 && y > 24))
                return mane;
            // legs
            foreach (var (lx, far, phase) in new[] { (6, true, 0), (20, true, 1), (4, false, 1), (18, false, 0) })
            {
                if (x < lx || x > lx + 3) continue;
                // A leg whose phase equals step is raised one row. Every call here passes step 2,
                // which matches neither phase 0 nor 1, so all four legs stand.
                int lift = phase == step ? 1 : 0;
                if (y >= 22 && y <= 33 - lift)
                {
                    if (y >= 32 - lift) return 0x3A2E26;  // hoof
                    return Brown(x, y, far ? 0.72 : (x == lx + 3 ? 0.88 : 1));
                }
            }
            return null;
        });

    /// <summary>Shade a pixel picked from the coat palette.</summary>
    static uint Brown(uint[] coat, int cx, int cy, double k = 1)
        => DotMath.Shade(DotMath.Pick(coat, cx / 2, cy / 2, 126), k);

    /// <summary>Project a pixel onto a rotated bar, or null if outside it.</summary>
    static (double, double)? OnBar(int x, int y, double ox, double oy, double angle, double len, double w)
    {
        // Measured from the pixel centre, t projects onto the bar direction (sin, -cos) and side
        // onto its perpendicular. The bar therefore runs len from the origin and is w wide,
        // centred on that axis. At angle 0, for example, t is the upward distance and side is the
        // x offset.
        double tx = x + 0.5 - ox, ty = y + 0.5 - oy;
        double t = tx * Math.Sin(angle) - ty * Math.Cos(angle);
        double side = tx * Math.Cos(angle) + ty * Math.Sin(angle);
        return t >= 0 && t <= len && Math.Abs(side) <= w / 2 ? (t, side) : null;
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, [0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6]);
        // rolling hills
        for (int x = 0; x < b.Cols; x++)
        {
            int h = (int)((Math.Sin(x * 0.02 + 1) * 0.5 + 0.5) * 16 + DotMath.Noise(x / 6, 0, 127) * 5);
            for (int y = ground - h; y < ground; y++)
                b.Set(x, y, DotMath.Pick([0x6A9757, 0x5F8C4E, 0x76A060], x, y, 128));
        }
        // fence
        int px = (int)(b.Cols * 0.03);
        // The four 4-wide posts sit 16 apart from px+6, so the last one ends at px+57. The 52-long
        // rails from px+6 span exactly from the first post to it.
        for (int p = 0; p < 4; p++)
            b.Fill(px + p * 16 + 6, ground - 16, 4, 16, 0x8A6238);
        b.Fill(px + 6, ground - 13, 52, 2, 0x8A6238);
        b.Fill(px + 6, ground - 7, 52, 2, 0x8A6238);
        // stacked hay bales
        foreach (var (fx, fy) in new[] { (0, 0), (16, 0), (8, 16) })
        {
            int hx = (int)(b.Cols * 0.42) + fx, hy = ground - 16 - fy;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    // Dividing y by 3 bands the straw three rows tall; rows 3 and 12 are then
                    // overwritten by the binding.
                    uint c = DotMath.Pick([0xC8A82A, 0xB89820, 0xD8B83A], x, y / 3, 129);
                    if (y is 3 or 12) c = 0x9A3A22;  // binding
                    b.Set(hx + x, hy + y, c);
                }
        }
        // grass
        Paint.Strata(b, ground, [0x5DA03F, 0x6DB34A, 0x4F8F35], 4, [0x8A5A33, 0x6F4627, 0x9B6B3F], 30, [0x7F7F7F, 0x6E6E6E], 130);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        Paint.Clouds(b, t, ground / 3, 4, 0xF7F9FF, 0xD5E1FB, 41);
        // tethered horse on the left
        int hx2 = (int)(b.Cols * 0.06);
        uint[] coat = [0x7A6A5E, 0x6A5C50, 0x8A7A6C];
        b.Blit(Horse(coat, 0x3A2E26, false, 2, true, 0xC8C0B0, null, false, Math.Sin(t * 0.5) > 0.8 ? 0.15 : 0), hx2, ground - 1);
        // lead rope from the fence to the horse
        (double X, double Y) from = ((int)(b.Cols * 0.03) + 54, ground - 14), to = (hx2 + 30, ground - 22);
        for (int k = 0; k <= 20; k++)
        {
            double u = k / 20.0;
            // 21 points are sampled along the line, and sin(u*pi)*4 lowers the middle by up to 4
            // rows while both ends stay fixed.
            b.Set((int)(from.X + (to.X - from.X) * u), (int)(from.Y + (to.Y - from.Y) * u + Math.Sin(u * Math.PI) * 4), 0xB8A070);
        }
        // a second horse that grazes now and then
        int hx3 = (int)(b.Cols * 0.25);
        // sin(t*0.4) > -0.2 holds for about 56% of each cycle, so this horse spends slightly more
        // time grazing than looking up.
        b.Blit(Horse([0x8A5A2E, 0x7A4E26, 0x9A6A3A], 0x3A2414, Math.Sin(t * 0.4) > -0.2, 2), hx3, ground - 1);
        // armoured, saddled horse on the right
        int hx4 = (int)(b.Cols * 0.7);
        // Only sine values above 0.8 survive, so toss is 0 most of the time and peaks at 0.4.
        double toss = Math.Max(0, Math.Sin(t * 0.7) - 0.8) * 2;   // head toss
        int bob16 = Math.Sin(t * 2.4) > 0.6 ? 1 : 0;
        b.Blit(Horse([0xE8E8E8, 0xD8D8D8, 0xF4F4F4, 0xC8C8C8], 0x9A9A9A, false, 2, false, null, [0x4AEDD9, 0x1A9B8A], true, toss),
               hx4 - 8, ground - 1 - bob16, null, null, true);
        // the player rides the horse
        var idle = Player.Idle(t, new(), 8);
        idle.Sitting = true;
        // The rider takes the same bob16 offset as the horse, so the two rise together.
        Player.Draw(b, cast.Player, null, idle, hx4 + 15, ground - 12 - bob16, t);
    }
}
