namespace Kiln.Core.DotScene;

/// <summary>Wilderness Bound · 26.3 — an autumn camp at dusk: a tent, a campfire, a fox and a scout
/// sitting with an explorer map.</summary>
public sealed class WildernessBound : IDotScene
{
    public string Id => "26.3";
    public uint Background => 0x2A2340;

    /// <summary>A fox, side on.</summary>
    public static readonly Sprite Fox = new Sprite([
        "..k..k............",
        "..OO.OO...........",
        ".OOOOOOO..oooooo..",
        "WOOcOOOOOooOOOOOo.",
        "WWOOOOOOOOOOOOOOOo",
        ".WWOOOOOOOOOOOOTTW",
        "..kWWOOOOOOOOTTTWW",
        "...kk.....kk..TWW.",
    ], new Dictionary<char, uint>
    {
        ['O'] = 0xE37C2B, ['o'] = 0xA85A20, ['W'] = 0xF4F0E8,
        ['k'] = 0x1E1E1D, ['c'] = 0x4A2A12, ['T'] = 0xE37C2B,
    });

    /// <summary>
    /// The same 64% ground line as the other scenes; both passes depend on it.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.64);
    /// <summary>
    /// The logs painted once and the flame drawn each frame both centre on this column.
    /// </summary>
    private int FireX(DotBuffer b) => (int)(b.Cols * 0.46);

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        // Dusk sky from deep indigo down to a warm horizon.
        Paint.Sky(b, ground, [0x1E1A3A, 0x2A2350, 0x4A3468, 0x8A4A5E, 0xD9784A]);

        // Tall trees, each a trunk under an autumn crown.
        uint[][] crownRamps = [[0xB8322A, 0xD9483A, 0xE86A4A], [0xD9702A, 0xEA8A3A, 0xF5A64A], [0xD9B02E, 0xEACB4A, 0xF5DE6A]];
        double[] treeFracs = [0.04, 0.17, 0.30, 0.60, 0.72, 0.86, 0.97];
        for (int h = 0; h < treeFracs.Length; h++)
        {
            int px = (int)(b.Cols * treeFracs[h]);
            // Tree height is between 55% and 80% of the ground row, fixed per tree by noise.
            int height = (int)(ground * (0.55 + 0.25 * DotMath.Noise(h, 0, 3)));
            bool shade = h % 2 == 1;
            uint body = shade ? 0x6E6458u : 0x9A8A73u;
            // The trunk itself.
            b.Fill(px, ground - height, 3, height, body);
            for (int y = ground - height; y < ground; y += 3)
                if (DotMath.Noise(px, y, 4) < 0.4) b.Set(px + 1, y, 0x5E5448);
            // A branch on some of them.
            if (DotMath.Noise(h, 1, 3) > 0.4)
            {
                b.Fill(px + 3, ground - height / 3, 4, 1, 0xC98B4A);
                b.Fill(px + 3, ground - height / 3 + 1, 3, 1, 0xA86E36);
            }
            // The crown, an uneven dithered oval of autumn leaves, darker on every other tree.
            uint[] crownRamp = crownRamps[h % crownRamps.Length];
            for (int dy = -26; dy <= 6; dy++)
                for (int dx = -9; dx <= 11; dx++)
                {
                    // The ellipse has radii of about 9.5 horizontally and 20.5 vertically, and it
                    // only spans dy -26 to 6, so the crown is clipped at its top.
                    double r2 = dx * dx / 90.0 + dy * dy / 420.0;
                    if (r2 < 1 && DotMath.Noise(px + dx, dy, 5 + h) > 0.15)
                    {
                        uint c = DotMath.DitherRamp(crownRamp, 1 - r2, px + dx, dy);
                        b.Set(px + dx, ground - height + dy, shade ? DotMath.Shade(c, 0.7) : c);
                    }
                }
        }

        // The ground in layers below the surface.
        Paint.Strata(b, ground, [0x8A5A2A, 0xB06A2E, 0x6E4A2A, 0xC4802E], 3,
            [0x6F4627, 0x8A5A33, 0x5E3C22], 30, [0x4E3A2A, 0x42301F], 15);
        // Fallen leaves along the surface.
        for (int x = 0; x < b.Cols; x++)
            if (DotMath.Noise(x, 0, 16) > 0.55) b.Set(x, ground - 1, DotMath.Pick([0xD9483A, 0xEA8A3A, 0xEACB4A], x, 0, 17));

        // The tent: a canvas A-frame with a ridge seam, lit on one side, and a dark opening.
        int hx = (int)(b.Cols * 0.22);
        for (int up = 0; up < 22; up++)
        {
            // The tent widens 1.3 pixels per row, so the base row at up=21 is 27 pixels each side
            // of the ridge.
            int half = up * 13 / 10;
            for (int dx = -half; dx <= half; dx++)
                b.Set(hx + dx, ground - 22 + up,
                    dx == 0 ? 0x5A4A36u : Math.Abs(dx) == half ? 0xA8946Au : dx < 0 ? 0xD9C8A0u : 0xC2B086u);
        }
        for (int up = 8; up < 22; up++)
        {
            // The doorway starts 8 rows below the peak and widens at half a pixel per row.
            int half = (up - 8) * 5 / 10;
            for (int dx = -half; dx <= half; dx++)
                b.Set(hx + dx, ground - 22 + up, 0x2E2418);
        }
        // A low bale near the tent, its top striped.
        b.Fill((int)(b.Cols * 0.04), ground - 4, 22, 4, 0xD8B54A);
        for (int dx = 0; dx < 22; dx++) if (dx % 3 == 0) b.Set((int)(b.Cols * 0.04) + dx, ground - 4, 0xF0D06A);

        // The campfire's logs, its warm light brightening what is near it.
        int fx = FireX(b);
        b.Fill(fx - 7, ground - 3, 15, 3, 0x6B4A2C);
        b.Fill(fx - 5, ground - 5, 11, 2, 0x8A5A33);
        for (int dx = fx - 40; dx < fx + 40; dx++)
            for (int dy = ground - 30; dy < ground; dy++)
            {
                // Light falls off over an ellipse 40 wide by 30 tall around the fire's base; q is
                // 1 at the centre and 0 at the edge.
                double q = 1 - Math.Sqrt(Math.Pow((dx - fx) / 40.0, 2) + Math.Pow((ground - dy) / 30.0, 2));
                // Empty pixels are skipped, and the chance of brightening is at most 50%, right at
                // the fire.
                if (q > 0 && b[dx, dy] != 0 && DotMath.Dither(dx, dy, q * .5))
                    b.Set(dx, dy, DotMath.Shade(b[dx, dy] & 0xFFFFFFu, 1.35));
            }

        // A blanket where the scout sits.
        b.Fill((int)(b.Cols * 0.62) - 6, ground - 4, 20, 4, 0xB5413A);
        b.Fill((int)(b.Cols * 0.62) - 6, ground - 4, 20, 1, 0xD9605A);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);

        // Twinkling stars in the upper sky.
        for (int i = 0; i < 30; i++)
        {
            bool on = Math.Sin(t * 1.7 + i * 2.3) > 0.1;
            if (on) b.Set((int)(DotMath.Noise(i, 0, 91) * b.Cols), (int)(DotMath.Noise(i, 1, 91) * ground * 0.35), i % 5 == 0 ? 0xFFF6C8u : 0xD9D4F0u);
        }

        // Falling leaves.
        Paint.Falling(b, t, 40, [0xD9483A, 0xEA8A3A, 0xEACB4A], 0, ground, 0.04, 31);
        int fx = FireX(b);
        // The fire itself.
        Paint.Flame(b, fx - 5, ground - 6, 11, 12, t);
        // Smoke curling up from it.
        for (int i = 0; i < 14; i++)
        {
            // Each of the 14 puffs is spread out by i/14 and climbs over about 5.5 s before
            // wrapping back to the fire.
            double cut = Paint.Mod(t * .18 + i / 14.0, 1);
            int ex = fx + (int)(Math.Sin(t * 0.8 + i) * (2 + cut * 6));
            int ey = ground - 18 - (int)(cut * (ground - 26));
            // Puffs thin out as they rise, because the dither chance drops to 0 at the top.
            if (DotMath.Dither(ex, ey, 1 - cut)) b.Set(ex, ey, cut < .5 ? 0x9A93A6u : 0x6E6880u);
        }

        // The fox on the bale, ears flicking.
        int ear = Math.Sin(t * 1.6) > .3 ? 1 : 0;
        // An extra row of height is passed when the ear flicks.
        b.Blit(Fox, (int)(b.Cols * 0.04) + 3, ground - 5, Fox.Width, Fox.Height + ear, false);
        // A brief ear twitch of 0.2 s every 5 s.
        if (Paint.Mod(t, 5) < 0.2) b.Set((int)(b.Cols * 0.04) + 5, ground - 13 - ear, 0xE37C2B);

        // The scout sitting on the blanket by the fire, map in hand.
        var cfg = new PlayerProps { Held = HeldItem.ExplorerMap };
        var pose = Player.Idle(t, cfg, 0);
        pose.Sitting = true;
        Player.Draw(b, cast.Player, cfg, pose, (int)(b.Cols * 0.62), ground - 4, t, false, ground);
    }
}
