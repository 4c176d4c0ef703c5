/*
 * Two looping scenes, each painted in two passes: PaintStatic lays down the unchanging backdrop
 * once, and PaintDynamic draws the moving parts for time t. PaintDynamic folds t with Paint.Mod
 * into a phase within a fixed period (16 in the jungle, 8 in the desert). It then branches on
 * phase windows to pick positions, poses, flying items and what the player holds, so every frame
 * follows from t alone. Both passes of a scene take the baseline from the same Ground helper, so
 * figures stand on the painted strata.
 */
namespace Kiln.Core.DotScene;

/// <summary>Jungle scene: an ocelot sneaks up to the player, is fed a raw cod
/// and walks back as a tamed cat.</summary>
public sealed class JungleUpdate : IDotScene
{
    public string Id => "1.2";
    public uint Background => 0x1E3A1A;

    /// <summary>
    /// Baseline row at 66% of the height, truncated: 120 rows gives 79. Both passes call this, so
    /// they agree.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    // Ocelot with spots and a paw step; the tamed variant is a grey cat.
    public static Sprite Ocelot(bool crouch, int step, bool cat)
    {
        uint fur = cat ? (uint)0xA8A8A8 : 0xF0C860u;
        uint spot = cat ? (uint)0x5A5A5A : 0xB07A3Au;
        uint belly = cat ? (uint)0xD8D8D8 : 0xF8E0A0u;
        // Crouching shifts every body part down two rows, through yy = y - low below.
        int low = crouch ? 2 : 0;
        // A 22 by 12 sprite whose parts are tested in order, so the first match colours a pixel. A
        // leg is lifted one row when its index parity equals step, so step 2 lifts none and the
        // cat stands on all four.
        return new Sprite(22, 12, (x, y) =>
        {
            int yy = y - low;
            // tail, rising to the left
            if (x <= 4 && yy >= 1 && yy <= 4 && 4 - x == yy - 1) return x % 2 == 0 ? fur : spot;
            // Body block: its bottom row is belly, and elsewhere Noise below 0.3 makes spots; the
            // seed differs for the cat, so its markings differ from the ocelot's.
            if (x >= 4 && x <= 15 && yy >= 4 && yy <= 7)
                return yy == 7 ? belly : DotMath.Noise(x, yy, cat ? 96 : 95) < 0.3 ? spot : fur;
            // head on the right with eye and nose, + ears
            if (x >= 15 && x <= 19 && yy >= 2 && yy <= 6) return yy == 4 && x == 18 ? (uint)0x3A9A3A : yy == 6 && x == 19 ? (uint)0x6A4A3A : fur;
            // Two ear dots above the head.
            if ((x == 16 || x == 18) && yy == 1) return spot;
            if (x == 20 && yy >= 5 && yy <= 6) return belly;
            // four legs, alternating step
            foreach (var (lx, i) in new[] { (5, 0), (7, 1), (13, 2), (15, 3) })
                if (x == lx) { int lift = i % 2 == step ? 1 : 0; if ((yy >= 8 && yy <= 11 - lift) || (y >= 8 && y <= 11 - lift && y >= 8 + low)) return y == 11 - lift ? belly : fur; }
            // Pixels no part claims are null.
            return null;
        });
    }

    /// <summary>
    /// Painted back to front: sky, tree silhouette, trunks, canopy, ground strata, then bushes on
    /// top of the ground line.
    /// </summary>
    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, new uint[] { 0x3E7AA8, 0x5A9AC0, 0x86BCD8, 0xB4D8E4 });

        // Rainforest.
        for (int x = 0; x < b.Cols; x++)
        {
            // Silhouette height is 55% of ground plus a sine sway of up to 8 rows plus scaled
            // Noise. Since x / 5 is integer division, the noise steps every five columns.
            int top = (int)(ground * 0.55 + Math.Sin(x * 0.06) * 8 + DotMath.Noise(x / 5, 0, 97) * 10);
            for (int y = ground - top; y < ground; y++) b.Set(x, y, DotMath.Dither(x, y, 0.5) ? (uint)0x2E5A22 : 0x26501Cu);
        }
        // Three trunks with vines hanging off them.
        foreach (var (frac, depth) in new[] { (0.08, 0), (0.42, 1), (0.97, 2) })
        {
            // Subtracting 8 centres the 16-column trunk on its fraction: with 200 columns, 0.97
            // gives 194 - 8 = 186.
            int tx = (int)(b.Cols * frac) - 8;
            for (int y = 0; y < ground; y++)
                for (int x = 0; x < 16; x++)
                {
                    // The bark colour is chosen per 2 by 2 block, and the seed shifts with depth,
                    // so each trunk's pattern differs.
                    uint lc = DotMath.Pick(new uint[] { 0x56441E, 0x6E5A2A, 0x4A3A18, 0x625020 }, x / 2, y / 2, 98 + depth);
                    b.Set(tx + x, y, x == 0 ? (uint)0x3A2E12 : lc);
                }
            // One vine runs two columns left of the trunk and one just past its right edge. Each
            // deeper trunk's vines are 6 rows shorter, and Noise over v / 3 breaks them into runs
            // of three.
            foreach (int side in new[] { -2, 17 })
                for (int v = 0; v < ground - 10 - depth * 6; v++)
                    if (DotMath.Noise(tx + side, v / 3, 99) > 0.25) b.Set(tx + side, v, DotMath.Pick(new uint[] { 0x3E8E26, 0x2E7A1E }, side, v, 100));
            // Cocoa pods on the trunk.
            int cyTop = ground - 40;
            // Pods sit 40 and 58 rows above ground; the middle trunk (depth 1) gets only the lower
            // one.
            foreach (int cy in new[] { cyTop, cyTop - 18 })
                if (depth != 1 || cy == cyTop)
                {
                    // Pod body just right of the trunk; the next two calls recolour its top row
                    // and add one highlight dot.
                    b.Fill(tx + 16, cy, 4, 6, 0xB0602E);
                    b.Fill(tx + 16, cy, 4, 1, 0x8A6A2A);
                    b.Set(tx + 17, cy + 2, 0xD08040);
                }
        }
        // Leaf canopy along the top, with hanging strands.
        for (int x = 0; x < b.Cols; x++)
        {
            // Canopy depth is 16 rows plus a sine of up to 4 plus Noise times 6.
            int frond = 16 + (int)(Math.Sin(x * 0.11) * 4 + DotMath.Noise(x / 3, 1, 101) * 6);
            for (int y = 0; y < frond; y++) b.Set(x, y, DotMath.Pick(new uint[] { 0x2E7A1E, 0x3E8E26, 0x50A030, 0x267018 }, x, y, 102));
            // Only columns whose Noise exceeds 0.86 get a strand: 8 rows plus Noise times 26,
            // starting under the canopy.
            if (DotMath.Noise(x, 2, 103) > 0.86)
                for (int y = frond; y < frond + 8 + (int)(DotMath.Noise(x, 3, 103) * 26); y++)
                    b.Set(x, y, DotMath.Pick(new uint[] { 0x3E8E26, 0x2E7A1E }, x, y, 104));
        }
        Paint.Strata(b, ground, new uint[] { 0x4F8F35, 0x5DA03F, 0x3E7A2C }, 4, new uint[] { 0x6F4627, 0x8A5A33, 0x5E3C22 }, 30, new uint[] { 0x6E6E6E, 0x7F7F7F }, 105);

        foreach (var (frac, h) in new[] { (0.18, 26), (0.58, 18) })
        {
            int x0 = (int)(b.Cols * frac);
            // Half-ellipse test: i spans the bush width with semi-axis h / 2, and dx goes up from
            // the ground line with semi-axis 12. Because h * h / 4 is integer division, h = 26
            // gives 169.
            for (int dx = 0; dx < 12; dx++)
                for (int i = 0; i < h; i++)
                    if ((((i - h / 2) * (i - h / 2)) / (double)(h * h / 4)) + (dx * dx) / 144.0 < 1)
                        b.Set(x0 + i, ground - 1 - dx, DotMath.Pick(new uint[] { 0x3E8E26, 0x50A030, 0x2E7A1E }, i, dx, 106));
        }
    }

    // The one held item this scene introduces: a raw cod.
    public static readonly HeldItem RawCod = new(new Sprite(new[] { "..ff....", ".fFFFF..", "fFkFFFFt", ".FFFFFtt", "..ff..t." },
            new Dictionary<char, uint> { ['f'] = 0xC8A880u, ['F'] = 0xB09070u, ['k'] = 0x1E1E1Du, ['t'] = 0x8A7058u }), false);

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        Paint.Falling(b, t, 10, new uint[] { 0x50A030, 0x3E8E26 }, 20, ground, 0.03, 107);

        // With 200 columns: playerX is 152, the ocelot starts at 40 and stops at ex = 128, so its
        // 22-wide sprite ends 2 columns short of playerX.
        int playerX = (int)(b.Cols * 0.76);
        double catGx = b.Cols * 0.2;
        const double period = 16;
        // Timeline over 16 units: wait 0 to 2, linear walk 2 to 7, fed in a crouch 7 to 9, tamed
        // and standing 9 to 13, eased walk back 13 to 16.
        double ph = Paint.Mod(t, period);
        int ex = playerX - 24;
        // These defaults cover the waiting and fed windows: crouched, untamed, and step 2 so no
        // leg is lifted.
        double gx = catGx; bool crouch = true, tamed = false, headingBack = false; int step = 2;
        if (ph < 2) gx = catGx;
        else if (ph < 7) { gx = catGx + (ex - catGx) * (ph - 2) / 5; step = (int)(t * 3) % 2; }
        else if (ph < 9) gx = ex;
        else if (ph < 13) { gx = ex; tamed = true; crouch = false; }
        else
        {
            // At ph = 14.5 Ease gets 0.5, so the cat is partway home; at ph = 16 the phase wraps
            // to 0 and gx equals catGx again.
            gx = ex - (ex - catGx) * DotMath.Ease((ph - 13) / 3); tamed = true; crouch = false;
            // Walking back lifts legs twice as fast as walking in.
            headingBack = true; step = (int)(t * 6) % 2;
        }
        // flipX mirrors the sprite only on the return walk, so it faces home.
        b.Blit(Ocelot(crouch, step, tamed), (int)gx, ground - 1, flipX: headingBack);

        // A tuft of grass at its starting spot.
        if (ph < 2)
        {
            // Drawn after the ocelot, so during the first two units this tuft covers its starting
            // spot.
            int nx = (int)(b.Cols * 0.18);
            for (int dy = 0; dy < 10; dy++) for (int dx = 0; dx < 16; dx++)
                    if ((dx - 13) * (dx - 13) / 169.0 + dy * dy / 100.0 < 1) b.Set(nx + dx, ground - 1 - dy, DotMath.Pick(new uint[] { 0x3E8E26, 0x50A030 }, dx, dy, 106));
        }
        // Hearts rising while it is fed.
        if (ph >= 7.4 && ph <= 10)
            for (int i = 0; i < 3; i++)
            {
                // Each heart loops once per 1.25 units, and the i * 0.33 offset staggers the three
                // by a third of a loop.
                double u = Paint.Mod((ph - 7.4) * 0.8 + i * 0.33, 1);
                // Hearts rise up to 14 rows from 14 rows above ground, to the right of the cat's
                // x.
                int sx = (int)gx + 14 + i * 3, sy = ground - 14 - (int)(u * 14);
                b.Blit(new Sprite(new[] { ".r.r.", "rRrRr", "rRRRr", ".rRr.", "..r.." },
                    new Dictionary<char, uint> { ['r'] = 0xC81E2Eu, ['R'] = 0xF0384Au }), sx, sy);
            }

        // The player holds the cod in every phase.
        var props = new PlayerProps { Held = RawCod };
        var pose = Player.Idle(t, props, 4);
        // From 1.5 to 9 the arm is held out and the head dipped, covering the approach and the
        // feeding.
        if (ph >= 1.5 && ph <= 9)
        {
            pose.ArmAngle = 0.7;
            pose.LookBack = false;
            pose.HeadDip = 1;
        }
        Player.Draw(b, cast.Player, props, pose, playerX, ground - 1, t);
    }
}

/// <summary>Desert scene: in front of a desert temple the player hands a
/// villager an emerald and gets a book back.</summary>
public sealed class DesertTrade : IDotScene
{
    public string Id => "1.3";
    public uint Background => 0x6F98EC;

    // The trader — villager look, with a blink frame falling back to the open-eyed head.
    private static readonly PlayerLook VillagerLook = WithBlink(PlayerLook.Villager);

    /// <summary>
    /// The blink head is filled only when missing, and then with the open head, so a blink frame
    /// shows open eyes.
    /// </summary>
    private static PlayerLook WithBlink(PlayerLook l) =>
        l.HeadFrontBlink == null
            ? new PlayerLook { HeadFront = l.HeadFront, HeadFrontBlink = l.HeadFront, HeadSide = l.HeadSide,
                BodyFront = l.BodyFront, BodySide = l.BodySide, NearArm = l.NearArm, FarArm = l.FarArm,
                Legs = l.Legs, Nose = l.Nose, CrossedArms = l.CrossedArms }
            : l;

    public static readonly Sprite Emerald = new(new[] { "..ggg..", ".gLGGg.", "gLGGGGg", "gGGGGDg", ".gGGDg.", "..ggg.." },
        new Dictionary<char, uint> { ['g'] = 0x0A7A2Eu, ['L'] = 0xA8F8C8u, ['G'] = 0x18D058u, ['D'] = 0x0E9A3Au });
    public static readonly Sprite Book = new(new[] { "bbbbbbb", "bPPPPPb", "bPpPpPb", "bPPPPPb", "bbbbbbb" },
        new Dictionary<char, uint> { ['b'] = 0x8A3A2Au, ['P'] = 0xB85AC8u, ['p'] = 0xE8A8F0u });

    /// <summary>
    /// Same 66% baseline as the jungle scene.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);
        Paint.Sky(b, ground, new uint[] { 0x5B87E0, 0x6F98EC, 0x86AAF2, 0xA5C1F6, 0xD8E0E8 });

        // The temple: a stepped centre block between two flanking towers with bands.
        uint[] tc = { 0xE0D2A0, 0xD8C890, 0xE8DCAE, 0xCFC088 };
        // The temple is 120 columns wide: two 28-column towers flank a 64-column centre.
        int templeX = (int)(b.Cols * 0.04), bw = 120;
        for (int r = 0; r < 4; r++)
        {
            // Tiers stack 8 rows high and each tier is inset 10 columns more per side: tier 0
            // spans templeX+26 to templeX+93 at ground-16, and tier 3 spans only templeX+56 to
            // templeX+63 at ground-40.
            int step = r * 10, cy = ground - 16 - r * 8;
            for (int y = cy; y < cy + 8; y++)
                for (int x = templeX + 26 + step; x < templeX + bw - 26 - step; x++)
                    b.Set(x, y, y == cy ? (uint)0xF0E6C0 : DotMath.Pick(tc, x / 4, y / 4, 110));
        }
        // Solid base under the tiers, filling the 16 rows between the towers down to the ground
        // line.
        b.Fill(templeX + 26, ground - 16, bw - 52, 16, 0xD8C890);
        foreach (int tx in new[] { templeX, templeX + bw - 28 })
        {
            for (int y = ground - 54; y < ground; y++)
                for (int x = tx; x < tx + 28; x++)
                {
                    uint c = DotMath.Pick(tc, x / 4, y / 4, 111);
                    // Every 16th row from the tower top becomes a band.
                    if ((y - (ground - 54)) % 16 == 0) c = 0xC8B880;
                    b.Set(x, y, c);
                }
            // The cap overhangs the 28-column tower by 2 on each side.
            b.Fill(tx - 2, ground - 56, 32, 3, 0xF0E6C0);
            var glyph = new Sprite(new[] { "..oo..", ".oOOo.", "oOwwOo", ".oOOo.", "..oo..", "..oo..", ".oooo." },
                new Dictionary<char, uint> { ['o'] = 0xB0602Eu, ['O'] = 0xD9844Au, ['w'] = 0x2E6EA8u });
            b.Blit(glyph, tx + 11, ground - 34);
            // An 8 by 18 doorway at the tower's foot.
            b.Fill(tx + 10, ground - 18, 8, 18, 0x4A3A22);
        }
        Paint.Strata(b, ground, new uint[] { 0xDBCFA3, 0xE3D7AE, 0xCFC294 }, 16, new uint[] { 0xD8C78E, 0xC9B67A }, 16, new uint[] { 0xB5A26A, 0xA69360 }, 112);
        // Two cacti out in the dunes.
        foreach (double frac in new[] { 0.62, 0.98 })
        {
            int x0 = (int)(b.Cols * frac);
            b.Fill(x0, ground - 16, 4, 16, 0x3E7A2C);
            // Dark dots every third row down the second column of each cactus.
            for (int y = ground - 15; y < ground; y += 3) b.Set(x0 + 1, y, 0x2E5A22u);
        }
    }

    /// <summary>
    /// Timeline over 8 units: emerald thrown 1.4 to 2.6, trader nods 2.6 to 3.6, book thrown back
    /// 3.6 to 4.8, sparkles 2.6 to 4.4.
    /// </summary>
    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);
        Paint.Clouds(b, t, ground / 3, 3, 0xF7F9FF, 0xD5E1FB, 41);

        int playerX = (int)(b.Cols * 0.76);
        int traderGx = (int)(b.Cols * 0.56);
        const double period = 8;
        double ph = Paint.Mod(t, period);

        // The trader, nodding once it has the emerald.
        var trPose = new PlayerPose();
        trPose.HeadDip = ph >= 2.6 && ph <= 3.6 ? 1 : 0;
        // Shifting the trader's time by 1.7 puts its idle animation out of step with the player's;
        // null props means it holds nothing.
        Player.Draw(b, VillagerLook, null, trPose, traderGx, ground - 1, t + 1.7, facingRight: true);

        // Emerald out, book back: a parabola between us each cycle.
        double myHand = playerX - 4, myGy = ground - 18;
        double traderHand = traderGx + 12, traderGy = ground - 18;
        if (ph >= 1.4 && ph <= 2.6)
        {
            // Eased u goes from 0 to 1 over 1.2 units. The x position is interpolated and the y
            // position rises by sin(u pi) * 8, so the arc peaks 8 rows up at u = 0.5 and lands
            // level.
            double u = DotMath.Ease((ph - 1.4) / 1.2);
            b.Blit(Emerald, (int)(myHand + (traderHand - myHand) * u), (int)(myGy - Math.Sin(u * Math.PI) * 8));
        }
        // Same arc in reverse, from trader to player.
        if (ph >= 3.6 && ph <= 4.8)
        {
            double u = DotMath.Ease((ph - 3.6) / 1.2);
            b.Blit(Book, (int)(traderHand + (myHand - traderHand) * u), (int)(traderGy - Math.Sin(u * Math.PI) * 8));
        }

        // Green sparkles over the trader while the trade happens.
        if (ph >= 2.6 && ph <= 4.4)
            for (int k = 0; k < 6; k++)
            {
                // Six sparkles staggered by 0.3, each rising 10 rows per unit and looping.
                double u = Paint.Mod(ph - 2.6 + k * 0.3, 1);
                // Each sparkle's column comes from Noise(k, 0, 113), so it stays fixed per k.
                b.Set(traderGx + (int)(DotMath.Noise(k, 0, 113) * 12) - 1, ground - 34 - (int)(u * 10), k % 2 == 0 ? 0x3AE05Au : 0x9AF8A8u);
            }

        // The emerald is in hand until it is thrown, and the book from its landing until 7.4. At
        // other times nothing is held.
        HeldItem held = ph < 1.4 ? new HeldItem(Emerald, false) : ph > 4.8 && ph < 7.4 ? new HeldItem(Book, false) : null;
        var pp = new PlayerProps { Held = held };
        var pose = Player.Idle(t, pp, 0);
        // The arm is raised until just after the throw and from 4.6 to 6.2, so it reaches for the
        // book before it arrives at 4.8.
        if (ph < 1.6 || (ph >= 4.6 && ph <= 6.2)) { pose.ArmAngle = 0.9; pose.ItemUp = 0.4; }
        Player.Draw(b, cast.Player, pp, pose, playerX, ground - 1, t);
    }
}
