/*
 * Covers the mod name lookup in ModNames, exporting an instance as a Modrinth pack, and replacing
 * a mod jar with an update. MadeUpInstance builds a version folder whose JSON inherits 1.20.1 and
 * lists a Fabric loader library, next to config files, options.txt and a world save. The export
 * test can then check which overrides are written and which game version and loader the index
 * records.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Kiln.Core.Tests;

public class ModsTests
{
    [Fact]
    public void ModNamesFindsChineseNamesAndAliases()
    {
        // A known slug maps to its Chinese name, and an unknown slug gives null.
        Assert.Equal("机械动力", ModNames.Shared.Chinese("create"));
        Assert.Null(ModNames.Shared.Chinese("no-such-mod"));
        // An alias, case-insensitively; and a part of a Chinese name.
        Assert.Contains("ae2", ModNames.Shared.Search("ae2"));
        Assert.Contains("create", ModNames.Shared.Search("机械"));
        // A query of only whitespace is expected to match nothing, rather than match everything.
        Assert.Empty(ModNames.Shared.Search("  "));
    }

    /// <summary>A Fabric 1.20.1 instance whose game directory holds config/, options.txt and saves/.</summary>
    static McInstance MadeUpInstance()
    {
        var folder = TestEnvironment.NewFolder("export");
        // The instance's game directory is this version folder itself, so config and saves are
        // created inside it.
        var dir = Path.Combine(folder, "versions", "pack");
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        Directory.CreateDirectory(Path.Combine(dir, "saves", "World"));
        // The export is expected to derive the game version from inheritsFrom and the loader from
        // the fabric-loader library coordinate, as checked through Inspect below.
        File.WriteAllText(Path.Combine(dir, "pack.json"), """{"id":"pack","inheritsFrom":"1.20.1","libraries":[{"name":"net.fabricmc:fabric-loader:0.15.0"}]}""");
        File.WriteAllText(Path.Combine(dir, "config", "a.toml"), "x = 1");
        File.WriteAllText(Path.Combine(dir, "options.txt"), "fov:70");
        File.WriteAllText(Path.Combine(dir, "saves", "World", "level.dat"), "w");
        return new McInstance(folder, "pack");
    }

    [Fact]
    public async Task ExportWritesIndexAndChosenOverridesOnly()
    {
        var instance = MadeUpInstance();
        var output = Path.Combine(TestEnvironment.NewFolder("out"), "pack.mrpack");
        // Only config and options.txt are chosen, so saves/World must stay out of the archive.
        var result = await Modpack.Export(instance, "Pack", "1.0", "", new HashSet<string> { "config", "options.txt" }, output, new Job("export"));

        Assert.Equal(new Modpack.ExportResult(0, 2), result);
        var names = Zip.List(output);
        Assert.Contains("overrides/config/a.toml", names);
        Assert.Contains("overrides/options.txt", names);
        Assert.DoesNotContain(names, n => n.Contains("saves"));
        // Reading the exported archive back with Inspect checks that its index records 1.20.1 and
        // Fabric 0.15.0.
        var info = Modpack.Inspect(output);
        Assert.Equal("1.20.1", info.GameVersion);
        Assert.Equal(("Fabric", "0.15.0"), info.Loader);

        // A cancelled export leaves nothing behind, not even its part file.
        var cancelled = new Job("export");
        // The job is cancelled before Export starts.
        cancelled.Cancel();
        var second = Path.Combine(Path.GetDirectoryName(output)!, "cancelled.mrpack");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Modpack.Export(instance, "Pack", "1.0", "", new HashSet<string> { "config" }, second, cancelled));
        // Only the first export may remain in the folder: no cancelled.mrpack and no partial file.
        Assert.Equal(["pack.mrpack"], Directory.GetFiles(Path.GetDirectoryName(output)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ApplyReplacesTheJarAndKeepsDisabledOnesDisabled()
    {
        var jar = "new jar"u8.ToArray();
        using var server = new LocalServer().Add("/mod-2.jar", jar);
        var mods = TestEnvironment.NewFolder("mods");
        // The version's SHA-1 and size match the served bytes, so the download is expected to be
        // accepted.
        var version = new Modrinth.Version { FileUrl = server.Url("/mod-2.jar"), FileName = "mod-2.jar", Sha1 = Convert.ToHexStringLower(SHA1.HashData(jar)), Size = jar.Length };

        // The update is run once for an enabled jar and once for a jar with a .disabled suffix.
        foreach (var (old, expected) in new[] { ("mod-1.jar", "mod-2.jar"), ("mod-1.jar.disabled", "mod-2.jar.disabled") })
        {
            // Each case gets its own folder, named by Path.GetExtension: ".jar" for mod-1.jar and
            // ".disabled" for mod-1.jar.disabled. This way the old files of one case cannot mix
            // with the other's.
            var folder = Path.Combine(mods, Path.GetExtension(old));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, old), "old jar");
            await ModIndex.Apply(new ModIndex.Update(Path.Combine(folder, old), version), new Job("update"));
            // The old file must be gone, and the disabled case must keep its .disabled suffix on
            // the new name.
            Assert.Equal([expected], Directory.GetFiles(folder).Select(Path.GetFileName));
            Assert.Equal(jar, File.ReadAllBytes(Path.Combine(folder, expected)));
        }
    }
}
