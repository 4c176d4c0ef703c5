/*
 * Paints a village raid in two passes. PaintStatic draws sky, hills, two houses, a smith frame,
 * ground strata and a road. PaintDynamic adds clouds, smoke and the fight, and times every event
 * from rp = t mod 6. The lunge runs over rp 1–1.6, the pillager's bolt over 2–2.8 and the hurt
 * flash over 2.75–3.1. The player's return shot runs over 4–4.8, with arm recoil over 4–4.2.
 * Ravager builds a 46×34 sprite from a colour function, and Hide gives it a shared hide texture.
 */
using static Kiln.Core.DotScene.DotMath;

namespace Kiln.Core.DotScene;

public sealed class VillageAndPillage : IDotScene
{
    public string Id => "1.14";
    public uint Background => 0x86AAF2;

    static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    public static Sprite Ravager(int step)
    {
        var tuft = new uint[] { 0x9FB8B8, 0xC4D4D4, 0x7A9090 };
        // Each leg is a start column and a phase. The legs whose phase equals step are one row
        // shorter, so step 0 raises the legs at columns 3 and 21 and step 1 raises those at 11 and
        // 28.
        var legs = new (int, int)[] { (3, 0), (11, 1), (21, 0), (28, 1) };
        uint Tuft(int x, int y, int top) => y == top ? tuft[1] : (x + y) % 4 == 0 ? tuft[2] : tuft[0];
        // The first region that matches a cell decides its colour, so the back band (rows 3–6) and
        // the tufts win over the body, and the body wins over the legs and the head. Cells outside
        // every region return null.
        return new Sprite(46, 34, (x, y) =>
        {
            if (x is >= 12 and <= 26 && y is >= 3 and <= 6)
                return (x == 12 || x == 26 || y == 6 ? 0x3A2A22u : y == 3 ? 0xF09A5Au : 0xE07A3Au);
            if ((x is >= 3 and <= 8 && y is >= 4 and <= 8) || (x is >= 28 and <= 33 && y is >= 4 and <= 8))
                return Tuft(x, y, 4);
            if (x is >= 2 and <= 33 && y is >= 7 and <= 23)
                return y == 23 || x == 2 ? (uint)0x3C3836 : y == 7 ? (uint)0x58534F : Hide(x, y);
            foreach (var (lx, phase) in legs)
            {
                var n = phase == step ? -1 : 0;
                if (x >= lx && x <= lx + 5 && y >= 24 && y <= 33 + n)
                    return (y >= 24 && y <= 25) || (y >= 30 + n && y <= 31 + n) ? Tuft(x, y, y < 28 ? 24 : 30 + n)
                         : y >= 32 + n ? 0x2E2A28u : Hide(x, y);
            }
            if (x is >= 31 and <= 44 && y is >= 9 and <= 23)
            {
                if (x is 31 or 44 || y is 9 or 23) return 0x2A2624u;
                if (y == 10) return 0x58534Fu;
                if (y is 13 or 14) return (x is 37 or 41 && y == 14) ? 0x3AA04Au : 0x2E2B2Au;
                // Jaw stripe inside the head. Because the head border takes row 23, this stripe
                // only reaches rows 15–22, and the check below carries it on through rows 24–27.
                if (x is >= 38 and <= 41 && y is >= 15 and <= 27) return x == 38 ? 0x161614u : 0x222220u;
                return x == 31 ? 0x3C3836u : Hide(x, y);
            }
            if (x is >= 38 and <= 41 && y is >= 24 and <= 27) return x == 38 ? 0x161614u : 0x222220u;
            if ((x is >= 33 and <= 36 && y is >= 6 and <= 8) || (x is >= 30 and <= 33 && y is >= 4 and <= 6))
                return y <= 4 ? 0x8A9692u : 0x6E7A76u;
            if (x is >= 42 and <= 45 && y is >= 8 and <= 10)
                return y == 8 ? 0x8A9692u : 0x6E7A76u;
            return null;
        });
    }

    /// <summary>
    /// Hide texture: cells where (3x + y) % 9 == 0 are light, otherwise cells where (x + 2y) % 11
    /// == 0 are dark, and the rest are mid-grey. For example, (3, 0) is light.
    /// </summary>
    internal static uint Hide(int x, int y) => (x * 3 + y) % 9 == 0 ? 0x58534Fu : (x + y * 2) % 11 == 0 ? 0x3C3836u : 0x4A4644u;

    public void PaintStatic(DotBuffer b)
    {
        int gy = Ground(b);
        Paint.Sky(b, gy, 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6);

        for (int x = 0; x < b.Cols; x++)
        {
            // Hill height is a smooth sine term from 0 to 16 rows plus a coarse noise term that
            // changes every sixth column.
            int h = (int)((Math.Sin(x * 0.03 + 2) * 0.5 + 0.5) * 16 + Noise(x / 6, 0, 2) * 5);
            for (int y = gy - h; y < gy; y++)
                b.Set(x, y, Pick(new uint[] { 0x5F8C4E, 0x547F45, 0x6A9757 }, x, y, 3));
        }

        var spots = new[] { 0.4, 0.7 };
        for (int s = 0; s < spots.Length; s++)
        {
            int cx = (int)(b.Cols * spots[s]), w = 30 + s * 6;
            for (int y = gy - 22; y < gy; y++)
                for (int x = cx; x < cx + w; x++)
                {
                    bool foundation = y >= gy - 4, edge = x == cx || x == cx + w - 1;
                    uint c = foundation ? Pick(new uint[] { 0x7A7A7A, 0x8A8A8A, 0x6A6A6A }, x, y, 4)
                        : edge ? 0x6B5133
                        : (y - gy) % 4 == 0 ? 0x9A7A4Au : Pick(new uint[] { 0xB8945A, 0xA8844E }, x, y, 5);
                    // Windows fill rows 6–12 below the wall top, at columns where the offset mod
                    // 12 is 4 to 8, with a dark mullion at 6. This check runs after the edge
                    // choice, so it can overwrite an edge column.
                    if (!foundation && y - (gy - 22) > 5 && y - (gy - 22) < 13 && (x - cx) % 12 is > 3 and < 9)
                        c = ((x - cx) % 12 == 6) ? (uint)0x6B5133 : 0xB4D8F0;
                    b.Set(x, y, c);
                }
            // stepped gable roof
            for (int i = 0; i < 10; i++)
                for (int x = cx - 3 + i; x < cx + w + 3 - i; x++)
                    b.Set(x, gy - 22 - 1 - i, (i % 2 == 0) ? (uint)0x6B4A2C : 0x8A6238);
        }

        // weapon smith
        int sx = (int)(b.Cols * 0.6);
        b.Fill(sx, gy - 22, 2, 22, 0x6E6E6E);
        b.Fill(sx + 12, gy - 22, 2, 22, 0x6E6E6E);
        b.Fill(sx, gy - 23, 14, 2, 0x4A3A2A);
        for (int i = 0; i < 8; i++)
        {
            // Widths 4, 4, 5, 5, 6, 6, 7, 7, centred near sx + 7. The last row is darker and every
            // third row is lighter.
            int w = 4 + i / 2;
            b.Fill(sx + 7 - w / 2, gy - 20 + i, w, 1, i == 7 ? 0xC49A2Au : i % 3 == 0 ? 0xFFE27Au : 0xF5C840u);
        }

        Paint.Strata(b, gy, new uint[] { 0x5DA03F, 0x6DB34A, 0x4F8F35 }, 3, new uint[] { 0x8A5A33, 0x6F4627, 0x9B6B3F }, 30, new uint[] { 0x7F7F7F, 0x6E6E6E }, 21);

        // road
        for (int x = (int)(b.Cols * 0.36); x < b.Cols; x++)
        {
            // Drawn after Strata, so the road's two rows overwrite the top ground rows from 36% of
            // the width to the right edge.
            b.Set(x, gy, Pick(new uint[] { 0xA8844E, 0x9A7A4A }, x, 0, 22));
            b.Set(x, gy + 1, 0x8A6A3Au);
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int gy = Ground(b);
        Paint.Clouds(b, t, gy / 3, 3, 0xF7F9FF, 0xD5E1FB, 41);
        // chimney smoke
        for (int k = 0; k < 10; k++)
        {
            double pk = Paint.Mod(t * 0.15 + k / 10.0, 1);
            int x = (int)(b.Cols * 0.52) + (int)(Math.Sin(t + k) * (1 + pk * 4));
            // Smoke rises from gy - 26. At pk near 1 it reaches row gy - 26 - (gy - 30) = 4.
            int py = gy - 26 - (int)(pk * (gy - 30));
            if (Dither(x, py, 1 - pk))
                b.Set(x, py, 0xB4B4B8);
        }
        // ravager lunges forward once per cycle
        double rp = Paint.Mod(t, 6);
        // dp is zero outside rp 1–1.6. Inside that window it multiplies a Ramp over 1–1.3 by one
        // minus a Ramp over 1.3–1.6, and the result is scaled by 16 columns of forward shift.
        double dp = rp is >= 1 and <= 1.6 ? Ramp(rp, 1, 1.3) * (1 - Ramp(rp, 1.3, 1.6)) : 0;
        int rx = (int)(b.Cols * 0.04 + dp * 16), step = (int)(t * 4) % 2;
        // step flips every 0.25 time units. On step 0 the sprite sits one row higher, and the
        // rider above subtracts the same row so it bobs with the body.
        b.Blit(Ravager(step), rx, gy - 1 - (step == 0 ? 1 : 0), flipX: false);
        // pillager riding the ravager
        Player.Draw(b, PlayerLook.Pillager, new() { Held = HeldItem.Crossbow },
            new() { Sitting = true, ArmAngle = 1.5, ItemTilt = -(1.5 + 0.45) },
            rx + 20, gy - 34 + 3 + 10 - (step == 0 ? 1 : 0), t + 2, true);
        Player.Draw(b, PlayerLook.Villager, null, new() { ArmAngle = 0 },
            (int)(b.Cols * 0.6) + 20, gy - 1, t + 4, Math.Sin(t * 1.1) > 0.3);
        // arrows
        int ex = (int)(b.Cols * 0.82);
        // Draws a bolt only while q is in [0, 1). The tip is at the interpolated column and five
        // shaft cells trail behind it, opposite to the direction of flight.
        void Bolt(int x0, int x1, int y, double q)
        {
            if (q < 0 || q >= 1) return;
            int x = x0 + (int)((x1 - x0) * q);
            for (int i = 0; i < 6; i++)
                b.Set(x + (x1 > x0 ? -i : i), y, i == 0 ? (uint)0xC4C8CE : 0x6B4A2C);
        }
        // The first bolt flies over rp 2–2.8 and the second over 4–4.8. Both use the current rx,
        // so they follow the lunging ravager.
        Bolt(rx + 30, ex - 6, gy - 26, (rp - 2) / 0.8);
        Bolt(ex - 8, rx + 34, gy - 24, (rp - 4) / 0.8);
        // player shoots back once per cycle and flinches when hit
        var props = new PlayerProps { Held = HeldItem.Crossbow };
        var pr = Player.Idle(t, props, 9) with { ArmAngle = 1.5 };
        if (rp >= 4 && rp <= 4.2) pr = pr with { ArmAngle = 1.38, Dx = 1 };
        // Set after any recoil, so the crossbow tilt follows the final arm angle.
        pr = pr with { ItemTilt = -(pr.ArmAngle + 0.45) };
        // Hurt falls linearly from 1 at rp 2.75 to 0 at rp 3.1. The flash starts as the first bolt
        // nears the player, at q ≈ 0.94.
        if (rp is >= 2.75 and <= 3.1)
            pr = pr with { Hurt = 1 - (rp - 2.75) / 0.35 };
        Player.Draw(b, cast.Player, props, pr, ex, gy - 1, t);
    }
}
