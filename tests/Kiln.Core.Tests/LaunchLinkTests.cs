namespace Kiln.Core.Tests;

public class LaunchLinkTests
{
    /// <summary>
    /// Each name gets a minimal release JSON in a fresh folder, and the scanned list is returned.
    /// </summary>
    static IReadOnlyList<McInstance> Instances(params string[] names)
    {
        var folder = TestEnvironment.NewFolder("game");
        foreach (var name in names)
        {
            Directory.CreateDirectory(Path.Combine(folder, "versions", name));
            File.WriteAllText(Path.Combine(folder, "versions", name, name + ".json"), $$"""{"id": "{{name}}", "type": "release"}""");
        }
        return InstanceScanner.Scan(folder);
    }

    [Fact]
    public void ALaunchLinkCarriesItsInstanceWorldAndServer()
    {
        // The names include +, & and non-ASCII text, so Create must escape them in a way that
        // Parse undoes.
        var link = LaunchLink.Create("Pack + 1.20 & more", "World + 世界", "localhost:25565");
        var parsed = LaunchLink.Parse(link);
        Assert.Equal(new LaunchLink(LauncherAction.Launch, "Pack + 1.20 & more", "World + 世界", "localhost:25565"), parsed);

        var instance = parsed!.Resolve(Instances("Vanilla", "Pack + 1.20 & more"), selected: "Vanilla");
        Assert.Equal("Pack + 1.20 & more", instance.Name);
        var options = parsed.Options();
        Assert.Equal(("World + 世界", "localhost:25565"), (options.World, options.ServerIp));

        // The first instance value is used, the empty world value counts as none, and "play"
        // parses as the launch action.
        Assert.Equal(new LaunchLink(LauncherAction.Launch, "Vanilla"), LaunchLink.Parse("kiln://play?instance=Vanilla&instance=Other&world="));
        // The scheme matches in any case, and actions other than launch drop the instance
        // parameter.
        Assert.Equal(new LaunchLink(LauncherAction.Tasks), LaunchLink.Parse("KILN://tasks?instance=ignored"));
        Assert.Equal(new LaunchLink(LauncherAction.Log), LaunchLink.Parse("kiln://log"));
        Assert.Equal(new LaunchLink(LauncherAction.Show), LaunchLink.Parse("kiln://show/"));
    }

    [Fact]
    public void ALinkWithoutAnInstanceUsesTheSelectionAndOneNamingAMissingInstanceIsRefused()
    {
        var instances = Instances("Vanilla", "Fabric");
        var bare = LaunchLink.Parse("kiln://launch")!;
        Assert.Null(bare.Instance);
        // The selection "fabric" finds "Fabric", so matching ignores case.
        Assert.Equal("Fabric", bare.Resolve(instances, "fabric").Name);
        // With no instance in the link and no selection there is nothing to launch, so the link is
        // refused.
        Assert.Throws<LauncherException>(() => bare.Resolve(instances, null));
        Assert.Throws<LauncherException>(() => LaunchLink.Parse("kiln://launch/Gone")!.Resolve(instances, "Vanilla"));
    }

    [Fact]
    public void LinksOfAnotherKindAreRefused()
    {
        // An 8192-character instance name is over the accepted length, so Parse returns null.
        Assert.Null(LaunchLink.Parse("kiln://launch/" + new string('a', 8192)));
        Assert.Null(LaunchLink.Parse("kiln://uninstall/Vanilla"));
        Assert.Null(LaunchLink.Parse("https://launch/Vanilla"));
        Assert.Null(LaunchLink.Parse("not a link"));
    }
}
