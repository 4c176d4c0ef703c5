using System.Security.Cryptography;
using System.Text;
using Kiln.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Kiln.App;

// Project icons from Modrinth and CurseForge. Lists rebuild their rows often, so each icon is
// downloaded once into the cache folder and decoded once per run; every row showing it shares the
// same bitmap. A load that ended without a picture is not reused, so the next request tries again.
internal static class RemoteImages
{
    // Touched only on the UI thread, where Set is called and where its awaits resume.
    private static readonly Dictionary<string, Task<BitmapImage?>> Loads = [];
    private static readonly string Folder = Path.Combine(Paths.Cache, "icons");

    public static async void Set(Image target, string url)
    {
        if (!Loads.TryGetValue(url, out var load) || (load.IsCompleted && load.Result is null))
        {
            // Past 256 icons the whole table is dropped, which bounds memory on long searches.
            if (Loads.Count > 256) Loads.Clear();
            Loads[url] = load = Load(url);
        }
        if (await load is { } bitmap) target.Source = bitmap;
    }

    private static async Task<BitmapImage?> Load(string url)
    {
        try
        {
            var file = Path.Combine(Folder, Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(url))));
            byte[] bytes;
            if (File.Exists(file)) bytes = await File.ReadAllBytesAsync(file);
            else
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                bytes = await Net.data([url], ct: timeout.Token);
                Directory.CreateDirectory(Folder);
                await File.WriteAllBytesAsync(file, bytes);
            }
            // Icons are shown at most 48 px wide; decoding at that size keeps big logos cheap.
            var bitmap = new BitmapImage { DecodePixelWidth = 96 };
            using var stream = new MemoryStream(bytes);
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            return bitmap;
        }
        catch { return null; }
    }
}
