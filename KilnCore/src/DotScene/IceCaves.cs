/*
 * Paints an ice cave in two passes that share the floor row from Ground and the roof edge from
 * Ceiling. PaintStatic lays down the sky, speckled frost, a lumpy roof with 22 icicles, banded
 * floor strata and four crystal clusters. PaintDynamic draws only from the time t and the cast:
 * mist patches over the same four crystal positions, falling snow, a six-second cycle in which an
 * icicle drops from the roof and shatters, and a four-second exchange in which Frostbite throws a
 * chunk of ice that bursts against the player's shield.
 */
namespace Kiln.Core.DotScene;

public sealed class IceCaves : IDotScene
{
    public string Id => "26.4";
    public uint Background => 0x0A1430; // darkest sky tone
    /// <summary>
    /// The floor row is 68% of the buffer height, so with 100 rows it is row 68.
    /// </summary>
    private int Ground(DotBuffer b) => (int)(b.Rows * 0.68);

    // The cave roof dips in lumps you can stand under; icicles hang from it
    private int Ceiling(DotBuffer b, int x) =>
        (int)(b.Rows * 0.14 + Math.Abs(Math.Sin(x * 0.05)) * 8 + DotMath.Noise(x / 6, 0, 80) * 6);

    // An icicle: a cone, lit on one side, deepest at the roof
    private static void Icicle(DotBuffer b, int x, int top, int len, int w = 4)
    {
        // Each row narrows linearly from a half-width of w/2 at the roof toward zero at the tip,
        // so with w = 4 and len = 8, row 4 has half = 1.
        for (var dy = 0; dy < len; dy++)
        {
            var half = w / 2.0 * (1 - (double)dy / len);
            // A column is kept when its centre lies within half + 0.3 of the middle. The leftmost
            // column takes one fixed colour, the rightmost another, and the inner columns are
            // picked from three tones by position.
            for (var dx = 0; dx < w; dx++)
                if (Math.Abs(dx + 0.5 - w / 2.0) <= half + 0.3)
                    b.Set(x + dx, top + dy,
                        dx == 0 ? 0xD8E4FC : dx == w - 1 ? 0x6078C0 : DotMath.Pick(new uint[] { 0x90B4FC, 0x84A8F0, 0x789CF0 }, x + dx, dy, 81));
        }
    }

    /// <summary>
    /// The shards' horizontal offsets are fixed, their heights are fractions of size, and each one
    /// grows upward from the row bottom.
    /// </summary>
    private static void Crystal(DotBuffer b, int x, int bottom, int size)
    {
        // A little cluster of blue-white shards standing on the floor
        (int, int)[] shards = { (0, size), (-3, size * 2 / 3), (3, size * 3 / 4), (-5, size / 3), (5, size / 2) };
        for (var s = 0; s < shards.Length; s++)
        {
            // Shard s uses the offset and height from the table. Even-indexed shards take one fill
            // colour and odd-indexed shards the other.
            var (sx, h) = shards[s];
            for (var dy = 0; dy < h; dy++)
            {
                // Integer division steps the half-width down from 2 to 0. With h = 9, rows 0 to 2
                // are 5 wide, rows 3 to 5 are 3 wide and rows 6 to 8 are 1 wide.
                var half = Math.Max(0, 2 - dy * 3 / Math.Max(1, h));
                // The leftmost pixel of every row gets the highlight colour.
                for (var dx = -half; dx <= half; dx++)
                    b.Set(x + sx + dx, bottom - dy, (uint)(dx == -half ? 0xFCFCFC : s % 2 == 0 ? 0xB4CCFC : 0xD8E4FC));
            }
        }
    }

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        // Deep light above, washed-out light at the horizon
        Paint.Sky(b, ground, new uint[] { 0x0A1430, 0x0E1C40, 0x142450, 0x1E3468 });

        // Frost crystals scattered in the air
        for (var y = 0; y < ground; y++)
            for (var x = 0; x < b.Cols; x++)
                if (DotMath.Noise(x / 9, y / 9, 82) > 0.55 && DotMath.Dither(x, y, 0.5))
                    b.Set(x, y, 0x1E3468);

        // The roof, with icicles hanging from it
        for (var x = 0; x < b.Cols; x++)
            for (var y = 0; y < Ceiling(b, x); y++)
                b.Set(x, y, y < Ceiling(b, x) - 2 ? DotMath.Pick(new uint[] { 0x30549C, 0x304890, 0x3A5CA8, 0x4A6CC0 }, x / 2, y / 2, 83) : 0x6C90E0);
        // Twenty-two icicles, with column, length (6 + noise·24) and width (3 + noise·3) all taken
        // from noise at index i and salt 84.
        for (var i = 0; i < 22; i++)
        {
            var x = (int)(DotMath.Noise(i, 0, 84) * b.Cols);
            // Starting one row above the roof edge makes each icicle overlap the roof, so no gap
            // shows between them.
            Icicle(b, x, Ceiling(b, x) - 1, 6 + (int)(DotMath.Noise(i, 1, 84) * 24), 3 + (int)(DotMath.Noise(i, 2, 84) * 3));
        }

        // Snow, ice, and stone in bands
        Paint.Strata(b, ground, new uint[] { 0xE8F0FC, 0xD8E8FC, 0xF4F8FF, 0xC8DCF8 }, 4,
            new uint[] { 0x90B4FC, 0x84A8F0, 0x789CF0, 0xA0C0FC }, 18, new uint[] { 0x30549C, 0x304890 }, salt: 85);

        // Blue-white crystals poking out of the floor
        double[] fracs = { 0.06, 0.33, 0.52, 0.95 };
        // Because % and * bind left to right, the size is 9 for even k and 14 for odd k. The
        // clusters stand on the row just above the floor.
        for (var k = 0; k < fracs.Length; k++)
            Crystal(b, (int)(b.Cols * fracs[k]), ground - 1, 9 + k % 2 * 5);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);
        // These must match the fractions in PaintStatic, or the mist patches stop centring on the
        // crystals.
        double[] fracs = { 0.06, 0.33, 0.52, 0.95 };

        // Frost mist rising along the floor, heavier near the bottom
        foreach (var (f, i) in fracs.Select((f, i) => (f, i)))
        {
            var c = (int)(b.Cols * f);
            // The mist radius swings between 11 and 17 around 14, and the phase is offset by the
            // index so the patches pulse out of step.
            var mr = 14 + Math.Sin(t * 1.4 + i) * 3;
            for (var y = ground - 26; y < ground; y++)
                for (var x = c - 18; x <= c + 18; x++)
                {
                    // This is the distance from a point 6 rows above the floor, with the vertical
                    // part weighted by 1.6 for a flattened ellipse, divided by the radius so
                    // values below 1 fall inside.
                    var ray = Math.Sqrt(Math.Pow(x - c, 2) + Math.Pow(y - ground + 6, 2) * 1.6) / mr;
                    // The dither density falls from 0.35 at the centre to 0 at the edge. Only
                    // pixels that still read 0 are filled, so the mist never covers anything
                    // already drawn in this buffer.
                    if (ray < 1 && DotMath.Dither(x, y, (1 - ray) * 0.35) && b[x, y] == 0) b.Set(x, y, 0x4A78D0);
                }
        }

        // Snow wisps drifting down through the cave
        Paint.Falling(b, t, 26, new uint[] { 0xD8E4FC, 0xFFFFFF }, 20, ground, density: 0.03, salt: 86);

        // Every few seconds an icicle breaks off the roof, falls, and shatters on the floor
        var cycle = (int)(t / 6);
        // cycle picks a new column each six seconds, and cph is the time within the current cycle.
        var cph = Paint.Mod(t, 6);
        var ix = (int)(b.Cols * (0.1 + DotMath.Noise(cycle, 0, 87) * 0.4));
        var roof = Ceiling(b, ix);
        // The fall and the shatter take only the first 1.2 seconds of each cycle.
        if (cph < 1.2)
        {
            // Quadratic fall: at cph 0.5 the icicle's top is 22 rows below the roof.
            var drop = roof + (int)(cph * cph * 90);
            // While the tip of the 14-row icicle is still above the floor, the icicle is drawn.
            // After that, shards are drawn instead.
            if (drop + 14 < ground)
            {
                Icicle(b, ix, drop, 14, 4);
            }
            else
            {
                for (var i = 0; i < 10; i++)
                {
                    // The square-root term is the cph at which drop + 14 reaches the floor, so
                    // scat starts at 0 on impact and then grows. With roof 20 and ground 68 that
                    // moment is about 0.615, and at cph 0.9 scat is about 0.86.
                    var scat = (cph - Math.Sqrt((ground - 14 - roof) / 90.0)) * 3;
                    // Ten shards fan out around ix + 2 with offsets from -5 to 4, and each rises a
                    // little by its own sine as scat grows.
                    b.Set(ix + 2 + (int)((i - 5) * scat * 3), ground - 1 - (int)(Math.Sin(i) * 3 * scat + 2 * scat),
                        (uint)(i % 2 == 0 ? 0xD8E4FC : 0x90B4FC));
                }
            }
        }

        // Frostbite winds up and throws a chunk of ice; the player raises a shield and it bursts against it
        var px = (int)(b.Cols * 0.76);
        var ex = (int)(b.Cols * 0.18);
        // ph is the time within the four-second throw cycle.
        var ph = Paint.Mod(t, 4);
        // At rest the arm sways ±0.08 around 1.35 and the body drifts up to 3 columns.
        var frostbitePose = new PlayerPose { ArmAngle = 1.35 + Math.Sin(t * 2.0) * 0.08, Dx = (int)Math.Round(Math.Sin(t * 0.8) * 3) };
        if (ph >= 0.4 && ph <= 1.0)
        {
            // Wind-up: the arm rises from 1.35 to 2.75 between ph 0.4 and 0.7, then falls back to
            // 1.35 by ph 1.0.
            frostbitePose.ArmAngle = ph < 0.7 ? 1.35 + 1.4 * (ph - 0.4) / 0.3 : 2.75 - 1.4 * (ph - 0.7) / 0.3;
        }
        Player.Draw(b, Frostbite, null, frostbitePose, ex, ground - 1, t + 2.0, facingRight: true);

        // The back-arm throw
        var handX = ex + 18;
        var impactX = px - 6;
        if (ph >= 0.9 && ph <= 2.1)
        {
            // The chunk travels from ph 0.9 to 2.1, with f running from 0 to 1 over those 1.2
            // seconds.
            var f = (ph - 0.9) / 1.2;
            var gx = handX + (impactX - handX) * f;
            // The arc peaks 22 rows above the base height of ground - 24 at f = 0.5.
            var gy = ground - 24 - Math.Sin(f * Math.PI) * 22;
            b.Blit(new Sprite(new[] { ".bb.", "bWbb", "bbbB", ".BB." }, new Dictionary<char, uint> { ['b'] = 0x90B4FC, ['W'] = 0xFFFFFF, ['B'] = 0x6078C0 }),
                (int)gx, (int)gy);
        }
        else if (ph >= 2.1 && ph <= 2.6)
        {
            // The burst lasts half a second after the chunk arrives.
            var f = (ph - 2.1) / 0.5;
            for (var i = 0; i < 8; i++)
            {
                // Angles run from π/2 to just under 3π/2, so cosine is zero or negative. The
                // specks spread toward higher x, up to 8 columns, while f² · 10 pulls them down.
                var a = i / 8.0 * Math.PI + Math.PI / 2;
                b.Set((int)impactX - (int)(Math.Cos(a) * f * 8) - 2, ground - 24 + (int)(Math.Sin(a + Math.PI / 2) * f * 6) + (int)(f * f * 10),
                    (uint)(i % 2 == 0 ? 0xFFFFFF : 0x90B4FC));
            }
        }

        var pose = Player.Idle(t, new PlayerProps());
        // The block window from 1.6 to 2.8 covers both the arrival at 2.1 and the burst that
        // follows.
        pose.Blocking = ph >= 1.6 && ph <= 2.8;
        Player.Draw(b, cast.Player, new PlayerProps { Offhand = Shield }, pose, px, ground - 1, t);
    }

    /// <summary>
    /// Offhand sprite for the player, 8 columns by 12 rows, with a one-pixel 'o' border.
    /// </summary>
    private static readonly Sprite Shield = new(new[]
    {
        "oooooooo", "oWWwWWWo", "oWnWWnWo", "oWWWwWWo", "owWWWWwo", "oWWnWWWo",
        "oWWWWnWo", "oWwWWWWo", "oWWWwWWo", "oWnWWWWo", "oWWWWwWo", "oooooooo"
    }, new Dictionary<char, uint> { ['o'] = 0x8A8E94, ['W'] = 0x7A5A34, ['w'] = 0x6A4A2A, ['n'] = 0x5A5E66 });

    /// <summary>
    /// Look for the thrower, passed to Player.Draw in place of a cast member. The body, side body,
    /// arm and leg sprites are each built to 12 rows, and both heads are 8 rows.
    /// </summary>
    private static readonly PlayerLook Frostbite = new()
    {
        HeadFront = new Sprite(new[]
        {
            "WWwWWwWW", "WSSWSSWS", "SSSSSSSS", "SSSSSSSS", "SkrSSrkS", "SSSSSSSS", "SSsddsSS", "sSSSSSSs"
        }, new Dictionary<char, uint> { ['W'] = 0xD8ECEC, ['w'] = 0x9CB4B4, ['S'] = 0x609090, ['s'] = 0x4A7878, ['k'] = 0x302418, ['r'] = 0x6A3A2A, ['d'] = 0x3C5C5C }),
        HeadSide = new Sprite(new[]
        {
            "WWWw", "SSWs", "SSSs", "SSSs", "SSSs", "SSSs", "SSss", "ssss"
        }, new Dictionary<char, uint> { ['W'] = 0xC8DCDC, ['w'] = 0x9CB4B4, ['S'] = 0x548484, ['s'] = 0x426E6E }),
        BodyFront = new Sprite(new[] { "WWBBBBWW" }.Concat(Enumerable.Repeat("BBBbBBBB", 6))
            .Concat(new[] { "BBSBBbBB", "BbSSBBBB", "BBBBBbBB", "bBBBBBBb", "bbbbbbbb" }).ToArray(),
            new Dictionary<char, uint> { ['W'] = 0xD8ECEC, ['B'] = 0x2E5A7A, ['b'] = 0x244A66, ['S'] = 0x609090 }),
        BodySide = new Sprite(Enumerable.Repeat("Bb", 12).ToArray(), new Dictionary<char, uint> { ['B'] = 0x244A66, ['b'] = 0x1C3A52 }),
        NearArm = new Sprite(Enumerable.Concat(new[] { "WWWWw", "WWSSs" }, Enumerable.Repeat("SSSSs", 9)).Concat(new[] { "sssss" }).ToArray(),
            new Dictionary<char, uint> { ['W'] = 0xD8ECEC, ['w'] = 0x9CB4B4, ['S'] = 0x609090, ['s'] = 0x4A7878 }),
        FarArm = new Sprite(new[] { "WWw" }.Concat(Enumerable.Repeat("SSs", 11)).ToArray(),
            new Dictionary<char, uint> { ['W'] = 0xC8DCDC, ['w'] = 0x9CB4B4, ['S'] = 0x548484, ['s'] = 0x426E6E }),
        Legs = new Sprite(Enumerable.Repeat("PPPpPPPPpp", 7)
            .Concat(new[] { "PP.pPPP.pp", "P..pP...p.", "WWWWWWWWww", "WWWWWWWWww", "wwwwwwwwww" })
            .ToArray(), new Dictionary<char, uint> { ['P'] = 0x3C3024, ['p'] = 0x302418, ['W'] = 0xD8ECEC, ['w'] = 0x9CB4B4 })
    };

}
