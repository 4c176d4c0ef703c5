using System.Text.RegularExpressions;

namespace Kiln.Core.DotScene;

/// <summary>Picks the home page scene for a game version.</summary>
public static class DotScenes
{
    private static readonly IDotScene[] All =
    {
        new TheEnd(), new JungleUpdate(), new DesertTrade(), new PrettyScary(), new RedstoneUpdate(),
        new HorseUpdate(), new ChangedTheWorld(), new PvpArena(), new CombatUpdate(), new Frostburn(),
        new Exploration(), new WorldOfColor(), new UpdateAquatic(), new VillageAndPillage(), new BuzzyBees(),
        new NetherUpdate(), new CavesAndCliffsI(), new CavesAndCliffsII(), new WildUpdate(), new TrailsAndTales(),
        new TrickyTrials(), new GardenAwakens(), new SpringToLife(), new ChaseTheSkies(), new CopperAge(),
        new MountsOfMayhem(), new TinyTakeover(), new SulfurCaves(), new WildernessBound(), new IceCaves(),
    };

    private static readonly IDotScene Fallback = new Plains();

    /// <summary>
    /// The scene of the update the version belongs to: the newest scene id not above it with the
    /// same first number (1.x, 26.x). "1.20.4" and "1.20-pre1" get 1.20's scene; snapshots
    /// ("24w14a"), alphas and betas, and versions of no line with scenes ("2.0") get Plains.
    /// </summary>
    public static IDotScene SceneFor(string vanillaVersion)
    {
        var m = Regex.Match(vanillaVersion, @"^\d+(\.\d+)+");
        if (!m.Success) return Fallback;
        var v = Parts(m.Value);
        return All.Where(s => { var p = Parts(s.Id); return p[0] == v[0] && Compare(p, v) <= 0; })
                  .MaxBy(s => Parts(s.Id), Comparer<int[]>.Create(Compare)) ?? Fallback;
    }

    private static int[] Parts(string id) => id.Split('.').Select(int.Parse).ToArray();

    private static int Compare(int[] a, int[] b)
    {
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }
}
