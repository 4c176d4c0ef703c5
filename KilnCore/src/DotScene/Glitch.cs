namespace Kiln.Core.DotScene;

/// <summary>A brief sideways tear across a few rows of the picture, now and then.</summary>
public static class Glitch
{
    public readonly record struct Band(int Y, int H, int Dx);

    /// <summary>
    /// Empty most of the time; for a quarter second every 9 seconds, one to three bands of 1 to 4
    /// rows shifted 2 to 8 dots either way, changing 20 times a second.
    /// </summary>
    public static List<Band> Bands(double t, int rows)
    {
        var bands = new List<Band>();
        if (Paint.Mod(t, 9) >= 0.25) return bands;
        int tick = (int)Math.Floor(t * 20);
        for (int i = 0; i < 1 + (int)(DotMath.Noise(tick, 0, 61) * 3); i++)
        {
            int dx = 2 + (int)(DotMath.Noise(tick, i, 62) * 7);
            bands.Add(new Band((int)(DotMath.Noise(tick, i, 63) * rows), 1 + (int)(DotMath.Noise(tick, i, 64) * 4),
                               DotMath.Noise(tick, i, 65) < 0.5 ? -dx : dx));
        }
        return bands;
    }
}
