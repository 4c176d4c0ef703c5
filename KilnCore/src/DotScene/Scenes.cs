/*
 * Two dot-matrix scenes, each splitting its painting into PaintStatic, which lays down
 * time-independent terrain, and PaintDynamic, which draws time-driven layers for time t and then
 * the player from the cast. Both put the ground line at 60% of the buffer's rows. SulfurCaves
 * routes its coordinates through Layout so the tunnel painted statically and the liquid animated
 * dynamically cover the same columns and rows. Scatter, sizes and colour picks are keyed off
 * DotMath.Noise with an index or position and a per-feature seed rather than stored state.
 * SulfurCaves also animates cubes through HoppingCube, which receives per-frame values bundled in
 * a Frame.
 */
using System;
using System.Collections.Generic;

namespace Kiln.Core.DotScene;

public class SulfurCaves : IDotScene
{
    public string Id => "26.2";
    public uint Background => 0x0D0C09;

    private static readonly uint[] Wall = { 0x3B3523, 0x433C27, 0x4C4429, 0x35301F, 0x3F3824 };
    private static readonly uint[] Sulfur = { 0xB89F3E, 0xCFB54B, 0x9E8834, 0xC2A945 };
    private static readonly uint[] Cinnabar = { 0xA9443C, 0xB8504A, 0x94362F, 0xA03D36 };
    private static readonly uint[] CinnabarDeep = { 0x7E2C26, 0x8A3029, 0x6E2621 };

    /// <summary>
    /// Built once per PaintDynamic call so HoppingCube reads time, buffer and ground row from one
    /// argument.
    /// </summary>
    private record struct Frame(double T, DotBuffer B, int Ground);

    public static readonly Sprite SulfurBlock = new(new[]
    {
        ".yyyyy.",
        "yYYYYYy",
        "yYyYYYy",
        "yYYYyYy",
        "dYYYYYd",
        "ddyyydd",
        ".ddddd.",
    }, new Dictionary<char, uint>
    {
        ['y'] = 0xCFB54B, ['Y'] = 0xE3CB5E, ['d'] = 0x9E8834,
    });

    /// <summary>
    /// Colours each pixel by testing in priority order: border, eyes (or only the lower eye row
    /// when blink is set), smile, top-left glint, then noise speckle; look shifts eyes and smile by
    /// that many columns. From n = 12 up the eyes are two wide over three rows at columns 3 and
    /// n-5, below that one wide over two rows at 2 and n-3. For n = 9, look = 1: eyes in columns 3
    /// and 7 on rows 4-5, smile in columns 4-5 on row 6.
    /// </summary>
    public static Sprite Cube(int n, int look, bool blink) => new(n, n, (x, y) =>
    {
        if (x == 0 || x == n - 1 || y == 0 || y == n - 1) return 0xB4A462u;
        var big = n >= 12;
        var eyeW = big ? 2 : 1;
        var eyeY = big ? n / 2 : n / 2;
        var eyeY2 = big ? n / 2 + 2 : n / 2 + 1;
        var exes = big ? new[] { 3, n - 5 } : new[] { 2, n - 3 };
        if (!blink && y >= eyeY && y <= eyeY2 &&
            Array.Exists(exes, ex => ex + look <= x && x < ex + look + eyeW)) return 0x2A2216u;
        if (blink && y == eyeY2 && Array.Exists(exes, ex => ex + look <= x && x < ex + look + eyeW)) return 0x6A5A34u;
        if (x - look >= n / 2 - 1 && x - look <= n / 2 && y == (big ? n / 2 + 4 : n / 2 + 2)) return 0x4E3D24u;  // smile
        if (y < n / 3 && x < n / 3 + 1) return 0xFFF6C8u;   // glint
        return DotMath.Noise(x, y, 7) < 0.18 ? 0xE2D18Cu : 0xF0E2A0u;
    });

    /// <summary>
    /// Derives every tunnel coordinate from the buffer size so both passes agree. Example: 100 rows
    /// by 200 columns gives ground 60, tunnel columns 76 to 120, tunnel rows 63 to 75.
    /// </summary>
    private (int ground, int cx, int cxr, int tunnelTop, int tunnelBot) Layout(DotBuffer b)
    {
        var ground = (int)(b.Rows * 0.6);
        var cx = (int)(b.Cols * 0.38);
        var cxr = (int)(b.Cols * 0.6);
        return (ground, cx, cxr, ground + 3, ground + 15);
    }

    public void PaintStatic(DotBuffer b)
    {
        var (ground, cx, cxr, tunnelTop, tunnelBot) = Layout(b);
        var tunnelW = cxr - cx + 1;
        var centre = (cx + cxr) / 2.0;
        var wallRamp = new uint[] { 0x1E180C, 0x2E2514, 0x41351C, 0x574624, 0x6B5A2C };
        var glowRamp = new uint[] { 0x574624, 0x6E7A33, 0x8DA344, 0xB3C25A };

        // Wall above the ground: a ramp brightening with depth from 0.15 to 0.95, replaced by the
        // glow ramp inside an ellipse centred on the tunnel's middle at the ground row, reaching
        // 1.6 tunnel widths sideways and three quarters of the ground height upward; rare noise
        // pixels are then lifted or darkened.
        for (var y = 0; y < ground; y++)
        {
            for (var x = 0; x < b.Cols; x++)
            {
                var depth = (double)y / ground;
                var c = DotMath.DitherRamp(wallRamp, 0.15 + depth * 0.8, x, y);
                var dx = (x - centre) / (tunnelW * 1.6);
                var dy = (ground - y) / (ground * 0.75);
                var glow = Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy));
                if (glow > 0.08) c = DotMath.DitherRamp(glowRamp, glow, x, y);
                var n = DotMath.Noise(x, y, 1);
                if (n > 0.965) c = DotMath.Shade(c, 1.25);
                else if (n < 0.03) c = DotMath.Shade(c, 0.7);
                b.Set(x, y, c);
            }
        }

        // Three dark vertical bands at 5%, 47% and 93% of the width; each row's band width swings
        // between 3 and 11 with a sine phase-shifted per band, and noise leaves gaps.
        var slits = new[] { 0.05, 0.47, 0.93 };
        for (var s = 0; s < slits.Length; s++)
        {
            var sx = (int)(b.Cols * slits[s]);
            for (var y = 0; y < ground; y++)
            {
                var band = 7 + (int)(4 * Math.Sin(y * 0.07 + s * 2));
                for (var i = 0; i < band; i++)
                    if (DotMath.Noise(sx + i, y, 20 + s) > 0.08)
                        b.Set(sx + i, y, DotMath.DitherRamp(new uint[] { 0x16120A, 0x231C0F, 0x2E2514 }, (double)y / ground, sx + i, y));
            }
        }

        // Stalactites, hanging from the cavern roof.
        for (var x = 9; x < b.Cols; x += 11 + (int)(DotMath.Noise(x, 2, 9) * 20))
        {
            // Spacing to the next stalactite is 11 plus noise times 20; each one's width narrows
            // linearly with depth but never below 1, and is offset by half the lost width to stay
            // centred.
            var len = 8 + (int)(DotMath.Noise(x, 0, 9) * ground * 0.36);
            var baseHalf = 3 + (int)(DotMath.Noise(x, 1, 9) * 5);
            for (var yy = 0; yy < len; yy++)
            {
                var half = Math.Max(1, baseHalf - yy * baseHalf / len);
                for (var xx = 0; xx < half; xx++)
                    b.Set(x + xx + (baseHalf - half) / 2, yy, DotMath.DitherRamp(new uint[] { 0x6E5A22, 0x9E8834, 0xCFB54B, 0xEFD769 }, (double)yy / len, x + xx, yy));
            }
        }

        // Sulfur crystals.
        for (var i = 0; i < 9; i++)
        {
            // Nine crystals at noise-chosen columns and at 0.25 plus noise times 0.6 of the ground
            // height, each stamped from the same fixed offset pattern.
            var x = (int)(DotMath.Noise(i, 0, 51) * b.Cols);
            var y = (int)(ground * (0.25 + DotMath.Noise(i, 1, 51) * 0.6));
            foreach (var (dx, dy, c) in new (int, int, uint)[]
            {
                (0, -2, 0xFFF08Au), (-1, -1, 0xE8D25Au), (0, -1, 0xFFF08Au), (1, -1, 0xE8D25Au),
                (-1, 0, 0xCFB54Bu), (0, 0, 0xE8D25Au), (1, 0, 0xCFB54Bu), (2, 0, 0xB89F3Eu), (-2, 0, 0xB89F3Eu),
            })
                b.Set(x + dx, y + dy, c);
        }

        // Strata by depth below the ground row: row 0 a speckled edge, rows 1-3 and 4-15 picked
        // palettes, and from 16 a grid of 16-by-16 blocks where (column block + row block)
        // divisible by 3 picks the other palette, dithered darker toward the bottom up to nearly
        // 0.85. Max(1, ...) keeps the divisor positive when 16 or fewer rows lie below the ground.
        for (var y = ground; y < b.Rows; y++)
        {
            var depth = y - ground;
            for (var x = 0; x < b.Cols; x++)
            {
                uint px;
                if (depth == 0) px = DotMath.Noise(x, y, 2) < 0.3 ? 0xF08A80u : 0xE0706Au;
                else if (depth < 4) px = DotMath.Pick(new uint[] { 0xD0605A, 0xC4554C, 0xDA6A62 }, x, y);
                else if (depth < 16) px = DotMath.Pick(new uint[] { 0xB04A42, 0xA9443C, 0xBC524A, 0x9C3E36 }, x, y);
                else
                {
                    var block = (x / 16 + depth / 16) % 3 == 0
                        ? DotMath.Pick(new uint[] { 0xB89F3E, 0xA38C36 }, x, y, 5)
                        : DotMath.Pick(new uint[] { 0x8A3029, 0x7E2C26 }, x, y, 6);
                    px = DotMath.Dither(x, y, (double)(depth - 16) / Math.Max(1, b.Rows - ground - 16) * 0.85)
                        ? DotMath.Shade(block, 0.45) : block;
                }
                b.Set(x, y, px);
            }
        }

        // Tunnel mouth.
        for (var y = ground; y < tunnelBot; y++)
            for (var x = cx; x <= cxr; x++)
                b.Set(x, y, DotMath.DitherRamp(glowRamp, 0.95 - (y - ground) * 0.02, x, y));
        // The side frame runs to tunnelBot inclusive, one row deeper than the fill, meeting the
        // bottom edge; rows from ground to tunnelTop keep this static glow because PaintDynamic
        // repaints from tunnelTop, or one row above it at crests.
        for (var y = ground; y < tunnelBot + 1; y++)
        {
            b.Set(cx - 1, y, 0xA03D36);
            b.Set(cxr + 1, y, 0xA03D36);
        }
        for (var x = cx; x <= cxr; x++) b.Set(x, tunnelBot, 0xA03D36);

        // Mounds every 19 columns, skipped when the start or start+7 column lies in the tunnel;
        // each is 3 plus noise times 4 rows tall, rows narrowing by one and shifting right by
        // yy/2.
        for (var x = 4; x < b.Cols; x += 19)
        {
            if (x >= cx && x <= cxr) continue;
            if (x + 7 >= cx && x + 7 <= cxr) continue;
            var h = 3 + (int)(DotMath.Noise(x, 0, 11) * 4);
            for (var yy = 0; yy < h; yy++)
                for (var xx = 0; xx < 7 - yy; xx++)
                    if (DotMath.Noise(x + xx, yy, 12) > 0.25)
                        b.Set(x + xx + yy / 2, ground - 1 - yy,
                            DotMath.DitherRamp(new uint[] { 0xB89F3E, 0xE8D25A, 0xFFF08A }, (double)yy / h, x + xx, yy));
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var (ground, cx, cxr, tunnelTop, tunnelBot) = Layout(b);
        var tunnelW = cxr - cx + 1;
        var f = new Frame(t, b, ground);

        // Each tunnel column fills to tunnelBot-1, its top lifted one row where the drifting sine
        // exceeds 0.55; the top pixel takes the highlight, lower ones one of three colours by a
        // travelling ripple.
        for (var x = cx; x <= cxr; x++)
        {
            var drift = Math.Sin(x * 0.45 + t * 2.6);
            var yTop = tunnelTop + (drift > 0.55 ? -1 : 0);
            for (var y = yTop; y < tunnelBot; y++)
            {
                var ripple = Math.Sin(x * 0.28 + y * 0.55 - t * 1.8);
                var c = y == yTop ? 0xC8FFEAu
                    : ripple > 0.55 ? 0x5BE3B4u : ripple < -0.6 ? 0x2AA582u : 0x3BC79Au;
                b.Set(x, y, c);
            }
        }

        // Seven bubbles, phase speed 0.32, 0.40 or 0.48 by i % 3 and offset by i; the phase lifts
        // each from the bottom row toward tunnelTop, it widens to two pixels past 0.4, and past
        // 0.9 a five-dot puff above tunnelTop replaces it. Columns stay 3 in from each wall.
        for (var i = 0; i < 7; i++)
        {
            var ph = Paint.Mod(t * (0.32 + i % 3 * 0.08) + i * 0.37, 1);
            var wx = cx + 3 + (int)(DotMath.Noise(i, 0, 21) * (tunnelW - 6));
            var wy = tunnelBot - 1 - (int)(ph * (tunnelBot - tunnelTop));
            if (ph < 0.9)
            {
                b.Set(wx, wy, 0xFFF27A);
                if (ph > 0.4) b.Set(wx + 1, wy, 0xFFF27A);
            }
            else
            {
                // puff after fading
                foreach (var (dx, dy) in new[] { (-2, -1), (2, -1), (0, -3), (-1, -2), (1, -2) })
                    b.Set(wx + dx, tunnelTop + dy, 0xF2EC9C);
            }
        }

        // Hop schedules are in cycle time; the smaller cube also slides 9 columns between 3.6 and
        // 5.6 and looks the other way between 4.4 and 5.2.
        HoppingCube(16, (int)(b.Cols * 0.13), new[] { (0.4, 12.0), (3.0, 12.0), (3.75, 7.0), (6.6, 14.0) }, 8.4, null, null, 3.7, f);
        HoppingCube(9, (int)(b.Cols * 0.25), new[] { (1.1, 9.0), (2.4, 8.0), (6.9, 10.0) }, 7.3, (3.6, 5.6, 9),
            (4.4, 5.2), 2.9, f);

        // Motes rise from just above the ground at noise-chosen speeds, sway two columns, and hide
        // while sin(2t + i) is at or below -0.3, so they flicker out of step.
        for (var i = 0; i < 36; i++)
        {
            var speed = 0.015 + DotMath.Noise(i, 1, 31) * 0.03;
            var ph = Paint.Mod(t * speed + DotMath.Noise(i, 2, 31), 1);
            var sx = (int)(DotMath.Noise(i, 3, 31) * b.Cols) + (int)(Math.Sin(t * 0.7 + i) * 2);
            var sy = ground - 2 - (int)(ph * (ground - 4));
            if (Math.Sin(t * 2 + i) > -0.3) b.Set(sx, sy, i % 4 == 0 ? 0xF2E68Au : 0xB9A64Bu);
        }

        // The same props go to Idle and Draw, placing the player at 76% of the width on the row
        // above the ground.
        var props = new PlayerProps { Held = new HeldItem(SulfurBlock, swings: false) };
        Player.Draw(b, cast.Player, props,
            Player.Idle(t, props, 0), (int)(b.Cols * 0.76), ground - 1, t);
    }

    private static void HoppingCube(int n, int x, (double start, double alt)[] hops, double cycle,
        (double start, double end, int drop)? slide, (double a, double b)? lookAway,
        double blinkEvery, Frame f)
    {
        var ph = Paint.Mod(f.T, cycle);
        double alt = 0, lean = 0, drop = 0;
        // Each hop spends 0.62 time units on the parabola 4u(1-u)·a, peaking at a when u = 0.5,
        // then 0.3 units of landing lean falling from 0.22. Overlapping hops overwrite alt in list
        // order, while lean keeps the maximum.
        foreach (var (start, a) in hops)
        {
            var up = (ph - start) / 0.62;
            if (up is >= 0 and < 1) alt = 4 * up * (1 - up) * a;
            var down = (ph - start - 0.62) / 0.3;
            if (down is >= 0 and < 1) lean = Math.Max(lean, (1 - down) * 0.22);
        }
        // gone is measured over the first 40% of start..end and back over the last 40%, and drop =
        // amt·(gone − back); for (3.6, 5.6, 9) those spans are 3.6–4.4 and 4.8–5.6.
        if (slide is (var s, var e, var amt))
        {
            var gone = DotMath.Ramp(ph, s, s + (e - s) * 0.4);
            var back = DotMath.Ramp(ph, s + (e - s) * 0.6, e);
            drop = amt * (gone - back);
            if (ph > s && ph < e) lean = Math.Max(lean, 0.12);
        }
        // Resting cubes sway with a small lean up to 0.05, phase-offset by n so different sizes
        // don't move together.
        if (alt == 0 && lean == 0) lean = Math.Max(0, Math.Sin(f.T * 3.1 + n)) * 0.05;

        var look = lookAway is (var lookFrom, var lookTo) && ph >= lookFrom && ph <= lookTo ? -1 : 1;
        // Blinks for 0.14 time units out of every blinkEvery, offset by n.
        var blink = Paint.Mod(f.T + n, blinkEvery) < 0.14;
        var sprite = Cube(n, look, blink);
        // Lean squashes the sprite: it widens by corner, shortens by corner and shifts left by
        // corner/2 to stay centred. Example: n = 16, lean 0.22 gives corner 4, a 20-by-12 blit
        // starting 2 columns left.
        var corner = (int)Math.Round(n * lean);
        var bx = x + (int)Math.Round(drop);
        // The ground-row shadow narrows as the cube rises, width max(2, n − 2 − alt/3) centred
        // under it; n = 16 at alt 12 gives 10 pixels starting 3 in.
        for (var i = 0; i < Math.Max(2, n - 2 - (int)(alt / 3)); i++)
            f.B.Set(bx + (n - Math.Max(2, n - 2 - (int)(alt / 3))) / 2 + i, f.Ground, 0x5A1F1A);
        f.B.Blit(sprite, bx - corner / 2, f.Ground - 1 - (int)Math.Round(alt),
            n + corner, n - corner, false);
    }
}

public class Plains : IDotScene
{
    public string Id => "plains";
    public uint Background => 0x0B0D12;

    public void PaintStatic(DotBuffer b)
    {
        var ground = (int)(b.Rows * 0.6);

        // Sky in three flat bands, the top half, the next 30% and the last 20% above the ground,
        // with sparse slightly brightened noise pixels.
        for (var y = 0; y < ground; y++)
        {
            var t = (double)y / ground;
            var c = t < 0.5 ? 0x6E98ECu : t < 0.8 ? 0x86AAF2u : 0xA5C1F6u;
            for (var x = 0; x < b.Cols; x++)
                b.Set(x, y, DotMath.Noise(x, y, 1) < 0.04 ? DotMath.Shade(c, 1.06) : c);
        }

        // Distant hills.
        for (var i = 0; i < b.Cols; i++)
        {
            // Height is a slow sine worth up to 18 rows plus noise times 6 sampled per six-column
            // block (i / 6), filled up to the ground row.
            var h = (int)((Math.Sin(i * 0.03) * 0.5 + 0.5) * 18 + DotMath.Noise(i / 6, 0, 2) * 6);
            for (var y = ground - h; y < ground; y++)
                b.Set(i, y, DotMath.Pick(new uint[] { 0x5F8C4E, 0x547F45, 0x6A9757 }, i, y, 3));
        }

        for (var y = ground; y < b.Rows; y++)
        {
            // Shading falls linearly from 1 at the ground row toward 0.4; the loop only runs when
            // rows exist below the ground, so the divisor is non-zero. The top 3 rows use the
            // first palette, rows 3-5 only where noise < 0.4, then a second palette to 47 rows
            // down and a third below.
            var depth = Math.Max(0.4, 1 - (double)(y - ground) / (b.Rows - ground) * 0.6);
            for (var x = 0; x < b.Cols; x++)
            {
                uint c;
                if (y - ground < 3 || (y - ground < 6 && DotMath.Noise(x, y, 4) < 0.4))
                    c = DotMath.Pick(new uint[] { 0x5DA03F, 0x6DB34A, 0x4F8F35 }, x, y, 5);
                else if (y - ground < 48)
                    c = DotMath.Pick(new uint[] { 0x8A5A33, 0x6F4627, 0x9B6B3F, 0x7C4F2C }, x, y, 6);
                else
                    c = DotMath.Pick(new uint[] { 0x7F7F7F, 0x6E6E6E, 0x8C8C8C }, x, y, 7);
                b.Set(x, y, DotMath.Shade(c, depth));
            }
        }

        // At sunX a 4-wide column rises 40 rows from the ground, topped by a 40-by-32 noise-gapped
        // block spanning rows ground-64 to ground-33.
        var sunX = (int)(b.Cols * 0.22);
        b.Fill(sunX, ground - 40, 4, 40, 0x6B5133);
        for (var y = ground - 64; y < ground - 32; y++)
            for (var x = sunX - 18; x < sunX + 22; x++)
                if (DotMath.Noise(x, y, 8) > 0.12)
                    b.Set(x, y, DotMath.Pick(new uint[] { 0x3E7A2C, 0x4A8A34, 0x356A26 }, x, y, 9));
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = (int)(b.Rows * 0.6);
        // Five slabs drift left at 2 plus noise times 2 columns per time unit; x wraps over span =
        // Cols + w, running from Cols down to −w so each leaves fully before reappearing, with a
        // narrower 3-row slab on top and a dotted row beneath.
        for (var i = 0; i < 5; i++)
        {
            var w = 24 + (int)(DotMath.Noise(i, 0, 41) * 30);
            var y = 6 + (int)(DotMath.Noise(i, 1, 41) * ground * 0.35);
            var span = (double)b.Cols + w;
            var x = (int)(span - Paint.Mod(t * (2 + DotMath.Noise(i, 2, 41) * 2) + DotMath.Noise(i, 3, 41) * span, span)) - w;
            b.Fill(x, y, w, 4, 0xF4F7FF);
            b.Fill(x + 6, y - 3, Math.Max(4, w - 14), 3, 0xF4F7FF);
            for (var k = 0; k < w; k += 2) b.Set(x + k, y + 4, 0xD5E1FB);
        }
        Player.Draw(b, cast.Player, null, Player.Idle(t, new PlayerProps(), 0), (int)(b.Cols * 0.76), ground - 1, t);
    }
}
