using System.Runtime.InteropServices.WindowsRuntime;
using Kiln.Core;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace Kiln.App.Pages;

/// <summary>
/// The flat front view of a skin: 16 × 32 skin pixels (head, arms, body, legs), each drawn as a
/// scale × scale block so the pixels stay sharp.
/// </summary>
internal static class SkinPreview
{
    internal static async Task<ImageSource> Front(byte[] skinPng, bool slim, int scale)
    {
        bool legacy = Skins.Validate(skinPng);
        using var stream = new MemoryStream(skinPng);
        var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
        var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        byte[] skin = data.DetachPixelData(), front = new byte[16 * 32 * 4];

        // Base faces are drawn opaque, as the game draws them; overlay faces are blended over them
        // by their alpha. Flipped faces stand in for the left limbs a 64×32 skin doesn't have.
        void Face(int sx, int sy, int w, int h, int dx, int dy, bool overlay = false, bool flip = false)
        {
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    int s = ((sy + y) * 64 + sx + (flip ? w - 1 - x : x)) * 4, d = ((dy + y) * 16 + dx + x) * 4, a = overlay ? skin[s + 3] : 255;
                    for (int i = 0; i < 3; i++) front[d + i] = (byte)((skin[s + i] * a + front[d + i] * (255 - a)) / 255);
                    front[d + 3] = 255;
                }
        }
        // Slim arms are 3 wide; the right arm then starts one pixel further in, beside the body.
        int arm = slim ? 3 : 4;
        Face(8, 8, 8, 8, 4, 0);
        Face(20, 20, 8, 12, 4, 8);
        Face(44, 20, arm, 12, 4 - arm, 8);
        Face(4, 20, 4, 12, 4, 20);
        if (legacy)
        {
            Face(44, 20, arm, 12, 12, 8, flip: true);
            Face(4, 20, 4, 12, 8, 20, flip: true);
            // Old skins often fill the hat with solid colour; like the game, a hat without any
            // transparent pixel is left off.
            bool hat = false;
            for (int y = 8; y < 16 && !hat; y++) for (int x = 40; x < 48; x++) hat |= skin[(y * 64 + x) * 4 + 3] < 255;
            if (hat) Face(40, 8, 8, 8, 4, 0, overlay: true);
        }
        else
        {
            Face(36, 52, arm, 12, 12, 8);
            Face(20, 52, 4, 12, 8, 20);
            Face(40, 8, 8, 8, 4, 0, overlay: true);
            Face(20, 36, 8, 12, 4, 8, overlay: true);
            Face(44, 36, arm, 12, 4 - arm, 8, overlay: true);
            Face(52, 52, arm, 12, 12, 8, overlay: true);
            Face(4, 36, 4, 12, 4, 20, overlay: true);
            Face(4, 52, 4, 12, 8, 20, overlay: true);
        }

        // Nearest-neighbour scaling; every pixel is either fully opaque or fully clear, so the
        // straight colours are already the premultiplied ones WriteableBitmap expects.
        int width = 16 * scale, height = 32 * scale;
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                Array.Copy(front, (y / scale * 16 + x / scale) * 4, pixels, (y * width + x) * 4, 4);
        var bitmap = new WriteableBitmap(width, height);
        using (var output = bitmap.PixelBuffer.AsStream()) output.Write(pixels);
        bitmap.Invalidate();
        return bitmap;
    }
}
