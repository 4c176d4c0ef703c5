/*
 * The constructor hooks size and theme changes to Draw. Draw allocates a fresh BGRA buffer at the
 * control's current rounded-up pixel size, paints single-pixel dots into it and swaps the result
 * in as the Image source. The control and the Image both ignore hit testing.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace Kiln.App;

/// <summary>
/// Draws a faint grid of dots as a bitmap, redrawn whenever the size or the theme changes.
/// </summary>
public sealed class DotGridControl : UserControl
{
    private readonly Image _image = new()
    {
        Stretch = Stretch.Fill,
        Opacity = 0.09,
        IsHitTestVisible = false,        // the content beneath still owns clicks, hover and scrolling
    };

    public DotGridControl()
    {
        IsHitTestVisible = false;
        Content = _image;
        SizeChanged += (_, _) => Draw();
        ActualThemeChanged += (_, _) => Draw();
    }

    private void Draw()
    {
        int width = (int)Math.Ceiling(ActualWidth), height = (int)Math.Ceiling(ActualHeight);
        // The size is zero before the first layout or while collapsed, and then there is nothing
        // to draw.
        if (width < 1 || height < 1) return;
        var pixels = new byte[width * height * 4];
        byte tone = ActualTheme == ElementTheme.Dark ? (byte)0xEC : (byte)0x1E;
        // Dots fall every 6 pixels starting at 3, so a 20-wide row gets dots at x 3, 9 and 15.
        // Bytes left at zero have zero alpha, so everything between the dots is transparent.
        for (int y = 3; y < height; y += 6)
            for (int x = 3; x < width; x += 6)
            {
                // Each pixel takes four bytes in row-major order; at width 20, pixel (3, 3) starts
                // at byte 252.
                int i = (y * width + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = tone;
                pixels[i + 3] = 0xFF;
            }
        var bitmap = new WriteableBitmap(width, height);
        using (Stream stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels);
        bitmap.Invalidate();
        _image.Source = bitmap;
    }
}
