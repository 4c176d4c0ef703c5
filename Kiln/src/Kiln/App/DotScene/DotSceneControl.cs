using System.Runtime.InteropServices.WindowsRuntime;
using Kiln.Core.DotScene;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using WinRT;
using WinRT.Interop;

namespace Kiln.App.DotScene;

/// <summary>Hosts an <see cref="IDotScene"/>: renders its still ONCE per size,
/// then only the animated sheet + cast each frame, ticking at 30 fps,
/// blitted nearest-neighbour onto a WriteableBitmap.</summary>
public sealed class DotSceneControl : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };   // fills the control, aspect preserved
    private WriteableBitmap? _bitmap;
    private DotBuffer? _staticCache;
    private string _cacheKey = "";
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(1000.0 / 30.0) };
    private IDotScene? _scene;
    private SceneCast _cast = new();
    public event Action<double>? CaptionLuminanceChanged;
    private double _nextCaptionSample;
    private readonly DateTime _start = DateTime.UtcNow;

    /// <summary>
    /// Clearing the key forces the still to be repainted for the new scene on the next frame.
    /// </summary>
    public IDotScene? Scene { get => _scene; set { _scene = value; _cacheKey = ""; } }
    public SceneCast Cast { get => _cast; set => _cast = value ?? new SceneCast(); }

    public DotSceneControl()
    {
        Content = _image;
        SizeChanged += (_, _) => _cacheKey = "";
        _timer.Tick += OnFrame;
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }

    private void OnFrame(object? sender, object e)
    {
        if (_scene is null || ActualWidth < 10 || ActualHeight < 10) return;
        var dpi = XamlRoot.RasterizationScale;
        // Cells are at least 3.4 DIPs, growing to 1/250 of the width on wide controls so the dot
        // count stays bounded.
        var cell = Math.Max(3.4, ActualWidth / 250);
        // Cell size in physical pixels, rounded up and at least 1 so the bitmap is never
        // zero-sized.
        int s = Math.Max(1, (int)Math.Ceiling(cell * dpi));
        int cols = (int)Math.Ceiling(ActualWidth * dpi / s), rows = (int)Math.Ceiling(ActualHeight * dpi / s);
        if (cols <= 0 || rows <= 0) return;

        // 1. the ONE still — once per size, on top of the picture's backdrop
        var key = $"{_scene.Id}-{cols}x{rows}-{s}";
        if (key != _cacheKey || _staticCache is null)
        {
            var buf = new DotBuffer(cols, rows);
            _scene.PaintStatic(buf);
            _staticCache = buf; _cacheKey = key;
            // A new bitmap only when the key changes; the per-frame write below relies on it
            // matching cols*s by rows*s.
            _bitmap = new WriteableBitmap(cols * s, rows * s);     // physical pixels, crisp
            _image.Source = _bitmap;
        }

        double t = (DateTime.UtcNow - _start).TotalSeconds;

        // 2. the ONLY per-frame dot-scene work: animated sheet, cast, stars
        var anim = new DotBuffer(cols, rows);
        _scene.PaintDynamic(anim, t, _cast);
        for (int k = 0; k < 14; k++)
        {
            // A star shows only while its sine is above 0.93, a short flash, each of 14 out of
            // phase by 1.7 rad.
            if (Math.Sin(t * 3 + k * 1.7) <= 0.93) continue;
            int sx = (int)(DotMath.Noise(k, (int)(t / 2), 71) * cols);
            int sy = (int)(DotMath.Noise(k, (int)(t / 2), 72) * rows * 0.6);
            anim.Set(sx, sy, 0xFFFFFFu);
        }

        // 3. composite, then glitch-shift bands of the composed frame
        var comp = new DotBuffer(cols, rows);
        Array.Copy(_staticCache.Px, comp.Px, comp.Px.Length);       // still = backdrop + houses/walls
        // Zero marks a transparent dot in the animated sheet, so pure-black animated dots never
        // cover the still.
        for (int i = 0; i < anim.Px.Length; i++) if (anim.Px[i] != 0) comp.Px[i] = anim.Px[i];

        var bands = Glitch.Bands(t, rows);
        byte[] pixels = DotRenderer.Render(comp, s, _scene.Background);
        int W = cols * s; // physical width
        if (bands.Count > 0)
        {
            int stride = W * 4;
            foreach (var band in bands)
            {
                // The magic has TWO edges: where a band ARRIVES (spirit cyan)
                // and where it LEAVES (ash magenta). Tints only.
                void Tint(int edgeX, byte red, byte green, byte blue)      { if (edgeX < 0 || edgeX >= W) return; for (int dy = band.Y * s; dy < (band.Y + band.H) * s && dy < rows * s; dy++) { int i = dy * stride + edgeX * 4; pixels[i] = (byte)Math.Min(255, pixels[i] + blue); pixels[i+1] = (byte)Math.Min(255, pixels[i+1] + green); pixels[i+2] = (byte)Math.Min(255, pixels[i+2] + red); } }
                // Shifts read from a copy so a band does not sample pixels it has already moved.
                var src = (byte[])pixels.Clone();
                // band.Y and band.H count dots, like Dx, so they are scaled by s to pixel rows.
                for (int y = band.Y * s; y < (band.Y + band.H) * s && y < rows * s; y++)
                {
                    for (int x = 0; x < W; x++)
                    {
                        // Dx is in cells, so it is scaled by s; sources off either edge become
                        // near-black 8.
                        int sx = x + band.Dx * s;
                        int o = y * stride + x * 4;
                        if (sx >= 0 && sx < W) { int si = y * stride + sx * 4; pixels[o] = src[si]; pixels[o+1] = src[si+1]; pixels[o+2] = src[si+2]; }
                        else                   { pixels[o] = pixels[o+1] = pixels[o+2] = 8; }
                    }
                }
                Tint((band.Dx + 2) * s, 0, 230, 255);   // arriving: spirit cyan
                Tint((band.Dx - 2) * s, 255, 26, 204);  // leaving:  ash magenta
            }
        }

        var stream = _bitmap.PixelBuffer.AsStream();
        try
        {
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(pixels, 0, pixels.Length);
            _bitmap.Invalidate();

            // Sampled from the frame just written, so the caption target
            // follows the final pixels instead of an outdated frame.
            if (t >= _nextCaptionSample)
            {
                _nextCaptionSample = t + 0.25;
                double Linear(byte value) { double c = value / 255.0; return c <= .04045 ? c / 12.92 : Math.Pow((c + .055) / 1.055, 2.4); }
                // Falls back to 138 DIPs of caption buttons when no main window title bar is
                // known.
                int controls = MainWindow.Current?.AppWindow.TitleBar.RightInset ?? (int)(138 * dpi);
                int zoneWidth = Math.Min(W, Math.Max(1, controls)), zoneHeight = Math.Min(rows * s, Math.Max(1, (int)(32 * dpi)));
                double luminance = 0; int count = 0;
                // Every fourth pixel in both directions keeps the sample cheap.
                for (int y = 0; y < zoneHeight; y += 4)
                    for (int x = W - zoneWidth; x < W; x += 4)
                    {
                        int o = (y * W + x) * 4;
                        // Rec. 709 relative luminance of sRGB values after linearising; bytes are
                        // BGRA, hence o+2 for red.
                        luminance += 0.2126 * Linear(pixels[o+2]) + 0.7152 * Linear(pixels[o+1]) + 0.0722 * Linear(pixels[o]);
                        count++;
                    }
                if (count > 0) CaptionLuminanceChanged?.Invoke(luminance / count);
            }
        }
        finally { stream?.Dispose(); }
    }
}
