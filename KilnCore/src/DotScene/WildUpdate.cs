namespace Kiln.Core.DotScene;

/// <summary>Wild Update · 1.19 — a deep dark hall where a Warden roars while the player sneaks by.</summary>
public sealed class WildUpdate : IDotScene
{
    public string Id => "1.19";
    public uint Background => 0x05080A;

    private static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);

    /// <summary>
    /// Always rounds halves away from zero, so an offset of 1.5 becomes 2 and the lean reaches both
    /// its pixel steps evenly.
    /// </summary>
    private static int RoundAway(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>The Warden sprite (38×48): an ear fan with lashes that twitch by <paramref name="tendril"/>, a dark
    /// head whose mouth opens wider when <paramref name="roar"/> is set, a chest of bone ribs around a soul glow
    /// that brightens with <paramref name="pulse"/>, arms fading into bone, and legs with bone claws. Rows down
    /// to 17 are shifted by <paramref name="lean"/>.</summary>
    public static Sprite Warden(bool roar, double pulse, int tendril, int lean = 0)
    {
        uint[] dark = [0x0B1418u, 0x0E1C22u, 0x0A1216u, 0x12262Eu];
        uint[] teal = [0x0E3B45u, 0x12505Cu, 0x145361u];
        uint[] bone = [0xB8B48Eu, 0x9E9A78u, 0xC9C5A0u];
        uint soul = pulse > 0.6 ? 0x6FF4FFu : pulse > 0.3 ? 0x2AD6E8u : 0x1A8E9Cu;
        // Rows down to 17 shift sideways by the lean.
        return new Sprite(38, 48, (x0, y) =>
        {
            // Only the head and lash rows, 0 to 17, take the lean, so the body stays planted while
            // the head moves forward.
            int x = y <= 17 ? x0 - lean : x0;
            // Lashes along both outer edges, twitching with the tendril shift.
            if (y is >= 0 and < 7)
            {
                int left = 10 - y / 2 - (y % 3 == 0 ? tendril : 0);
                int right = 26 + y / 2 + (y % 3 == 0 ? tendril : 0);
                if (x == left || x == left + 1 || x == right || x == right - 1)
                    return y % 2 == 0 ? 0x3FC6D0u : 0x1E8E9Au;
            }
            if (x is >= 10 and <= 25 && y is >= 4 and <= 17)
            {
                // Three rows of the ear fan, then the face with a black mouth, taller when roaring.
                if (y <= 6) return DotMath.Noise(x, y, 3) < 0.12 ? 0x2AD6E8u : DotMath.Pick(teal, x, y, 4);
                // The mouth check comes before the left-shadow check, though the mouth columns
                // 13-22 never meet x<=11; roaring makes it 6 rows instead of 3.
                if (x is >= 13 and <= 22 && (roar ? y is >= 10 and <= 15 : y is >= 11 and <= 13)) return 0x040709u;
                if (x <= 11) return DotMath.Shade(DotMath.Pick(dark, x, y, 5), 0.8);
                // The rest of the head, flecked with teal.
                return DotMath.Noise(x, y, 6) < 0.15 ? DotMath.Pick(teal, x, y, 7) : DotMath.Pick(dark, x, y, 8);
            }
            // The arms sit outside the chest's x range of 9-28, so the order of these checks does
            // not change which region wins.
            if (y is >= 18 and <= 43 && ((x is >= 1 and <= 8) || (x is >= 29 and <= 36)))
            {
                // Arms: teal along the outer edge up top, dark plating dithering into bone toward the ends.
                double t = (y - 18) / 25.0;
                if ((x == 1 || x == 36) && y < 30) return DotMath.Pick(teal, x, y, 18);
                return DotMath.Dither(x, y, t * 1.25) ? DotMath.Pick(dark, x, y, 9)
                    : DotMath.Noise(x, y, 10) < 0.22 ? 0x6E7680u : DotMath.Pick(bone, x, y, 11);
            }
            if (x is >= 9 and <= 28 && y is >= 18 and <= 35)
            {
                // The chest: bone ribs on both sides around the glowing soul.
                if ((y - 20) % 3 == 0 && y < 33 && ((x is >= 11 and <= 15) || (x is >= 22 and <= 26)))
                    return DotMath.Pick(bone, x, y, 12);
                if (x is >= 16 and <= 21 && y is >= 21 and <= 31 && DotMath.Noise(x, y, 13) > 0.25) return soul;
                return DotMath.Pick(dark, x, y, 14);
            }
            if (y is >= 36 and <= 47 && ((x is >= 11 and <= 16) || (x is >= 21 and <= 26)))
            {
                // Legs, with bone claws at the feet.
                if (y >= 44 && x is 12 or 15 or 22 or 25) return DotMath.Pick(bone, x, y, 16);
                return DotMath.Pick(dark, x, y, 17);
            }
            // Null leaves the pixel transparent when blitted.
            return null;
        });
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        for (int y = 0; y < ground; y++)
            for (int x = 0; x < b.Cols; x++)
            {
                int row = y / 6;
                // The wall uses 6-row bricks with the same 8-column stagger as the trial chamber.
                uint c = (y % 6 == 5) || ((x + (row % 2) * 8) % 16 == 15)
                    ? 0x1E1E22u
                    : DotMath.Pick([0x3A3A3Eu, 0x45454Bu, 0x34343Au, 0x4A4A50u], x / 4, y / 3, 3);
                c = DotMath.Dither(x, y, 0.75 - (y / (double)ground) * 0.55) ? DotMath.Shade(c, .45) : c;
                b.Set(x, y, c);
            }

        // A wide dark gateway framed in stone, its pillars banded with bone.
        int lx = (int)(b.Cols * 0.02);
        int footW = (int)(b.Cols * 0.3);
        int top = (int)(ground * 0.12);
        for (int y = top; y < ground; y++)
            for (int x = lx; x < lx + footW; x++)
                if (x < lx + 6 || x >= lx + footW - 6 || y < top + 6)
                {
                    // A bone band 3 rows high every 16 rows, on the pillars only.
                    bool strut = (x < lx + 6 || x >= lx + footW - 6) && ((y - top) % 16) < 3;
                    b.Set(x, y, strut ? DotMath.Pick([0xC9C5A0u, 0xB8B48Eu], x, y, 4) : DotMath.Pick([0x2E2E34u, 0x3A3A40u], x, y, 5));
                }
                else b.Set(x, y, DotMath.DitherRamp([0x020304u, 0x060B0Eu, 0x0B1A20u], (y - top) / (double)(ground - top) * 0.8, x, y));

        // Sculk heaped along the floor, dotted with glowing specks.
        for (int x = 0; x < b.Cols; x++)
            for (int h = (int)(DotMath.Noise(x / 5, 0, 6) * 18 + DotMath.Noise(x / 2, 1, 6) * 6), i = 0; i < h; i++)
                b.Set(x, ground - 1 - i, DotMath.Noise(x, i, 7) < 0.1 ? 0x2AD6E8u : DotMath.Pick([0x0B2A33u, 0x0E3B45u, 0x08202Au], x, i, 8));
        Paint.Strata(b, ground, [0x0E3B45u, 0x0B2A33u, 0x12505Cu], 3, [0x34343Au, 0x3A3A3Eu, 0x2E2E32u], 16, [0x26262Au, 0x1E1E22u], 19);
        for (int x = 0; x < b.Cols; x++)
            if (DotMath.Noise(x, 2, 20) > 0.88) b.Set(x, ground, 0x2AD6E8u);

        // A block of sculk on the floor.
        int gx = (int)(b.Cols * 0.58);
        for (int dy = 0; dy < 8; dy++)
            for (int dx = 0; dx < 16; dx++)
                b.Set(gx + dx, ground - 8 + dy, DotMath.Noise(dx, dy, 21) < 0.12 ? 0x2AD6E8u : DotMath.Pick([0x0E3B45u, 0x12505Cu], dx, dy, 22));
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);

        // Hanging soul lanterns, flickering, with motes circling them.
        foreach (int sx in new[] { (int)(b.Cols * 0.16), (int)(b.Cols * 0.86) })
        {
            int ly = (int)(ground * 0.28);
            b.Fill(sx + 2, 0, 1, ly, 0x2E2E34);
            b.Fill(sx, ly, 6, 8, 0x3A4A5A);
            b.Fill(sx + 1, ly + 1, 4, 6, Math.Sin(t * 3 + sx) > 0 ? 0x6FF4FFu : 0x2AD6E8u);
            for (int k = 0; k < 10; k++)
            {
                double ph = k / 10.0 * Math.PI * 2 + t * 0.3, r = 9 + Math.Sin(t * 2 + k) * 2;
                if (DotMath.Dither(sx, k, 0.5)) b.Set(sx + 3 + (int)(Math.Cos(ph) * r), ly + 4 + (int)(Math.Sin(ph) * r), 0x1A6E7Au);
            }
        }
        // Soul motes drift up through the dark.
        Paint.Rising(b, t, 18, [0x2AD6E8u, 0x6FF4FFu, 0x1A8E9Cu], 4, ground - 4, 0.04, 9);

        // The roar: every 6.5s the Warden roars for 2.2s, leaning forward up to two pixels, with its chest
        // pulsing faster and sound motes spilling off its head.
        double loop = Paint.Mod(t, 6.5);
        bool roaring = loop is >= 2.2 and <= 4.4;
        // The lean ramps up to 2 px over 2.2 to 2.6 s, holds, then eases back over 4.0 to 4.4 s.
        int offset = roaring ? RoundAway(2 * DotMath.Ramp(loop, 2.2, 2.6) * (1 - DotMath.Ramp(loop, 4.0, 4.4))) : 0;
        // The positive half of the sine only reaches full strength above 0.9; otherwise it is
        // scaled to 70%.
        double pulse = t * (roaring ? 6.5 : 4.5), beat = Math.Max(0, Math.Sin(pulse)) * (Math.Sin(pulse) > 0.9 ? 1 : 0.7);
        int wx = (int)(b.Cols * 0.4);
        // roar is passed as false, so the mouth stays at its closed size even while roaring.
        b.Blit(Warden(false, beat, Math.Sin(t * (roaring ? 16 : 6)) > 0 ? 1 : 0, offset), wx, ground - 1, null, null, false);
        if (roaring)
            for (int i = 0; i < 4; i++)
            {
                double ph = Paint.Mod(t * 2.4 + i * 0.25, 1);
                b.Set(wx + 27 + offset + (int)(ph * 7), ground - 37 + (i % 2) * 2 - (int)(ph * 3), ph < 0.5 ? 0x6FF4FFu : 0x1A8E9Cu);
            }

        // A sculk sensor's tendrils, lighting up now and then.
        int sp = 0;
        int px = (int)(b.Cols * 0.58);
        // While sp is 0, only the sine lights the sensor, for the stretch where it exceeds 0.85.
        bool sensorLit = sp != 0 || Math.Sin(t * 1.3) > .85;
        for (int i = 0; i < 4; i++)
        {
            int mx = px + 3 + i * 3;
            for (int j = 0; j < 4 + (i % 2) * 2; j++) b.Set(mx, ground - 9 - j, sensorLit ? 0x6FF4FFu : 0x0E3B45u);
        }

        // The player sneaking with a recovery compass, ducking while the Warden roars.
        var cfg = new PlayerProps { Held = HeldItem.RecoveryCompass };
        var pose = Player.Idle(t, cfg, 2);
        pose.Sneaking = true;
        pose.LookBack = false;
        if (roaring) { pose.ArmAngle = 0.15; pose.ItemUp = 0; pose.HeadDip = 1; }
        int p = (int)(b.Cols * 0.68);
        Player.Draw(b, cast.Player, cfg, pose, p, ground - 1, t);

        // A darkness pulse every 3.6s: clear close around the player, thickening further out.
        double darkness = Math.Pow(Math.Max(0, Math.Sin(t * 2 * Math.PI / 3.6)), 2) * 0.92;
        if (darkness > 0.02)
        {
            double qx = p + 5, qy = ground - 16;
            for (int dy = 0; dy < b.Rows; dy++)
                for (int dx = 0; dx < b.Cols; dx++)
                {
                    // The darkness fills an ellipse 30 px across and about 22 px tall, normalised;
                    // inside 0.35 stays clear.
                    double ring = Math.Sqrt((dx - qx) * (dx - qx) / (30.0 * 30.0)
                        + (dy - qy) * (dy - qy) / 500.0);
                    // Coverage grows 1.6 per unit of ring beyond 0.35 and saturates at ring ≈
                    // 0.975, scaled by darkness.
                    if (DotMath.Dither(dx, dy, darkness * Math.Min(1, Math.Max(0, ring - 0.35) * 1.6))) b.Set(dx, dy, 0x020304u);
                }
        }
    }
}
