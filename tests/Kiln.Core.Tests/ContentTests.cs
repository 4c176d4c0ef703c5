/*
 * Checks that answers from the two mod services, and a list of jobs, are turned into the
 * launcher's own records: JSON text goes through Json.Parse into the static parsers, and the
 * results are compared field by field. Entries lacking an id, and versions with no files, come
 * back as null, and progress is averaged over the jobs still running.
 */
namespace Kiln.Core.Tests;

public class ContentTests
{
    [Fact]
    public void SearchResultsVersionsAndFilesAreReadFromServiceAnswers()
    {
        var search = Json.Parse("""
            {"data": [
              {"id": 238222, "slug": "jei", "name": "Just Enough Items", "summary": "View items", "downloadCount": 3.5E8,
               "logo": {"thumbnailUrl": "https://media.forgecdn.net/jei.png"}, "categories": [{"name": "API"}, {"name": ""}],
               "links": {"websiteUrl": "https://www.curseforge.com/minecraft/mc-mods/jei"}},
              {"slug": "no-id"}
            ]}
            """);
        // The second result has no id, so ParseProject gives null for it and only the first passes
        // the filter.
        var project = Assert.Single(search["data"].Array.Select(CurseForge.ParseProject), p => p is not null)!;
        // The id gains a "cf-" prefix, and the floating download count 3.5E8 becomes the integer
        // 350000000; the empty category name is dropped.
        Assert.Equal(("cf-238222", "Just Enough Items", 350_000_000L, Modrinth.Source.CurseForge),
            (project.Id, project.TitleText, project.Downloads, project.SourceKind));
        Assert.Equal(["API"], project.Categories);

        var versions = Json.Parse("""
            [{"id": "v1", "project_id": "AANobbMI", "name": "Sodium 0.5.0", "version_number": "0.5.0",
              "game_versions": ["1.20.1"], "loaders": ["fabric", "quilt"], "date_published": "2023-06-01T10:00:00+02:00",
              "files": [{"url": "https://cdn.modrinth.com/data/x/sources.jar", "filename": "sources.jar"},
                        {"url": "https://cdn.modrinth.com/data/x/sodium.jar", "filename": "sodium.jar", "primary": true,
                         "size": 1024, "hashes": {"sha1": "0a1b"}}],
              "dependencies": [{"project_id": "P7dR8mSH", "version_id": "fapi", "dependency_type": "required"},
                               {"project_id": "opt", "dependency_type": "optional"},
                               {"project_id": "bad", "dependency_type": "incompatible"}]}]
            """);
        // Among several files, the one marked primary is taken, together with its hash and size.
        var version = Modrinth.ParseVersion(versions[0])!;
        Assert.Equal(("sodium.jar", "https://cdn.modrinth.com/data/x/sodium.jar", "0a1b", 1024L),
            (version.FileName, version.FileUrl, version.Sha1, version.Size));
        // The published time is converted to UTC: 10:00 at +02:00 becomes 08:00.
        Assert.Equal(new DateTime(2023, 6, 1, 8, 0, 0, DateTimeKind.Utc), version.Published);
        // Required dependencies map to true and optional ones to false, with a missing version_id
        // kept as null; the incompatible one is left out.
        Assert.Equal([new Modrinth.Dependency("P7dR8mSH", "fapi", true), new Modrinth.Dependency("opt", null, false)], version.Dependencies);

        var file = CurseForge.ParseFile(Json.Parse("""
            {"id": 4600000, "modId": 238222, "displayName": "JEI 15.2", "fileName": "jei-1.20.1-forge-15.2.0.27.jar",
             "gameVersions": ["1.20.1", "Forge", "NeoForge", "Client"], "fileLength": 1234, "fileDate": "2023-07-01T00:00:00Z",
             "downloadUrl": "https://edge.forgecdn.net/files/4600/0/jei.jar",
             "hashes": [{"algo": 2, "value": "md5hex"}, {"algo": 1, "value": "sha1hex"}],
             "dependencies": [{"modId": 1, "relationType": 3}, {"modId": 2, "relationType": 2}, {"modId": 3, "relationType": 5}]}
            """))!;
        // Only the game version remains in GameVersions; Forge and NeoForge move, lowercased, into
        // Loaders, and Client appears in neither list.
        Assert.Equal(["1.20.1"], file.GameVersions);
        Assert.Equal(["forge", "neoforge"], file.Loaders);
        // The algo 1 hash is chosen over the algo 2 one, the project id is modId with the same
        // prefix, and a present download address means the file is not blocked.
        Assert.Equal(("sha1hex", "cf-238222", false), (file.Sha1, file.ProjectId, file.Blocked));
        // relationType 3 becomes a required dependency and 2 an optional one, while 5 is dropped.
        Assert.Equal([new Modrinth.Dependency("cf-1", null, true), new Modrinth.Dependency("cf-2", null, false)], file.Dependencies);
        // The second address keeps the /files/4600/0/jei.jar path under another host.
        Assert.Equal(["https://edge.forgecdn.net/files/4600/0/jei.jar", "https://mod.mcimirror.top/files/4600/0/jei.jar"],
            CurseForge.DownloadUrls(file));
    }

    [Fact]
    public void AnswersWithoutAFileToFetchGiveNothingToDownload()
    {
        // No primary file: the first is taken, and its name comes from its address.
        var first = Modrinth.ParseVersion(Json.Parse("""{"id": "v2", "files": [{"url": "https://cdn.modrinth.com/data/x/iris.jar"}]}"""))!;
        Assert.Equal("iris.jar", first.FileName);
        Assert.Equal(DateTime.UnixEpoch, first.Published);
        // An empty file list, or a version without an id, gives null instead of a version with
        // nothing to fetch.
        Assert.Null(Modrinth.ParseVersion(Json.Parse("""{"id": "v3", "files": []}""")));
        Assert.Null(Modrinth.ParseVersion(Json.Parse("""{"files": [{"url": "https://cdn.modrinth.com/x.jar"}]}""")));

        // A file the author keeps off third-party launchers has no download address.
        var blocked = CurseForge.ParseFile(Json.Parse("""{"id": 5, "fileName": "pack.zip", "downloadUrl": null}"""))!;
        Assert.True(blocked.Blocked);
        Assert.Empty(CurseForge.DownloadUrls(blocked));
        Assert.Null(CurseForge.ParseFile(Json.Parse("""{"fileName": "x.jar"}""")));
    }

    [Fact]
    public void ProgressAveragesTheRunningJobsOnly()
    {
        var half = new Job("install");
        half.Enter("libraries", 1, 4);
        half.FileFraction = 1;
        var starting = new Job("download");
        var done = new Job("done") { State = Job.JobState.Success };
        var failed = new Job("failed");
        failed.Enter("assets", 3, 4);
        failed.Fail("no network");

        // The succeeded and failed jobs are left out, and the remaining two average 0.25, so the
        // half job counts as 0.5 and the one not yet started as 0.
        Assert.Equal(new JobProgress(2, 0.25), JobProgress.From([half, starting, done, failed]));
    }

    [Fact]
    public void ProgressStaysBetweenZeroAndOne()
    {
        var broken = new Job("nan") { FileFraction = double.NaN };
        var backwards = new Job("negative") { FileFraction = -3 };
        var full = new Job("full") { FileFraction = 1 };
        var p = JobProgress.From([broken, backwards, full]);
        Assert.Equal(3, p.Count);
        // A NaN or negative fraction counts as 0 and 1 stays 1, giving (0 + 0 + 1) / 3; an empty
        // list gives a count and fraction of 0.
        Assert.Equal(1 / 3d, p.Fraction, 9);
        Assert.Equal(new JobProgress(0, 0), JobProgress.From([]));
    }
}
