/*
 * Checks the modpack code against archives built on the spot. Zip writes named text entries into a
 * new archive, and Sha1 gives the lowercase hex digest that a pack index quotes. Inspect is given
 * Modrinth archives, CurseForge archives and archives that are neither. Install and
 * CollectManualDownloads run against a LocalServer and folders under the test root.
 * WithVersionList puts a given version list into VersionManifest's private cache through
 * reflection and restores the old value afterwards, so Install resolves the pack's game version
 * from the versions the test serves.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Kiln.Core.Tests;

// The official version list is process-wide; these tests stand in for it and put it back.
[Collection("Shared state")]
public class ModpackTests
{
    static string Zip(string path, params (string Name, string Text)[] entries)
    {
        // ZipArchiveMode.Create opens the file as a new file, so the path must not exist yet;
        // every caller passes a name inside a fresh folder.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
        return path;
    }

    /// <summary>
    /// For example, Sha1("mod") is the SHA-1 of the three UTF-8 bytes of "mod", as lowercase hex,
    /// which is the form written into hashes.sha1 below.
    /// </summary>
    static string Sha1(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// The version list as the launcher holds it once fetched in a session (the official list is
    /// at a fixed host), with the given versions in it.
    /// </summary>
    internal static async Task WithVersionList(RemoteVersion[] versions, Func<Task> run)
    {
        // If the field cannot be found, the ! lets null through and the SetValue call below
        // throws, so the test fails instead of running against the real list.
        var cache = typeof(VersionManifest).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = cache.GetValue(null);
        // The first version's id goes into the Result, so versions must hold at least one entry.
        cache.SetValue(null, new VersionManifest.Result(versions[0].Id, null, versions));
        // The finally block puts the earlier cache back even when run throws, so a failing test
        // does not leave its list behind for the next test.
        try { await run(); }
        finally { cache.SetValue(null, before); }
    }

    [Fact]
    public void ModrinthAndCurseForgePacksAreInspected()
    {
        var dir = TestEnvironment.NewFolder("packs");
        // The index lists three files, but the one with env.client "unsupported" is expected to be
        // skipped, so FileCount is 2. The fabric-loader dependency is expected to come back as the
        // loader ("Fabric", "0.15.0").
        var mrpack = Zip(Path.Combine(dir, "Fabulous.mrpack"), ("modrinth.index.json", """
            {"formatVersion": 1, "game": "minecraft", "name": "Fabulous", "versionId": "2.1", "summary": "Light and quick",
             "dependencies": {"minecraft": "1.20.1", "fabric-loader": "0.15.0"},
             "files": [{"path": "mods/a.jar"}, {"path": "mods/b.jar", "env": {"client": "required"}},
                       {"path": "mods/server.jar", "env": {"client": "unsupported"}}]}
            """));
        var info = Modpack.Inspect(mrpack);
        Assert.Equal((Modpack.Format.Modrinth, "Fabulous", "2.1", "Light and quick", "1.20.1", 2),
            (info.FormatKind, info.Name, info.Version, info.Summary, info.GameVersion, info.FileCount));
        Assert.Equal(("Fabric", "0.15.0"), info.Loader);

        // Fabric is listed first, but the loader marked primary, forge-47.2.0, is expected to win,
        // split at the dash into ("Forge", "47.2.0"). Both files count, whether or not they are
        // marked required.
        var cf = Zip(Path.Combine(dir, "Forged.zip"), ("manifest.json", """
            {"manifestType": "minecraftModpack", "name": "Forged", "version": "1.0", "author": "someone", "overrides": "overrides",
             "minecraft": {"version": "1.20.1", "modLoaders": [{"id": "fabric-0.14.0"}, {"id": "forge-47.2.0", "primary": true}]},
             "files": [{"projectID": 1, "fileID": 10, "required": true}, {"projectID": 2, "fileID": 20}]}
            """));
        info = Modpack.Inspect(cf);
        Assert.Equal((Modpack.Format.CurseForge, "Forged", "1.20.1", 2), (info.FormatKind, info.Name, info.GameVersion, info.FileCount));
        Assert.Equal(("Forge", "47.2.0"), info.Loader);
    }

    [Fact]
    public void ArchivesThatAreNoPackAreRefused()
    {
        var dir = TestEnvironment.NewFolder("packs");
        // This archive has no index at all.
        Assert.Throws<LauncherException>(() => Modpack.Inspect(Zip(Path.Combine(dir, "a.zip"), ("readme.txt", "hi"))));
        // This manifest's manifestType is not minecraftModpack.
        Assert.Throws<LauncherException>(() => Modpack.Inspect(Zip(Path.Combine(dir, "b.zip"), ("manifest.json", """{"manifestType": "other"}"""))));
        // This Modrinth index has no minecraft dependency.
        Assert.Throws<LauncherException>(() => Modpack.Inspect(Zip(Path.Combine(dir, "c.mrpack"), ("modrinth.index.json", """{"dependencies": {}}"""))));
        // A damaged Modrinth index falls through to the CurseForge manifest beside it.
        var both = Zip(Path.Combine(dir, "d.zip"), ("modrinth.index.json", "{ damaged"),
            ("manifest.json", """{"manifestType": "minecraftModpack", "minecraft": {"version": "1.12.2"}}"""));
        var info = Modpack.Inspect(both);
        // The manifest has no name, so the name is expected to come from the archive's file name
        // without its extension, "d". It also has no modLoaders, so Loader is null.
        Assert.Equal((Modpack.Format.CurseForge, "d", null), (info.FormatKind, info.Name, info.Loader));
    }

    [Fact]
    public async Task APackIsInstalledOverAnInstalledGameWithItsFilesAndOverrides()
    {
        // All three jars are served, but only mod.jar should ever be requested (checked at the
        // end).
        using var server = new LocalServer().Add("/mod.jar", "mod").Add("/server.jar", "server").Add("/escape.jar", "escape");
        var folder = TestEnvironment.NewFolder("game");
        // The vanilla game is installed from the local server first, so the pack is laid over an
        // existing 1.19.2.
        var version = InstallTests.ServeVersion(server, "1.19.2");
        await Installer.Install(version, "1.19.2", null, folder, new Job("game"));
        // mod.jar carries a matching sha1 and a size of 3. server.jar is client-unsupported, and
        // ../escape.jar climbs out of the instance. config/a.cfg appears in both overrides and
        // client-overrides, while b.cfg appears only in overrides.
        var pack = Zip(Path.Combine(TestEnvironment.NewFolder("packs"), "Pack.mrpack"),
            ("modrinth.index.json", $$"""
                {"name": "Pack", "versionId": "3", "dependencies": {"minecraft": "1.19.2"}, "files": [
                  {"path": "mods/mod.jar", "hashes": {"sha1": "{{Sha1("mod")}}"}, "fileSize": 3, "downloads": ["{{server.Url("/mod.jar")}}"]},
                  {"path": "mods/server.jar", "env": {"client": "unsupported"}, "downloads": ["{{server.Url("/server.jar")}}"]},
                  {"path": "../escape.jar", "downloads": ["{{server.Url("/escape.jar")}}"]}]}
                """),
            ("overrides/config/a.cfg", "from overrides"), ("overrides/config/b.cfg", "kept"),
            ("client-overrides/config/a.cfg", "from client-overrides"));

        IReadOnlyList<Modpack.ManualFile> manual = [];
        // The result is caught in a closure because WithVersionList only takes a Func<Task>.
        await WithVersionList([version], async () => manual = await Modpack.Install(pack, "Pack", folder, new Job("pack")));

        var instance = new McInstance(folder, "Pack");
        Assert.Empty(manual);
        Assert.Equal(instance.Dir, instance.GameDir);
        Assert.Equal("1.19.2", instance.VanillaVersion);
        Assert.Equal("mod", File.ReadAllText(Path.Combine(instance.GameDir, "mods", "mod.jar")));
        // Where both override folders hold the same path, the client-overrides copy is expected to
        // be the one left.
        Assert.Equal("from client-overrides", File.ReadAllText(Path.Combine(instance.GameDir, "config", "a.cfg")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(instance.GameDir, "config", "b.cfg")));
        Assert.True(File.Exists(Path.Combine(instance.Dir, ".kiln", "modpack.json")));
        // The skipped and escaping files are expected to be dropped before any download, so the
        // server never sees a request for them.
        Assert.DoesNotContain(server.Requests, r => r.Contains("server.jar") || r.Contains("escape.jar"));
    }

    [Fact]
    public async Task ACancelledInstallLeavesNoHalfBuiltInstance()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        var version = InstallTests.ServeVersion(server, "1.19.3");
        var pack = Zip(Path.Combine(TestEnvironment.NewFolder("packs"), "Pack.mrpack"),
            ("modrinth.index.json", """{"dependencies": {"minecraft": "1.19.3"}, "files": []}"""));
        var job = new Job("pack");
        // The job is cancelled before Install starts.
        job.Cancel();

        // The lambda returns the ThrowsAnyAsync task, so WithVersionList awaits the assertion
        // before it restores the cache. ThrowsAnyAsync also accepts types derived from
        // OperationCanceledException.
        await WithVersionList([version], () => Assert.ThrowsAnyAsync<OperationCanceledException>(() => Modpack.Install(pack, "Pack", folder, job)));

        // The cancelled install must not leave a versions/Pack folder behind.
        Assert.False(Directory.Exists(Path.Combine(folder, "versions", "Pack")));
    }

    [Fact]
    public void PathsFromAPackStayInsideTheInstance()
    {
        var root = TestEnvironment.NewFolder("instance");
        // An empty segment from the double slash is expected to collapse, giving root/mods/a.jar.
        Assert.Equal(Path.Combine(root, "mods", "a.jar"), Modpack.SafePath("mods//a.jar", root));
        // Each of these is expected to be refused: parent climbs, a rooted path, a backslash, a
        // drive-relative path, a segment ending in a dot, a trailing space, a "." segment, an
        // empty path and an embedded NUL.
        foreach (var bad in new[] { "../a.jar", "mods/../../a.jar", "/etc/passwd", "mods\\a.jar", "C:a.jar", "mods./a.jar", "mods/a.jar ", "./a.jar", "", "a\0b" })
            Assert.Null(Modpack.SafePath(bad, root));
    }

    [Fact]
    public void ManualDownloadsAreCollectedOnlyWhenTheirContentMatches()
    {
        var downloads = TestEnvironment.NewFolder("downloads");
        var mods = Path.Combine(TestEnvironment.NewFolder("instance"), "mods");
        File.WriteAllText(Path.Combine(downloads, "Blocked+Mod.jar"), "blocked");
        File.WriteAllText(Path.Combine(downloads, "half.jar"), "still downloadi");
        File.WriteAllText(Path.Combine(downloads, "outside.jar"), "outside");
        // Builds a ManualFile that should land in the instance's mods folder under the name's last
        // part, with the SHA-1 of the given content.
        Modpack.ManualFile Manual(string name, string content) =>
            new(name, name, "https://www.curseforge.com/projects/1", Path.Combine(mods, Path.GetFileName(name)), Sha1(content));
        // On disk the file is Blocked+Mod.jar, not the listed "Blocked Mod.jar". The test expects
        // it to be found anyway and moved into place.
        var renamed = Manual("Blocked Mod.jar", "blocked");
        // The file on disk holds "still downloadi", which does not match the hash of "still
        // downloading", so it must stay in the downloads folder and be returned as still missing.
        var half = Manual("half.jar", "still downloading");
        var climbing = Manual("../outside.jar", "outside");

        // The call returns the files it could not collect, in their input order.
        var left = Modpack.CollectManualDownloads([renamed, half, climbing], downloads);

        Assert.Equal([half, climbing], left);
        Assert.Equal("blocked", File.ReadAllText(renamed.Destination));
        Assert.True(File.Exists(Path.Combine(downloads, "half.jar")));
        // Once in place it stays collected.
        Assert.Equal([half], Modpack.CollectManualDownloads([renamed, half], downloads));
    }
}
