namespace Kiln.Core.DotScene;

/// <summary>Turns dots into pixels for a bitmap.</summary>
public static class DotRenderer
{
    /// <summary>
    /// BGRA bytes, opaque, of (Cols·cellPx) × (Rows·cellPx) pixels, each dot a cellPx square;
    /// empty (0) dots show the background. The top byte some writers set is dropped only after
    /// that test, so black written as 0xFF000000 stays black.
    /// </summary>
    public static byte[] Render(DotBuffer b, int cellPx, uint background)
    {
        int w = b.Cols * cellPx;
        var px = new byte[w * b.Rows * cellPx * 4];
        for (int y = 0; y < b.Rows * cellPx; y++)
            for (int x = 0; x < w; x++)
            {
                uint d = b.Px[y / cellPx * b.Cols + x / cellPx];
                uint c = d == 0 ? background : d & 0xFFFFFF;
                int o = (y * w + x) * 4;
                px[o] = (byte)c; px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)(c >> 16); px[o + 3] = 255;
            }
        return px;
    }
}
