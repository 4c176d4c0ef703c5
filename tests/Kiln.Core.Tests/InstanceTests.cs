/*
 * Tests turning a game folder of version JSONs into instances: scanning, inheritance merging, name
 * rules, rename and duplicate, world listing and archive import/export, and the per-instance setup
 * file. Each test builds a fresh folder with the helpers below, then checks results through
 * McInstance, InstanceScanner, InstanceManager and LauncherSettings. The class shares the "Shared
 * state" collection because one test changes the launcher-wide selected instance and restores it
 * afterwards.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Kiln.Core.Tests;

// Rename moves the launcher-wide selection along with the folder.
[Collection("Shared state")]
public class InstanceTests
{
    /// <summary>
    /// Writes versions/&lt;name&gt;/&lt;name&gt;.json and opens it as an instance; no jar is
    /// written, so jar-dependent behaviour must come from a parent or be added by the test.
    /// </summary>
    static McInstance Version(string folder, string name, string json)
    {
        Directory.CreateDirectory(Path.Combine(folder, "versions", name));
        File.WriteAllText(Path.Combine(folder, "versions", name, name + ".json"), json);
        return new McInstance(folder, name);
    }

    const string Vanilla = """
        {"id": "1.20.1", "type": "release", "releaseTime": "2023-06-12T13:25:51+00:00", "mainClass": "net.minecraft.client.main.Main",
         "libraries": [{"name": "com.mojang:brigadier:1.1.8"}], "arguments": {"game": ["--username"], "jvm": ["-Xss1M"]}}
        """;
    const string Fabric = """
        {"id": "fabric", "inheritsFrom": "1.20.1", "mainClass": "net.fabricmc.loader.impl.launch.knot.KnotClient",
         "libraries": [{"name": "net.fabricmc:fabric-loader:0.15.0"}], "arguments": {"jvm": ["-DFabricMcEmu=1"]}}
        """;

    /// <summary>
    /// Builds a save folder that Worlds treats as a world: a level.dat whose write time stands for
    /// the last-played time, one region file holding the world's name so a copy can be identified,
    /// and an optional icon.
    /// </summary>
    static string World(string saves, string name, DateTime played, bool icon = false)
    {
        var dir = Path.Combine(saves, name);
        Directory.CreateDirectory(Path.Combine(dir, "region"));
        File.WriteAllText(Path.Combine(dir, "region", "r.0.0.mca"), name);
        File.WriteAllText(Path.Combine(dir, "level.dat"), "level");
        File.SetLastWriteTimeUtc(Path.Combine(dir, "level.dat"), played);
        if (icon) File.WriteAllText(Path.Combine(dir, "icon.png"), "png");
        return dir;
    }

    [Fact]
    public void AGameFolderIsScannedIntoInstances()
    {
        var folder = TestEnvironment.NewFolder("game");
        Version(folder, "1.20.1", Vanilla);
        Version(folder, "fabric", Fabric);
        // Inherits from a version that is not in the folder, so it still scans but reports a
        // missing parent.
        Version(folder, "orphan", """{"id": "orphan", "inheritsFrom": "1.12.2", "type": "release"}""");
        // A folder with a jar but no JSON, which the scan keeps as an error; the empty folder and
        // the dot-named one below are dropped.
        Directory.CreateDirectory(Path.Combine(folder, "versions", "broken"));
        File.WriteAllText(Path.Combine(folder, "versions", "broken", "broken.jar"), "jar");
        Directory.CreateDirectory(Path.Combine(folder, "versions", "empty"));
        Version(folder, ".hidden", Vanilla);

        var found = InstanceScanner.Scan(folder);

        // The scan result has exactly this order. The modded child comes before the releases, and
        // the error entry comes last.
        Assert.Equal(["fabric", "1.20.1", "orphan", "broken"], found.Select(i => i.Name));
        Assert.Equal([McInstance.Category.Modded, McInstance.Category.Release, McInstance.Category.Release, McInstance.Category.Error],
            found.Select(i => i.Kind));
        var fabric = found[0];
        // The vanilla version is taken from the parent, and the loader version is read from the
        // fabric-loader library coordinate.
        Assert.Equal(("1.20.1", "0.15.0"), (fabric.VanillaVersion, fabric.LoaderVersion("Fabric")));
        Assert.Equal("1.12.2", found[2].MissingParent);
        Assert.Empty(InstanceScanner.Scan(TestEnvironment.NewFolder("nothing")));
    }

    [Fact]
    public void AChildInheritsWhatItDoesNotOverride()
    {
        var folder = TestEnvironment.NewFolder("game");
        Version(folder, "1.20.1", Vanilla);
        var fabric = Version(folder, "fabric", Fabric);

        // Parents lists the chain above the child, nearest first; here that is only the vanilla
        // version.
        Assert.Equal(["1.20.1"], fabric.Parents);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", fabric.Json["mainClass"].String);
        Assert.Equal(("fabric", "release"), (fabric.Json["id"].String, fabric.Type));
        // Libraries merge child first, then parent, while the JVM arguments below merge parent
        // first, then child; game arguments come only from the parent.
        Assert.Equal(["net.fabricmc:fabric-loader:0.15.0", "com.mojang:brigadier:1.1.8"], fabric.Json["libraries"].Array.Select(l => l["name"].String));
        Assert.Equal(["-Xss1M", "-DFabricMcEmu=1"], fabric.Json["arguments"]["jvm"].Array.Select(a => a.String));
        Assert.Equal(["--username"], fabric.Json["arguments"]["game"].Array.Select(a => a.String));
        // The child has no jar of its own, so the client jar path points into the parent's folder.
        Assert.Equal(Path.Combine(folder, "versions", "1.20.1", "1.20.1.jar"), fabric.ClientJar);

        // Two versions naming each other end the walk instead of looping.
        Version(folder, "a", """{"id": "a", "inheritsFrom": "b"}""");
        var loop = Version(folder, "b", """{"id": "b", "inheritsFrom": "a"}""");
        // For this two-version cycle the walk stops at eight entries rather than running forever.
        Assert.Equal(8, loop.Parents.Count);
    }

    [Fact]
    public void InstanceNamesMustWorkAsWindowsFolderNames()
    {
        var folder = TestEnvironment.NewFolder("game");
        Version(folder, "Taken", Vanilla);
        // Refused: whitespace only, reserved device names (with or without an extension, any
        // case), a trailing dot, path or wildcard characters, a leading dot, control characters,
        // and an existing instance name.
        foreach (var bad in new[] { " ", "CON", "con.txt", "LPT1", "name.", "a/b", "why?", "wow!", ".hidden", "tab\there", "Taken" })
            Assert.NotNull(InstanceManager.ValidateName(bad, folder));
        // Accepted: names that only contain a reserved word, COM0 (outside the reserved range),
        // spaces, and a name that merely starts like an existing one.
        foreach (var good in new[] { "console", "COM0", "My pack 1.20", "taken too" })
            Assert.Null(InstanceManager.ValidateName(good, folder));
    }

    [Fact]
    public void InstancesAreRenamedAndDuplicatedWithTheirFilesInStep()
    {
        var folder = TestEnvironment.NewFolder("game");
        var old = Version(folder, "1.20.1", Vanilla);
        File.WriteAllText(Path.Combine(old.Dir, "1.20.1.jar"), "jar");
        Directory.CreateDirectory(Path.Combine(old.Dir, "1.20.1-natives"));
        Directory.CreateDirectory(Path.Combine(old.Dir, ".kiln"));
        File.WriteAllText(Path.Combine(old.Dir, ".kiln", "classes.jsa"), "cds");
        // Setup is saved before duplicating, so the copy can be checked for keeping the memory
        // setting while dropping LastPlayed.
        LauncherSettings.Shared.SaveInstanceSetup(new() { MemoryGB = 3, LastPlayed = DateTime.UtcNow }, old.Dir);
        InstanceManager.Duplicate(old, "Copy");
        var copy = new McInstance(folder, "Copy");
        // The game version stays what it was, not the new name.
        Assert.Equal(("Copy", 3d, "1.20.1"), (copy.Json["id"].String, copy.Setup.MemoryGB, copy.VanillaVersion));
        // The copy starts unplayed.
        Assert.Null(copy.Setup.LastPlayed);

        // The selection is saved and restored in finally because other tests in the collection
        // read it.
        var selected = LauncherSettings.Shared.SelectedInstance;
        LauncherSettings.Shared.SelectedInstance = "1.20.1";
        try
        {
            // The surrounding spaces are trimmed, so the folder, the id and the selection all
            // become "New".
            InstanceManager.Rename(old, " New ");
            Assert.Equal("New", LauncherSettings.Shared.SelectedInstance);
        }
        finally { LauncherSettings.Shared.SelectedInstance = selected; }

        var renamed = new McInstance(folder, "New");
        Assert.False(Directory.Exists(old.Dir));
        Assert.Equal(("New", "1.20.1"), (renamed.Json["id"].String, renamed.VanillaVersion));
        // The jar follows the new name; the natives folder and the cached classes.jsa under .kiln
        // are not kept.
        Assert.Equal("jar", File.ReadAllText(Path.Combine(renamed.Dir, "New.jar")));
        Assert.False(Directory.Exists(Path.Combine(renamed.Dir, "1.20.1-natives")) || File.Exists(Path.Combine(renamed.Dir, ".kiln", "classes.jsa")));
        Assert.Equal(3, renamed.Setup.MemoryGB);

        // Duplicating onto a name that already exists is refused.
        Assert.Throws<LauncherException>(() => InstanceManager.Duplicate(renamed, "Copy"));
    }

    [Fact]
    public void AVersionOthersInheritFromKeepsItsName()
    {
        var folder = TestEnvironment.NewFolder("game");
        var vanilla = Version(folder, "1.20.1", Vanilla);
        Version(folder, "fabric", Fabric);

        // A version that another names in inheritsFrom is reported as a dependent and cannot be
        // renamed, and its files and the child's link stay as they were.
        Assert.Equal(["fabric"], InstanceManager.DependentsOf(vanilla));
        Assert.Throws<LauncherException>(() => InstanceManager.Rename(vanilla, "renamed"));
        Assert.True(File.Exists(Path.Combine(vanilla.Dir, "1.20.1.json")));
        Assert.Null(new McInstance(folder, "fabric").MissingParent);
    }

    [Fact]
    public void WorldsAreListedExportedAndImported()
    {
        var folder = TestEnvironment.NewFolder("game");
        var instance = Version(folder, "1.20.1", Vanilla);
        var saves = Path.Combine(instance.GameDir, "saves");
        World(saves, "Old world", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        World(saves, "New world", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), icon: true);
        // Has no level.dat, so it is not listed as a world.
        Directory.CreateDirectory(Path.Combine(saves, "not a world"));

        var worlds = InstanceManager.Worlds(instance);
        // Worlds are ordered by level.dat write time, newest first.
        Assert.Equal(["New world", "Old world"], worlds.Select(w => w.Name));
        Assert.NotNull(worlds[0].Icon);

        var archive = Path.Combine(TestEnvironment.NewFolder("export"), "backup.zip");
        InstanceManager.ExportWorld(worlds[0], archive);
        // The name is taken, so the imported copy gets a number.
        Assert.Equal("New world (2)", InstanceManager.ImportWorld(archive, instance));
        Assert.Equal("New world", File.ReadAllText(Path.Combine(saves, "New world (2)", "region", "r.0.0.mca")));
        Assert.Equal(3, InstanceManager.Worlds(instance).Count);
    }

    [Fact]
    public void AnArchiveIsImportedOnlyWhenItHoldsAWorld()
    {
        var folder = TestEnvironment.NewFolder("game");
        var instance = Version(folder, "1.20.1", Vanilla);
        var dir = TestEnvironment.NewFolder("archives");
        string Zip(string name, params string[] entries)
        {
            var path = Path.Combine(dir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var e in entries) using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write(e);
            return path;
        }

        // A level.dat at the top: the world is named after the archive. Entries that climb out of
        // the unpacking folder land inside it.
        Assert.Equal("Flat", InstanceManager.ImportWorld(Zip("Flat.zip", "level.dat", "region/r.0.0.mca", "../../../outside.txt"), instance));
        // The stray entry is written inside the new world folder, not beside the saves folder.
        Assert.True(File.Exists(Path.Combine(instance.GameDir, "saves", "Flat", "outside.txt")));
        // Only a __MACOSX copy of level.dat is present, so no world is found, and the import is
        // refused.
        Assert.Throws<LauncherException>(() => InstanceManager.ImportWorld(Zip("mac.zip", "__MACOSX/W/level.dat", "readme.txt"), instance));
        Assert.Equal(["Flat"], InstanceManager.Worlds(instance).Select(w => w.Name));
    }

    [Fact]
    public void PerInstanceSetupIsSavedAndReadBack()
    {
        var instance = Version(TestEnvironment.NewFolder("game"), "1.20.1", Vanilla);
        var played = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // Every optional field except JvmArgs is set, so the test can check that an unset field is
        // left out of the stored file.
        LauncherSettings.Shared.SaveInstanceSetup(new()
        {
            Isolation = true, JavaPath = "/opt/jdk21/bin/java", MemoryGB = 6, LastPlayed = played, Account = "offline:abc",
        }, instance.Dir);

        var setup = instance.Setup;
        Assert.Equal((true, "/opt/jdk21/bin/java", 6d, played, "offline:abc"),
            (setup.Isolation, setup.JavaPath, setup.MemoryGB, setup.LastPlayed, setup.Account));
        Assert.Null(setup.JvmArgs);
        // Isolation on makes the game run inside the instance's own folder; with setup unreadable
        // below, it falls back to the shared game folder.
        Assert.Equal(instance.Dir, instance.GameDir);
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(instance.Dir, ".kiln", "setup.json")))!.AsObject();
        Assert.False(stored.ContainsKey("jvmArgs"));
        // lastPlayed is stored as seconds since 2001-01-01 UTC, not as a date string.
        Assert.Equal((played - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, (double)stored["lastPlayed"]!);

        // A damaged file means no overrides.
        File.WriteAllText(Path.Combine(instance.Dir, ".kiln", "setup.json"), "{ nope");
        Assert.Null(instance.Setup.Isolation);
        Assert.Equal(instance.Folder, instance.GameDir);
    }
}
