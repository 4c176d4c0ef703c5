using static Kiln.Core.DotScene.DotMath;

namespace Kiln.Core.DotScene;

/// <summary>The scenery pieces many scenes share: sky, ground layers, clouds, particles, fire, blocks.</summary>
public static class Paint
{
    /// <summary>
    /// C# % keeps the dividend's sign. This form wraps negatives instead: Mod(-1, 15) = 14.
    /// </summary>
    public static double Mod(double a, double b) => (a % b + b) % b;

    /// <summary>
    /// Equal flat bands over rows [0, ground), the first at the top, flecked with a few lighter
    /// dots. A colour given several times makes its band that many shares tall.
    /// </summary>
    public static void Sky(DotBuffer b, int ground, params uint[] bands)
    {
        for (var y = 0; y < ground; y++)
        {
            var c = bands[y * bands.Length / ground];
            for (var x = 0; x < b.Cols; x++)
                b.Set(x, y, Noise(x, y, 1) < 0.04 ? Shade(c, 1.06) : c);
        }
    }

    /// <summary>
    /// Rows [ground, Rows): topRows of top (its lower edge frayed over three more rows), midRows
    /// of mid, then deep, darkening with depth to 40% at the bottom edge.
    /// </summary>
    public static void Strata(DotBuffer b, int ground, uint[] top, int topRows, uint[] mid, int midRows, uint[] deep, int salt)
    {
        for (var y = ground; y < b.Rows; y++)
        {
            var depth = Math.Max(0.4, 1 - (double)(y - ground) / (b.Rows - ground) * 0.6);
            for (var x = 0; x < b.Cols; x++)
            {
                uint c;
                if (y - ground < topRows || (y - ground < topRows + 3 && Noise(x, y, salt) < 0.4))
                    c = Pick(top, x, y, salt + 1);
                else if (y - ground < topRows + midRows)
                    c = Pick(mid, x, y, salt + 2);
                else
                    c = Pick(deep, x, y, salt + 3);
                b.Set(x, y, Shade(c, depth));
            }
        }
    }

    /// <summary>
    /// count clouds drifting right to left, their tops between row 6 and 6 + band, each with a
    /// dotted underside.
    /// </summary>
    public static void Clouds(DotBuffer b, double t, double band, int count, uint body, uint underside, int salt)
    {
        for (var i = 0; i < count; i++)
        {
            var w = 24 + (int)(Noise(i, 0, salt) * 30);
            var y = 6 + (int)(Noise(i, 1, salt) * band);
            var span = (double)b.Cols + w;
            // The cloud moves right to left across a span of screen width plus cloud width, so it
            // fully leaves the screen before it wraps; the noise offset spreads the clouds out.
            var x = (int)(span - Mod(t * (2 + Noise(i, 2, salt) * 2) + Noise(i, 3, salt) * span, span)) - w;
            b.Fill(x, y, w, 4, body);
            b.Fill(x + 6, y - 3, Math.Max(4, w - 14), 3, body);
            for (var k = 0; k < w; k += 2) b.Set(x + k, y + 4, underside);
        }
    }

    /// <summary>
    /// Particles falling through rows [top, bottom) in count streams; density is the share of a
    /// stream's rows that hold a particle at any moment.
    /// </summary>
    public static void Falling(DotBuffer b, double t, int count, uint[] colors, int top, int bottom, double density, int salt) =>
        Stream(b, t, count, colors, top, bottom, density, salt, 1);

    /// <summary>The same as <see cref="Falling"/>, going up.</summary>
    public static void Rising(DotBuffer b, double t, int count, uint[] colors, int top, int bottom, double density, int salt) =>
        Stream(b, t, count, colors, top, bottom, density, salt, -1);

    private static void Stream(DotBuffer b, double t, int count, uint[] colors, int top, int bottom, double density, int salt, int dir)
    {
        for (var i = 0; i < count; i++)
        {
            var x0 = (int)(Noise(i, 0, salt) * b.Cols);
            var speed = 3 + Noise(i, 1, salt) * 5; // rows per second
            for (var y = top; y < bottom; y++)
            {
                // k numbers the particles along the stream; the stream scrolls by t·speed rows.
                var k = (int)Math.Floor(y - dir * t * speed);
                if (Noise(i, k, salt + 1) >= density) continue;
                // A gentle sideways sway as each particle travels.
                var sway = (int)Math.Round(Math.Sin(y * 0.2 + i) * 1.5);
                b.Set(x0 + sway, y, Pick(colors, i, k, salt + 2));
            }
        }
    }

    /// <summary>
    /// A flickering fire, w wide, its bottom row at y and its tips up to h rows above; palette
    /// holds four tones, dark to bright (orange fire by default).
    /// </summary>
    public static void Flame(DotBuffer b, int x, int y, int w, int h, double t, uint[]? palette = null)
    {
        palette ??= new uint[] { 0xFF5A1F, 0xFF9A2E, 0xFFD54A, 0xFFF6B0 };
        var tick = (int)(t * 8);
        for (var xx = 0; xx < w; xx++)
        {
            // Columns are tallest and hottest at the middle; each flickers on its own.
            var centre = 1 - Math.Abs(2 * (xx + 0.5) / w - 1);
            var height = h * (0.35 + 0.65 * centre) * (0.7 + 0.3 * Noise(xx, tick, 5));
            for (var r = 0; r < height; r++)
                b.Set(x + xx, y - r, DitherRamp(palette, (1 - r / height) * (0.4 + 0.6 * centre), x + xx, y - r + tick));
        }
    }

    /// <summary>A size × size block with its top-left at (x, y): lit top and left edges, shaded bottom and right, a faint grain.</summary>
    public static void Block(DotBuffer b, int x, int y, uint color, int size, int salt)
    {
        for (var yy = 0; yy < size; yy++)
            for (var xx = 0; xx < size; xx++)
            {
                var k = xx == size - 1 || yy == size - 1 ? 0.8 : xx == 0 || yy == 0 ? 1.12 : 0.95 + Noise(xx, yy, salt) * 0.08;
                b.Set(x + xx, y + yy, Shade(color, k));
            }
    }
}
