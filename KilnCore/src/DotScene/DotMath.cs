namespace Kiln.Core.DotScene;

/// <summary>Deterministic noise, palettes and ramps: the same frame always paints the same dots.</summary>
public static class DotMath
{
    // A 4×4 Bayer matrix: thresholds spread evenly, so a fraction p lights about p of the dots.
    private static readonly int[] Bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    private static uint Hash(int x, int y, int seed)
    {
        uint h = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u ^ (uint)seed * 0xCB1AB31Fu;
        h ^= h >> 16; h *= 0x7FEB352Du;
        h ^= h >> 15; h *= 0x846CA68Bu;
        return h ^ h >> 16;
    }

    /// <summary>A hash of (x, y, seed) spread uniformly over [0, 1]; neighbours are unrelated.</summary>
    public static double Noise(int x, int y, int seed) => Hash(x, y, seed) / (double)uint.MaxValue;

    public static uint Pick(uint[] palette, int x, int y, int seed = 0) => palette[Hash(x, y, seed) % (uint)palette.Length];

    /// <summary>R, G and B times k, each clamped at 255; the top byte is dropped.</summary>
    public static uint Shade(uint c, double k)
    {
        uint Ch(int shift) => (uint)Math.Min(255, (int)((c >> shift & 255) * k)) << shift;
        return Ch(16) | Ch(8) | Ch(0);
    }

    /// <summary>Ordered dither: true at about a fraction p of positions, never at p ≤ 0, always at p ≥ 1.</summary>
    public static bool Dither(int x, int y, double p) => (Bayer[(y & 3) * 4 + (x & 3)] + 0.5) / 16 < p;

    /// <summary>ramp[0] at v = 0 up to the last entry at v = 1, dithered between neighbours.</summary>
    public static uint DitherRamp(uint[] ramp, double v, int x, int y)
    {
        double pos = Math.Clamp(v, 0, 1) * (ramp.Length - 1);
        int i = (int)pos;
        return i + 1 < ramp.Length && Dither(x, y, pos - i) ? ramp[i + 1] : ramp[i];
    }

    /// <summary>0 up to a, 1 from b, linear between.</summary>
    public static double Ramp(double v, double a, double b) => Math.Clamp((v - a) / (b - a), 0, 1);

    /// <summary>Smoothstep over [0, 1]: starts and stops at rest, so loops wrap without a jump.</summary>
    public static double Ease(double u) => u * u * (3 - 2 * u);
}
