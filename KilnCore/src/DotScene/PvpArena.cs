/*
 * Paints an arena. PaintStatic draws a brick wall with battlements, two rows of dark arches split
 * by a ledge, a stone floor strip, banners alternating in two styles, and ground strata.
 * PaintDynamic adds clouds, bobbing spectators in the arches, torches on the ledge, and a
 * 5.2-second exchange in which cast.Player strikes cast.Author, then the author strikes back, with
 * blocking between the strikes. Both passes compute ground, windowTop and ledgeY with the same
 * formulas, so the spectators and torches line up with the static arches; if one formula changes,
 * the other must change with it.
 */
namespace Kiln.Core.DotScene;

public sealed class PvpArena : IDotScene
{
    public string Id => "1.8";
    public uint Background => 0x6F98EC; // second sky tone
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        Paint.Sky(b, ground, new uint[] { 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6 });

        // Stone-brick wall behind
        var windowTop = (int)(b.Rows * 0.16);
        // This palette is reused for the floor strip below.
        uint[] wall = { 0x7D7D7D, 0x888888, 0x727272, 0x8F8F8F };
        for (var y = windowTop; y < ground; y++)
            for (var x = 0; x < b.Cols; x++)
            {
                var row = (y - windowTop) / 4;
                // Bricks are 4 rows tall, with the last row as mortar. Vertical joints fall every
                // 8 columns and shift by 4 on odd brick rows. For example, on row 1, x = 3 is
                // mortar because (3 + 4) % 8 = 7.
                var mortar = (y - windowTop) % 4 == 3 || (x + row % 2 * 4) % 8 == 7;
                b.Set(x, y, mortar ? 0x5E5E5E : DotMath.Pick(wall, x / 8, row, 3));
            }
        // Battlements along the top of the wall
        for (var x = 0; x < b.Cols; x += 12)
            b.Fill(x, windowTop - 4, 7, 4, 0x8A8A8A);

        // Two rows of arches: small ones high, larger ones low
        void Arches(int top, int bottom, int width, int gap)
        {
            // Arch slots repeat every width + gap, starting at gap/2, and one is drawn only while
            // the whole arch fits inside the width.
            for (var cx = gap / 2; cx + width < b.Cols; cx += width + gap)
                for (var y = top; y < bottom; y++)
                    for (var x = 0; x < width; x++)
                    {
                        var fx = cx + x + 0.5;
                        var cx2 = cx + width / 2.0;
                        var r = width / 2.0;
                        // The arch is a rectangle below top + r capped by a half-disc of radius r,
                        // tested at each pixel's centre. The shading darkens with depth through
                        // the three tones.
                        if (y >= top + r || (fx - cx2) * (fx - cx2) + (top + r - y) * (top + r - y) <= r * r)
                            b.Set(cx + x, y, DotMath.DitherRamp(new uint[] { 0x1C1A20, 0x2A2730, 0x36323C }, (double)(y - top) / (bottom - top), cx + x, y));
                    }
        }

        // With 100 rows, windowTop is 16 and ground is 64, so ledgeY is 16 + 48·45/100 = 37.
        var ledgeY = windowTop + (ground - windowTop) * 45 / 100;
        // With those numbers the upper arches span rows 20 to 33.
        Arches(windowTop + 4, ledgeY - 3, width: 12, gap: 10);
        for (var x = 0; x < b.Cols; x++) // ledge between the two rows of arches
        {
            b.Set(x, ledgeY - 2, 0x5A5A5A);
            b.Set(x, ledgeY - 1, 0x9A9A9A);
        }

        // The lower arches span rows 40 to 56 with the same numbers.
        Arches(ledgeY + 3, ground - 7, width: 16, gap: 12);

        // Stone floor
        for (var y = ground - 6; y < ground; y++)
            for (var x = 0; x < b.Cols; x++)
                b.Set(x, y, y == ground - 6 ? 0xA8A8A8 : DotMath.Pick(wall, x / 6, y, 5));

        // Banners along the top of the wall, alternating red and blue
        for (int tx = 8, i = 0; tx < b.Cols - 8; tx += 46, i++)
        {
            var bannerColor = (uint)(i % 2 == 0 ? 0xB02E26 : 0x3C44AA);
            // The rod is one row high and one column wider than the banner on each side.
            b.Fill(tx - 1, windowTop - 1, 9, 1, 0x6B5133);
            for (var dy = 0; dy < 16; dy++)
                for (var dx = 0; dx < 7; dx++)
                {
                    var c = bannerColor;
                    // The cross lies on column 3 and row 6 of the 7×16 banner.
                    if (i % 2 == 0 && (dx == 3 || dy == 6)) c = 0xF0F0F0; // white cross
                    // Columns where |dx - 3| equals |dy - 7| % 4 form a zigzag that repeats every
                    // 4 rows.
                    if (i % 2 == 1 && Math.Abs(dx - 3) == Math.Abs(dy - 7) % 4) c = 0xF9D84A; // yellow diamonds
                    // Skipping odd columns on the last row leaves gaps along the bottom edge.
                    if (dy == 15 && dx % 2 == 1) continue; // ragged hem
                    b.Set(tx + dx, windowTop + dy, c);
                }
        }

        Paint.Strata(b, ground, new uint[] { 0xDBCFA3, 0xE3D7AE, 0xCFC294, 0xD6C99B }, 16,
            new uint[] { 0xD8C78E, 0xC9B67A, 0xD1BF85 }, 16, new uint[] { 0xB5A26A, 0xA69360 }, salt: 7);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);
        var windowTop = (int)(b.Rows * 0.16);
        // This must match PaintStatic so that heads and torches sit inside the painted arches.
        var ledgeY = windowTop + (ground - windowTop) * 45 / 100;

        // Clouds drifting past above the wall
        Paint.Clouds(b, t, windowTop - 4, 3, 0xF7F9FF, 0xD5E1FB, 41);

        uint[] skinTones = { 0xB78A6B, 0xE1B48E, 0x8E6249, 0xF2CBA4 };
        uint[] hairTones = { 0x3B2717, 0xE3792B, 0x1E1E1D, 0xD9B648 };
        // The two rows of spectators' heads sit just below the top of each row of arches.
        foreach (var (r, top) in new[] { (0, ledgeY - 7), (1, ground - 12) })
            for (var x = 0; x < b.Cols; x += 5)
            {
                // Only about 65% of the five-column slots hold a spectator, chosen by seeded noise
                // so the same slots stay filled across frames.
                if (DotMath.Noise(x, r, 77) <= 0.35) continue;
                // Each slot's sine speed comes from its own noise value, and the head lifts one
                // row while the sine is above 0.6.
                var bob = Math.Sin(t * (3 + DotMath.Noise(x, r, 78) * 4) + x) > 0.6 ? 1 : 0;
                // A 3×2 face with a one-row strip of hair above it. Both shift up together when
                // bobbing.
                b.Fill(x, top - bob, 3, 2, DotMath.Pick(skinTones, x, r, 79));
                b.Fill(x, top - 1 - bob, 3, 1, DotMath.Pick(hairTones, x, r, 80));
            }

        // Torches along the ledge
        for (var x = 30; x < b.Cols; x += 46)
        {
            b.Fill(x, ledgeY + 8, 1, 5, 0x6B5133);
            // Adding x to t keeps neighbouring flames from flickering in step.
            Paint.Flame(b, x - 1, ledgeY + 7, 3, 4, t + x);
        }

        // Each swings once on his own clock, easing in, striking at the peak, resetting
        const double period = 5.2;

        // Piecewise linear: the angle rises from 0.3 to 1.9 over the first 35% of cf, then falls
        // back to 0.3 by cf = 1. For example, cf = 0.175 gives 1.1.
        double Swing(double cf)
        {
            if (cf < 0.35)
                return 0.3 + (1.9 - 0.3) * (cf / 0.35);
            return 1.9 - (1.9 - 0.3) * ((cf - 0.35) / 0.65);
        }

        // The angle jitters quickly between 0.45 and 1.35, and the phase argument keeps the two
        // fighters apart.
        double BlockHit(double phase) => 0.45 + Math.Abs(Math.Sin(t * 9 + phase)) * 0.9;

        void Crits(int cx, int cy, double cf)
        {
            // cf is the time since a hit, so the burst lasts 0.6 seconds and nothing is drawn
            // before the hit.
            if (cf < 0 || cf >= 0.6) return;
            for (var i = 0; i < 9; i++)
            {
                var a = i / 9.0 * Math.PI * 2 + 0.4;
                // The specks lie on an ellipse whose radius grows from 3 to 18.6 at cf 0.6. It is
                // squashed vertically by 0.7 and drifts up by 6·cf.
                var rr = 3 + cf * 26;
                var x = cx + (int)(Math.Cos(a) * rr);
                var y = cy + (int)(Math.Sin(a) * rr * 0.7) - (int)(cf * 6);
                var c = (uint)(i % 2 == 0 ? 0x7C8FD0 : 0x4E5A8A);
                b.Set(x, y, c); b.Set(x + 1, y, c); b.Set(x - 1, y, c); b.Set(x, y + 1, c); b.Set(x, y - 1, c);
            }
        }

        var p = Paint.Mod(t, period);
        var playerPose = new PlayerPose { Dx = (int)Math.Round(Math.Sin(t * 1.9) * 2.0), ArmAngle = 0.5 };
        // The author's sway is half a cycle out of phase with the player's.
        var authorPose = new PlayerPose { Dx = (int)Math.Round(Math.Sin(t * 1.9 + Math.PI) * 2.0), ArmAngle = 0.5 };

        // Your swing
        if (p >= 0.4 && p <= 1.15)
        {
            var f = (p - 0.4) / 0.75;
            // A hop shaped as a parabola, 4f(1 - f), that peaks at 10 rows when f = 0.5.
            playerPose.Lift = (int)Math.Round(4 * f * (1 - f) * 10);
            // The strike happens in the middle of the hop. ItemTilt 0 keeps the item fixed to the
            // swinging arm.
            if (p is >= 0.75 and <= 1.05)
            {
                playerPose.ArmAngle = Swing((p - 0.75) / 0.3);
                playerPose.ItemTilt = 0;
            }
        }
        if (p is >= 0.95 and <= 2.3)
        {
            // Hurt fades from 1 to 0 over the 0.3 seconds after the hit at 0.95.
            authorPose.Hurt = Math.Max(0, 1 - (p - 0.95) / 0.3);
            // The author is pushed up to 6 columns left while the first Ramp builds up, then
            // returns while the second one rises.
            authorPose.Dx -= (int)Math.Round(6.0 * DotMath.Ramp(p, 0.95, 1.3) * (1 - DotMath.Ramp(p, 1.6, 2.3)));
            if (p < 1.3)
                authorPose.Lift = (int)Math.Round(Math.Sin((p - 0.95) / 0.35 * Math.PI) * 3);
        }

        // His swing
        if (p >= 2.8 && p <= 3.5)
        {
            var f = (p - 2.8) / 0.7;
            // The author's hop is lower than the player's, peaking at 8 rows.
            authorPose.Lift = (int)Math.Round(4 * f * (1 - f) * 8);
            if (p is >= 3.05 and <= 3.35)
            {
                authorPose.ArmAngle = Swing((p - 3.05) / 0.3);
                authorPose.ItemTilt = 0;
            }
        }
        if (p is >= 3.25 and <= 4.5)
        {
            playerPose.Hurt = Math.Max(0, 1 - (p - 3.25) / 0.3);
            // The player is pushed right, mirroring the author's knockback.
            playerPose.Dx += (int)Math.Round(6.0 * DotMath.Ramp(p, 3.25, 3.6) * (1 - DotMath.Ramp(p, 3.9, 4.5)));
            if (p < 3.6)
                playerPose.Lift = (int)Math.Round(Math.Sin((p - 3.25) / 0.35 * Math.PI) * 3);
        }

        // In-scene blocking between the parries
        if (p is >= 1.6 and <= 2.6 || p is >= 3.9 and <= 4.9)
        {
            // These windows override any arm angle set earlier, including during the knockback
            // recovery.
            playerPose.ArmAngle = BlockHit(0);
            authorPose.ArmAngle = BlockHit(1.3);
        }

        // Items point at their targets between swings
        var playerSwinging = p is >= 0.75 and <= 1.05;
        var authorSwinging = p is >= 3.05 and <= 3.35;
        // Outside a fighter's own swing, arm angle plus tilt stays at π/2 - 1.8, about -0.23, so
        // the item keeps one direction however the arm moves.
        if (!playerSwinging) playerPose.ItemTilt = -0.45 - playerPose.ArmAngle + Math.PI / 2 - 1.35;
        if (!authorSwinging) authorPose.ItemTilt = -0.45 - authorPose.ArmAngle + Math.PI / 2 - 1.35;

        // Both fighters share the same props object.
        var props = new PlayerProps { Held = HeldItem.DiamondSword, Armor = Armor.Full(ArmorMaterial.Diamond) };
        var playerX = (int)(b.Cols * 0.585);
        var authorX = (int)(b.Cols * 0.40);
        // The author's pose is drawn at authorX and the player's pose at playerX, and the crit
        // bursts below use those same positions.
        Player.Draw(b, cast.Author, props, authorPose, authorX, ground - 1, t + 0.7, facingRight: true);
        // The player is drawn after the author, so the player covers the author wherever they
        // overlap.
        Player.Draw(b, cast.Player, props, playerPose, playerX, ground - 1, t);
        // Each burst starts at its own hit time and follows that fighter's Dx, so it moves with
        // the knockback.
        Crits(authorX + 8 + authorPose.Dx, ground - 22, p - 0.95);
        Crits(playerX + 2 + playerPose.Dx, ground - 22, p - 3.25);
    }
}
