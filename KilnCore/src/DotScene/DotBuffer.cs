namespace Kiln.Core.DotScene;

/// <summary>
/// A grid of dots, 0xRRGGBB each, 0 meaning empty. Reads outside the grid give 0 and writes
/// outside it are dropped, so scenes may draw partly off the edges.
/// </summary>
public class DotBuffer
{
    public int Cols { get; }
    public int Rows { get; }
    /// <summary>Row-major (y * Cols + x); callers copy and write it directly.</summary>
    public uint[] Px { get; }

    public DotBuffer(int cols, int rows)
    {
        Cols = cols;
        Rows = rows;
        Px = new uint[cols * rows];
    }

    public uint this[int x, int y]
    {
        get => x >= 0 && x < Cols && y >= 0 && y < Rows ? Px[y * Cols + x] : 0;
        set { if (x >= 0 && x < Cols && y >= 0 && y < Rows) Px[y * Cols + x] = value; }
    }

    public void Set(int x, int y, uint c) => this[x, y] = c;

    /// <summary>w columns by h rows from the top-left corner (x, y).</summary>
    public void Fill(int x, int y, int w, int h, uint c)
    {
        for (int yy = Math.Max(0, y); yy < Math.Min(Rows, y + h); yy++)
            for (int xx = Math.Max(0, x); xx < Math.Min(Cols, x + w); xx++)
                Px[yy * Cols + xx] = c;
    }

    /// <summary>
    /// Draws s with its left column at x and its bottom row at y, so figures stand on the row
    /// they are given. scaleX and scaleY, a width and height in dots, stretch it nearest-neighbour;
    /// flipX mirrors it. Transparent (0) pixels leave the dots below.
    /// </summary>
    public void Blit(Sprite s, int x, int y, int? scaleX = null, int? scaleY = null, bool flipX = false)
    {
        int dw = scaleX ?? s.Width, dh = scaleY ?? s.Height;
        for (int dy = 0; dy < dh; dy++)
            for (int dx = 0; dx < dw; dx++)
            {
                int sx = (flipX ? dw - 1 - dx : dx) * s.Width / dw, sy = dy * s.Height / dh;
                uint p = s.Px[sy * s.Width + sx];
                if (p != 0) this[x + dx, y - dh + 1 + dy] = p;
            }
    }

    /// <summary>
    /// Draws s turned by angle (radians) about pivot, given in sprite pixels, which lands on
    /// (x, y). The sprite's down direction (0, 1) turns to (−sin a, cos a), the way a limb
    /// hanging from its pivot swings.
    /// </summary>
    public void BlitRotated(Sprite s, double x, double y, (double X, double Y) pivot, double angle)
    {
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        // The bounding box of the turned sprite, from its four corners.
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        foreach (var (u, v) in new[] { (0.0, 0.0), (s.Width, 0.0), (0.0, s.Height), (s.Width, s.Height) })
        {
            double px = x + (u - pivot.X) * cos - (v - pivot.Y) * sin, py = y + (u - pivot.X) * sin + (v - pivot.Y) * cos;
            minX = Math.Min(minX, px); maxX = Math.Max(maxX, px); minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
        }
        // Each destination dot takes the sprite pixel under its centre, turned back.
        for (int yy = (int)Math.Floor(minY); yy < (int)Math.Ceiling(maxY); yy++)
            for (int xx = (int)Math.Floor(minX); xx < (int)Math.Ceiling(maxX); xx++)
            {
                double rx = xx + 0.5 - x, ry = yy + 0.5 - y;
                int sx = (int)Math.Floor(pivot.X + rx * cos + ry * sin), sy = (int)Math.Floor(pivot.Y - rx * sin + ry * cos);
                if (sx < 0 || sx >= s.Width || sy < 0 || sy >= s.Height) continue;
                uint p = s.Px[sy * s.Width + sx];
                if (p != 0) this[xx, yy] = p;
            }
    }
}
