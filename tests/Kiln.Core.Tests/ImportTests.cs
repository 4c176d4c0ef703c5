/*
 * Checks importing instances from other launchers. LauncherImport.Inspect recognises a folder by
 * the files each launcher leaves, InspectArchive unpacks a zip into a temporary candidate that
 * ReleaseTemporary deletes, Plan and AvailableName choose free instance names, and Run copies a
 * candidate into the game folder. Pcl2 detection and takeover write into LauncherSettings.Shared,
 * so that test saves the settings it touches and restores them.
 */
using System.IO.Compression;
using static Kiln.Core.LauncherImport;

namespace Kiln.Core.Tests;

// Run and TakeOver read and change LauncherSettings.Shared.
[Collection("Shared state")]
public class ImportTests
{
    /// <summary>
    /// A pack listing the game at 1.20.1 plus Fabric loader 0.15.0, in the mmc-pack.json layout.
    /// </summary>
    const string Pack = """{"components":[{"uid":"net.minecraft","version":"1.20.1"},{"uid":"net.fabricmc.fabric-loader","version":"0.15.0"}]}""";

    /// <summary>
    /// Creates any missing parent folders first, so nested paths need only one call; the text
    /// defaults to empty for files that only have to exist.
    /// </summary>
    static void Write(string root, string path, string text = "")
    {
        var file = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    [Theory]
    [InlineData(Source.MultiMC, "Pack", "1.20.1, Fabric 0.15.0", ".minecraft/mods/a.jar", "instance.cfg", "[General]\nname=Pack\n", "mmc-pack.json", Pack)]
    [InlineData(Source.CurseForge, "Cf", "1.20.1, Forge 47.2.0", "mods/a.jar", "minecraftinstance.json",
        """{"name":"Cf","gameVersion":"1.20.1","baseModLoader":{"name":"forge-47.2.0","forgeVersion":"47.2.0"}}""")]
    [InlineData(Source.Official, "Profile", "1.20.1", "game/mods/a.jar", "launcher_profiles.json",
        """{"profiles":{"p":{"name":"Profile","lastVersionId":"1.20.1","gameDir":"$DIR/game"}}}""")]
    [InlineData(null, null, null, "mods/a.jar", "readme.txt", "")]
    public void InspectReadsEachLauncherFormat(Source? source, string? name, string? summary, string mod, params string[] files)
    {
        var dir = TestEnvironment.NewFolder("inspect");
        // Files arrive as name and content pairs; $DIR becomes the temporary folder with forward
        // slashes, so the profile's gameDir points at a real folder.
        for (var i = 0; i < files.Length; i += 2) Write(dir, files[i], files[i + 1].Replace("$DIR", dir.Replace('\\', '/')));
        Write(dir, mod);
        var found = Inspect(dir);
        // A folder with no recognised launcher file gives null, so all three fields are null.
        Assert.Equal((source, name, summary), (found?.Source, found?.Name, found?.Summary));
        // Each layout puts a.jar in that launcher's own mods folder, and exactly one mod is
        // counted.
        if (found is not null) Assert.Equal(1, found.ModCount);
    }

    [Fact]
    public void ArchiveIsUnpackedUntilReleasedAndFoldersAreLeftAlone()
    {
        var src = TestEnvironment.NewFolder("export");
        Write(src, "Pack/instance.cfg", "name=Zipped");
        Write(src, "Pack/mmc-pack.json", Pack);
        Write(src, "Pack/.minecraft/saves/World/level.dat");
        var zip = Path.Combine(TestEnvironment.NewFolder("zip"), "pack.zip");
        ZipFile.CreateFromDirectory(src, zip);
        Assert.True(IsInstanceArchive(zip));

        var candidate = InspectArchive(zip);
        // The candidate's Id is the archive path, and the one save folder counts as one world.
        Assert.Equal((zip, "Zipped", 1), (candidate.Id, candidate.Name, candidate.WorldCount));
        ReleaseTemporary(candidate);
        Assert.False(Directory.Exists(candidate.ContentDir));

        // The form releases every candidate it drops, so a real instance folder must survive it.
        var folder = Inspect(Path.Combine(src, "Pack"))!;
        ReleaseTemporary(folder);
        Assert.True(Directory.Exists(folder.ContentDir));
    }

    [Fact]
    public void NamesAvoidTakenOnesAndEachOther()
    {
        var folder = TestEnvironment.NewFolder("names");
        Directory.CreateDirectory(Path.Combine(folder, "versions", "Pack"));
        // versions/Pack already exists, so the first free name is "Pack (2)".
        Assert.Equal("Pack (2)", AvailableName("Pack", folder));
        var plan = Plan([new Candidate { Name = "Pack" }, new Candidate { Name = "Pack" }, new Candidate { Name = "A: B" }], folder);
        // Taken names and names earlier in the same plan are both avoided by counting upward, and
        // the colon becomes an underscore.
        Assert.Equal(["Pack (2)", "Pack (3)", "A_ B"], plan.Select(p => p.Name));
    }

    [Fact]
    public async Task RunInstallsAnInstalledVersionAndCopiesModsAndWorlds()
    {
        var folder = TestEnvironment.NewFolder("game");
        Write(folder, "versions/1.20.1/1.20.1.json", """{"id":"1.20.1","type":"release","releaseTime":"2023-06-12T00:00:00+00:00"}""");
        Write(folder, "versions/1.20.1/1.20.1.jar", "jar");
        var source = TestEnvironment.NewFolder("prism");
        Write(source, "instance.cfg", "name=Mine");
        Write(source, "mmc-pack.json", """{"components":[{"uid":"net.minecraft","version":"1.20.1"}]}""");
        Write(source, ".minecraft/mods/a.jar");
        Write(source, ".minecraft/saves/World/level.dat");
        var candidate = Inspect(source)!;

        // The version list names 1.20.1; its JSON is already in the folder, so nothing is fetched.
        await ModpackTests.WithVersionList([new RemoteVersion("1.20.1", "release", "", "", DateTime.UnixEpoch)],
            () => LauncherImport.Run(candidate, "Mine", folder, new Job("import")));
        var dir = Path.Combine(folder, "versions", "Mine");
        Assert.True(File.Exists(Path.Combine(dir, "mods", "a.jar")));
        Assert.True(File.Exists(Path.Combine(dir, "saves", "World", "level.dat")));
        // The instance's setup records the folder it was imported from.
        Assert.Equal(candidate.ContentDir, new McInstance(folder, "Mine").Setup.ImportedFrom);
        // Run copies instead of moving, so the source keeps its mod.
        Assert.True(File.Exists(Path.Combine(source, ".minecraft", "mods", "a.jar")));

        // A taken name fails without removing the instance that holds it.
        await Assert.ThrowsAsync<LauncherException>(() => LauncherImport.Run(candidate, "Mine", folder, new Job("again")));
        Assert.True(File.Exists(Path.Combine(dir, "mods", "a.jar")));
    }

    [Fact]
    public void Pcl2IsDetectedAndTakenOver()
    {
        var root = TestEnvironment.NewFolder("pcl");
        Write(root, "PCL/Setup.ini", "LaunchAdvanceJvm:-Xss4m\nLaunchArgumentInfo:PCL Test\n");
        Write(root, ".minecraft/versions/1.20.1/1.20.1.json", """{"id":"1.20.1","type":"release"}""");
        var s = LauncherSettings.Shared;
        // The six settings TakeOver may change are captured, so the finally block can put them
        // back for the other tests sharing this state.
        var before = (s.Pcl2Root, s.Pcl2TakenOver, s.MinecraftFolder, s.ExtraFolders, s.JvmArgs, s.CustomInfo);
        try
        {
            s.Pcl2Root = root;
            var found = Pcl2.Detect(20);
            Assert.Equal(root, found?.Root);
            var done = Pcl2.TakeOver(found!);
            var game = Path.Combine(root, ".minecraft");
            // Three settings are applied from Setup.ini, one version folder is counted, and the
            // game folder is the .minecraft next to PCL.
            Assert.Equal((3, 1, game), (done.Applied.Count, done.VersionCount, done.GameFolder));
            Assert.Equal((game, "-Xss4m", "PCL Test", true), (s.MinecraftFolder, s.JvmArgs, s.CustomInfo, s.Pcl2TakenOver));
        }
        finally
        {
            (s.Pcl2Root, s.Pcl2TakenOver, s.MinecraftFolder, s.ExtraFolders, s.JvmArgs, s.CustomInfo) = before;
        }
    }
}
