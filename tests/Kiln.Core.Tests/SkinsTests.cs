/*
 * Exercises the skin library. Png writes only the 8-byte signature, the IHDR chunk header, the
 * width and height, and a seed in the last four bytes, so images of the same size still differ as
 * files. The tests check what Validate returns or throws, that adding the same image again updates
 * its entry, that a refused image leaves the library unchanged, and that the library keeps at most
 * sixty entries whose files exist.
 */
using System.Buffers.Binary;
using System.Text;

namespace Kiln.Core.Tests;

public class SkinsTests
{
    /// <summary>A PNG signature and IHDR header of the given size; the seed makes each image its own file.</summary>
    static byte[] Png(int width, int height, int seed = 0)
    {
        // That is 16 header bytes, then big-endian width at offset 16, height at 20 and the seed
        // at 24.
        var data = new byte[28];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(data, 0);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(20), height);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(24), seed);
        return data;
    }

    [Fact]
    public void SkinsAreValidatedAddedListedAndRemoved()
    {
        var image = Png(64, 64, 1);
        Assert.False(Skins.Validate(image));
        Assert.True(Skins.Validate(Png(64, 32)));

        var added = Skins.AddToLibrary(image, slim: true, "Alex");
        // The same image again moves to the front with its new label instead of a second entry.
        Skins.AddToLibrary(Png(64, 64, 2), slim: false, "Other");
        // The same bytes as the first call, so the test expects the same File rather than a new
        // entry.
        var again = Skins.AddToLibrary(image, slim: false, "Alex 2");
        var library = Skins.Library();
        Assert.Equal(added.File, again.File);
        Assert.Equal(("Alex 2", false), (library[0].Label, library[0].Slim));
        Assert.Single(library, s => s.File == added.File);

        Skins.RemoveFromLibrary(again);
        Assert.DoesNotContain(Skins.Library(), s => s.File == added.File);
        // Removing an entry from the library is expected to leave the image file on disk.
        Assert.True(File.Exists(added.Url));
    }

    [Fact]
    public void ARefusedImageLeavesTheLibraryAlone()
    {
        var before = Skins.Library().Select(s => s.File).ToList();
        Assert.Throws<LauncherException>(() => Skins.Validate(Encoding.ASCII.GetBytes("GIF89a, a long enough non-PNG image")));
        Assert.Throws<LauncherException>(() => Skins.AddToLibrary(Png(64, 48, 3), false, "tall"));
        Assert.Equal(before, Skins.Library().Select(s => s.File));
    }

    [Fact]
    public void TheLibraryKeepsTheNewestSixtyWhoseFilesArePresent()
    {
        var oldest = Skins.AddToLibrary(Png(64, 64, 1000), false, "oldest");
        // There are 61 additions in all, so the first one is expected to fall out of the sixty.
        for (var i = 1; i <= 60; i++) Skins.AddToLibrary(Png(64, 64, 1000 + i), false, "n" + i);
        var library = Skins.Library();
        Assert.Equal(60, library.Count);
        Assert.DoesNotContain(library, s => s.File == oldest.File);

        // Deleting the newest entry's file is expected to drop that entry from the next listing,
        // giving 59.
        File.Delete(library[0].Url);
        Assert.Equal(59, Skins.Library().Count);

        // A damaged library file reads as empty and is replaced by the next addition.
        File.WriteAllText(Path.Combine(Skins.Folder, "library.json"), "[{");
        Assert.Empty(Skins.Library());
        Skins.AddToLibrary(Png(64, 64, 2000), false, "fresh");
        Assert.Single(Skins.Library());
    }
}
