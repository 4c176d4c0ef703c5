namespace Kiln.Core.DotScene;

/// <summary>The 1.21.11 "Mounts of Mayhem" drop: a desert dusk.</summary>
///
/// <remarks>
/// A rider on a Camel Husk walks in from the left and stops in front of the
/// hero. The hero steps in with an iron spear and strikes; the husk flashes
/// red, recoils, then turns and walks back out.
///
/// One nine-second loop, driven by elapsed time.
/// </remarks>
public sealed class MountsOfMayhem : IDotScene
{
    /// <inheritdoc />
    public string Id => "1.21.11";

    /// <inheritdoc />
    public uint Background => 0x3a2e6a;

    /// <summary>Top of the dune ground, as a row.</summary>
    /// <param name="c">Canvas being painted.</param>
    /// <returns>Ground row.</returns>
    private int Ground(DotBuffer c) => (int)(c.Rows * 0.66);

    /// <summary>One Camel Husk, facing right.</summary>
    /// <param name="step">0 or 1 picks which leg pair is raised; 2 keeps all four down.</param>
    /// <returns>Sprite.</returns>
    public static Sprite CamelHusk(int step)
    {
        uint[] hide = [0x3c3024, 0x302418, 0x4a3c2a, 0x241818];

        // The closure is called once per pixel; returning null leaves that pixel transparent.
        return new Sprite(36, 38, (x, y) =>
        {
            // Head, with one pale eye and a dark muzzle.
            if (x is >= 25 and <= 34 && y is >= 0 and <= 5)
            {
                if (y == 2 && x == 29)
                {
                    return 0xd8c890u;
                }

                if (x >= 32 && y >= 3)
                {
                    return 0x241818u;
                }

                return DotMath.Pick(hide, x, y, 63);
            }

            // Neck.
            if (x is >= 24 and <= 28 && y is >= 5 and <= 18)
            {
                return DotMath.Pick(hide, x, y, 64);
            }

            // Saddle.
            if (x is >= 9 and <= 19 && y is >= 10 and <= 13)
            {
                return y >= 12 ? 0x6e5a3eu : 0x5a4a36u;
            }

            // Body, with ribs showing through the hide and a dark belly line.
            if (x is >= 3 and <= 26 && y is >= 14 and <= 24)
            {
                // Ribs are every fourth column from 9 to 21, broken at row 19 so they read as two
                // rows of short bars.
                if (y is >= 16 and <= 22 && y != 19 && x % 4 == 1 && x is >= 9 and <= 21)
                {
                    return 0x7a6a4eu;
                }

                if (y == 24)
                {
                    return 0x241818u;
                }

                return DotMath.Pick(hide, x, y, 65);
            }

            // Tail.
            if (x is >= 1 and <= 2 && y is >= 15 and <= 21)
            {
                return 0x302418u;
            }

            // Legs; the raised pair ends two rows higher. Dark hooves at the bottom.
            int[] legs = [3, 7, 19, 23];
            for (var i = 0; i < legs.Length; i++)
            {
                var left = legs[i];
                if (x < left || x > left + 3)
                {
                    continue;
                }

                // Legs 0 and 2 (x 3 and 19) lift on step 0, legs 1 and 3 on step 1; step 2 matches
                // no index parity, so all four stay down.
                var lift = i % 2 == step ? 2 : 0;
                // The sprite is 38 rows tall, so a planted leg reaches row 37 and a raised one
                // stops at row 35.
                if (y >= 25 && y <= 37 - lift)
                {
                    // The last two rows of each leg are hoof; a raised leg's hoof moves up with
                    // it, so the hoof keeps its two-row height.
                    return y >= 36 - lift ? 0x18180cu : DotMath.Pick(hide, x, y, 66 + i);
                }
            }

            return null;
        });
    }

    /// <summary>The iron spear, tip up, over a long wooden haft.</summary>
    private static string[] SpearRows()
    {
        // Spearhead and collar rows come first, then the haft is built under them so the tip ends
        // up at the top.
        var rows = new List<string> { "..l..", ".lLl.", ".LML.", ".LML.", "..M..", ".bBb.", "..w.." };
        for (var i = 0; i < 12; i++)
        {
            rows.Add("..W..");
            // A darker band is added after every third haft row, for 12 + 4 + 3 = 19 haft rows in
            // all.
            if (i % 3 == 0)
            {
                rows.Add("..w..");
            }
        }

        rows.AddRange(["..W..", "..w..", "..W.."]);
        return [.. rows];
    }

    /// <inheritdoc />
    public void PaintStatic(DotBuffer buffer)
    {
        var ground = Ground(buffer);

        Paint.Sky(buffer, ground, [0x2e2660, 0x5a3a78, 0x9a4a72, 0xd8705a, 0xf4a85a, 0xf8d890]);

        // Two sine-shaped dune bands, lightly dithered.
        ValueTuple<double, double, uint>[] profile =
        [
            (10, 0.22, 0xc88a5au), (7, 0.10, 0xe0a86au),
        ];
        for (var k = 0; k < profile.Length; k++)
        {
            var (height, baseFrac, shade) = profile[k];
            for (var x = 0; x < buffer.Cols; x++)
            {
                // Each band's height runs from ground * baseFrac up to ground * baseFrac + height;
                // the second band uses a faster wave (0.05 against 0.03) and a phase offset of 1.
                var top = (int)(ground * baseFrac + (Math.Sin(x * (0.03 + 0.02 * k) + k) * 0.5 + 0.5) * height);
                for (var y = ground - top; y < ground; y++)
                {
                    buffer.Set(x, y, DotMath.Dither(x, y, 0.3) ? DotMath.Shade(shade, 0.92) : shade);
                }
            }
        }

        // Cacti across the plain, ribbed in dark and light.
        double[] posts = [0.04, 0.55, 0.97];
        for (var i = 0; i < posts.Length; i++)
        {
            var x = (int)(buffer.Cols * posts[i]);
            // Cactus heights grow 18, 23, 28 from left to right, and each one stands on the ground
            // row.
            var top = ground - (18 + (i * 5));
            buffer.Fill(x, top, 5, 18 + (i * 5), 0x3e7a2c);
            // Rib marks alternate on two columns, one row apart, every third row down the trunk.
            for (var y = top + 1; y < ground; y += 3)
            {
                buffer.Set(x + 1, y, 0x2e5a22);
                buffer.Set(x + 3, y + 1, 0x5da03f);
            }

            // All but the middle cactus grow an arm.
            if (i != 1)
            {
                // The arm is a short stub out to the side plus an upright piece that rises above
                // the stub.
                buffer.Fill(x + 5, top + 6, 3, 2, 0x3e7a2c);
                buffer.Fill(x + 7, top + 2, 2, 6, 0x3e7a2c);
            }
        }

        // Small rocks on the ground line.
        foreach (var frac in new[] { 0.20, 0.44, 0.68 })
        {
            var x = (int)(buffer.Cols * frac);
            (int dx, int dy)[] rock =
            [
                (0, 0), (1, -1), (-1, -1), (2, -2), (-2, -3), (0, -2), (3, -4), (-3, -4),
            ];
            foreach (var (dx, dy) in rock)
            {
                // Rock offsets reach up to four rows above the ground line, forming a small mound
                // centred on x.
                buffer.Set(x + dx, ground - 1 + dy, 0x8a6238);
            }
        }

        // Sandstone layers below the ground line.
        Paint.Strata(
            buffer,
            ground,
            [0xdbcfa3, 0xe3d7ae, 0xcfc294, 0xd6c99b],
            16,
            [0xd8c78e, 0xc9b67a, 0xd1bf85],
            16,
            [0xb5a26a, 0xa69360],
            67);
    }

    /// <inheritdoc />
    public void PaintDynamic(DotBuffer buffer, double t, SceneCast cast)
    {
        var ground = Ground(buffer);
        Paint.Falling(buffer, t, 16, [0xf4e4b8, 0xe8d49a], ground - 30, ground, 0.12, 68);

        // A nine-second loop: the husk walks in, stands, is struck and
        // recoils, then turns and walks back out.
        var cycle = Paint.Mod(t, 9);
        var hero = (int)(buffer.Cols * 0.76);
        const double x0 = -40;
        // The husk stops 70 columns short of the hero, which leaves room for the spear thrust.
        var x1 = hero - 70.0;
        var x = x0;
        var look0 = true;
        var walking = false;
        var hurt = 0.0;
        if (cycle < 3)
        {
            x = x0 + ((x1 - x0) * cycle / 3);
        }
        else if (cycle < 4.3)
        {
            x = x1;
            look0 = false; // standing: all four legs down
        }
        else if (cycle < 5.4)
        {
            // The recoil pushes the husk 8 columns back over 0.4 s, and it stays there until the
            // walk out.
            x = x1 - (8 * DotMath.Ramp(cycle, 4.3, 4.7));
            look0 = false;
            // The flash fades linearly from full at 4.3 to nothing at 4.7.
            hurt = Math.Max(0, 1 - ((cycle - 4.3) / 0.4));
        }
        else
        {
            // The walk out starts from the recoiled position (x1 - 8), so the husk doesn't jump
            // when the phase changes.
            x = x1 - 8 - ((x1 - 8 - x0) * (cycle - 5.4) / 3.6);
            walking = true;
        }

        // The rider bobs up one row on the same stride beat that switches the leg pair, so rider
        // and legs stay in step.
        var frame = (look0 || walking) && ((int)(t * 4) % 2) == 0 ? 1 : 0;
        var husksprite = CamelHusk(look0 || walking ? (int)(t * 4) % 2 : 2);
        if (hurt > 0)
        {
            var src = husksprite;
            husksprite = new Sprite(src.Width, src.Height, (fx, fy) =>
            {
                var p = src.Px[(fy * src.Width) + fx];
                // The flash tints a share of the pixels red that grows with hurt (up to 70%); zero
                // pixels stay transparent and the alpha byte of the rest is dropped.
                return p == 0 ? null : DotMath.Dither(fx, fy, hurt * 0.7) ? 0xc83a2au : p & 0xFFFFFF;
            });
        }

        // Mirroring while walking out turns the husk to face left.
        buffer.Blit(husksprite, (int)x, ground - 1, flipX: walking);

        // The rider sits on the husk, bobs with its stride and flinches with
        // it when it is hit.
        var pose = new PlayerPose { Sitting = true, Hurt = hurt };
        // The seat shifts by two columns when the sprite is mirrored, so the rider stays over the
        // saddle.
        Player.Draw(buffer, Parched, null, pose, (int)x + (walking ? 14 : 12), ground - 19 - frame, t, !walking);

        // The hero steps in and thrusts the iron spear while the husk stands.
        var props = new PlayerProps { Held = IronSpear };
        var heroPose = Player.Idle(t, props, 6);
        if (cycle >= 3.6 && cycle <= 5.6)
        {
            // The arm rises over 3.6 to 3.9, holds, and lowers over 5.2 to 5.6, which wraps the
            // strike.
            var lift = DotMath.Ramp(cycle, 3.6, 3.9) * (1 - DotMath.Ramp(cycle, 5.2, 5.6));
            heroPose.ArmAngle = 0.06 + (1.45 * lift);
            heroPose.ItemTilt = -1.95 * lift;
            var back = DotMath.Ramp(cycle, 4.0, 4.3) * (1 - DotMath.Ramp(cycle, 4.6, 5.4));
            // The lunge closes the gap between hero and husk, minus 56 columns, so the spear
            // reaches the husk.
            heroPose.Dx = -(int)((hero - x1 - 56) * back);
            if (cycle is >= 4.0 and <= 4.3 or >= 4.6 and <= 5.4)
            {
                heroPose.Walk = t * 14; // stepping in and back out
            }

            if (cycle is >= 4.0 and <= 4.8)
            {
                // Sand kicked up by the step.
                const int col = 12;
                for (var puff = 0; puff < 10; puff++)
                {
                    // skick runs 0 to 1 over the step, carrying the sand forward 6 columns in an
                    // arc.
                    var skick = (cycle - 4) / 0.8;
                    buffer.Set(hero + col + heroPose.Dx + (puff * 2) + (int)(skick * 6), ground - 1 - (int)((Math.Sin((skick * Math.PI) + puff) * 3) + 2), puff % 2 == 0 ? 0xf4e4b8u : 0xd8c78eu);
                }
            }
        }

        Player.Draw(buffer, cast.Player, props, heroPose, hero, ground - 1, t, false);
    }

    private static readonly PlayerLook Parched = new()
    {
        HeadFront = new Sprite(
            ["TTTTTTTT", "TtTTTtTT", "TTTTTTTT", "TkkTTkkT", "TkkTTkkT", "TTTggTTT", "TgkgkgkT", "tTTTTTTt"],
            new Dictionary<char, uint> { ['T'] = 0x9c9060, ['t'] = 0x847848, ['k'] = 0x302418, ['g'] = 0x6a6a5a }),
        HeadSide = new Sprite(
            ["TTTt", "TTTt", "TTtt", "TTTt", "TTTt", "TtTt", "TTtt", "tttt"],
            new Dictionary<char, uint> { ['T'] = 0x847848, ['t'] = 0x6c603c }),
        BodyFront = new Sprite(
            [
                "TTTTTTTT", "dTkTTkTd", "dTTTTTTd", "dTkTTkTd", "dTTTTTTd", "ddTkkTdd",
                "dddTTddd", "dddTTddd", "ddTTTTdd", "dTtTTtTd", "dTTTTTTd", "dddddddd",
            ],
            new Dictionary<char, uint> { ['T'] = 0x9c9060, ['t'] = 0x786c48, ['k'] = 0x302418, ['d'] = 0x54482e }),
        BodySide = new Sprite(Enumerable.Repeat("Tt", 12).ToArray(), new Dictionary<char, uint> { ['T'] = 0x847848, ['t'] = 0x6c603c }),
        NearArm = new Sprite([.. Enumerable.Repeat("dTTdd", 11), "dttdd"], new Dictionary<char, uint> { ['T'] = 0x9c9060, ['t'] = 0x786c48, ['d'] = 0x54482e }),
        FarArm = new Sprite(Enumerable.Repeat("dTd", 12).ToArray(), new Dictionary<char, uint> { ['T'] = 0x786c48, ['d'] = 0x4a3e28 }),
        Legs = new Sprite([.. Enumerable.Repeat("dTTdTTTdtd", 10), "dggdgggdgd", "dggdgggdgd"], new Dictionary<char, uint> { ['T'] = 0x9c9060, ['t'] = 0x786c48, ['d'] = 0x54482e, ['g'] = 0x3c4824 }),
    };

    private static readonly HeldItem IronSpear = new(
        new Sprite(SpearRows(), new Dictionary<char, uint>
        {
            ['l'] = 0xf0f0f0, ['L'] = 0xd8d8d8, ['M'] = 0xa0a0a0, ['b'] = 0x604818, ['B'] = 0x846024, ['w'] = 0x604818, ['W'] = 0x846024,
        }),
        true);
}
