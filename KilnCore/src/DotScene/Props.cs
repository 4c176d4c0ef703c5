/*
 * Describes what a drawn player wears, holds and how it is posed. PlayerProps collects optional
 * equipment slots plus a HeldItem. HeldItem pairs a Sprite with a Swings flag and offers
 * ready-made presets, each built from equal-width row strings and a character-to-colour palette.
 * PlayerPose is a record of numeric and boolean pose parameters whose defaults are all zero, false
 * or null except ArmAngle.
 */
using System.Collections.Generic;

namespace Kiln.Core.DotScene;

/// <summary>
/// Only Armor starts non-null; every other slot defaults to null or false, so code reading them has
/// to handle absence.
/// </summary>
public class PlayerProps
{
    public Armor Armor = new();
    public ArmorMaterial? RemovableHelmet;
    public Sprite? Shoulder;
    public Sprite? Offhand;
    public bool Elytra;
    public HeldItem? Held;
}

/// <summary>
/// Swings defaults to true; presets opt out with swings: false, or positionally with false as
/// RecoveryCompass and ExplorerMap do.
/// </summary>
public class HeldItem(Sprite sprite, bool swings = true)
{
    public readonly Sprite Sprite = sprite;
    public readonly bool Swings = swings;

    /// <summary>
    /// Builds the rows procedurally: six head rows, then nine shaft rows with a darker row inserted
    /// before the first, fourth and seventh (i = 0, 3, 6), giving twelve, then five closing rows,
    /// 23 rows in all, each five characters wide.
    /// </summary>
    private static string[] TridentRows()
    {
        var r = new List<string> { "l.l.l", "L.L.L", "M.M.M", "MMMMM", ".MLM.", "..M.." };
        for (var i = 0; i < 9; i++)
        {
            if (i % 3 == 0) r.Add("..s..");
            r.Add("..S..");
        }
        r.AddRange(new[] { "..G..", "..g..", "..G..", "..S..", "..s.." });
        return r.ToArray();
    }

    /// <summary>
    /// DiamondSword and NetheriteSword use the identical row layout and differ only in their
    /// palettes.
    /// </summary>
    public static readonly HeldItem DiamondSword = new(new Sprite(new[]
        {
            "..o..", ".oLo.", ".oLo.", ".oMo.", ".oLo.", ".oMo.", ".oLo.",
            ".oMo.", ".oLo.", "tTTTt", "..h..", "..h..", ".tTt.",
        }, new Dictionary<char, uint>
        { ['o'] = 0x0F5E55, ['L'] = 0xA1FBE8, ['M'] = 0x4AEDD9, ['t'] = 0x1A9B8A, ['T'] = 0x2BC7AC, ['h'] = 0x6B4A2C }));

    public static readonly HeldItem NetheriteSword = new(new Sprite(new[]
        {
            "..o..", ".oLo.", ".oLo.", ".oMo.", ".oLo.", ".oMo.", ".oLo.",
            ".oMo.", ".oLo.", "tTTTt", "..h..", "..h..", ".tTt.",
        }, new Dictionary<char, uint>
        { ['o'] = 0x1E1B1E, ['L'] = 0x8A7E8A, ['M'] = 0x4D494D, ['t'] = 0x2B282B, ['T'] = 0x5A4E44, ['h'] = 0x3A2A22 }));

    public static readonly HeldItem Mace = new(new Sprite(new[]
        {
            ".k.k.k.", "kHhHhHk", "kHHhHHk", "dHhHHhd", "kHHHHHk", ".kdHdk.",
            "..kck..", "...b...", "...B...", "...b...", "...B...", "...b...",
            "...B...", "..kbk..",
        }, new Dictionary<char, uint>
        { ['k'] = 0x24262A, ['d'] = 0x3A3D42, ['H'] = 0x5A5E66, ['h'] = 0x9EA3AD,
          ['c'] = 0x7A6A4A, ['b'] = 0x8A93D8, ['B'] = 0x5A63A8 }));

    /// <summary>
    /// Because the field is static readonly, TridentRows runs once, during the class's static
    /// initialisation.
    /// </summary>
    public static readonly HeldItem Trident = new(new Sprite(TridentRows(), new Dictionary<char, uint>
    {
        ['l'] = 0xD9F2EC, ['L'] = 0x9FE3D6, ['M'] = 0x6FB8A8, ['S'] = 0x4E8B7E, ['s'] = 0x3E7066,
        ['G'] = 0x5FA394, ['g'] = 0x2E5A52,
    }));

    public static readonly HeldItem Brush = new(new Sprite(new[]
        {
            ".FFF.", "FFfFF", "FfFfF", ".FFF.", ".cCc.",
            "..w..", "..W..", "..w..", "..W..",
        }, new Dictionary<char, uint>
        { ['F'] = 0xE6D3A8, ['f'] = 0xC9B184, ['c'] = 0xB0602E, ['C'] = 0xD9844A, ['w'] = 0x8B5A2B, ['W'] = 0xA36C38 }));

    /// <summary>
    /// Spyglass, HoneyBottle, RecoveryCompass and ExplorerMap are the presets that pass false for
    /// Swings.
    /// </summary>
    public static readonly HeldItem Spyglass = new(new Sprite(new[]
        {
            "aAa", "oCo", "oCo", "ocO", "oCo", "dDd", "dDd",
        }, new Dictionary<char, uint>
        { ['a'] = 0xB9A6E8, ['A'] = 0x8E6FD6, ['o'] = 0x6E3A1E, ['C'] = 0xE08A3A,
          ['c'] = 0xF5B46A, ['O'] = 0xB05A2E, ['d'] = 0x4A2414, ['D'] = 0x6A3420 }), swings: false);

    public static readonly HeldItem Crossbow = new(new Sprite(new[]
        { "..s..", "..b..", "wWWWw", ".SbS.", "..W..", "..b..", "..W..", "..i..", "..W..", "..W..", "..w..", "..w.." },
            new Dictionary<char, uint>
            { ['W'] = 0x8A5A2E, ['w'] = 0x5E3A1E, ['b'] = 0xC8A878, ['s'] = 0xC4C8CE, ['S'] = 0x9A9EA4, ['i'] = 0x6E7276 }));

    public static readonly HeldItem HoneyBottle = new(new Sprite(new[]
    { "..cc..", "..gg..", ".gHHg.", "gHhHHg", "gHHHHg", "gHHhHg", ".gggg." },
        new Dictionary<char, uint>
        { ['c'] = 0xB05A3A, ['g'] = 0xC8E4F0, ['H'] = 0xF5A42E, ['h'] = 0xFFD06A }), swings: false);

    public static readonly HeldItem RecoveryCompass = new(new Sprite(new[]
        { "..oooo..", ".oGggGo.", "oGkCkkGo", "oGkCCkGo", "ogkkCkgo", "oGkkkkGo", ".oCCCCo.", "..oooo.." },
        new Dictionary<char, uint>
        { ['o'] = 0x1E2226, ['G'] = 0x8A9096, ['g'] = 0x5A6066, ['k'] = 0x0E1A1E, ['C'] = 0x2AD6E8 }), false);

    public static readonly HeldItem ExplorerMap = new(new Sprite(new[]
    { "oooooooo", "oPPPPPPo", "oPgGPPPo", "oPPGgPbo", "oPPPPbPo", "oPrPPPPo", "oPPPPPPo", "oooooooo" },
        new Dictionary<char, uint>
        { ['o'] = 0x8A6A3A, ['P'] = 0xF2E6C2, ['g'] = 0x5DA03F, ['G'] = 0x3E7A2C, ['b'] = 0x4A78EE, ['r'] = 0xD8341F }), false);
}

/// <summary>
/// As a record, a pose can be copied with a with-expression and compared by value across these
/// fields; Walk is nullable so having no value stays distinct from 0.
/// </summary>
public record PlayerPose
{
    public double ArmAngle = 0.06;
    public double ItemTilt;
    public double ItemUp;
    public int Lift;
    public int Dx;
    public int HeadDip;
    public bool LookBack;
    public double? Walk;
    public double HelmetLift;
    public double Hurt;
    public bool Sitting;
    public bool Sneaking;
    public bool Blocking;
    public bool Flying;
}
