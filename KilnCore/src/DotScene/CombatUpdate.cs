using System;
using System.Collections.Generic;

namespace Kiln.Core.DotScene;

/// <summary>
/// Minecraft 1.9 "The Combat Update": a dusk sky over pale End stone, a purpur
/// End rod tower, chorus plants, the ender dragon crossing, and a shulker firing
/// at a player gliding on elytra.
/// </summary>
public sealed class CombatUpdate : IDotScene
{
    /// <summary>
    /// Scene key; each release scene carries its own version string here.
    /// </summary>
    public string Id => "1.9";

    public uint Background => 0x0E0814;

    private static readonly uint[] Purpur = { 0xA77BA7, 0xB98CB9, 0x9A6E9A, 0xAC80AC };
    private static readonly uint[] EndStone = { 0xDBDE9E, 0xE8EAB0, 0xC6C98A, 0xD4D796 };

    /// <summary>
    /// Horizon row at 64% of the height, e.g. 64 rows gives 40; PaintStatic and PaintDynamic both
    /// derive it so the layers line up.
    /// </summary>
    private static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    // ---- sprites ----------------------------------------------------------

    /// <summary>Shulker opened by <paramref name="open"/> rows between its
    /// 8-row lid and its lower shell.</summary>
    public static Sprite Shulker(int open) => new(16, 16 + open, (x, y) =>
    {
        // Rows 0..7 are the lid, rows 8..7+open the gap showing the head, and the rest the lower
        // shell, so the sprite is always 16+open rows tall.
        if (y <= 7)
        { // closed lid body, rows 0..7
            if (y == 0 || x == 0 || x == 15) return 0x8A5E8A; // shell outline
            if (y == 7 && (x < 3 || x > 12)) return 0x7A527A; // lid lip shade
            return DotMath.Pick(Purpur, x, y, 3);
        }
        if (y <= 7 + open)
        { // head showing through the opening
            if (x >= 5 && x <= 10)
            {
                // d counts rows into the gap from 1, so the eyes on d == 2 only appear once open
                // is at least 2.
                int d = y - 7;
                if (d == 2 && (x == 6 || x == 9)) return 0x1E1E1D;
                return d == 1 ? 0xE3EAAAu : 0xD7E09Au;
            }
            // Gap columns outside the head stay transparent so the scene shows through.
            return null;
        }
        // outline of the lower block
        if (x == 0 || x == 15 || y == 15 + open) return 0x8A5E8A;
        // Offsetting y by 40 keeps the lower shell's speckle from mirroring the lid's pattern.
        return DotMath.Pick(Purpur, x, y + 40, 4);
    });

    public static readonly Sprite Shield = new(new[]
    {
        "oooooooo", "oWWwWWWo", "oWnWWnWo", "oWWWwWWo", "owWWWWwo", "oWWnWWWo",
        "oWWWWnWo", "oWwWWWWo", "oWWWwWWo", "oWnWWWWo", "oWWWWwWo", "oooooooo",
    }, new Dictionary<char, uint>
    {
        ['o'] = 0x8A8E94, ['W'] = 0x7A5A34, ['w'] = 0x6A4A2A, ['n'] = 0x5A5E66,
    });

    // ---- layers -----------------------------------------------------------

    public void PaintStatic(DotBuffer b)
    {
        void ChorusBlock(int dx, int dy, int size)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool edge = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                    b.Set(dx + x, dy + y, edge
                        ? 0x3E2450
                        : DotMath.Pick(new uint[] { 0x5E3A6E, 0x7A4A8A, 0x6A4278 }, dx + x, dy + y, 9));
                }
        }
        void ChorusFlower(int fx, int fy, int size)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool rim = x == 0 || y == 0 || x == size - 1 || y == size - 1;
                    b.Set(fx + x, fy + y, rim ? 0x7A4A8Au
                        : DotMath.Noise(fx + x, fy + y, 10) < 0.35 ? 0xF2E6F5u : 0xC8A2D0u);
                }
        }

        int ground = Ground(b);

        // --- sky: clean thin-atmosphere bands, grading to a dark limb -----
        Paint.Sky(b, ground, new uint[] { 0x0A0610, 0x120A1C, 0x1A0F28, 0x22132E });

        // End rod tower: four purpur tiers with lit rims
        int towerX = (int)(b.Cols * 0.44), baseY = (int)(ground * 0.12);
        // Four equal tiers span baseY to the horizon; integer division can leave up to three rows
        // of gap above the ground.
        int rodH = (ground - baseY) / 4, w = 34;
        for (int i = 0; i < 4; i++)
        {
            // Each tier is 3 columns narrower, and odd tiers shift 2 columns right so the stack
            // reads as stepped.
            int bw = w - i * 3, y0 = baseY + i * rodH, x0 = towerX - bw / 2 + (i % 2) * 2;
            for (int y = y0; y < y0 + rodH; y++)
                for (int x = x0; x < x0 + bw; x++)
                {
                    uint c = (x - x0) % 8 == 0 || (y - y0) % 8 == 0 ? 0x8A5E8A
                        : DotMath.Pick(Purpur, x, y, 5);
                    // A window band inside each tier, rows 4..8 and 3 columns in from each side,
                    // with dark mullions every 6 columns.
                    if (y - y0 > 3 && y - y0 < 9 && x - x0 > 2 && x - x0 < bw - 3)
                        c = (x - x0) % 6 < 2 ? 0x1A1024 : DotMath.Pick(new uint[] { 0xE3E5A8, 0xD8DA9C }, x, y, 6);
                    b.Set(x, y, c);
                }
            // The lit rim overhangs the tier by 3 columns on each side and is drawn after the tier
            // so it stays on top.
            for (int x = x0 - 3; x < x0 + bw + 3; x++) { b.Set(x, y0, 0xC79CC7); b.Set(x, y0 + 1, 0x9A6E9A); }
        }
        // Recomputed because it matches the tower's first tier, where the two rods stand.
        baseY = (int)(ground * 0.12);
        foreach (int rx in new[] { towerX - 15, towerX + 15 })
            for (int rod = 0; rod < 7; rod++)
                b.Set(rx, baseY - 1 - rod, rod == 6 ? 0xFFFFFFu : 0xE8E0D8u);

        // stepped purpur ledge with a stem and buds
        int plantX = (int)(b.Cols * 0.72), plantY = (int)(ground * 0.22);
        for (int i = 0; i < 6; i++)
        {
            int y = plantY + i, len = 30 - i * 2;
            for (int j = 0; j < len; j++)
                b.Set(plantX + i + j, y, DotMath.Shade(DotMath.Pick(Purpur, j, i, 7), 0.7));
        }
        b.Fill(plantX + 13, plantY - 14, 2, 14, 0x5E3A5E);     // stem
        b.Fill(plantX + 8, plantY - 12, 12, 7, 0x6A3E6A);      // bud to the right
        b.Fill(plantX - 4, plantY - 2, 5, 4, 0x1E1E22);        // dark bud
        b.Set(plantX - 4, plantY - 1, 0xD92AD9);

        // --- End stone ground, fogging with depth ----------------------------
        for (int x = 0; x < b.Cols; x++)
        {
            // Only the positive half of the sine raises the ground, by up to 3 rows; the other
            // half stays flat at the horizon.
            int top = ground - (int)Math.Max(0, Math.Sin(x * 0.02) * 3);
            for (int y = top; y < b.Rows; y++)
            {
                int depth = y - top;
                uint c = depth == 0 ? 0xF0F2C0
                    : DotMath.Pick(EndStone, x, y, 8);
                // Fog is zero for the first 35% of the depth below the horizon and then ramps
                // linearly to 1 at the bottom row, capped at 0.9 coverage by the dither.
                double fog = Math.Max(0, (double)depth / (b.Rows - ground) - 0.35) / 0.65;
                b.Set(x, y, DotMath.Dither(x, y, fog * 0.9) ? 0x1A0F28
                    : depth > 14 ? DotMath.Shade(c, 0.8) : c);
            }
        }

        // --- chorus plants growing up from the ground, branching every
        // second block and topped with flowers ---
        double[] plants = { 0.03, 0.27, 0.9 };
        for (int p = 0; p < plants.Length; p++)
        {
            int cx = (int)(b.Cols * plants[p]);
            int cy = ground - 5;
            // Plant p grows 4 + p blocks, so the three plants have different heights.
            for (int s = 0; s < 4 + p; s++)
            {
                ChorusBlock(cx, cy, 5);
                cy -= 5;
                // A side branch and flower sprout after every second block, alternating side with
                // the plant index.
                if (s % 2 == 1)
                {
                    int side = (s + p) % 2 == 0 ? 1 : -1;
                    ChorusBlock(cx + side * 5, cy + 5, 5);
                    ChorusFlower(cx + side * 5 * 2, cy + 5, 5);
                }
            }
            ChorusFlower(cx, cy, 5);
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);

        // --- stars twinkling above the horizon ---
        const int Stars = 36;
        for (int i = 0; i < Stars; i++)
        {
            // Each star is hidden while its sine is non-positive, so about half are lit at any
            // moment.
            if (Math.Sin(t * 1.5 + i * 2.1) <= 0) continue; // twinkle off
            int sx = (int)(DotMath.Noise(i, 0, 81) * b.Cols);
            int sy = (int)(DotMath.Noise(i, 1, 81) * ground * 0.7);
            b.Set(sx, sy, i % 4 == 0 ? 0xF2E6F5u : 0x9A86B4u);
        }

        // --- ender dragon crossing, right→left over 26 s ---
        double dp = Paint.Mod(t / 26.0, 1);
        // x runs from 1.1 to -0.2 of the width over each cycle, so the dragon enters and leaves
        // fully off-screen.
        int dx0 = (int)(b.Cols * (1.1 - dp * 1.3)), dy0 = (int)(ground * 0.1 + Math.Sin(t * 0.5) * 4);
        int wingF = Math.Sin(t * 3) > 0 ? -3 : 2;
        b.Fill(dx0, dy0, 14, 3, 0x14141A);             // body
        b.Fill(dx0 - 4, dy0 + 1, 4, 2, 0x14141A);      // head
        b.Set(dx0 - 4, dy0 + 1, 0xD92AD9);
        for (int k = 0; k < 7; k++)                     // swept wing, silhouette either frame
        {
            // Wing rows taper from wingF at k = 0 to 0 at k = 7; integer division rounds toward
            // zero.
            b.Set(dx0 + 4 + k, dy0 + (wingF * (7 - k)) / 7 - 1, 0x2A2A34);
            b.Set(dx0 + 4 + k, dy0 + (wingF * (7 - k)) / 7 - 2, 0x3A3A48);
        }
        b.Fill(dx0 + 14, dy0 + 1, 8, 1, 0x14141A);      // tail

        // --- shulker on a 6 s cycle: opens over 0.5 s, stays open until
        // 2.4 s, closes by 2.9 s, then rests closed ---
        double cyc = Paint.Mod(t, 6.0);
        // Open rows ramp 0→5 during the first 0.5 s and 5→0 from 2.4 to 2.9 s; the casts truncate,
        // so the end values are held rather than overshot.
        int open = cyc < 0.5 ? (int)(cyc / 0.5 * 5) : cyc < 2.4 ? 5 : cyc < 2.9 ? (int)((2.9 - cyc) / 0.5 * 5) : 0;
        int topY = (int)(ground * 0.12), slotY = (ground - topY) / 4;
        // Parks the shulker left of the tower's third tier, whose x-shift puts it 2 columns right;
        // this mirrors the tower geometry in PaintStatic, so changing one means changing the
        // other.
        int shulkerX = (int)(b.Cols * 0.44) - 17 - 3 - 4, shulkerY = topY + slotY * 2 - 1;
        b.Blit(Shulker(open), shulkerX, shulkerY);

        // --- player on a figure-eight path with a wind trail behind ---
        double ca = t * 0.32;
        double targetX = b.Cols * 0.5 + Math.Cos(ca) * b.Cols * 0.36;
        double targetY = ground * 0.42 + Math.Sin(ca * 2) * ground * 0.12;
        // Facing follows the sign of the x velocity, since dx/dca of cos(ca) is -sin(ca).
        bool left = -Math.Sin(ca) > 0;
        for (int i = 1; i <= 3; i++)
        {
            int tx = (int)targetX + (left ? -1 : 1) * (22 + i * 5);
            int ty = (int)targetY - 4 + i * 3;
            for (int k = 0; k < 6 - i; k++) b.Set(tx + (left ? -k : k), ty, 0x6A5A84);
        }

        // --- shulker bullet wobbling from the shulker toward the player ---
        double burstPhase = (cyc - 0.8) / 3.6;
        if (burstPhase > 0 && burstPhase < 1)
        {
            // The bullet starts 8 columns in and 8 rows above the shulker and lerps toward the
            // player's current position, so it follows the player as it moves.
            double px = shulkerX + 8 + (targetX - (shulkerX + 8)) * burstPhase;
            double py = shulkerY - 8 + (targetY - (shulkerY - 8)) * burstPhase + Math.Sin(burstPhase * 14) * 3;
            foreach (var (dx, dy, c) in new[] { (0, 0, 0xFFFFFFu), (1, 0, 0xF5E6A8u), (0, 1, 0xF5E6A8u), (1, 1, 0xFFFFFFu) })
                b.Set((int)px + dx, (int)py + dy, c);
            for (int i = 1; i <= 4; i++)
                b.Set((int)px - i * 2, (int)py + (int)(Math.Sin(burstPhase * 14 - i) * 1), 0xB9A6D8);
        }

        // --- Steve gliding on elytra ---
        var pose = new PlayerPose { Flying = true };
        Player.Draw(b, cast.Player, new PlayerProps { Elytra = true }, pose,
            (int)targetX, (int)targetY, t, left);
    }
}
