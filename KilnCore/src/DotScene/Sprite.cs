namespace Kiln.Core.DotScene;

/// <summary>
/// A small picture, row-major. 0 is transparent; every painted pixel carries 0xFF in the top
/// byte, so black (0xFF000000) still counts as painted.
/// </summary>
public class Sprite
{
    private const uint Opaque = 0xFF000000;

    public int Width { get; }
    public int Height { get; }
    public uint[] Px { get; }

    /// <summary>One string per row; characters missing from the palette (".") stay transparent.</summary>
    public Sprite(string[] rows, Dictionary<char, uint> palette)
        : this(rows[0].Length, rows.Length, (x, y) => palette.TryGetValue(rows[y][x], out var c) ? c : null) { }

    /// <summary>paint is asked once per pixel, here; null leaves the pixel transparent.</summary>
    public Sprite(int width, int height, Func<int, int, uint?> paint)
    {
        Width = width;
        Height = height;
        Px = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (paint(x, y) is uint c) Px[y * width + x] = Opaque | c;
    }

    /// <summary>A copy where f's non-null results replace the pixels, e.g. armour over a skin.</summary>
    public Sprite Painted(Func<int, int, uint?> f) => new(Width, Height, (x, y) => f(x, y) ?? (Px[y * Width + x] is var p and not 0 ? p : null));
}
