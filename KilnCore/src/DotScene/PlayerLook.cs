namespace Kiln.Core.DotScene;

/// <summary>The sprites a character is drawn from: head front (open and blinking), head side, body front and side,
/// the near and far arm, the legs and an optional nose and crossed-arms sprite. Looks are built from a skin page
/// (<see cref="FromSkin"/>) or drawn by hand, and <see cref="Wearing"/> yields a copy with armour painted over it.</summary>
public class PlayerLook
{
    /// <summary>Head, front - the idle stance's face.</summary>
    public Sprite HeadFront = null!;

    /// <summary>The same face with the eyes shut - the occasional blink.</summary>
    public Sprite HeadFrontBlink = null!;

    /// <summary>Head, side.</summary>
    public Sprite HeadSide = null!;

    /// <summary>Torso, front.</summary>
    public Sprite BodyFront = null!;

    /// <summary>Torso, side.</summary>
    public Sprite BodySide = null!;

    /// <summary>The arm nearer the camera.</summary>
    public Sprite NearArm = null!;

    /// <summary>The arm further from the camera.</summary>
    public Sprite FarArm = null!;

    /// <summary>Both legs.</summary>
    public Sprite Legs = null!;

    /// <summary>The nose, for looks that have one.</summary>
    public Sprite Nose = null!;

    /// <summary>An optional crossed-arms sprite, used only when a model supplies one.</summary>
    public Sprite? CrossedArms;

    /// <summary>The default wide-arm look, built from the hand-drawn skin page.</summary>
    public static readonly PlayerLook Steve = Default(false);

    /// <summary>The default slim-arm look, built from the hand-drawn skin page.</summary>
    public static readonly PlayerLook Alex = Default(true);

    /// <summary>A hand-drawn grey-skinned look in a dark tunic and brown trousers.</summary>
    public static readonly PlayerLook Pillager = new()
    {
        HeadFront = new Sprite(
            new[] { "LLLLLLLL", "SSSSSSSS", "SSSSSSSS", "SSSSSSSS", "BBBBBBBB", "SkGSSGkS", "SSSnnSSS", "SSSnnSSS", "SMSnnSMS", "sSSnnSSs" },
            new Dictionary<char, uint> { ['L'] = 0xB4B6B8, ['S'] = 0x9A9C9E, ['s'] = 0x868A8E, ['B'] = 0x3A3A3C, ['k'] = 0x1E1E1D, ['G'] = 0x3AA04A, ['n'] = 0x7E8084, ['M'] = 0x5A5C60 }),
        HeadSide = new Sprite(
            new[] { "LLLL", "SSSS", "SSSs", "SSSs", "BSSs", "SSSs", "SSss", "SSSs", "SSSs", "sSss" },
            new Dictionary<char, uint> { ['L'] = 0x9EA0A2, ['S'] = 0x84868A, ['s'] = 0x707276, ['B'] = 0x343436 }),
        BodyFront = new Sprite(
            new[] { "cDcDDcDc", "DmDDmDDm", "cDcmcDcD", "DmDDmDmD", "cDcDDcDc", "DmDmDDmD", "cDcDcDcD", "KKKbbKKK", "DDDbbDDD", "mDmDDmDm", "DmDmmDmD", "mmDDDDmm" },
            new Dictionary<char, uint> { ['D'] = 0x2A2828, ['c'] = 0x3A3434, ['m'] = 0x6A2E34, ['K'] = 0x1A1818, ['b'] = 0x9A9C9E }),
        BodySide = new Sprite(
            Enumerable.Repeat("Dm", 7).Concat(new[] { "KK", "DD", "mD", "Dm", "mm" }).ToArray(),
            new Dictionary<char, uint> { ['D'] = 0x242222, ['m'] = 0x58262C, ['K'] = 0x161414 }),
        NearArm = new Sprite(
            new[] { "DmDDm", "mDmDm", "DmDDm", "mDmDm", "DmDDm", "mDmDm", "DmDDm", "cccSs", "SSSSs", "SSSSs", "SSSss", "sssss" },
            new Dictionary<char, uint> { ['D'] = 0x2A2828, ['m'] = 0x6A2E34, ['c'] = 0x3A3434, ['S'] = 0x9A9C9E, ['s'] = 0x7E8084 }),
        FarArm = new Sprite(
            new[] { "DmD", "mDm", "DmD", "mDm", "DmD", "mDm", "DmD", "ccc", "SSS", "SSS", "SSs", "sss" },
            new Dictionary<char, uint> { ['D'] = 0x242222, ['m'] = 0x58262C, ['c'] = 0x343030, ['S'] = 0x84868A, ['s'] = 0x6E7074 }),
        Legs = new Sprite(
            Enumerable.Repeat("PpPPPpPPRr", 9).Concat(new[] { "pppppppprr", "BBBBBBBBbb", "BBBBBBBBbb" }).ToArray(),
            new Dictionary<char, uint> { ['P'] = 0x8A4A2A, ['p'] = 0x6A3420, ['R'] = 0x6E3A22, ['r'] = 0x582E1A, ['B'] = 0x3A2418, ['b'] = 0x2E1C12 }),
        Nose = new Sprite(
            new[] { "nN", "nN" },
            new Dictionary<char, uint> { ['n'] = 0x8A8C90, ['N'] = 0x6E7074 }),
    };

    /// <summary>A hand-drawn brown-robed look with a long nose and crossed arms.</summary>
    public static readonly PlayerLook Villager = new()
    {
        HeadFront = new Sprite(
            new[] { "HHHHHHHH", "SSSSSSSS", "SSSSSSSS", "SSSSSSSS", "SUUUUUUS", "SkGSSGkS", "SSSnnSSS", "SSSnnSSS", "SSMnnMSS", "sSSnnSSs" },
            new Dictionary<char, uint> { ['H'] = 0x94664E, ['S'] = 0xA8765C, ['s'] = 0x946450, ['U'] = 0x4A3022, ['k'] = 0x1E1E1D, ['G'] = 0x3AA04A, ['n'] = 0x8E5E46, ['M'] = 0x6E4632 }),
        HeadSide = new Sprite(
            new[] { "HHHH", "SSSs", "SSSs", "SSSs", "USSs", "SSSs", "SSss", "SSSs", "SSSs", "sSss" },
            new Dictionary<char, uint> { ['H'] = 0x845A44, ['S'] = 0x96684E, ['s'] = 0x845A44, ['U'] = 0x40281C }),
        BodyFront = new Sprite(
            new[] { "RRRccRRR" }.Concat(Enumerable.Repeat("RRRrRRRR", 10)).Concat(new[] { "rrrrrrrr" }).ToArray(),
            new Dictionary<char, uint> { ['R'] = 0x7A5A4A, ['r'] = 0x6A4C3E, ['c'] = 0x5A3E32 }),
        BodySide = new Sprite(
            Enumerable.Repeat("Rr", 12).ToArray(),
            new Dictionary<char, uint> { ['R'] = 0x6A4C3E, ['r'] = 0x5A4034 }),
        NearArm = new Sprite(
            Enumerable.Repeat("RRRRr", 12).ToArray(),
            new Dictionary<char, uint> { ['R'] = 0x7A5A4A, ['r'] = 0x6A4C3E }),
        FarArm = new Sprite(
            Enumerable.Repeat("RRr", 12).ToArray(),
            new Dictionary<char, uint> { ['R'] = 0x6A4C3E, ['r'] = 0x5A4034 }),
        Legs = new Sprite(
            Enumerable.Repeat("RRRrRRRRrr", 10).Concat(new[] { "GGGGGGGGgg", "GGGGGGGGgg" }).ToArray(),
            new Dictionary<char, uint> { ['R'] = 0x7A5A4A, ['r'] = 0x6A4C3E, ['G'] = 0x7A7A7A, ['g'] = 0x5E5E5E }),
        Nose = new Sprite(
            new[] { "nN", "nN" },
            new Dictionary<char, uint> { ['n'] = 0x9A6A50, ['N'] = 0x7E5440 }),
        CrossedArms = new Sprite(
            new[] { "AAAAAAAAAA..", "AhhAAAAAhhAA", "AAAAAAAAAAAa", ".aaaaaaaaaa." },
            new Dictionary<char, uint> { ['A'] = 0x6E4E40, ['a'] = 0x5A3E32, ['h'] = 0xA8765C }),
    };

    /// <summary>
    /// Builds a look from a skin page of 4 bytes per pixel (blue, green, red, alpha). A 64x64 page uses its overlay
    /// layer where that is opaque; a legacy 64x32 page has no overlay and no transparency.
    /// </summary>
    /// <returns>The look, or null if the page is neither 64x64 nor 64x32.</returns>
    public static PlayerLook? FromSkin(byte[] pixels, int w, int h, bool slim)
    {
        // The page is built before the size check so that every helper below reads the same struct
        // by ref; nothing is read from the pixels until the size is known.
        var page = new SkinPage { w = w, h = h, pixels = pixels };
        // Only these two page sizes are laid out the way the offsets below expect; any other size,
        // including zero, returns null rather than reading out of place.
        if (w != 64 || (h != 64 && h != 32))
        {
            return null;
        }
        // A legacy page has no overlay and no alpha, so strips ignores overlay offsets and treats
        // every pixel as opaque.
        page.legacy = h == 32;

        // Head front is the 8x8 face at (8,8), with the hat overlay at (40,8) laid over it where
        // that is opaque.
        var head = strips(ref page, 8, 8, 8, 8, (40, 8));
        var look = new PlayerLook { HeadFront = sprite(head) };
        // Copies each row so the blink does not share arrays with the open face, then repeats row
        // 3 over row 4. On the default page row 4 holds the eyes, so they vanish.
        var blink = head.Select(r => r.ToArray()).ToArray(); blink[4] = head[3];  // the eye row covered by the row above
        look.HeadFrontBlink = sprite(blink);
        // Side faces take every second column and are darkened to 78%, so an 8-wide face becomes 4
        // columns: i = 0, 2, 4, 6.
        look.HeadSide = sprite(strips(ref page, 16, 8, 8, 8, (48, 8), step: 2, k: 0.78));
        look.BodyFront = sprite(strips(ref page, 20, 20, 8, 12, (20, 36)));
        look.BodySide = sprite(strips(ref page, 28, 20, 4, 12, (28, 36), step: 2, k: 0.78));

        // Slim arms are 3px wide, wide arms 4px; the far arm keeps only its last three columns
        var armWidth = slim ? 3 : 4;
        if (page.legacy)
        {
            // The arm front comes out mirrored and the side is the mirrored arm column at x 40,
            // halved by step 2.
            look.NearArm = sprite(strips(ref page, 44, 20, 4, 12, flip: true), strips(ref page, 40, 20, 4, 12, flip: true, step: 2, k: 0.78));
            // The far arm is shaded to 82% at full width and then cut to its last three columns,
            // so a 4-wide arm loses column 0.
            look.FarArm = sprite(strips(ref page, 44, 20, 4, 12, null, false, 1, k: 0.82)
                .Select(r => r.Skip(r.Length - 3).ToArray()).ToArray());
            // Both legs come from the one leg face: once as drawn and once mirrored, then the side
            // strip, giving 4 + 4 + 2 = 10 columns.
            look.Legs = sprite(strips(ref page, 4, 20, 4, 12), strips(ref page, 4, 20, 4, 12, flip: true), strips(ref page, 0, 20, 4, 12, flip: true, step: 2, k: 0.78));
        }
        else
        {
            // A slim arm is one pixel narrower, so its side face starts one column earlier at 39
            // and its overlay at 55.
            look.NearArm = sprite(strips(ref page, 36, 52, armWidth, 12, (52, 52)), strips(ref page, slim ? 39 : 40, 52, 4, 12, (slim ? 55 : 56, 52), step: 2, k: 0.78));
            // With armWidth = 3 the Skip removes nothing; with armWidth = 4 it drops the first
            // column, so the far arm is always 3 wide.
            look.FarArm = sprite(strips(ref page, 44, 20, armWidth, 12, (44, 36), step: 1, k: 0.82)
                .Select(r => r.Skip(r.Length - 3).ToArray()).ToArray());
            // Legs are right leg front (4), left leg front (4) and left leg side (2), making the
            // 10-column sprite that Wearing paints by x >= 8.
            look.Legs = sprite(strips(ref page, 4, 20, 4, 12, (4, 36)), strips(ref page, 20, 52, 4, 12, (4, 52)), strips(ref page, 24, 52, 4, 12, (8, 52), step: 2, k: 0.78));
        }
        return look;
    }

    /// <summary>
    /// The default look, built with <see cref="FromSkin"/> from the hand-drawn page of <see cref="DefaultSkinBytes"/>.
    /// </summary>
    public static PlayerLook Default(bool alex = false)
        => FromSkin(DefaultSkinBytes(alex), 64, 64, alex)!;

    /// <summary>The hand-drawn look as a 64x64 skin page (for the default Steve/Alex).</summary>
    internal static byte[] DefaultSkinBytes(bool alex)
    {
        // Zero here means an empty pixel and later becomes alpha 0, so no palette colour may be
        // pure black.
        var px = new uint[64 * 64];
        void Put(int x, int y, string[] rows, Dictionary<char, uint> pal)
        {
            for (var ry = 0; ry < rows.Length; ry++)
            {
                for (var rx = 0; rx < rows[ry].Length; rx++)
                {
                    // Characters missing from the palette, such as '.', leave the pixel as it was,
                    // so they act as holes.
                    if (pal.TryGetValue(rows[ry][rx], out var c))
                    {
                        px[(y + ry) * 64 + x + rx] = c;
                    }
                }
            }
        }

        var toneTable = new Dictionary<char, uint>();
        if (!alex)
        {
            toneTable['H'] = 0x3B2717u;
            toneTable['h'] = 0x2A1B10u;
            toneTable['S'] = 0xB78A6Bu;
            toneTable['s'] = 0x9C7257u;
            toneTable['W'] = 0xF4F4F4u;
            toneTable['B'] = 0x4C5DBBu;
            toneTable['n'] = 0x8E6249u;
            toneTable['M'] = 0x6B4733u;
            toneTable['T'] = 0x22A3A3u;
            toneTable['t'] = 0x198282u;
            toneTable['P'] = 0x3A3FA0u;
            toneTable['p'] = 0x2C3080u;
            toneTable['G'] = 0x5B5B5Bu;
            toneTable['g'] = 0x464646u;
        }
        else
        {
            toneTable['H'] = 0xE3792Bu;
            toneTable['h'] = 0xC7601Du;
            toneTable['S'] = 0xF2CBA4u;
            toneTable['s'] = 0xE1B48Eu;
            toneTable['W'] = 0xF4F4F4u;
            toneTable['B'] = 0x3E8A3Au;
            toneTable['n'] = 0xE1B48Eu;
            toneTable['M'] = 0xC98E72u;
            toneTable['T'] = 0x6CA644u;
            toneTable['t'] = 0x578C33u;
            toneTable['P'] = 0x6A4A30u;
            toneTable['p'] = 0x57391Fu;
            toneTable['G'] = 0x45372Au;
            toneTable['g'] = 0x382C21u;
        }

        // The Alex face is asymmetric, with a fringe on the right, so its rows differ from Steve's
        // and not just in colour.
        if (alex)
        {
            Put(8, 8, new[] { "HHHHHHHH", "HHHHHHHH", "HSSSSHHH", "SSSSSShH", "SWBSSBWH", "SSSSSSSH", "SSSMMSSS", "sSSSSSSs" }, toneTable);
            Put(16, 8, new[] { "HHHHHHHH", "HHHHHHHH", "SSHHHHHH", "SSSHHHHH", "SSSHHHHh", "SSSSHHHh", "SSSSHHHh", "sSSSHHHh" }, toneTable);
        }
        else
        {
            Put(8, 8, new[] { "HHHHHHHH", "HHHHHHHH", "HSSSSSSH", "SSSSSSSS", "SWBSSBWS", "SSSnnSSS", "SSMMMMSS", "sSSSSSSs" }, toneTable);
            Put(16, 8, new[] { "HHHHHHHH", "HHHHHHHH", "SSHHHHHH", "SSSHHHHh", "SSSSHHHh", "SSSSSSHh", "SSSSSSSh", "sSSSSSSs" }, toneTable);
        }
        var jumper = new[] { "TTTSSTTT" }.Concat(Enumerable.Repeat("TTTTTTTT", 10)).Concat(new[] { "tttttttt" }).ToArray();
        Put(20, 20, jumper, toneTable);
        Put(28, 20, Enumerable.Repeat("TTTt", 11).Concat(new[] { "tttt" }).ToArray(), toneTable);
        // The arm width must match the armWidth used in FromSkin, 3 for slim and 4 for wide, so
        // the slim front face is three columns wide.
        var armWidth = alex ? 3 : 4;
        var am = Enumerable.Repeat(new string('T', armWidth), 4).Concat(Enumerable.Repeat(new string('S', armWidth), 7)).Concat(new[] { new string('s', armWidth) }).ToArray();
        var amb = Enumerable.Repeat("TTTt", 4).Concat(Enumerable.Repeat("SSSs", 7)).Concat(new[] { "ssss" }).ToArray();
        Put(44, 20, am, toneTable); Put(40, 20, amb, toneTable);
        // The near arm's side faces start at 39 for slim, matching the offsets FromSkin reads in
        // its non-legacy branch.
        Put(36, 52, am, toneTable); Put(alex ? 39 : 40, 52, amb, toneTable);
        var lg = Enumerable.Repeat("PPPP", 9).Concat(new[] { "pppp", "GGGG", "gggg" }).ToArray();
        var lgb = Enumerable.Repeat("PPPp", 9).Concat(new[] { "pppp", "GGGg", "gggg" }).ToArray();
        Put(4, 20, lg, toneTable); Put(20, 52, lg, toneTable);
        Put(24, 52, lgb, toneTable); Put(0, 20, lgb, toneTable);
        // Written blue, green, red, alpha to match the order px reads back.
        var swz = new byte[64 * 64 * 4];
        for (var i = 0; i < px.Length; i++)
        {
            var c = px[i];
            swz[i * 4] = (byte)(c & 0xFF);
            swz[i * 4 + 1] = (byte)(c >> 8 & 0xFF);
            swz[i * 4 + 2] = (byte)(c >> 16);
            swz[i * 4 + 3] = c == 0 ? (byte)0 : (byte)255;
        }
        return swz;
    }

    /// <summary>The same look with the worn pieces of <paramref name="armor"/> painted over it.</summary>
    public PlayerLook Wearing(Armor armor)
    {
        // This is a shallow copy. Untouched parts share the same Sprite objects as this look.
        var look = new PlayerLook
        {
            HeadFront = HeadFront, HeadFrontBlink = HeadFrontBlink,
            HeadSide = HeadSide, BodyFront = BodyFront, BodySide = BodySide,
            NearArm = NearArm, FarArm = FarArm, Legs = Legs, Nose = Nose, CrossedArms = CrossedArms,
        };
        if (armor.Helmet is { } hm)
        {
            look.HeadFront = HeadFront.Painted((x, y) => head(hm, x, y, 8));
            look.HeadFrontBlink = HeadFrontBlink.Painted((x, y) => head(hm, x, y, 8));
            // The side keeps its top three rows and the back column, here the last one, down to
            // row 6; below that nothing is painted.
            look.HeadSide = HeadSide.Painted((x, y) => y > 2 && (y > 6 || x != HeadSide.Width - 1)  // the top three rows and the back edge
                ? null
                : DotMath.Shade(armorTone(hm, x, y, y == 2), 0.85));
        }
        if (armor.Chest is { } cm)
        {
            // Rows 0 to 9 of the 12-row torso are painted. The outer columns and row 9 take the
            // edge tone, and the upper-left 3x4 block may catch highlights.
            look.BodyFront = BodyFront.Painted((x, y) => y > 9 ? null : armorTone(cm, x, y, x == 0 || x == 7 || y == 9, x < 3 && y < 4));
            look.BodySide = BodySide.Painted((x, y) => y > 9 ? null : DotMath.Shade(armorTone(cm, x, y, y == 9), 0.82));
            // Only the top five rows of the arms are covered, so the hand and lower sleeve still
            // show.
            look.NearArm = NearArm.Painted((x, y) => y > 4 ? null : armorTone(cm, x, y, y == 4, y < 2));
            look.FarArm = FarArm.Painted((x, y) => y > 4 ? null : DotMath.Shade(armorTone(cm, x, y, y == 4), 0.85));
        }
        // boots paint the bottom rows, leggings the rows above them
        if (armor.Legs is not null || armor.Boots is not null)
        {
            // Boots take rows 9 and up and leggings rows 0 to 7, so row 8 always shows the leg
            // beneath. Columns 8 and 9 are the side strip and are shaded to 80%.
            look.Legs = Legs.Painted((x, y) =>
                armor.Boots is { } bt && y >= 9 ? x >= 8 ? DotMath.Shade(armorTone(bt, x, y, false), 0.8) : armorTone(bt, x, y, y == 9) :
                armor.Legs is { } lg && y <= 7 ? x >= 8 ? DotMath.Shade(armorTone(lg, x, y, false), 0.8) : armorTone(lg, x, y, y == 0 || y > 2 && (x == 3 || x == 4)) : null);
        }
        return look;
    }

    // One pixel of the page as (colour, alpha); outside the page it is transparent black
    private static System.ValueTuple<uint, byte> px(int x, int y, ref SkinPage a)
    {
        if (x < 0 || y < 0 || x >= a.w || y >= a.h)
        {
            // Reading outside the page gives alpha 0, which strips treats as transparent on a
            // modern page.
            return default;
        }
        var k = (y * a.w + x) * 4;
        // the page is stored blue first, then green, red and alpha
        return ((uint)a.pixels[k + 2] << 16 | (uint)a.pixels[k + 1] << 8 | a.pixels[k], a.pixels[k + 3]);
    }

    // The rows of one face of the page: the overlay's opaque pixel wins its place, else the base layer beneath
    private static uint[][] strips(ref SkinPage a, int x0, int y0, int fw, int fh, (int, int)? overlay = null, bool flip = false, int step = 1, double k = 1)
    {
        var faces = new uint[fh][];
        for (var f = 0; f < fh; f++)
        {
            var row = new List<uint>();
            for (var i = 0; i < fw; i += step)
            {
                var x = flip ? fw - 1 - i : i;
                // An overlay pixel counts only above half alpha (over 127); a pixel that is only
                // partly transparent falls through to the base layer.
                if (!a.legacy && overlay is { } ov)
                {
                    var (c, alpha) = px(ov.Item1 + x, ov.Item2 + f, ref a);
                    if (alpha > 127)
                    {
                        row.Add(0xFF000000u | DotMath.Shade(c, k));
                        continue;
                    }
                }
                var (core, ca) = px(x0 + x, y0 + f, ref a);
                // On a modern page any nonzero base alpha counts as opaque; a fully clear pixel
                // becomes 0, which sprite later shows as empty.
                row.Add(ca > 0 || a.legacy ? 0xFF000000u | DotMath.Shade(core, k) : 0u);
            }
            faces[f] = row.ToArray();
        }
        return faces;
    }

    // Faces laid side by side, left to right, into one sprite
    internal static Sprite sprite(params uint[][][] cols)
        => new(cols.Sum(c => c.Max(r => r.Length)), cols.Length != 0 ? cols[0].Length : 0, (px, py) =>
        {
            var x = px;
            foreach (var c in cols)
            {
                var r = c[py];
                if (x < r.Length)
                {
                    // A zero pixel becomes a hole; otherwise the alpha byte is removed before it
                    // is returned.
                    return r[x] != 0 ? r[x] & 0xFFFFFFu : null;
                }
                x -= r.Length;
            }
            return null;
        });

    // One armour tone: the edge tone, a scattered highlight on lit areas, else one of two body tones by noise
    internal static uint armorTone(ArmorMaterial m, int x, int y, bool edge, bool light = false)
    {
        // Noise seeds 81 and 82 differ so that the highlights and body tones fall in unrelated
        // patterns.
        return edge ? m.Tones[1] : light && DotMath.Noise(x, y, 81) < 0.45 ? m.Tones[4] : DotMath.Noise(x, y, 82) < 0.3 ? m.Tones[2] : m.Tones[3];
    }

    // The helmet over the face: the top two rows, the brim row with dark ends, and the cheek guards down both sides
    private static uint? head(ArmorMaterial m, int x, int y, int w)
        => y <= 1 ? armorTone(m, x, y, false, y == 0)
        : y == 2 ? armorTone(m, x, y, x == 0 || x == w - 1)
        : y >= 3 && y <= 5 && (x == 0 || x == w - 1) ? armorTone(m, x, y, true)
        : null;

    private struct SkinPage
    {
        public int w;
        public int h;
        public byte[] pixels;
        public bool legacy;
    }
}
