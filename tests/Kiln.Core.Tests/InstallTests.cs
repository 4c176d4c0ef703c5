/*
 * Checks installing, repairing and completing game versions against a LocalServer that stands in
 * for the download hosts. ServeVersion publishes a version JSON whose addresses and hashes all
 * point at files it adds to that server. Installer.Install, Installer.CompleteFiles and
 * Downloader.Fetch then run end to end, and their results are read back from the game folder and
 * from the server's request log.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Kiln.Core.Tests;

public class InstallTests
{
    /// <summary>
    /// Lower-case hex SHA-1, the form the version JSON carries in its sha1 fields.
    /// </summary>
    static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Serves a game version as the official servers would, every address in it pointing back at
    /// <paramref name="server"/>: its JSON, client jar, one library, a library for another
    /// system, a log configuration and an asset index whose objects are <paramref name="assets"/>.
    /// </summary>
    internal static RemoteVersion ServeVersion(LocalServer server, string id, string assets = """{"objects": {}}""",
        string logId = "client-1.12.xml")
    {
        // Each content embeds the id, so a check can tell the files of two versions apart by text
        // alone.
        byte[] client = Encoding.UTF8.GetBytes("client of " + id), lib = Encoding.UTF8.GetBytes("library of " + id),
            index = Encoding.UTF8.GetBytes(assets), log = Encoding.UTF8.GetBytes("<Configuration/>");
        server.Add($"/{id}/client.jar", client).Add($"/{id}/lib.jar", lib).Add($"/{id}/index.json", index)
            .Add($"/{id}/log.xml", log).Add($"/{id}/mac.jar", "mac");
        string Url(string file) => server.Url($"/{id}/{file}");
        // Each download entry carries url, sha1 and size, so the installer can verify what it
        // fetches.
        static JsonObject Download(string url, byte[] data) => new() { ["url"] = url, ["sha1"] = Sha1(data), ["size"] = data.Length };
        var library = Download(Url("lib.jar"), lib);
        // The path decides where the library lands under libraries; LibraryFile rebuilds the same
        // location.
        library["path"] = $"org/example/lib-{id}/1.0/lib-{id}-1.0.jar";
        var json = new JsonObject
        {
            ["id"] = id, ["type"] = "release", ["releaseTime"] = "2020-06-01T00:00:00+00:00",
            ["downloads"] = new JsonObject { ["client"] = Download(Url("client.jar"), client) },
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = $"org.example:lib-{id}:1.0", ["downloads"] = new JsonObject { ["artifact"] = library } },
                new JsonObject
                {
                    ["name"] = "org.example:mac-only:1.0",
                    ["rules"] = JsonNode.Parse("""[{"action": "allow", "os": {"name": "osx"}}]"""),
                    ["downloads"] = new JsonObject { ["artifact"] = new JsonObject { ["path"] = "org/example/mac-only.jar", ["url"] = Url("mac.jar") } },
                }),
            ["logging"] = new JsonObject { ["client"] = new JsonObject { ["file"] = new JsonObject { ["id"] = logId, ["url"] = Url("log.xml"), ["sha1"] = Sha1(log) } } },
            ["assetIndex"] = new JsonObject { ["id"] = "assets-" + id, ["url"] = Url("index.json"), ["sha1"] = Sha1(index) },
            ["assets"] = "assets-" + id,
        }.ToJsonString();
        server.Add($"/{id}.json", json);
        // The returned entry points at the served JSON and carries its hash, as a version list
        // entry would.
        return new RemoteVersion(id, "release", server.Url($"/{id}.json"), Sha1(Encoding.UTF8.GetBytes(json)),
            new DateTime(2020, 6, 1, 0, 0, 0, DateTimeKind.Utc));
    }

    static string LibraryFile(string folder, string id) =>
        Path.Combine(folder, "libraries", "org", "example", "lib-" + id, "1.0", $"lib-{id}-1.0.jar");

    [Fact]
    public async Task AVersionIsInstalledFromTheAddressesInItsData()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        var version = ServeVersion(server, "1.16.1");

        await Installer.Install(version, "1.16.1", null, folder, new Job("install"));

        var instance = Assert.Single(InstanceScanner.Scan(folder));
        Assert.Equal(("1.16.1", McInstance.Category.Release), (instance.Name, instance.Kind));
        Assert.Equal("client of 1.16.1", File.ReadAllText(instance.ClientJar));
        Assert.Equal("library of 1.16.1", File.ReadAllText(LibraryFile(folder, "1.16.1")));
        Assert.True(File.Exists(Path.Combine(folder, "assets", "indexes", "assets-1.16.1.json")));
        Assert.True(File.Exists(Path.Combine(folder, "assets", "log_configs", "client-1.12.xml")));
        // The isolation choice is fixed at install time, and the game starts in the launcher's language.
        Assert.False(instance.Setup.Isolation);
        // options.txt is written beginning with a lang: line.
        Assert.StartsWith("lang:", File.ReadAllText(Path.Combine(instance.GameDir, "options.txt")));
    }

    [Fact]
    public async Task RepairFetchesDamagedAndMissingFilesAgain()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        await Installer.Install(ServeVersion(server, "1.17"), "1.17", null, folder, new Job("install"));
        var instance = new McInstance(folder, "1.17");
        File.WriteAllText(LibraryFile(folder, "1.17"), "damaged");
        // One library is corrupted and the client jar deleted, so the repair has to catch both a
        // hash mismatch and a missing file.
        File.Delete(instance.ClientJar);

        await Installer.CompleteFiles(instance, new Job("repair"));

        Assert.Equal("library of 1.17", File.ReadAllText(LibraryFile(folder, "1.17")));
        Assert.Equal("client of 1.17", File.ReadAllText(instance.ClientJar));
    }

    [Fact]
    public async Task AnInstanceInheritingAnInstalledVersionGetsItsOwnCopyOfTheGame()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        await Installer.Install(ServeVersion(server, "1.12.2"), "1.12.2", null, folder, new Job("install"));
        Directory.CreateDirectory(Path.Combine(folder, "versions", "Tweaked"));
        File.WriteAllText(Path.Combine(folder, "versions", "Tweaked", "Tweaked.json"), """{"id": "Tweaked", "inheritsFrom": "1.12.2"}""");
        var requests = server.Requests.Count;

        await Installer.CompleteFiles(new McInstance(folder, "Tweaked"), new Job("complete"));

        Assert.Equal("client of 1.12.2", File.ReadAllText(Path.Combine(folder, "versions", "Tweaked", "Tweaked.jar")));
        // An unchanged request count shows the jar was copied from the installed parent and not
        // downloaded.
        Assert.Equal(requests, server.Requests.Count);
    }

    [Fact]
    public async Task AFileWhoseHashIsWrongIsRefusedAndTheOldCopyKept()
    {
        using var server = new LocalServer().Add("/mod.jar", "tampered");
        var dest = Path.Combine(TestEnvironment.NewFolder("dl"), "mod.jar");
        File.WriteAllText(dest, "the good copy");

        // The expected hash is that of "original" while the server sends "tampered", so the check
        // fails on the single allowed attempt.
        var item = new DownloadItem(server.Url("/mod.jar"), dest, Sha1(Encoding.UTF8.GetBytes("original")));
        await Assert.ThrowsAsync<LauncherException>(() => Downloader.Fetch(item, attempts: 1));
        Assert.Equal("the good copy", File.ReadAllText(dest));
        // IsValid compares the file on disk with the expected hash, and the good copy does not
        // match it either.
        Assert.False(item.IsValid());
    }

    [Fact]
    public async Task ARenamedInstallKeepsItsGameVersionAndAnExistingNameIsRefused()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        var version = ServeVersion(server, "1.18");

        await Installer.Install(version, "My world", null, folder, new Job("install"));
        var renamed = new McInstance(folder, "My world");
        // The JSON id follows the instance name, while VanillaVersion still reports the game
        // version.
        Assert.Equal(("My world", "1.18"), (renamed.Json["id"].String, renamed.VanillaVersion));
        Assert.Equal("client of 1.18", File.ReadAllText(renamed.ClientJar));

        var before = File.ReadAllText(Path.Combine(renamed.Dir, "My world.json"));
        await Assert.ThrowsAsync<LauncherException>(() => Installer.Install(version, "My world", null, folder, new Job("again")));
        // Installing again under a taken name throws before it rewrites the existing JSON.
        Assert.Equal(before, File.ReadAllText(Path.Combine(renamed.Dir, "My world.json")));
    }

    [Fact]
    public async Task NamesFromTheDataStayInsideTheirFolders()
    {
        using var server = new LocalServer();
        var folder = TestEnvironment.NewFolder("game");
        // One object laid in place (so nothing is fetched from the fixed asset host), listed under
        // a plain name and under one that climbs out of the virtual folder.
        var sound = Encoding.UTF8.GetBytes("ogg");
        var hash = Sha1(sound);
        Directory.CreateDirectory(Path.Combine(folder, "assets", "objects", hash[..2]));
        File.WriteAllBytes(Path.Combine(folder, "assets", "objects", hash[..2], hash), sound);
        // The second object name climbs three folders up from the virtual asset folder, and the
        // log id climbs two up from log_configs; both would land directly in the game folder.
        var assets = """{"virtual": true, "objects": {"sounds/a.ogg": {"hash": "HASH", "size": 3}, "../../../escaped.ogg": {"hash": "HASH", "size": 3}}}"""
            .Replace("HASH", hash);
        var version = ServeVersion(server, "1.5.2", assets, logId: "../../escaped.xml");

        await Installer.Install(version, "1.5.2", null, folder, new Job("install"));

        // A virtual index copies each object to assets/virtual/<index id>/<name>.
        Assert.Equal("ogg", File.ReadAllText(Path.Combine(folder, "assets", "virtual", "assets-1.5.2", "sounds", "a.ogg")));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.ogg")) || File.Exists(Path.Combine(folder, "escaped.xml")));
        // A library whose rules leave this system out is never fetched.
        Assert.DoesNotContain(server.Requests, r => r.Contains("mac.jar") || r.Contains("log.xml"));
    }
}
