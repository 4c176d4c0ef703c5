namespace Kiln.Core.DotScene;

/// <summary>
/// One kind of worn plate: five tones of the same family, darkest to brightest, read by <see cref="PlayerLook.Wearing"/> wherever a helmet, a chest plate,
/// leggings or boots are worn.
/// </summary>
public class ArmorMaterial(uint[] tones)
{
    /// <summary>
    /// Every material must have at least five tones, because indices 1 to 4 are read directly.
    /// </summary>
    public readonly uint[] Tones = tones;  // edges take [1], the body [2] and [3], highlights [4]

    public static readonly ArmorMaterial
        Diamond = new([0x0F5E55, 0x1A9B8A, 0x2BC7AC, 0x4AEDD9, 0xA1FBE8]),
        Netherite = new([0x1E1B1E, 0x2B282B, 0x3E3A3E, 0x4D494D, 0x7A6F7A]),
        Turtle = new([0x1F4F22, 0x2D7A30, 0x3A9C3D, 0x47BF4A, 0x8FE08A]),
        Gold = new([0x7A5A12, 0xB08A1E, 0xD9B02E, 0xF5D74A, 0xFFF39A]),
        Copper = new([0x6E3420, 0x9C4E36, 0xC0644A, 0xE0805A, 0xF5A47E]);
}
