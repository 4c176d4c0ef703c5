/*
 * Checks the dot-based scene drawing: a scene chosen by game version paints a static layer and a
 * time-driven layer into DotBuffers, and DotRenderer scales a buffer into 4-byte pixels. Sprite
 * blitting and the noise and dither helpers are checked beside it, and every result must repeat
 * exactly for the same inputs, so frames can be compared byte for byte.
 */
using Kiln.Core.DotScene;

namespace Kiln.Core.Tests;

public class DotSceneTests
{
    [Fact]
    public void SceneForAVersionPaintsAndRendersTheSameFrameForTheSameTime()
    {
        var scene = DotScenes.SceneFor("1.20.1");

        // As the home page's control does: the still once, the animated sheet over it, then pixels.
        byte[] Frame(double t)
        {
            var still = new DotBuffer(120, 60);
            scene.PaintStatic(still);
            var anim = new DotBuffer(120, 60);
            scene.PaintDynamic(anim, t, new SceneCast());
            Assert.Contains(anim.Px, p => p != 0);
            // Zero marks an empty dot, so only the animated dots that were painted overwrite the
            // still.
            for (int i = 0; i < anim.Px.Length; i++) if (anim.Px[i] != 0) still.Px[i] = anim.Px[i];
            return DotRenderer.Render(still, 2, scene.Background);
        }
        var frame = Frame(4.2);
        // A 120 by 60 buffer at scale 2 gives 240 by 120 pixels of 4 bytes each.
        Assert.Equal(240 * 120 * 4, frame.Length);
        Assert.Equal(frame, Frame(4.2));
        Assert.NotEqual(frame, Frame(5.9));
    }

    [Fact]
    public void BlitStandsOnItsBottomRowStretchesMirrorsAndClips()
    {
        var s = new Sprite(["ab", "c."], new Dictionary<char, uint> { ['a'] = 1, ['b'] = 2, ['c'] = 3 });
        uint At(DotBuffer b, int x, int y) => b[x, y] & 0xFFFFFF;

        var b = new DotBuffer(6, 6);
        b.Set(2, 4, 9);
        b.Blit(s, 1, 4);
        // The sprite's bottom row stands on y = 4, so its top row lands on y = 3; the transparent
        // '.' leaves the earlier 9 at (2, 4) in place.
        Assert.Equal((1u, 2u, 3u, 9u), (At(b, 1, 3), At(b, 2, 3), At(b, 1, 4), At(b, 2, 4)));

        b = new DotBuffer(6, 6);
        b.Blit(s, 0, 5, 4, 4, flipX: true);
        // Stretched to 4 by 4, each sprite dot covers 2 by 2 on rows 2 to 5; mirroring puts 'b' on
        // the left of the top half and 'a' on the right, and the '.' corner stays empty.
        Assert.Equal((2u, 1u, 0u, 3u), (At(b, 0, 2), At(b, 3, 3), At(b, 1, 5), At(b, 3, 4)));
        Assert.Equal(0u, At(b, 0, 1));

        b = new DotBuffer(2, 2);
        b.Blit(s, -1, 1);
        b.Blit(s, 1, 2);
        // The first blit keeps only 'b' at (0, 0) and the second only 'a' at (1, 1); painted dots
        // gain a full alpha byte, and reading outside the buffer gives 0.
        Assert.Equal([0xFF000000 | 2, 0, 0, 0xFF000000 | 1], b.Px);
        Assert.Equal(0u, b[-1, 0]);
    }

    [Fact]
    public void NoiseAndDitherAreDeterministicAndInRange()
    {
        var values = Enumerable.Range(0, 4096).Select(i => DotMath.Noise(i % 64 - 32, i / 64, 7)).ToList();
        Assert.All(values, v => Assert.InRange(v, 0, 1));
        // 4096 samples on a 64 by 64 grid, including negative x, must stay within [0, 1] and
        // average close to one half.
        Assert.InRange(values.Average(), 0.45, 0.55);
        Assert.Equal(values[100], DotMath.Noise(100 % 64 - 32, 100 / 64, 7));

        int Lit(double p) => Enumerable.Range(0, 1024).Count(i => DotMath.Dither(i % 32 - 16, i / 32, p));
        Assert.InRange(Lit(0.3) / 1024.0, 0.25, 0.35);
        Assert.Equal(Lit(0.3), Lit(0.3));
        // Probabilities below 0 or above 1 light none or all of the 1024 dots.
        Assert.Equal((0, 1024), (Lit(-0.2), Lit(1.25)));
    }

    [Fact]
    public void DitherRampClampsToItsEnds()
    {
        uint[] ramp = [10, 20, 30];
        for (int i = 0; i < 16; i++)
            Assert.Equal((10u, 30u), (DotMath.DitherRamp(ramp, -0.5, i % 4, i / 4), DotMath.DitherRamp(ramp, 1.7, i % 4, i / 4)));
    }

    [Fact]
    public void RenderScalesEachDotAndShowsTheBackgroundWhereEmpty()
    {
        var b = new DotBuffer(3, 1);
        b.Px[0] = 0xFF123456;
        b.Px[2] = 0xFF000000; // painted black, not empty
        var px = DotRenderer.Render(b, 3, 0xABCDEF);
        Assert.Equal(9 * 3 * 4, px.Length);
        byte[] Pixel(int x, int y) => px.AsSpan((y * 9 + x) * 4, 4).ToArray();
        // Each dot becomes a 3 by 3 block in B, G, R, A byte order; painted black stays black,
        // because only a zero entry shows the background.
        Assert.Equal(new byte[] { 0x56, 0x34, 0x12, 255 }, Pixel(2, 2));
        Assert.Equal(new byte[] { 0xEF, 0xCD, 0xAB, 255 }, Pixel(3, 1));
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Pixel(8, 2));
    }

    [Fact]
    public void SceneForTakesTheUpdateAVersionBelongsToOrPlains()
    {
        Assert.Equal(["1.20", "1.21.6", "1.21.9", "1.0", "26.1", "1.21"],
            new[] { "1.20.4", "1.21.7", "1.21.10", "1.1", "26.1.2", "1.21-pre1" }.Select(v => DotScenes.SceneFor(v).Id));
        Assert.All(new[] { "24w14a", "b1.7.3", "0.30", "2.0" }, v => Assert.Equal("plains", DotScenes.SceneFor(v).Id));
    }
}
