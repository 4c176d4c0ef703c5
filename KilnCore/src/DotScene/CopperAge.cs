namespace Kiln.Core.DotScene;

/// <summary>
/// **1.21.9 "The Copper Age."** A Copper Golem walks back and
/// forth between two chests, carrying one item at a time. On the last trip he
/// walks further on while the player, in full copper armour and holding a copper
/// axe, steps closer and raises his arms, sending sparks up in arcs; the golem's
/// tones step from oxidized back to raw as it happens.
///
/// Behind them: a terrace of copper blocks in mixed weathering stages, a copper
/// rod, two windows, a shelf with props, and two torches burning green.
/// </summary>
public sealed class CopperAge : IDotScene
{
    public string Id => "1.21.9";
    public uint Background => 0x6F98EC;

    /// Copper's four age-tones: raw → exposed → weathered → oxidized.
    private static readonly uint[][] Stages =
    [
        [0xE08A6C, 0xC06A50, 0x9C5440, 0x7A3E30],
        [0xB89070, 0xA07A5E, 0x84644C, 0x6A4E3C],
        [0x7AA884, 0x5E9070, 0x4E7A60, 0x3E6450],
        [0x5ABE9C, 0x48A486, 0x3A8A70, 0x2E6E5A]
    ];

    /// <summary>
    /// Ground line at 66% of the height. Terrace, chests, golem and player all stand on it.
    /// </summary>
    private static int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    /// The Copper Golem, 14x22, optionally carrying a box of the `carrying` colour
    /// in his arms. `statue` dims his eyes to the body's tones.
    public static Sprite Golem(uint[] tones, bool statue, int step, uint? carrying)
    {
        (uint a, uint b, uint c, uint d) = (tones[0], tones[1], tones[2], tones[3]);
        return new Sprite(14, 22, (x, y) =>
        {
            // Antenna.
            if (x is 5 or 6 && y <= 1) return a;
            if (x == 6 && y <= 4) return b;
            // Body, with the eyes and a lit seam.
            if (x is >= 3 and <= 10 && y is >= 5 and <= 11)
            {
                // As a statue the eyes take the body's darker tones instead of the lit yellow.
                if (y == 8 && x is 4 or 9) return statue ? d : 0xF8D86A;            // eyes
                if (y == 8 && x is 5 or 8) return statue ? c : 0xD8A84A;            // inner eyes
                if (x is >= 6 and <= 7 && y >= 8) return x == 7 ? c : b;            // lit seam
                return y == 5 || x == 3 ? a : x == 10 ? c : b;
            }
            // The box he's carrying.
            if (carrying is { } box && x is >= 5 and <= 8 && y is >= 13 and <= 15)
                return y == 13 ? DotMath.Shade(box, 1.15) : box;
            if (x is >= 4 and <= 9 && y is >= 12 and <= 17)          // legs
                return y == 17 ? d : x == 4 ? a : b;
            if ((x is 2 or 3 or 10 or 11) && y >= 12 && y <= (carrying is null ? 16 : 14))
                return x is 2 or 11 ? c : b;                         // arms, shorter while holding
            if (carrying is not null && x is 4 or 9 && y is >= 14 and <= 15)
                return c;                                            // hands gripping the rim
            // Feet with the walk alternation.
            foreach (var (phase, lx) in new (int p, int x0)[] { (0, 4), (1, 7) })
                if (lx <= x && x <= lx + 2 && 21 - (phase == step ? 1 : 0) is var ht && y >= 18 && y <= ht)
                    return y == ht ? d : c;
            return null;
        });
    }

    /// A chest; `open` raises the lid and shows the dark inside.
    public static Sprite Chest(bool open)
    {
        uint[] wood = [0xC06048, 0x9C543C, 0xD8786C, 0x904830];
        return new Sprite(14, 16, (x, y) =>
        {
            // A closed lid spans rows 3..7. An open one rises to rows 0..4, freeing rows 5..7 for
            // the dark well.
            int r = open ? 0 : 3;
            if (r <= y && y <= r + 4)
                return y == r || x is 0 or 13 ? 0x783C30 : x is 6 or 7 && y >= r + 2 && !open ? 0xB8B8B8 : DotMath.Pick(wood, x, y, 58);
            if (open && y is >= 5 and <= 7 && 1 <= x && x <= 12)
                return 0x3A1C12;                    // the open chest's dark inner well
            if (y is >= 8 and <= 15)
                return y == 15 || x is 0 or 13 || y == 8 ? 0x783C30 : x is 6 or 7 && y <= 10 ? 0xB8B8B8 : DotMath.Pick(wood, x, y, 59);
            return null;
        });
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, [0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6]);

        // 1. A terrace of copper blocks, mostly weathered to oxidized, with a few
        // worn patches of the exposed tone.
        int px = (int)(b.Cols * 0.52), pt = ground - 58;
        for (int y = pt; y < ground; y++)
            for (int x = 0; x < px; x++)
            {
                // Weathering stage is picked per 16-pixel cell, while the block bevel repeats
                // every 8 pixels.
                int cx = x / 16, cy = (y - pt) / 16;
                // Only stages 2 and 3 are meant here. The Math.Min below keeps the index inside
                // Stages.
                int stage = 2 + (int)(DotMath.Noise(cx, cy, 60) * 1.9); // weathered-to-oxidized copper
                uint[] t = Stages[Math.Min(3, stage)];
                int lx = x % 8, ly = (y - pt) % 8;
                // Top and left block edges are light and bottom and right edges are dark, with one
                // highlight pixel in the corner.
                uint c = lx == 0 || ly == 0 ? t[1] : lx == 7 || ly == 7 ? t[3] : t[2];
                if (lx == 1 && ly == 1) c = t[0];
                // Rare noise hits, under 4%, show the exposed tone as worn spots.
                if (DotMath.Noise(x, y, 61) < 0.04) c = Stages[1][2];    // worn patch
                b.Set(x, y, c);
            }
        b.Fill(0, pt - 4, px + 6, 4, Stages[1][2]);      // top lip
        b.Fill(0, pt - 5, px + 6, 1, Stages[1][0]);

        // 2. A copper rod standing above the terrace.
        int mx = (int)(b.Cols * 0.30);
        b.Fill(mx, pt - 24, 2, 20, 0xC06A50);            // rod
        b.Fill(mx - 1, pt - 26, 4, 3, 0xE08A6C);         // tip

        // 3. Two framed windows in the wall.
        foreach (double f in new[] { 0.06, 0.38 })
        {
            int hx = (int)(b.Cols * f);
            b.Fill(hx, pt + 10, 18, 14, 0x3A2A22);
            b.Fill(hx + 1, pt + 11, 16, 12, 0x9CC8E8);
            b.Fill(hx + 8, pt + 11, 1, 12, 0x3A2A22);
            b.Fill(hx + 1, pt + 17, 16, 1, 0x3A2A22);
        }
        // A shelf with a few props on it.
        int gx = (int)(b.Cols * 0.17);
        b.Fill(gx, pt + 30, 36, 3, 0x8A6238);
        b.Fill(gx, pt + 33, 36, 1, 0x5E3E22);
        var lantern = new Sprite(["..c..", ".gGg.", "gGGGg", "gGWGg", ".ggg."],
            new Dictionary<char, uint> { ['c'] = 0x8A6238, ['g'] = 0xB8D8F0, ['G'] = 0xD84A8A, ['W'] = 0xF8B8D8 });
        b.Blit(lantern, gx + 4, pt + 29);
        var fan = new Sprite(["..IIII", ".IiiiI", "IIIIII"], new Dictionary<char, uint> { ['I'] = 0xD8D8D8, ['i'] = 0xF0F0F0 });
        b.Blit(fan, gx + 15, pt + 29);
        var lamp = new Sprite(["...o", "..oo", ".oO.", "wO..", "w..."], new Dictionary<char, uint> { ['o'] = 0xE08A6C, ['O'] = 0xC06048, ['w'] = 0x6B4A2C });
        b.Blit(lamp, gx + 27, pt + 29);

        // Grass, dirt and stone below.
        Paint.Strata(b, ground, [0x5DA03F, 0x6DB34A, 0x4F8F35], 4,
                        [0x8A5A33, 0x6F4627, 0x9B6B3F], 30,
                        [0x7F7F7F, 0x6E6E6E], 62);
        // Torch posts use the same 0.03 and 0.50 fractions as the flames in PaintDynamic. Change
        // both together.
        foreach (double gf in new[] { 0.03, 0.50 }) b.Fill((int)(b.Cols * gf), pt + 36, 2, 9, 0x6B5133);
    }

    // The player's copper axe, held overhead.
    private static readonly HeldItem CopperAxe = new(new Sprite(
        [".hHH.", "hHHHH", "hHHh.", "hHw..", "..w..", "..W..", "..w..", "..W..", "..w.."],
        new Dictionary<char, uint> { ['h'] = 0xC06048, ['H'] = 0xE08A6C, ['w'] = 0x6B4A2C, ['W'] = 0x8A6238 }), true);

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        Paint.Clouds(b, t, ground - 70, 3, 0xF7F9FF, 0xD5E1FB, 41);
        int pt = ground - 58;

        // Green flames on the two torch posts.
        foreach (double f in new[] { 0.03, 0.50 })
            Paint.Flame(b, (int)(b.Cols * f) - 1, pt + 35, 4, 5, t + f * 10, [0x3E9A3A, 0x5AC85A, 0x9CF07A, 0xE4FFC8]);

        // The 30 s loop holds four 5-second trips (0–20), then a 10 s closing beat (20–30).
        double cyc = Paint.Mod(t, 30);
        int mx = (int)(b.Cols * 0.08), gx = (int)(b.Cols * 0.62);
        b.Blit(Chest(false), mx, ground - 1);                   // the source chest

        // Every five seconds the golem carries one item from the left chest to
        // the right one, kneels while it stands open, and walks back. On the
        // fourth trip he walks on past it instead.
        double fromX = mx + 16, toX = gx - 15, farX = gx + 18;
        // Ranges from 0 to 5. Values of 4 and 5 fall in the closing beat.
        int carryStep = (int)(cyc / 5);
        double atStep = Paint.Mod(cyc, 5);
        // Defaults to farX, so during the closing beat the golem stays where the last trip left
        // him.
        double carryX = farX;
        int walk = 0;
        uint? held = null;
        bool faceLeft = false;
        bool kneeling = false;
        // Capped at 3 so Stages stays indexed in range, keeping the golem oxidized during the
        // trips.
        int step = Math.Min(3, carryStep);
        bool glowing = carryStep >= 4;
        if (!glowing)
        {
            // Indexed by carryStep, which is only 0..3 inside this branch.
            uint[] cargo = [0xD8D8D8, 0xF5D74A, 0x4AEDD9, 0xE08A6C];
            // 2.2 s walking out, 0.6 s kneeling and 2.2 s walking back make up the full 5 s trip.
            if (atStep < 2.2) { carryX = fromX + (toX - fromX) * atStep / 2.2; held = cargo[carryStep]; walk = (int)(t * 5) % 2; }
            else if (atStep < 2.8) { carryX = toX; kneeling = true; }
            else if (carryStep == 3) { carryX = toX + (farX - toX) * Math.Min(1, (atStep - 2.8) / 1.6); walk = atStep < 4.4 ? (int)(t * 5) % 2 : 0; }
            else { carryX = toX - (toX - fromX) * (atStep - 2.8) / 2.2; faceLeft = true; walk = (int)(t * 5) % 2; }
        }

        // The player holds a copper axe and wears full copper armour.
        var props = new PlayerProps { Held = CopperAxe, Armor = Armor.Full(ArmorMaterial.Copper) };
        var pose = Player.Idle(t, props, 4.0);
        int playerX = (int)(b.Cols * 0.80);
        if (glowing)                                    // last beat: the player steps closer and raises his arms
        {
            // p runs from 0 to 10 across the closing beat.
            double p = cyc - 20;
            double lean = DotMath.Ramp(p, 1.0, 2.5) * (1 - DotMath.Ramp(p, 8.0, 9.5));
            // Walks the player left until he stands 26 pixels right of the golem at farX.
            pose.Dx = -(int)Math.Round((playerX - (int)farX - 26) * lean);
            if (p is >= 1.0 and <= 2.5 or >= 8.0 and <= 9.5) pose.Walk = t * 9;
            // Three arm raises, each sending sparks up in an arc over the golem.
            double[] raises = [3.0, 4.2, 5.4];
            for (int r = 0; r < raises.Length; r++)
            {
                double s = raises[r];
                if (p >= s && p <= s + 0.6)
                {
                    double h = (p - s) / 0.6;
                    // The arm lifts from 0.3 to 1.9 by h=0.35, then lowers over the rest of the
                    // raise.
                    pose.ArmAngle = h < 0.35 ? 0.3 + 1.6 * (h / 0.35) : 1.9 - 1.6 * ((h - 0.35) / 0.65);
                    if (h > 0.3)
                        for (int n = 0; n < 6; n++)
                        {
                            double along = (h - 0.3) / 0.7;
                            // Six sparks arc over the golem. The first two raises use copper
                            // tones, and the third is white.
                            b.Set((int)farX + 8 + n * 2 - (int)(along * n * 3),
                                  ground - 14 - (int)(Math.Sin(along * Math.PI) * (4 + n)),
                                  r == 2 ? 0xFFFFFFu : Stages[3 - r][0]);
                        }
                }
            }
            // The tones step oxidized → weathered → exposed → raw, 0.3 s after each raise starts.
            step = p < 3.3 ? 3 : p < 4.5 ? 2 : p < 5.7 ? 1 : 0;
            if (p > 6.0) step = 0;
        }
        b.Blit(Chest(kneeling), gx, ground - 1);               // the target chest, open while he kneels
        // Eyes stay dimmed from the start of the closing beat until the last tone step at 5.7.
        // During the trips they are lit.
        b.Blit(Golem(Stages[step], glowing && cyc - 20 < 5.7, walk, held), (int)carryX, ground - 1, flipX: faceLeft);
        Player.Draw(b, cast.Player, props, pose, playerX, ground - 1, t);
    }
}
