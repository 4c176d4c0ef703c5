namespace Kiln.Core.DotScene;

/// <summary>
/// **1.21.6 "Chase the Skies"**: the Happy Ghast, a floating
/// pale cloud animal with a face, harness straps and swaying tentacles. A Ghastling
/// bobs along beside it, and the player rides on a saddle on the ghast's back.
///
/// Meanwhile a second figure is hit: hurt pose and a flailing arm. He is knocked
/// off, is gone for a while, then drops back onto the saddle and bounces.
/// </summary>
public sealed class ChaseTheSkies : IDotScene
{
    public string Id => "1.21.6";
    public uint Background => 0x5288E6;

    /// <summary>
    /// Top of the cloud bank sits at 80% of the height, so 100 rows puts it at row 80.
    /// </summary>
    private int CloudTop(DotBuffer b) => (int)(b.Rows * 0.80);

    /// Happy Ghast: pale pixel cloud with a face, harness straps, and five
    /// swaying tentacles below. 64 wide, 78 tall.
    public static Sprite HappyGhast(double t) => new(64, 78, (x, y) =>
    {
        uint[] white = [0xF4F4F4, 0xECECEC, 0xF8F8F8, 0xE4E4E4];

        if (y < 64)
        {
            // Each 4x4 pixel cell maps to one block, which gives Face a 16x16 grid over the 64x64
            // body.
            int u = x / 4, v = y / 4;
            if (Face(u, v) is { } b) return b;

            // The harness straps.
            if ((x - y / 2 == 40 && y >= 8 && y <= 30) || (x + y / 3 == 20 && y >= 30 && y <= 50))
                return 0xC8C8C8;

            // Seed 51 keeps the mottling the same every frame, so the body doesn't flicker.
            uint tone = DotMath.Pick(white, u, v, 51);
            // The bottom and right 4-pixel edge is shaded to 86% to give the cube some depth.
            if (y >= 60 || x >= 60) tone = DotMath.Shade(tone, 0.86);
            return tone;
        }
        else
        {
            // Block columns times 4 give x = 4, 16, 28, 40 and 52. Each tentacle is 6 pixels wide.
            int[] posts = [1, 4, 7, 10, 13];           // tentacles, each swaying on its own phase
            for (int i = 0; i < posts.Length; i++)
            {
                int px = posts[i] * 4;
                if (px <= x && x <= px + 5)
                {
                    // Length swings between 6 and 14 pixels. The 1.4 phase step per tentacle keeps
                    // them from swaying together.
                    int size = (int)(6 + (Math.Sin(t * 2.2 + i * 1.4) * 0.5 + 0.5) * 8);
                    // Rows 64 up to 64+size-1 are filled, and the last one is the darker tip. At
                    // the full 14 this reaches row 77, the sprite's last row.
                    if (64 + size - y > 0)
                        return (uint)(y - 64 == size - 1 ? 0xC8C8C8 : x == px + 5 ? 0xD8D8D8 : 0xEAEAEA);
                }
            }
        }
        return null;
    });

    /// The ghast's face on its 16x16 block grid: goggles, nose, mouth, and side marks.
    internal static uint? Face(int u, int v)
    {
        // Two goggles start at block columns 2 and 9, each 5x5 with a dark rim.
        foreach (int c in new[] { 2, 9 })
        {
            if (u >= c && u <= c + 4 && v >= 5 && v <= 9)
            {
                if (u == c || u == c + 4 || v == 5 || v == 9) return 0x3C240C;
                // One highlight block in each lens's top-left corner.
                return u == c + 1 && v == 6 ? 0xD8F4FCu : 0x9CD8E8u;
            }
        }
        if (u >= 7 && u <= 8 && v == 7) return 0x543018;
        if ((u <= 1 || u >= 14) && v == 7) return 0x543018;
        if (v == 12 && u >= 6 && u <= 9) return 0x8A8A8A;
        if (v == 11 && (u == 5 || u == 10)) return 0x8A8A8A;
        // The outer block columns carry a strap with an orange mark on rows 2, 6 and 10.
        if ((u == 0 || u == 15) && v <= 11) return v % 4 == 2 ? 0xE8A020u : 0xC8C8C8u;
        return null;
    }

    public static Sprite Ghastling(double t) => new(16, 22, (x, y) =>
    {
        if (y < 16)
        {
            if (y == 7 && ((3 <= x && x <= 5) || (10 <= x && x <= 12))) return 0x8A8A8A;
            if (y == 11 && 6 <= x && x <= 9) return 0x8A8A8A;
            if (y == 10 && (x == 5 || x == 10)) return 0x8A8A8A;
            if (y is 9 or 10 && x == 14) return 0xC84A4A;
            return y == 15 || x == 15 ? 0xDCDCDC : DotMath.Pick([0xF4F4F4, 0xECECEC], x, y, 53);
        }
        int[] posts = [2, 7, 12];
        for (int i = 0; i < posts.Length; i++)
        {
            // Tentacle length runs from 3 to 6, so 16+6 fits the 22-pixel height.
            int size = 3 + (int)((Math.Sin(t * 3.0 + i * 2) * 0.5 + 0.5) * 3), px = posts[i];
            if (px <= x && x <= px + 1 && 16 + size - y > 0) return 0xE4E4E4;
        }
        return null;
    });

    private static readonly Sprite Saddle = new(64, 5, (x, y) =>
    {
        // Outside x 2..61 only rows 2 and below are drawn, so the ends hang down like straps.
        if (x is < 2 or > 61) return y >= 2 ? 0x543018u : null;
        return y == 0 ? (x % 6 == 0 ? 0x6C3C24u : 0x8A5A30u)
             : y == 4 ? 0x543018u
             : DotMath.Noise(x, y, 52) < 0.2 ? 0x6C3C24u : 0x784824u;
    });

    public void PaintStatic(DotBuffer b)
    {
        int cloudTop = CloudTop(b);
        Paint.Sky(b, b.Rows, [0x3A6ED8, 0x5288E6, 0x74A4F0, 0xA0C4F8, 0xD4E6FC]);

        // A cloud bank along the bottom, with a bright rim and dithered underside.
        for (int x = 0; x < b.Cols; x++)
        {
            // Two sine swells plus noise give a bump height of roughly 0 to 14 rows above cloudTop.
            int swell = (int)(Math.Abs(Math.Sin(x * 0.07)) * 7 + Math.Abs(Math.Sin(x * 0.19 + 1)) * 4
                        + DotMath.Noise(x / 5, 0, 54) * 3);
            for (int y = cloudTop - swell; y < b.Rows; y++)
            {
                int d = y - (cloudTop - swell);
                // The top 2 rows are a white rim, the next 6 are light, and the rest is dithered.
                uint c = d < 2 ? 0xFFFFFFu : d < 8 ? 0xEEF4FEu : (DotMath.Dither(x, y, 0.5) ? 0xD4E2F8u : 0xE2ECFAu);
                b.Set(x, y, c);
            }
        }
    }

    public void PaintDynamic(DotBuffer b, double t, SceneCast cast)
    {
        Paint.Clouds(b, t * 3, (int)(b.Rows * 0.30), 4, 0xF4F8FF, 0xD5E1FB, 55);
        Paint.Clouds(b, t * 9, (int)(b.Rows * 0.75), 3, 0xFFFFFF, 0xC8D8F0, 56);

        // Wisps streak past from right to left.
        for (int i = 0; i < 7; i++)
        {
            int py = 10 + (int)(DotMath.Noise(i, 0, 57) * (b.Rows - 30));
            double span = b.Cols + 40;
            // Positions wrap over a span 40 wider than the screen and are shifted by -20, so wisps
            // enter and leave off-screen. Subtracting from span moves them leftward.
            int x = (int)(span - Paint.Mod(t * 120 + DotMath.Noise(i, 1, 57) * span, span)) - 20;
            for (int k = 0; k < 8 + i % 3 * 4; k++)
                if (DotMath.Dither(x + k, py, 0.7)) b.Set(x + k, py, 0xFFFFFF);
        }

        // Vertical bob of -3..3 pixels, shared by the ghast, saddle and riders.
        int bob = (int)Math.Round(Math.Sin(t * 1.1) * 3);
        int ghastX = b.Cols / 2 - 32, ghastY = (int)(b.Rows * 0.36) + bob;

        // The ghast and its saddle.
        b.Blit(HappyGhast(t), ghastX, ghastY + 77);
        // With the same bottom anchoring, the 5-row saddle ends 2 rows below the ghast's top.
        b.Blit(Saddle, ghastX, ghastY + 2);

        // The ghastling bobs along at the left.
        int babyY = (int)Math.Round(Math.Sin(t * 1.5 + 1) * 4);
        b.Blit(Ghastling(t), (int)(b.Cols * 0.14), ghastY + 60 + babyY);

        // The player rides on the saddle, now and then shifting along it and
        // raising an arm.
        double cyc = Paint.Mod(t, 10);
        int saddleY = ghastY - 3;
        var rider = Player.Idle(t, new(), 2.0);
        // Ramps up over 1.6–2.4 and back over 4.2–5.2, shifting the rider up to 8 pixels left.
        double lean = DotMath.Ramp(cyc, 1.6, 2.4) * (1 - DotMath.Ramp(cyc, 4.2, 5.2));
        rider.Dx = -(int)(8 * lean);
        if (cyc is >= 1.6 and <= 2.4 or >= 4.2 and <= 5.2) rider.Walk = t * 9;
        if (cyc is >= 2.5 and <= 3.0)                   // a quick arm raise
        {
            double h = (cyc - 2.5) / 0.5;
            // h runs 0..1. The arm rises to 1.7 by h=0.4, then eases back to 0 at h=1.
            rider.ArmAngle = h < 0.4 ? 1.7 * h / 0.4 : 1.7 * (1 - (h - 0.4) / 0.6);
            rider.LookBack = false;
        }

        // The second figure gets hit, is knocked off, and later drops back in.
        var author = Player.Idle(t, new(), 9.0);
        double ax = ghastX + 14, ay = saddleY;
        // Timeline within the 10 s loop: hit and falling from 2.75 to 6.5, gone until 8.2, then
        // dropping back in until 10.
        if (cyc is >= 2.75 and <= 6.5)
        {
            double h = cyc - 2.75;
            // The hurt tint fades from full to none over the first 0.3 s.
            author.Hurt = Math.Max(0, 1 - h / 0.3);
            author.ArmAngle = 2.6 + Math.Sin(t * 18) * 0.4;
            // Parabola that rises briefly, then falls. By h=3.75 it is about 495 rows below
            // saddleY and 150 pixels left, off-screen.
            ax -= h * 40; ay = saddleY - 18 * h + 40 * h * h;   // knocked sideways and falling
        }
        else if (cyc > 8.2)                              // drops back onto the saddle and bounces
        {
            double h = cyc - 8.2;
            // Falls linearly from 40 above the top edge onto the saddle over 0.6 s, then bounces
            // up to 3 pixels, fading out over 0.8 s.
            ay = h < 0.6 ? saddleY - (1 - h / 0.6) * (saddleY + 40)
                         : saddleY - Math.Abs(Math.Sin((h - 0.6) * 9)) * 3 * Math.Max(0, 1 - (h - 0.6) / 0.8);
        }
        else if (cyc > 6.5) ay = -100;                  // gone

        // Skipped when far above or below the screen. The second figure is drawn before the rider,
        // so the rider stays in front.
        if (ay > -60 && ay < b.Rows + 40) Player.Draw(b, cast.Author, null, author, (int)ax, (int)ay, t, true);
        Player.Draw(b, cast.Player, null, rider, ghastX + 40, saddleY, t);
    }
}
