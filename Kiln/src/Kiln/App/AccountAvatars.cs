/*
 * Produces a small square avatar bitmap for an account and caches the pending load. Get keys the
 * cache by account identity, skin and size, then returns an existing task or starts Load. Load
 * fetches image bytes from a local skin file, a Yggdrasil session server or an avatar web service.
 * Decode cuts out the face when needed and scales it, and failures yield null rather than
 * exceptions.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Kiln.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Kiln.App;

// Caches avatar loads by account, skin and size, so rapid page refreshes share
// download/decode work. A load that ended without a picture is not reused, so
// the next request tries again.
internal static class AccountAvatars {
    /// <summary>
    /// Stores tasks, so callers arriving during a load await the same one.
    /// </summary>
    private static readonly Dictionary<string, Task<WriteableBitmap?>> Cache = [];
    internal static void Invalidate() => Cache.Clear();

    internal static Task<WriteableBitmap?> Get(Account account, int size) {
        string? skin = account.Skin?.File;
        string key = $"{account.Id}|{account.Name}|{skin}|{account.Skin?.Premium}|{size}";
        // Running tasks are shared, but a finished task is reused only if it produced a picture,
        // so a null result is retried.
        if (Cache.TryGetValue(key, out Task<WriteableBitmap?>? cached) && (!cached.IsCompletedSuccessfully || cached.Result is not null)) return cached;
        // Past 64 entries the whole cache is emptied instead of dropping single keys.
        if (Cache.Count > 64) Cache.Clear();
        return Cache[key] = Load(account, size);
    }

    private static async Task<WriteableBitmap?> Load(Account account, int size) {
        try {
            // True when the bytes are a full skin texture whose face must be cut out.
            bool skin = account.Skin?.File is not null || account.Kind == Account.AccountKind.Yggdrasil;
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            string? file = account.Skin?.File;
            byte[] bytes;
            if (file is not null) bytes = await File.ReadAllBytesAsync(Path.IsPathRooted(file) ? file : Skins.SkinPath(file), timeout.Token);
            else if (account.Kind == Account.AccountKind.Yggdrasil) {
                string server = account.Server?.TrimEnd('/') ?? throw new IOException("No skin server.");
                // The profile's textures property holds Base64-encoded JSON whose
                // textures.SKIN.url points at the skin image.
                Json value = (await Net.json([$"{server}/sessionserver/session/minecraft/profile/{Uri.EscapeDataString(account.Uuid)}"], timeout.Token))["properties"].Array.FirstOrDefault(p => p["name"].String == "textures")["value"];
                Json texture = Json.Parse(Convert.FromBase64String(value.String ?? throw new IOException("No skin texture.")))["textures"]["SKIN"]["url"];
                string url = texture.String ?? throw new IOException("No skin texture.");
                bytes = await Net.data([url.Replace("http://", "https://")], ct: timeout.Token);
            } else bytes = await Net.data([$"https://mc-heads.net/avatar/{Uri.EscapeDataString(account.Kind == Account.AccountKind.Microsoft ? account.Uuid : account.Skin?.Premium ?? account.Name)}/64"], ct: timeout.Token);
            return await Decode(bytes, skin, size);
        } catch { return null; }
    }

    internal static async Task<WriteableBitmap?> Decode(byte[] bytes, bool skin, int size) {
        using MemoryStream ms = new(bytes);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(ms.AsRandomAccessStream());
        int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
        // Skins must be 64 wide and 32 or 64 tall, while other images must be square, non-empty
        // and at most 512 pixels.
        if ((skin && (width != 64 || height is not 32 and not 64)) || (!skin && (width == 0 || width != height || width > 512)))
            throw new IOException("Invalid avatar dimensions.");
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, new(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        int faceSize = skin ? 8 : width;
        byte[] input = pixels.DetachPixelData(), face = new byte[faceSize * faceSize * 4];
        // The face at (8,8) is drawn first, then the hat layer at (40,8) is blended over it.
        if (skin) { Blend(8, 8); Blend(40, 8); } else Blend(0, 0);

        void Blend(int sx, int sy) {
            for (int y = 0; y < faceSize; y++) for (int x = 0; x < faceSize; x++) {
                    int s = ((sy + y) * width + sx + x) * 4, d = (y * faceSize + x) * 4, a = input[s + 3];
                    for (int i = 0; i < 3; i++) face[d + i] = (byte)((input[s + i] * a + face[d + i] * (255 - a)) / 255);
                    // Alpha-over onto a transparent start: an opaque base pixel is copied with
                    // alpha 255, and a transparent hat pixel then leaves it unchanged.
                    face[d + 3] = (byte)(a + face[d + 3] * (255 - a) / 255);
                }
        }
        // Nearest-neighbor mapping preserves the blocky identity of skins.
        byte[] display = new byte[size * size * 4];
        // Each source coordinate is coordinate*faceSize/size, so with size 32 and an 8-pixel face,
        // y=13 reads row 3 and each face pixel fills a 4×4 block.
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) Array.Copy(face, (y * faceSize / size * faceSize + x * faceSize / size) * 4, display, (y * size + x) * 4, 4);
        WriteableBitmap result = new(size, size);
        using (Stream output = result.PixelBuffer.AsStream())
            output.Write(display);
        // Marks the bitmap as changed so the written pixels are shown.
        result.Invalidate();
        return result;
    }
}
