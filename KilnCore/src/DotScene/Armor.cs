namespace Kiln.Core.DotScene;

/// <summary>The armour a character wears: one material per piece, or none.</summary>
public class Armor
{
    /// <summary>
    /// A null piece means that slot is left unpainted by Wearing.
    /// </summary>
    public ArmorMaterial? Helmet, Chest, Legs, Boots;

    public static Armor Full(ArmorMaterial m) => new() { Helmet = m, Chest = m, Legs = m, Boots = m };
}
