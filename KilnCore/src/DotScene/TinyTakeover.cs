namespace Kiln.Core.DotScene;

/// <summary>The 26.1 "Tiny Takeover" drop: a sunny hilltop.</summary>
///
/// <remarks>
/// A calf and a piglet wander the hill and a pup sits wagging. A chick hops
/// over to the hero, sparkles while it waits, then hops back; meanwhile the
/// hero lifts a golden dandelion and looks down at it.
/// One ten-second loop; every beat is derived from elapsed time.
/// Pure painting.
/// </remarks>
public sealed class TinyTakeover : IDotScene
{
    /// <inheritdoc />
    public string Id => "26.1";

    /// <inheritdoc />
    public uint Background => 0x6f98ec;

    /// <summary>Top of the hilltop ground, as a row.</summary>
    /// <param name="c">Canvas being painted.</param>
    /// <returns>Ground row.</returns>
    private int Ground(DotBuffer c) => (int)(c.Rows * 0.66);

    /// <summary>Standing chick: yellow down, a small beak, thin legs.</summary>
    private static readonly Sprite Chick = new(
        [
            "YYYYYYYY..", "YYYYYYYY..", "YYYYYkYY..", "YYYYYkYbb.",
            "YYYYYYYbB.", "yYYYYYYY..", "yyYYYYYY..", "yyyyyyyy..",
            "..l..l....", ".ll.ll....",
        ],
        new Dictionary<char, uint>
        {
            ['Y'] = 0xfcd830, ['y'] = 0xcc900c, ['k'] = 0x1e1e1d,
            ['b'] = 0x9a6a3a, ['B'] = 0x845400, ['l'] = 0xb08a4a,
        });

    /// <summary>Piglet: pink body, snout, short legs.</summary>
    private static readonly Sprite Piglet = new(
        [
            "......PPPPPP.", "pPPPPPPPPPPP.", "pPPPPPPPkPPP.", "pPPPPPPPPPPnN",
            "pPPPPPPPPPPnN", "ppPPPPPPPPPP.", "ppppppPPPPPP.", ".hh..hh.hh...",
            ".hh..hh.hh...", ".dd..dd.dd...",
        ],
        new Dictionary<char, uint>
        {
            ['P'] = 0xfcb4a8, ['p'] = 0xe08a80, ['k'] = 0x1e1e1d,
            ['n'] = 0xf4a09a, ['N'] = 0xb86a60, ['h'] = 0xf0a098, ['d'] = 0xb86a60,
        });

    /// <summary>Calf: dark patched hide, pale muzzle, four legs.</summary>
    private static readonly Sprite Calf = new(
        [
            "..........h..h..", "........DDDDDDD.", "........DDDDDDDD", "......eDDWWDkwDD",
            "......eDDWWDkkDD", "BBBBBBBDDDDDDsSS", "BWWBBBBDDDDDDsSS", "BWWWBBBDDDDDDsnS",
            "BBWBBBBBDDDDDsSS", "bBBBBWWBBDDDDDD.", "bbBBBWBBBBBBBB..", ".LL.LL....LL.LL.",
            ".LL.LL....LL.LL.", ".dd.dd....dd.dd.",
        ],
        new Dictionary<char, uint>
        {
            ['B'] = 0x302418, ['b'] = 0x1e1610, ['D'] = 0x3c3024, ['W'] = 0xd8d8d8,
            ['e'] = 0x241818, ['h'] = 0x9c9c9c, ['k'] = 0x0c0c0c, ['w'] = 0xf0f0f0,
            ['s'] = 0x9c9c9c, ['S'] = 0x787878, ['n'] = 0x3a3a3a, ['L'] = 0x302418, ['d'] = 0x180c0c,
        });

    /// <summary>Pup: grey coat, raised tail, tan muzzle.</summary>
    private static readonly Sprite Pup = new(
        [
            ".......k..k..", ".......GGGGG.", "t......GGkGGs", ".tGGGGGGGGGsS",
            "..GGGGGGGGG..", "..gGGGGgGG...", "..gg.gg.gg...", "..gg.gg.gg...",
            "..dd.dd.dd...",
        ],
        new Dictionary<char, uint>
        {
            ['G'] = 0xc8c8c8, ['g'] = 0x9c9c9c, ['k'] = 0x3a3a3a, ['t'] = 0xa8a8a8,
            ['s'] = 0xb49c84, ['S'] = 0x3a3a3a, ['d'] = 0x7a7a7a,
        });

    /// <inheritdoc />
    public void PaintStatic(DotBuffer buffer)
    {
        // Both scenes put the ground at the same 66% row.
        var ground = Ground(buffer);

        Paint.Sky(buffer, ground, [0x5b87e0, 0x6f98ec, 0x86aaf2, 0xa5c1f6, 0xc8dcfa]);

        // Rolling hills: a sine horizon roughened with noise.
        for (var x = 0; x < buffer.Cols; x++)
        {
            // The horizon height is a sine wave from 0 to 20 rows, plus up to 6 rows of noise that
            // holds steady across each 6-column block.
            var top = (int)((Math.Sin((x * 0.028) + 2) * 0.5 + 0.5) * 20 +
                DotMath.Noise(x / 6, 0, 70) * 6);
            for (var y = ground - top; y < ground; y++)
            {
                buffer.Set(x, y, DotMath.Pick([0x5f8c4e, 0x547f45, 0x6a9757], x, y, 71));
            }
        }

        // Two trees framing the hill: a trunk under a round, ragged canopy.
        double[] trees = [0.03, 0.97];
        for (var i = 0; i < trees.Length; i++)
        {
            var cx = (int)(buffer.Cols * trees[i]);
            buffer.Fill(cx - 2, ground - 36, 4, 36, 0x6b5133);
            for (var y = -20; y <= 6; y++)
            {
                for (var x = -14; x <= 14; x++)
                {
                    // An ellipse with half-widths 14 and about 13.4 rows is centred 36 rows up, at
                    // the trunk top; the rows below it (y up to 6) overlap the trunk.
                    if (x * x / 196.0 + (y * y / 180.0) >= 1)
                    {
                        continue;
                    }

                    // Noise thins the canopy so its edge looks ragged; the seed differs per tree
                    // so the two don't match.
                    if (DotMath.Noise(cx + x, y, 72 + i) > 0.1)
                    {
                        buffer.Set(cx + x, ground - 36 + y, DotMath.Pick([0x3e7a2c, 0x4a8a34, 0x5da03f], cx + x, y, 73));
                    }
                }
            }
        }

        // Grass over dirt over stone.
        Paint.Strata(buffer, ground, [0x5da03f, 0x6db34a, 0x4f8f35, 0x76b850], 4, [0x8a5a33, 0x6f4627, 0x9b6b3f], 30, [0x7f7f7f, 0x6e6e6e], 74);

        // Scattered flowers: a stem under a yellow or red bloom.
        for (var x = 0; x < buffer.Cols; x++)
        {
            // A noise threshold of 0.8 keeps flowers sparse, and the fixed seed keeps them in the
            // same columns every repaint.
            if (DotMath.Noise(x, 0, 75) > 0.8)
            {
                buffer.Set(x, ground - 1, 0x48783c);
                buffer.Set(x, ground - 2, DotMath.Noise(x, 1, 75) > 0.5 ? 0xfce040u : 0xd8341fu);
            }
        }
    }

    /// <inheritdoc />
    public void PaintDynamic(DotBuffer buffer, double t, SceneCast cast)
    {
        var ground = Ground(buffer);

        // Animals pacing back and forth with a small hop, each at its own pace.
        void Wander(Sprite sprite, double x0, double span, double speed, double hopRate, double phase)
        {
            // u runs 0 to 2; the first half walks right and the second half walks back, so the
            // animal paces between x0 and x0 + span.
            var u = Paint.Mod((t * speed) + phase, 2);
            var right = u < 1;
            var x = x0 + (span * (right ? u : 2 - u));
            // Negative sine values clamp to 0, so the animal hops only part of the time and rests
            // on the ground otherwise.
            var hop = (int)Math.Max(0, Math.Sin((t * hopRate) + (phase * 5)) * 3);
            buffer.Blit(sprite, (int)x, ground - 1 - hop, flipX: !right);
        }

        Paint.Clouds(buffer, t, ground / 3, 4, 0xf7f9ff, 0xd5e1fb, 41);

        var hero = (int)(buffer.Cols * 0.76);
        Wander(Calf, buffer.Cols * 0.08, buffer.Cols * 0.14, 0.05, 3, 0.3);
        Wander(Piglet, buffer.Cols * 0.26, buffer.Cols * 0.16, 0.07, 5, 1.1);

        // A pup sits mid-field, turning as it wags and bobbing now and then.
        var wagging = (int)(t * 2.5) % 2 == 0;
        buffer.Blit(
            Pup,
            (int)(buffer.Cols * 0.46),
            ground - 1 - (Math.Sin(t * 5) > 0.6 ? 1 : 0),
            flipX: wagging);

        // The chick hops over to the hero, waits, then hops back.
        var cycle = Paint.Mod(t, 10);
        var homeX = buffer.Cols * 0.56;
        // The chick stops 16 columns left of the hero.
        var stopX = hero - 16;
        var x = homeX;
        if (cycle < 2)
        {
            x = homeX;
        }
        else if (cycle < 3.5)
        {
            x = homeX + ((stopX - homeX) * DotMath.Ease((cycle - 2) / 1.5));
        }
        else if (cycle < 7)
        {
            x = stopX;
        }
        else if (cycle < 8.5)
        {
            x = stopX - ((stopX - homeX) * DotMath.Ease((cycle - 7) / 1.5));
        }
        else
        {
            x = homeX;
        }

        // Hopping is a bouncing arc up to 3 rows while the chick travels; otherwise it gives an
        // occasional one-row twitch.
        var hop = cycle is >= 2 and <= 3.5 or >= 7 and <= 8.5
            ? (int)(Math.Abs(Math.Sin(t * 10)) * 3)
            : Math.Sin(t * 4) > 0.8 ? 1 : 0;
        var returning = cycle is >= 7 and <= 8.5;
        buffer.Blit(Chick, (int)x, ground - 1 - hop, flipX: returning);

        // Sparkles circle the chick while it waits by the hero.
        if (cycle is >= 4.2 and <= 7)
        {
            for (var i = 0; i < 9; i++)
            {
                var angle = (i / 9.0 * 2 * Math.PI) + (t * 2);
                // The ring widens by 3 columns and rises by 2 rows per second, from radius 6 at
                // 4.2 to about 14.4 at 7.
                var radius = 6 + ((cycle - 4.2) * 3);
                var px = (int)x + 5 + (int)(Math.Cos(angle) * radius);
                var py = ground - 8 - (int)(Math.Sin(angle) * radius * 0.6) - (int)((cycle - 4.2) * 2);
                // Each sparkle blinks on its own phase.
                if (Math.Sin((t * 9) + i) > -0.2)
                {
                    buffer.Set(px, py, (uint)(i % 2 == 0 ? 0xfce040 : 0xfff6b0));
                }
            }
        }

        // The hero holds the golden dandelion.
        var props = new PlayerProps { Held = GoldenDandelion };
        var pose = Player.Idle(t, props, 7);
        if (cycle is >= 3.4 and <= 5)
        {
            // Lift it, look down at it, lower it again.
            var lift = DotMath.Ramp(cycle, 3.4, 3.8) * (1 - DotMath.Ramp(cycle, 4.6, 5));
            pose.ArmAngle = 0.9 * lift;
            pose.HeadDip = lift > 0.5 ? 1 : 0;
            pose.ItemUp = 0;
        }

        Player.Draw(buffer, cast.Player, props, pose, hero, ground - 1, t, false);
    }

    /// <summary>Golden dandelion: a flower head on a stem with one leaf.</summary>
    private static readonly HeldItem GoldenDandelion = new(
        new Sprite(
            [".WyW.", "yYOYy", ".yOy.", "..g..", ".gg..", "..g..", "..g.."],
            new Dictionary<char, uint>
            {
                ['W'] = 0xfcfce4, ['y'] = 0xe4c03c, ['Y'] = 0xe4e454, ['O'] = 0xa8600c, ['g'] = 0x5a8a2e,
            }),
        false);
}
