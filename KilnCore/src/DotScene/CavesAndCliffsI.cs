using System;
using System.Collections.Generic;

namespace Kiln.Core.DotScene;

/// <summary>
/// Minecraft 1.17 "Caves &amp; Cliffs Part 1": a cave with glow-berry vines,
/// drips from the ceiling, a hanging bulb, moss mounds, and a pool with a
/// swimming axolotl and a glow squid; Steve holds a spyglass.
/// </summary>
public sealed class CavesAndCliffsI : IDotScene
{
    public string Id => "1.17";
    public uint Background => 0x101410;

    private static int Ground(DotBuffer b) => (int)(b.Rows * 0.64);
    /// <summary>
    /// Rounds halves away from zero, so a sway of ±0.5 moves one column either way symmetrically.
    /// </summary>
    private static int RoundAway(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Pool spans columns 5% to 42% of the width, inclusive; shared by both layers.
    /// </summary>
    private static (int A, int B) Pool(DotBuffer b) => ((int)(b.Cols * 0.05), (int)(b.Cols * 0.42));

    public static readonly Sprite Axolotl = new(new[]
    {
        "............g.g.g.", "............ggggg.", "TT....PPPPPPPPPPP.", "TTttPPPPPPPPPPPPPP",
        "TTttPPPPPPPPPPPkPP", "..ttpPPPPPPPPPPPPP", "....pppppppppppp..", ".....l...l....l...",
    }, new Dictionary<char, uint>
    {
        ['P'] = 0xF4B4D0, ['p'] = 0xE79AC0, ['g'] = 0xD0558A, ['T'] = 0xE58AB8,
        ['t'] = 0xD877A8, ['k'] = 0x3A1A3A, ['l'] = 0xE79AC0,
    });

    /// <summary>Glow squid, 18x36: dark body with glowing spots and swaying
    /// tentacles; <paramref name="glow"/> lights the spots and the tentacle tips.</summary>
    public static Sprite GlowSquid(double t, bool glow)
    {
        (int x, int y)[] spots = { (3, 3), (9, 4), (14, 2), (6, 11), (11, 12), (2, 13), (15, 10) };
        var tentacles = new[] { 2, 6, 10, 14 };
        return new Sprite(18, 36, (x, y) =>
        {
            // body 16x16: dark blue-green with lighter glowing spots
            if (x >= 1 && x <= 16 && y >= 0 && y <= 15)
            {
                if (y == 0) return 0x3EB4B0;                                  // glowing top rim
                if (y == 7 && x >= 3 && x <= 5 || (x == 4 && y >= 6 && y <= 8)) return 0x0A2A2A; // eye
                if (y == 7 && x >= 12 && x <= 14 || (x == 13 && y >= 6 && y <= 8)) return 0x0A2A2A;
                // Spot lookup compares tuples by value, so the order of the array does not matter.
                if (Array.IndexOf(spots, (x, y)) >= 0) return glow ? 0x9FF8E0u : 0x4EC0A8u;
                return (x + y * 3) % 7 == 0 ? 0x24928Eu : 0x1E8484u;
            }
            // 4 tentacles hanging from the body, sway on sines
            for (int i = 0; i < tentacles.Length; i++)
            {
                // The sway grows with distance below the body: zero at row 16, up to about 1.5
                // columns at row 35.
                int sway = RoundAway(Math.Sin(t * 1.8 + i * 1.3 + y * 0.15) * (y - 16) * 0.08);
                int left = tentacles[i];
                if (y >= 16 && y <= 35 && x >= left + sway && x <= left + sway + 1)
                {
                    // f runs 0..1 down rows 16..35; the bottom 15% is the tip that glows.
                    double f = (y - 16) / 19.0;
                    return f > 0.85 ? (glow ? 0xC8FFE8u : 0x8FF2D2u) : f > 0.6 ? 0x5ECCB0u : f > 0.3 ? 0x2EA89Au : 0x1E8A8Au;
                }
            }
            return null;
        });
    }

    public void PaintStatic(DotBuffer b)
    {
        int ground = Ground(b);

        // --- cave wall: dithered ramp brightening downward, flecked on a
        // 3x3 grid ---
        for (int y = 0; y < ground; y++)
            for (int x = 0; x < b.Cols; x++)
            {
                double d = (double)y / ground;
                uint c = DotMath.DitherRamp(new uint[] { 0x2A2E2A, 0x3E443A, 0x4E5A3A, 0x56663A },
                    0.1 + d * 0.85, x, y);
                // Integer division gives each 3x3 block the same noise value, so flecks appear as
                // blocks.
                if (DotMath.Noise(x / 3, y / 3, 3) > 0.9) c = DotMath.Shade(c, 1.2);
                b.Set(x, y, c);
            }

        // --- bulb hanging from a tuft ---
        int cx = (int)(b.Cols * 0.56), cy = (int)(ground * 0.42);
        foreach (var (dx, dy, c) in new[] { (0, -6, 0xD9C2FFu), (-1, -5, 0xB98AF0u), (0, -5, 0xE8D8FFu),
            (1, -5, 0xB98AF0u), (-1, -4, 0x9A6AD8u), (0, -4, 0xC8A8F8u), (1, -4, 0x9A6AD8u),
            (-4, -3, 0xB98AF0u), (-3, -2, 0x9A6AD8u), (3, -3, 0xB98AF0u), (4, -2, 0x9A6AD8u),
            (-2, -1, 0x8E5AC8u), (-1, -1, 0x9A6AD8u), (0, -1, 0x8E5AC8u), (1, -1, 0x9A6AD8u), (2, -1, 0x8E5AC8u) })
            b.Set(cx + dx, cy + dy, c);

        // --- floor: mossy ledge raised over the pool on the left, stone below ---
        var (poolA, poolB) = Pool(b);
        int shelfY = ground - 38;
        for (int x = 0; x < b.Cols; x++)
        {
            // The shelf runs 5 columns past the pool's right edge so the water has a bank on both
            // sides.
            int top = x <= poolB + 5 ? shelfY : ground; // far ledge climbs up to the pool shelf
            for (int y = top; y < b.Rows; y++)
            {
                uint c = y - top < 4 ? DotMath.Pick(new uint[] { 0x6E8E34, 0x5A7A2A, 0x7A9A3A, 0x4A6A22 }, x, y, 4)
                    : DotMath.Pick(new uint[] { 0x6E6E6E, 0x7A7A7A, 0x5E5E5E }, x, y, 5);
                // Darkening starts only below the horizon, so the raised shelf above it stays
                // undarkened.
                b.Set(x, y, DotMath.Dither(x, y, Math.Max(0, y - ground) / (double)(b.Rows - ground) * 0.8)
                    ? DotMath.Shade(c, 0.55) : c);
            }
            if (x >= poolA && x <= poolB)
                for (int y = shelfY; y < ground - 2; y++)
                    b.Set(x, y, DotMath.DitherRamp(new uint[] { 0x2E6A8A, 0x24587A, 0x1A4466 }, (y - shelfY) / 36.0, x, y));
        }
        // moss mounds, the first flecked with pink petals
        double[] mounds = { 0.5, 0.88 };
        for (int i = 0; i < mounds.Length; i++)
        {
            int px = (int)(b.Cols * mounds[i]), baseY = ground - 1;
            for (int y = 0; y < 12; y++)
                for (int x = -9; x <= 9; x++)
                {
                    // An ellipse with radii about 9.5 across and 6.3 high, centred 6 rows up,
                    // clipped to rows 0..11.
                    bool inside = (x * x) / 90.0 + (y - 6) * (y - 6) / 40.0 < 1;
                    if (!inside) continue;
                    uint c = DotMath.Pick(new uint[] { 0x6E8E34, 0x5A7A2A, 0x86A43E }, px + x, y, 6);
                    if (i == 0 && DotMath.Noise(px + x, y, 7) > 0.88) c = 0xD878C8; // pink petal
                    b.Set(px + x, baseY - y, c);
                }
            b.Fill(px - 1, baseY - 3, 2, 3, 0x5A4030); // stem
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        int ground = Ground(b);

        // --- glow berries pulsing on the ceiling ---
        for (int i = 0; i < 14; i++)
        {
            int x0 = (int)(DotMath.Noise(i, 0, 61) * b.Cols);
            int vine = 8 + (int)(DotMath.Noise(i, 1, 61) * ground * 0.45);
            for (int y = 0; y < vine; y++)
            {
                int sway = RoundAway(Math.Sin(t * 0.9 + i) * y * 0.06);
                b.Set(x0 + sway, y, y % 3 == 0 ? 0x5A8A2Au : 0x4A7A22u);
                // A berry hangs at rows 4, 10, 16 and so on, shown only where the noise passes
                // 0.4.
                if (y % 6 == 4 && DotMath.Noise(i, y, 62) > 0.4)
                {
                    uint gl = Math.Sin(t * 2 + (i + y)) > 0 ? 0xFFC04Au : 0xF59A2Au;
                    b.Set(x0 + sway + 1, y, gl); b.Set(x0 + sway + 1, y + 1, gl);
                }
            }
        }
        // --- drips falling from the ceiling ---
        Paint.Falling(b, t, 22, new uint[] { 0x9AD06A, 0x6EA43E }, 0, ground, 0.03, 63);

        // --- bulb glint ---
        int cx = (int)(b.Cols * 0.56), cy = (int)(ground * 0.42);
        if (Math.Sin(t * 3) > 0.7)
        {
            b.Set(cx, cy - 7, 0xFFFFFF);
            b.Set(cx + 2, cy - 4, 0xF2E6FF);
        }

        // --- pool: rippling surface, axolotl swimming, glow squid ---
        var (poolA, poolB) = Pool(b);
        // Must match shelfY in PaintStatic so the ripple sits on the water's top edge.
        int wy = ground - 38;
        for (int x = poolA; x <= poolB; x++)
            b.Set(x, wy + (Math.Sin(x * 0.5 + t * 2) > 0.6 ? 0 : 1), 0x8FC4E8);

        // Axolotl swims across the pool in the first half of a 9 s cycle and
        // back, flipped, in the second
        double at = Paint.Mod(t / 9.0, 1);
        bool swim = at < 0.5;
        // 26 columns are held back for the sprite's width and 4 for the margin, and the ping-pong
        // factor runs 0→1→0 over the cycle.
        int axX = poolA + 4 + (int)((poolB - poolA + 1 - 26) * (swim ? at * 2 : (1 - at) * 2));
        b.Blit(Axolotl, axX, ground - 26 + RoundAway(Math.Sin(t * 2.4) * 1), flipX: !swim);
        b.Blit(GlowSquid(t, Math.Sin(t * 1.4) > 0), poolA + (int)((poolB - poolA + 1) * 0.68),
            ground - 3 - RoundAway(Math.Sin(t * 0.8) * 1.5));

        // --- Steve holding a spyglass ---
        var props = new PlayerProps { Held = HeldItem.Spyglass };
        Player.Draw(b, cast.Player, props, Player.Idle(t, props, 7), (int)(b.Cols * 0.72), ground - 1, t);
    }
}
