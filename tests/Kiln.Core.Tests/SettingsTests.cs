/*
 * Checks how LauncherSettings reads, repairs and saves settings.json under Paths.Support, and how
 * the download-source settings order the candidate URLs that Net tries. NextStart creates a fresh
 * instance over the same file to act as a restart, while Shared stays as it was loaded in the
 * constructor. The test that changes Shared's sources restores them in finally. The last test
 * checks how Net.data falls through its candidates and which status codes it retries.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Kiln.Core.Tests;

[Collection("Shared state")]
public class SettingsTests
{
    static string SettingsFile => Path.Combine(Paths.Support, "settings.json");

    // Loaded before any test writes the file, so the process-wide settings never read it.
    public SettingsTests() => _ = LauncherSettings.Shared;

    /// <summary>The settings the launcher reads at its next start: Shared's own constructor over the same file.</summary>
    static LauncherSettings NextStart() => (LauncherSettings)Activator.CreateInstance(typeof(LauncherSettings), nonPublic: true)!;

    [Fact]
    public void SettingsAreSavedAndReadBackWithUnknownKeysKept()
    {
        // The file has a key this code does not know, holding a nested array, plus the flag
        // showing the source migration already ran.
        File.WriteAllText(SettingsFile, """{"migratedToOfficialSource": true, "fromANewerKiln": {"x": [1, 2]}, "memoryGB": 6.5}""");
        var first = NextStart();
        // No save call follows, yet the next instance reads these values, so each setter is
        // expected to write the file.
        first.JavaPath = "/opt/java/bin/java";
        first.FileSource = DownloadSource.MirrorFirst;

        var again = NextStart();
        Assert.Equal("/opt/java/bin/java", again.JavaPath);
        Assert.Equal(DownloadSource.MirrorFirst, again.FileSource);
        Assert.Equal(6.5, again.MemoryGB);
        // The unknown key is expected to survive the rewrite, with its two-element array intact.
        Assert.Equal(2, JsonNode.Parse(File.ReadAllText(SettingsFile))!["fromANewerKiln"]!["x"]!.AsArray().Count);
    }

    [Fact]
    public void AnOldFileLosesItsDownloadSourcesOnceAndHandEditedValuesStayInRange()
    {
        // This file has no migration flag. It also has thread and window values out of range and a
        // memory value that is not a number.
        File.WriteAllText(SettingsFile, """{"fileSource": 0, "versionListSource": 0, "downloadThreads": 32, "windowMode": 99, "memoryGB": "lots"}""");
        var migrated = NextStart();
        // Without the flag, both sources are expected to be reset to OfficialFirst.
        Assert.Equal(DownloadSource.OfficialFirst, migrated.FileSource);
        Assert.Equal(DownloadSource.OfficialFirst, migrated.VersionListSource);
        // After migration the thread count of 32 is expected to read as 64.
        Assert.Equal(64, migrated.DownloadThreads);
        // The window mode of 99 is expected to fall back to the default size, and the string
        // memory value to 4.0.
        Assert.Equal(WindowMode.DefaultSize, migrated.WindowModeSetting);
        Assert.Equal(4.0, migrated.MemoryGB);

        migrated.FileSource = DownloadSource.MirrorFirst;
        // A thread count of 1000 is expected to be clamped to 256 at the next start.
        migrated.DownloadThreads = 1000;
        var later = NextStart();
        // The migration ran once: a source chosen after it stays.
        Assert.Equal(DownloadSource.MirrorFirst, later.FileSource);
        Assert.Equal(256, later.DownloadThreads);

        File.WriteAllText(SettingsFile, "{ damaged");
        // A file that cannot be parsed is expected to read as defaults, for example 64 threads.
        var damaged = NextStart();
        Assert.Equal(64, damaged.DownloadThreads);
        // The unreadable file is kept aside before the migration writes over it.
        Assert.Equal("{ damaged", File.ReadAllText(SettingsFile + ".bak"));
        // Settings made after the damaged file was set aside are expected to be saved and read
        // back normally.
        damaged.CustomInfo = "after repair";
        Assert.Equal("after repair", NextStart().CustomInfo);
    }

    [Fact]
    public void TheDownloadSourceSettingOrdersTheCandidateUrls()
    {
        // Shared is the instance that DownloadItem and Net.Candidates read, so it is changed here
        // and put back in finally.
        var s = LauncherSettings.Shared;
        var (files, lists) = (s.FileSource, s.VersionListSource);
        const string jar = "https://piston-data.mojang.com/v1/objects/ab/client.jar";
        const string mirror = "https://bmclapi2.bangbang93.com/v1/objects/ab/client.jar";
        try
        {
            s.FileSource = DownloadSource.MirrorFirst;
            s.VersionListSource = DownloadSource.OfficialSlowFallback;
            // With MirrorFirst for files, a file URL is expected to list the mirror address before
            // the official one.
            Assert.Equal([mirror, jar], new DownloadItem(jar, "client.jar").Urls);
            // With OfficialSlowFallback for version lists, the official address comes first and
            // the mirror follows.
            Assert.Equal([jar, mirror], new DownloadItem(jar, "client.jar", kind: Net.Kind.VersionList).Urls);
            s.FileSource = DownloadSource.OfficialFirst;
            Assert.Equal([jar, mirror], Net.Candidates(jar, Net.Kind.File));
            // An address with no mirror has only itself to try.
            Assert.Equal(["http://127.0.0.1:9/x.jar"], Net.Candidates("http://127.0.0.1:9/x.jar", Net.Kind.File));
        }
        finally { s.FileSource = files; s.VersionListSource = lists; }
    }

    [Fact]
    public async Task DataFallsThroughTheCandidatesAndRetriesOnlyPassingTrouble()
    {
        // /busy answers 503 and /gone answers 404. /missing has no route, so LocalServer answers
        // 404 for it.
        using var server = new LocalServer().Add("/ok", "hello")
            .Add("/busy", _ => (503, [])).Add("/gone", _ => (404, []));
        // The first candidate's 404 is expected to move on to the next candidate rather than fail.
        Assert.Equal("hello", Encoding.UTF8.GetString(await Net.data([server.Url("/missing"), server.Url("/ok")])));

        await Assert.ThrowsAsync<HttpRequestException>(() => Net.data([server.Url("/gone")]));
        await Assert.ThrowsAsync<HttpRequestException>(() => Net.data([server.Url("/busy")]));
        // A 404 is expected to be tried once.
        Assert.Equal(1, server.Requests.Count(r => r.EndsWith("/gone")));
        // A 503 is expected to be tried three times in all before the HttpRequestException above
        // is thrown.
        Assert.Equal(3, server.Requests.Count(r => r.EndsWith("/busy")));
    }
}
