/*
 * Runs a 10-second snowy loop. PaintStatic draws the sky, twelve noise-placed pines and the snow
 * strata. PaintDynamic drops snow, then draws a bear that stands on all fours or rears up and
 * roars during 3.4–6.4, a wandering cub, and the player, who shifts sideways and walks during
 * 1.5–3.2 and again during 5.6–7.2. The bear sprites are rebuilt from Bear each frame and passed
 * through Edged so they stand out against the white ground.
 */
using System;
using static Kiln.Core.DotScene.Paint;
namespace Kiln.Core.DotScene;

/// <summary>1.10 — Frostburn: snow falls on a polar bear that rears up
/// and roars while a cub wanders nearby and the player backs away.</summary>
public sealed class Frostburn : IDotScene
{
    public string Id => "1.10";
    public uint Background => 0x8FB3FF;

    private int Ground(DotBuffer b) => (int)(b.Rows * 0.66);

    /// <summary>Darkens the outermost opaque pixels so pack sprites hold
    /// their silhouette against same-coloured snow.</summary>
    public static Sprite Edged(Sprite s) => new Sprite(s.Width, s.Height, (x, y) =>
        { var c = s.Px[y * s.Width + x]; if (c == 0) return (uint?)null;
          // A neighbour counts as edge when it lies outside the sprite or is 0, so zero pixels are
          // treated as transparent. Only the four side neighbours are checked, and colours are
          // masked to the low 24 bits before shading edges to 80%.
          bool Edge(int ex, int ey) => ex < 0 || ey < 0 || ex >= s.Width || ey >= s.Height || s.Px[ey * s.Width + ex] == 0;
          return Edge(x - 1, y) || Edge(x + 1, y) || Edge(x, y - 1) || Edge(x, y + 1) ? DotMath.Shade(c & 0xFFFFFF, 0.8) : c & 0xFFFFFF; });

    /// <summary>The bear, facing +x. Standing: reared up, dark mouth when
    /// roaring. Otherwise on all fours, legs alternating with the step.</summary>
    public static Sprite Bear(bool standing, bool mouth, int step, int scale = 1)
    {
        var fur = new uint[] { 0xF4F4F0, 0xE8E8E2, 0xFFFFFF, 0xDCDCD4 };
        if (standing)
            return new Sprite(18, 38, (x, y) =>
            {
                if (x >= 5 && x <= 12 && y >= 1 && y <= 8)                // head
                {
                    if (y == 1 && (x == 6 || x == 11)) return 0xDCDCD4;   // ears
                    if (y == 4 && x == 10) return 0x1E1E1D;               // eye
                    return DotMath.Pick(fur, x, y, 0x87);
                }
                if (x >= 13 && x <= 16 && y >= 4 && y <= 8)               // snout
                { if (x == 16 && y == 4) return 0x1E1E1D;
                  // When mouth is set, the snout's bottom row turns dark.
                  if (mouth && y == 8) return 0x8A3A3A;
                  return y >= 7 ? 0xE0E0DA : DotMath.Pick(fur, x, y, 0x86); }
                if (x >= 3 && x <= 13 && y >= 9 && y <= 28)               // body
                    return x >= 11 ? 0xE0E0D8 : DotMath.Pick(fur, x / 2, y / 2, 0x88);
                if (x >= 13 && x <= 17 && y >= 10 && y <= 14)             // forepaw
                    return y == 14 ? 0x3A3A3A : DotMath.Pick(fur, x, y, 0x89);
                if ((x is >= 4 and <= 7 || x is >= 10 and <= 13) && y >= 29 && y <= 37)
                    return y == 37 ? 0x3A3A3A : DotMath.Pick(fur, x, y, 0x8A);
                return null;
            });
        return new Sprite(30, 22, (x, y) =>                               // on all fours
        {
            // The body is tested before the head, so columns 20–21 in rows 5–12 stay body colour.
            if (x >= 2 && x <= 21 && y >= 3 && y <= 14)
                return y == 14 ? 0xDCDCD4 : DotMath.Pick(fur, x / 2, y / 2, 0x8B);
            if (x >= 20 && x <= 28 && y >= 5 && y <= 12)
            {
                if (y == 7 && x == 25) return 0x1E1E1D;
                if (x >= 27 && y >= 9 && y <= 10) return x == 28 && y == 9 ? 0x1E1E1Du : 0xE0E0DAu;
                return DotMath.Pick(fur, x, y, 0x8C);
            }
            if ((x == 21 || x == 24) && y == 4) return 0xDCDCD4;
            var leg = new[] { 3, 8, 15, 19 };
            for (var i = 0; i < leg.Length; i++)
            {
                var lx = leg[i];
                if (x < lx || x > lx + 3) continue;
                // Legs whose index parity equals step end one row higher, at row 20, so they look
                // lifted. Step 0 lifts legs 0 and 2, step 1 lifts legs 1 and 3, and any other
                // value such as 2 leaves all four down.
                var ext = i % 2 == step ? 1 : 0;
                if (y < 15 || y > 21 - ext) continue;
                return y == 21 - ext ? 0x3A3A3A : DotMath.Pick(fur, x, y, 0x8D);
            }
            return null;
        });
    }

    public void PaintStatic(DotBuffer b)
    {
        var ground = Ground(b);
        Sky(b, ground, new uint[] { 0x6A8ED8, 0x8FB3FF, 0xB4CCF8, 0xD8E4FA });
        for (var i = 0; i < 12; i++)                                     // distant snowy pines
        {
            var x = (int)(DotMath.Noise(i, 0, 142) * b.Cols);
            var h = 20 + (int)(DotMath.Noise(i, 1, 142) * ground * 0.7); // varied heights
            var half = 6 + (int)(DotMath.Noise(i, 2, 142) * 6);          // varied widths
            var side = i % 2 == 1;                                       // far light from one side
            for (var y = ground - h; y < ground; y++)
                for (int dx = Math.Max(1, Math.Min(half, (y - (ground - h)) / 3 + 1)), k = 0; k < dx; k++)
                {
                    var c = k == 0 ? 0xD8E8FC : k == dx - 1 ? 0x6A90D8
                        : DotMath.Pick(new uint[] { 0x9CC0F0, 0x8AB0EA, 0xA8C8F4 }, x + k, y, 0x8F);
                    if (side) c = DotMath.Dither(x + k, y, 0.5) ? 0xB4CCF8 : c;
                    b.Set(x + k + (half - dx) / 2, y, c);
                }
        }
        Strata(b, ground, new uint[] { 0xF4F8FF, 0xE6EEFA, 0xFFFFFF }, 6,
            new uint[] { 0x8A5A33, 0x6F4627 }, 26, new uint[] { 0x7F7F7F, 0x6E6E6E }, 0x90);
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        var ground = Ground(b);
        Falling(b, t, 40, new uint[] { 0xFFFFFF, 0xE6EEFA }, 0, ground, 0.04, 0x91);
        var c = Mod(t, 10.0);
        var roaring = c >= 3.4 && c <= 6.4;
        // While roaring, flash turns on and off with sin(9t), which opens the mouth and shows
        // breath dots together.
        var flash = roaring && Math.Sin(t * 9) > 0;
        var bx = (int)(b.Cols * 0.30);
        if (roaring)
            b.Blit(Edged(Bear(true, flash, 0, 1)), bx + 8, ground - 1, flipX: false);
        else
            b.Blit(Edged(Bear(false, false, Math.Sin(t * 0.8) > 0.9 ? (int)(t * 4) % 2 : 2, 1)), bx, ground - 1, flipX: false);
        if (flash)
            for (var k = 0; k < 4; k++)                                   // roar breath
                b.Set(bx + 28 + k * 2, ground - 30 + (int)(Math.Sin(t * 20 + k) * 2), 0xFFFFFF);
        var cub = Edged(Bear(false, false, (int)(t * 5) % 2, 1));          // cub wanders about
        var cx = (int)(b.Cols * 0.12) + (int)(Math.Sin(t * 0.9) * 10);
        // The cub is the all-fours sprite drawn at half size (15×11) and hops 2 rows when sin(4t)
        // > 0.7. Its x follows sin(0.9t), whose slope has the same sign as sin(0.9t + 1.6), so it
        // flips when heading toward −x.
        b.Blit(cub, cx, ground - 1 - (Math.Sin(t * 4) > 0.7 ? 2 : 0), scaleX: 15, scaleY: 11, flipX: Math.Sin(t * 0.9 + 1.6) < 0);
        var pose = Player.Idle(t, new PlayerProps(), 5.0);
        // The product rises over 1.5–3.2 and falls over 5.6–7.2. Dx is −18 times it, which moves
        // the player up to 18 columns left and back.
        var back = DotMath.Ramp(c, 1.5, 3.2) * (1 - DotMath.Ramp(c, 5.6, 7.2));   // backing away
        pose.Dx = -(int)(18 * back);
        // Walking animation plays only while the offset is changing.
        if ((c >= 1.5 && c <= 3.2) || (c >= 5.6 && c <= 7.2)) { pose.Walk = t * 9; pose.LookBack = false; }
        // During the roar the head faces forward and level, overriding the idle look.
        if (roaring) { pose.LookBack = false; pose.HeadDip = 0; }
        Player.Draw(b, cast.Player, null, pose, (int)(b.Cols * 0.76), ground - 1, t);
    }
}
