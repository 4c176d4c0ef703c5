/*
 * Draws an isometric cube icon for a block kind string. IsoGeometry computes the cube's seven
 * corner points inside a box. BlockIconControl uses those points in one of two ways: it rasterises
 * three texture faces into a BGRA bitmap, or, when the shared source has no textures for the kind,
 * it stacks hand-drawn polygons coloured from a per-kind palette. Any change of Kind, of size or
 * of the shared texture source clears the grid and rebuilds it from scratch. RenderIconPixels
 * produces the same picture as a straight-alpha byte buffer without a control, and antialiases the
 * drawn fallback by 2x2 sampling.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Kiln.App.DotScene;

/// <summary>
/// Corner points of one iso cube, centred in a box of the given pixel width
/// and height.
/// </summary>
public struct IsoGeometry
{
    public Point Top, Left, Right, Center, LeftBottom, RightBottom, Bottom;

    /// <summary>
    /// The cube is sized so that its full height, 1.1124 times its width, fits in the box, then
    /// shrunk by 4% as a margin. For a 44x44 box: cubeSize = min(44, 39.55) * 0.96 = 37.97 and
    /// vertical = 42.24, so x0 = 3.02 and y0 = 0.88.
    /// </summary>
    public IsoGeometry(double width, double height)
    {
        double cubeSize = Math.Min(width, height / 1.1124) * 0.96;
        double vertical = cubeSize * 1.1124;
        double x0 = (width - cubeSize) / 2;
        double y0 = (height - vertical) / 2;
        Top = new Point(x0 + cubeSize / 2, y0);
        Left = new Point(x0, y0 + cubeSize / 4);
        Right = new Point(x0 + cubeSize, y0 + cubeSize / 4);
        Center = new Point(x0 + cubeSize / 2, y0 + cubeSize / 2);
        // The three bottom corners sit 0.6124 cube widths below Left, Right and Center. This puts
        // Bottom at y0 + 1.1124 * cubeSize, which is exactly the vertical extent centred above.
        LeftBottom = new Point(Left.X, Left.Y + cubeSize * 0.6124);
        RightBottom = new Point(Right.X, Right.Y + cubeSize * 0.6124);
        Bottom = new Point(Center.X, Center.Y + cubeSize * 0.6124);
    }
}

/// <summary>
/// Draws a block kind as an isometric cube: from its textures when they are
/// available, otherwise from hand-drawn palette faces.
/// </summary>
public sealed class BlockIconControl : UserControl
{
    static readonly Dictionary<string, byte[]> TextureCache = new();

    public BlockIconControl()
    {
        // Every visual lives in _grid, so Rebuild only has to clear and refill its children.
        Content = _grid;
        SizeChanged += (_, _) => Rebuild();
        // The texture source is shared, so listen only while loaded.
        Loaded += (_, _) =>
        {
            BlockTextures.Shared.Changed += TexturesChanged;
            Rebuild();
        };
        Unloaded += (_, _) => BlockTextures.Shared.Changed -= TexturesChanged;
    }

    /// <summary>
    /// Texture changes are posted to this control's dispatcher queue instead of running Rebuild
    /// inline, because the grid's children may only be touched on its UI thread.
    /// </summary>
    void TexturesChanged() => DispatcherQueue.TryEnqueue(Rebuild);

    readonly Grid _grid = new();
    string _kind = "";

    public string Kind
    {
        get => _kind;
        set
        {
            // Every assignment rebuilds, even when the value is unchanged.
            _kind = value;
            Rebuild();
        }
    }

    /// <summary>
    /// Kind is assigned before Width and Height in the initializer, so its Rebuild normally finds
    /// ActualWidth below 4 and draws nothing. The SizeChanged handler draws the icon once layout
    /// gives the control a size.
    /// </summary>
    public static BlockIconControl For(string kind, double size = 44) =>
        new() { Kind = kind, Width = size, Height = size };

    void Rebuild()
    {
        // Clearing first means an empty kind, or a control narrower than 4 pixels, shows nothing
        // rather than a stale icon.
        _grid.Children.Clear();
        if (ActualWidth < 4 || string.IsNullOrEmpty(_kind))
            return;
        // Textured faces when available; the drawn cube below is the fallback.
        var faces = BlockTextures.Shared.GetTexture(_kind);
        if (faces is not null && TryRenderTextured(faces))
            return;
        Drawn();
    }

    /// <summary>
    /// Textured branch: renders the three faces into a bitmap, premultiplies
    /// the colour channels by alpha and shows the result as one Image.
    /// </summary>
    bool TryRenderTextured(BlockTextures.Faces faces)
    {
        // The bitmap is square, sized to the smaller of the control's two sides and never under 8
        // pixels; Stretch.Uniform keeps it square on screen.
        int side = (int)Math.Max(8, Math.Min(ActualWidth, ActualHeight));
        if (side < 8)
            return false;
        var bitmap = new WriteableBitmap(side, side);
        var pixels = RenderTexture(faces, side);
        // The bitmap's pixel buffer is read as premultiplied BGRA, while RenderTexture yields
        // straight alpha, so each colour byte is scaled by alpha: 200 with alpha 128 becomes 200 *
        // 128 / 255 = 100. The product fits in an int before the division.
        for (int p = 0; p < pixels.Length; p += 4)
            for (int c = 0; c < 3; c++)
                pixels[p + c] = (byte)(pixels[p + c] * pixels[p + 3] / 255);
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(pixels);
        // Without Invalidate, the bitmap keeps showing its previous contents after the buffer
        // write.
        bitmap.Invalidate();
        _grid.Children.Add(new Image
        {
            Source = bitmap,
            Width = side,
            Height = side,
            Stretch = Stretch.Uniform,
        });
        return true;
    }

    /// <summary>
    /// The output is size * size pixels of 4 bytes each, in blue, green, red, alpha order with
    /// straight alpha. Pixels no face covers stay transparent.
    /// </summary>
    static byte[] RenderTexture(BlockTextures.Faces faces, int size)
    {
        var pixels = new byte[size * size * 4];
        var geo = new IsoGeometry(size, size);

        // Maps one texture onto the parallelogram spanned by a->b and a->d,
        // nearest-neighbour, darkening the colour channels by `shade`.
        void Face(
            byte[] src, int sw, int sh,
            Point a, Point b, Point d, double shade)
        {
            // The edges e1 = b - a and e2 = d - a span the face; det is zero when they are
            // parallel.
            double e1x = b.X - a.X, e1y = b.Y - a.Y, e2x = d.X - a.X, e2y = d.Y - a.Y;
            double det = e1x * e2y - e1y * e2x;
            if (Math.Abs(det) < 1e-9) return; // degenerate quad
            // Bounding box of the face, clamped to the raster.
            int x0 = (int)Math.Floor(Math.Max(0, Math.Min(Math.Min(a.X, b.X), Math.Min(d.X, geo.Right.X))));
            int x1 = (int)Math.Ceiling(Math.Min(size - 1, Math.Max(Math.Max(a.X, b.X), Math.Max(d.X, geo.Right.X))));
            int y0 = (int)Math.Floor(Math.Max(0, Math.Min(Math.Min(a.Y, b.Y), d.Y)));
            int y1 = (int)Math.Ceiling(Math.Min(size - 1, Math.Max(Math.Max(a.Y, b.Y), Math.Max(a.Y + e2y, d.Y + e2y))));
            for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                double dx = px - a.X, dy = py - a.Y;
                // Solving a + u * e1 + v * e2 = (px, py) by Cramer's rule gives the texture
                // coordinates: the pixel at b gives u = 1, v = 0, and the pixel at d gives u = 0,
                // v = 1.
                double u = (dx * e2y - dy * e2x) / det;
                double v = (dy * e1x - dx * e1y) / det;
                if (u < 0 || u > 1 || v < 0 || v > 1) continue;
                // At u = 1 the product equals sw, so the index is clamped to the last column; rows
                // are clamped the same way.
                int sx = Math.Min(sw - 1, (int)(u * sw));
                int sy = Math.Min(sh - 1, (int)(v * sh));
                // src must hold at least sw * sh * 4 bytes, in the same BGRA order.
                int s = (sy * sw + sx) * 4;
                byte blue = src[s], green = src[s + 1], red = src[s + 2];
                // A shade of 0.2 keeps 80% of each colour channel, so red 200 becomes 160; alpha
                // is copied unchanged.
                if (shade > 0)
                {
                    blue = (byte)(blue * (1 - shade));
                    green = (byte)(green * (1 - shade));
                    red = (byte)(red * (1 - shade));
                }
                // Pixels are overwritten, not blended, so where faces overlap the later face wins,
                // texel alpha included.
                int o = (py * size + px) * 4;
                pixels[o] = blue; pixels[o + 1] = green; pixels[o + 2] = red; pixels[o + 3] = src[s + 3];
            }
        }

        // Each call passes one corner and its two neighbours; the fourth corner follows as b + d -
        // a, e.g. Top + Center - Left equals Right. The right face is drawn last and is the
        // darkest.
        Face(faces.Top, faces.TopW, faces.TopH, geo.Left, geo.Top, geo.Center, 0);
        Face(faces.Left, faces.LeftW, faces.LeftH, geo.Left, geo.Center, geo.LeftBottom, .2);
        Face(faces.Right, faces.RightW, faces.RightH, geo.Center, geo.Right, geo.Bottom, .4);
        return pixels;
    }

    // Hand-drawn fallback: one polygon per face.
    void Drawn()
    {
        // Grid children stack in order, so later faces paint over earlier ones.
        foreach (var face in DrawnFaces(_kind, ActualWidth, ActualHeight))
        {
            var shape = new Polygon
            {
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(
                    face.Alpha,
                    (byte)(face.Color >> 16), (byte)(face.Color >> 8), (byte)face.Color)),
            };
            foreach (var pt in face.Points)
                shape.Points.Add(pt);
            _grid.Children.Add(shape);
        }
    }

    /// <summary>
    /// Renders a kind into a size x size 4-byte-per-pixel buffer: the textured
    /// faces when available, otherwise the drawn faces in order, each
    /// composited source-over with 2x2 sample coverage.
    /// </summary>
    internal static byte[] RenderIconPixels(string kind, int size)
    {
        // The textured path has no antialiasing step, and its result matches the on-screen bitmap
        // before premultiplication.
        if (BlockTextures.Shared.GetTexture(kind) is { } faces)
            return RenderTexture(faces, size);

        var pixels = new byte[size * size * 4];
        foreach (var face in DrawnFaces(kind, size, size))
        {
            for (int py = 0; py < size; py++)
            for (int px = 0; px < size; px++)
            {
                // Four samples sit at offsets 0.25 and 0.75 within the pixel; inside counts how
                // many of them fall in the face.
                int inside = 0;
                for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                {
                    double x = px + 0.25 + dx * 0.5, y = py + 0.25 + dy * 0.5;
                    bool hit = false;
                    var ptsArr = face.Points;
                    // This is even-odd ray casting: each edge that crosses the horizontal line to
                    // the right of the sample toggles hit. The Y comparisons differ only when the
                    // edge's two end Y values differ, so the division never divides by zero.
                    for (int i = 0, j = ptsArr.Length - 1; i < ptsArr.Length; j = i++)
                        if (ptsArr[i].Y > y != ptsArr[j].Y > y &&
                            x < (ptsArr[j].X - ptsArr[i].X) * (y - ptsArr[i].Y) / (ptsArr[j].Y - ptsArr[i].Y) + ptsArr[i].X)
                            hit = !hit;
                    if (hit) inside++;
                }
                if (inside == 0) continue;
                int o = (py * size + px) * 4;
                // Coverage scales the face alpha: an opaque face that covers 2 of 4 samples gives
                // sa = 0.5.
                double sa = face.Alpha / 255.0 * inside / 4.0;
                // This is source-over compositing in straight alpha. On an empty pixel da = 0, so
                // outA = 0.5; the colour comes out as the face colour unchanged, with alpha
                // round(127.5) = 128.
                double da = pixels[o + 3] / 255.0, outA = sa + da * (1 - sa);
                // Shifting by c * 8 takes blue, then green, then red from 0xRRGGBB, matching the
                // buffer's byte order.
                for (int c = 0; c < 3; c++)
                    pixels[o + c] = (byte)Math.Round(
                        ((face.Color >> (c * 8) & 0xff) * sa + pixels[o + c] * da * (1 - sa)) / outA);
                pixels[o + 3] = (byte)Math.Round(outA * 255);
            }
        }
        return pixels;
    }

    /// <summary>
    /// The per-kind shape list: the three cube faces, then the kind's extra
    /// details, in draw order.
    /// </summary>
    static List<FaceShape> DrawnFaces(string kind, double width, double height)
    {
        var geo = new IsoGeometry(width, height);
        // Point on the left face: u runs along its top edge, v down its side.
        Point OnLeft(double u, double v)
        {
            double topX = geo.Left.X + (geo.Center.X - geo.Left.X) * u;
            double topY = geo.Left.Y + (geo.Center.Y - geo.Left.Y) * u;
            return new Point(topX, topY + (geo.LeftBottom.Y + (geo.Bottom.Y - geo.LeftBottom.Y) * u - topY) * v);
        }
        var (topColor, leftColor, rightColor, shieldColor) = Palette(kind);

        // The top, left and right faces always come first, so every detail added after them is
        // drawn on top.
        var faces = new List<FaceShape>
        {
            new(topColor, 255, geo.Top, geo.Right, geo.Center, geo.Left),
            new(leftColor, 255, geo.Left, geo.Center, geo.Bottom, geo.LeftBottom),
            new(rightColor, 255, geo.Center, geo.Right, geo.RightBottom, geo.Bottom),
        };

        if (kind is "Grass")
        {
            // Grass gets a green strip, 12% of the box height, hanging from the top edges of both
            // side faces; the right strip uses alpha 204.
            double flap = height * 0.12;
            faces.Add(new FaceShape(0x5EA43A, 255, geo.Left, geo.Center, new Point(geo.Center.X, geo.Center.Y + flap), new Point(geo.Left.X, geo.Left.Y + flap)));
            faces.Add(new FaceShape(0x5EA43A, 204, geo.Center, geo.Right, new Point(geo.Right.X, geo.Right.Y + flap), new Point(geo.Center.X, geo.Center.Y + flap)));
        }
        if (shieldColor is not null)
        {
            // The shield is a diamond on the top face. North and south sit 32% of the
            // Top-to-Center distance in from each end. East and west sit 55.2% of the half width
            // out from Center, at Left.Y, which is the top face's middle height.
            var north = new Point(geo.Center.X, geo.Top.Y + (geo.Center.Y - geo.Top.Y) * 0.32);
            var east = new Point(geo.Center.X + (geo.Right.X - geo.Center.X) * 0.552, geo.Left.Y);
            var south = new Point(geo.Center.X, geo.Center.Y - (geo.Center.Y - geo.Top.Y) * 0.32);
            var west = new Point(geo.Center.X - (geo.Center.X - geo.Left.X) * 0.552, geo.Left.Y);
            faces.Add(new FaceShape(shieldColor.Value, 217, north, east, south, west));
        }
        if (kind is "Kiln")
        {
            // Dark opening on the left face with a lit slot inside it.
            faces.Add(new FaceShape(0x2A2A28, 255, OnLeft(0.25, 0.45), OnLeft(0.75, 0.45), OnLeft(0.75, 0.85), OnLeft(0.25, 0.85)));
            faces.Add(new FaceShape(0xF29A3A, 255, OnLeft(0.30, 0.62), OnLeft(0.70, 0.62), OnLeft(0.70, 0.80), OnLeft(0.30, 0.80)));
        }
        return faces;
    }

    /// <summary>
    /// Colours are 0xRRGGBB. Only four kinds have a shield colour, and any unlisted kind gets the
    /// blue default with no shield.
    /// </summary>
    static (uint TopColor, uint LeftColor, uint RightColor, uint? ShieldColor) Palette(string kind) => kind switch
    {
        "Grass" => (0x6DBB45, 0x8A5A33, 0x6F4627, null),
        "CommandBlock" => (0xC98A4B, 0xB07339, 0x8F5C2C, 0xE8E2C9),
        "CobbleStone" => (0x9A9A9A, 0x7D7D7D, 0x636363, null),
        "GoldBlock" => (0xF7D84A, 0xE0B52C, 0xC39318, null),
        "Anvil" => (0x5B5F66, 0x44474D, 0x33363B, 0x8D939C),
        "Fabric" => (0xDCD3B8, 0xBFB391, 0xA39674, 0x38342A),
        "NeoForge" => (0xF08A3C, 0xD36D22, 0xAE5615, 0xFFE2C4),
        "Quilt" => (0xB58EE8, 0x9068CC, 0x7350AD, null),
        "GrassPath" => (0xA98B4F, 0x8A5A33, 0x6F4627, null),
        "RedstoneBlock" => (0xD8341F, 0xB02412, 0x8D1A0C, null),
        "Kiln" => (0xA3A39E, 0x7E7E79, 0x62625E, null),
        _ => (0x6AA7F7, 0x3F86EE, 0x1D6AE0, null),
    };

    /// <summary>
    /// Points are listed in order around the polygon; both the Polygon fill and the ray-casting
    /// test treat them as a closed loop.
    /// </summary>
    sealed record FaceShape(uint Color, byte Alpha, params Point[] Points);
}
