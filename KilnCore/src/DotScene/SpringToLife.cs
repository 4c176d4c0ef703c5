/*
 * Paints a dusk garden in two passes. PaintStatic lays down sky, sunset glow, hills, three trees
 * with leaf litter, ground strata, flowers and three bushes. PaintDynamic draws from t: fireflies,
 * falling leaves, a pecking chicken with a small round sprite dropping beside it, a pig pacing and
 * grazing, and the player holding Bouquet. The bush fractions 0.18, 0.47 and 0.64 appear in both
 * passes, so the first three firefly groups hover over the drawn bushes. Every moving element is
 * computed from t and fixed Noise seeds, so any frame can be drawn alone.
 */
using static Kiln.Core.DotScene.DotMath;

namespace Kiln.Core.DotScene;

/// <summary>
/// A spring garden at dusk: leafy trees, fireflies among the bushes, a wind-up chicken,
/// a grazing pig, and the player holding a bouquet.
/// </summary>
public sealed class SpringToLife : IDotScene
{
    public string Id => "1.21.5";
    public uint Background => 0x2A2850;

    /// <summary>
    /// Built once as a static value, then handed to the player through PlayerProps each frame.
    /// </summary>
    private static readonly HeldItem Bouquet = new(new Sprite(new[]
    {
        ".y.w.", "yOyWw", ".yoW.", "..g..", ".gGg.", "..G..", "..G..",
    }, new Dictionary<char, uint>
    {
        ['y'] = 0xFCCC30, ['O'] = 0xF0B424, ['o'] = 0xE49C24, ['w'] = 0xF0FCFC,
        ['W'] = 0xCCE4E4, ['g'] = 0x48783C, ['G'] = 0x3C6C30,
    }), false);

    // a small wind-up chicken that pecks
    public static Sprite WarmChicken(bool peck) => new(13, 12, (x, y) =>
    {
        uint[] body = [0xE8A848, 0xD89438, 0xF0BC5C];
        // The body is an 8 by 6 block, with a darker bottom row and left column and a wing patch
        // in columns 2–5.
        if (x is >= 0 and <= 7 && y is >= 4 and <= 9)
        {
            if (y == 9 || x == 0) return 0xB87428;
            if (x is >= 2 and <= 5 && y is 6 or 7) return 0xC88430;
            return Pick(body, x, y, 3);
        }
        if (x == 0 && y == 3) return 0xB87428;
        // Pecking samples the head three rows down and one column right, so the head dips toward
        // the ground.
        int h = peck ? y - 3 : y, hx = peck ? x - 1 : x;
        if (hx is >= 6 and <= 9 && h is >= 0 and <= 5)
        {
            if (h == 2 && hx == 8) return 0x1E1E1D; // eye
            return h == 0 ? 0xF4D88Au : 0xF0C878u;
        }
        // The beak and wattle are placed relative to the head, so they move with it when pecking.
        if (hx is >= 10 and <= 11 && h is 2 or 3) return 0x6A3A2A;
        if (hx == 10 && h is 4 or 5) return 0xD8341F;
        // The legs are columns 3 and 5, and row 11 spreads the feet outward.
        if (x is 3 or 5 && y is 10 or 11) return 0xA06A50;
        if (y == 11 && x is 2 or 6) return 0xA06A50;
        return null;
    });

    // a woolly pig whose legs step in pairs
    public static Sprite ColdPig(int step) => new(18, 12, (x, y) =>
    {
        // step 0 or 1 lifts alternate pairs of legs. step 2, used for grazing, lifts none because
        // i % 2 is never 2.
        uint[] wool = [0xF0DCB0, 0xE4CC9C, 0xF8E8C4, 0xD8BC88];
        if (x is >= 0 and <= 11 && y is >= 1 and <= 8)
        {
            if (y == 8) return 0xC8AC78;
            // Halving x makes each wool patch two columns wide.
            return Pick(wool, x / 2, y, 4);
        }
        // Column 11 overlaps the body, which wins there because it is tested first.
        if (x is >= 11 and <= 16 && y is >= 0 and <= 6) // head
        {
            if (y == 3 && x == 14) return 0x1E1E1D; // eye
            if (y <= 2) return Pick(wool, x, y, 5);
            return 0xE8C8A0; // face
        }
        if (x == 17 && y is 4 or 5) return 0xB07A68; // snout
        if (x == 16 && y is 4 or 5) return 0xC8907A;
        int[] legs = [1, 4, 8, 11];
        for (int i = 0; i < legs.Length; i++)
        {
            int lx = legs[i];
            if (lx <= x && x <= lx + 1)
            {
                // Legs 0 and 2 (columns 1 and 8) lift on step 0, and legs 1 and 3 on step 1. A
                // lifted leg loses one row, and its hoof moves up with it.
                int lift = i % 2 == step ? 1 : 0;
                if (y >= 9 && y <= 11 - lift) return y == 11 - lift ? 0x8A5A48u : 0xD8BC88u;
            }
        }
        return null;
    });

    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, [0x2A2858, 0x4A3A78, 0x8A5A8A, 0xD8786A, 0xF4A462, 0xF8D088]);
        // a warm last light where the sun went down
        int sx = (int)(b.Cols * 0.52), syy = ground - 14;
        // The glow is a 25 by 25 square around the sun point, with an outer three-pixel band in
        // the darker warm colour.
        for (int y = syy - 12; y <= syy + 12; y++)
            for (int x = sx - 12; x <= sx + 12; x++)
                if (Math.Abs(x - sx) <= 12 && Math.Abs(y - syy) <= 12)
                    b.Set(x, y, Math.Abs(x - sx) > 9 || Math.Abs(y - syy) > 9 ? 0xFCC86Au : 0xFFE89Au);
        // distant hills
        for (int x = 0; x < b.Cols; x++)
        {
            // The sine and noise set the hill height, plus 4 rows of base.
            int h = (int)((Math.Sin(x * 0.025 + 1) * 0.5 + 0.5) * 14 + Noise(x / 7, 0, 2) * 5) + 4;
            for (int y = ground - h; y < ground; y++) b.Set(x, y, Dither(x, y, 0.5) ? 0x5A4A6Au : 0x6A5070u);
        }
        // garden trees
        double[] posts = [0.05, 0.36, 0.95];
        for (int i = 0; i < posts.Length; i++)
        {
            int px = (int)(b.Cols * posts[i]);
            // The trees get taller from left to right: 40, 44 and 48 rows.
            int h = 40 + i * 4;
            b.Fill(px - 2, ground - h, 5, h, 0x6B5133);
            // Bark marks fall every fourth row, cycling through columns px-1, px and px+1.
            for (int y = ground - h; y < ground; y += 4) b.Set(px - 1 + y / 4 % 3, y, 0x5A4228);
            // leafy crown, dithered between the greens
            for (int dy = -22; dy <= 4; dy++)
                for (int dx = -16; dx <= 16; dx++)
                {
                    // This is an ellipse test with radius 16 across and about 14 down, centred on
                    // the trunk's top row.
                    double d = dx * dx / 256.0 + dy * dy / 200.0;
                    if (d < 1 && Noise(px + dx, dy, 34 + i) > 0.1)
                    {
                        // The ramp value drops toward the crown's edge and its lower rows, so the
                        // outside and underside take the darker end.
                        uint c = DitherRamp([0x2E5A22, 0x3E7A2C, 0x4A8A34, 0x6AA040], 1 - d * 0.8 - (dy + 22) / 80.0, px + dx, dy);
                        b.Set(px + dx, ground - h + dy, c);
                    }
                }
            for (int dx = -14; dx <= 14; dx++) // leaf litter around the foot of the trunk
                if (Noise(px + dx, 0, 36) > 0.35)
                    b.Set(px + dx, ground - 1, Pick([0x604824, 0x785430, 0x603C24], dx, i, 37));
        }
        Paint.Strata(b, ground, [0x5DA03F, 0x6DB34A, 0x4F8F35, 0x76B850], 4, [0x8A5A33, 0x6F4627, 0x9B6B3F], 30, [0x7F7F7F, 0x6E6E6E], 38);
        // flowers among the grass
        for (int x = 0; x < b.Cols; x++)
            if (Noise(x, 0, 39) > 0.72) { b.Set(x, ground - 1, 0x48783C); b.Set(x, ground - 2, Pick([0xFCCC30, 0xF0FCFC, 0xE49C24, 0xFCCC30], x, 0, 40)); }
        // garden bushes
        foreach (double f in new[] { 0.18, 0.47, 0.64 })
            b.Blit(FireflyBush, (int)(b.Cols * f), ground - 1);
    }

    /// <summary>
    /// The ellipse is centred on the bottom edge at row 12, making a half-dome. Noise punches holes
    /// where it is 0.18 or less.
    /// </summary>
    static readonly Sprite FireflyBush = new(14, 12, (x, y) =>
    {
        if (Math.Pow(x - 6.5, 2) / 49 + Math.Pow(y - 12, 2) / 150 >= 1 || Noise(x, y, 31) <= 0.18) return null;
        // leaves, with a few highlights along the top
        return y < 4 && Noise(x, y, 32) > 0.5 ? 0x9C7830 : Pick([0x3C4824, 0x545430, 0x6C6C3C], x, y, 33);
    });

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        // fireflies: many, dim, blinking at each their own asynchronous rhythm, drifting
        double[] bushes = [0.18, 0.47, 0.64, 0.3, 0.84];
        // i % 5 picks a group, so the first three positions get 10 fireflies each and the last two
        // get 9.
        for (int i = 0; i < 48; i++)
        {
            double frac = bushes[i % 5];
            // The +7 centres the swarm on a 14-wide bush. Each firefly's swing speed and width
            // come from its own noise seed.
            int fx = (int)(b.Cols * frac) + 7 + (int)(Math.Sin(t * (0.5 + Noise(i, 0, 41) * 0.6) + i) * (8 + Noise(i, 1, 41) * 14));
            int fy = ground - 6 - (int)(Noise(i, 2, 41) * 34) + (int)(Math.Cos(t * 0.7 + i * 1.3) * 5);
            double blink = Math.Sin(t * (2 + Noise(i, 3, 41) * 2) + i * 2.3);
            // A firefly lights when blink is above 0.1 and turns bright above 0.6. Above 0.75 it
            // adds a pixel to the right and one above.
            if (blink > 0.1) b.Set(fx, fy, blink > 0.6 ? 0xFCFFA0u : 0xD8F05Au);
            if (blink > 0.75) { b.Set(fx + 1, fy, 0xE8F870); b.Set(fx, fy - 1, 0xE8F870); }
        }
        // leaves drifting down
        Paint.Falling(b, t, 14, [0x4A8A34, 0x6AA040, 0x785430], 10, ground, 0.035, 42);
        // a wind-up chicken pecking in place, hopping once per cycle
        int wx = (int)(b.Cols * 0.1);
        bool peck = Math.Sin(t * 2.6) > 0.55;
        double cycle = Paint.Mod(t, 9);
        // Within each 9-second cycle, the chicken hops two rows from 6.0 to 6.3.
        int wy = cycle is >= 6 and <= 6.3 ? 2 : 0;
        b.Blit(WarmChicken(peck), wx, ground - 1 - wy);
        if (cycle > 6.2)
        {
            // The round sprite starts at ground - 6 at cycle 6.2 and drops 20 rows per second. It
            // reaches ground - 1 at 6.45 and stays there until the cycle wraps.
            int by = Math.Min(ground - 1, ground - 6 + (int)((cycle - 6.2) * 20));
            b.Blit(new Sprite([".oo.", "oOOo", "oOOo", ".oo."], new Dictionary<char, uint> { ['o'] = 0x9A6A3A, ['O'] = 0xC08A54 }), wx - 4, by);
        }

        // the pig ambles back and forth, pausing now and then
        double width = b.Cols * 0.2, left = b.Cols * 0.26;
        // raw sweeps 0 to 2 over about 33 seconds. dir folds it into a 0→1→0 triangle, so the pig
        // walks right across width and back. The last Blit argument is set on the return half.
        double raw = Paint.Mod(t * 0.06, 2), dir = raw < 1 ? raw : 2 - raw;
        double px = left + width * dir;
        // The pig grazes when |sin| is under 0.25, and step 2 then keeps all four legs down.
        bool pigPeck = Math.Abs(Math.Sin(t * 0.6)) < 0.25;
        b.Blit(ColdPig(pigPeck ? 2 : (int)(t * 4) % 2), (int)px, ground - 1, null, null, raw >= 1);

        // The same props go to Idle and Draw, so the pose and the drawing both include the
        // bouquet.
        var props = new PlayerProps { Held = Bouquet };
        var hero = Player.Idle(t, props, 5);
        Player.Draw(b, cast.Player, props, hero, (int)(b.Cols * 0.76), ground - 1, t);
    }
}
