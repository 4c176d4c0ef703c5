/*
 * Checks crash diagnosis, secret scrubbing and the diagnostics archive. CrashAnalyzer.Analyze
 * takes log lines plus the game folder and returns a finding whose Reason is English text and
 * whose Detail is the matching line. Diagnostics.Scrub masks tokens and given secrets with eight
 * asterisks, and Diagnostics.Export gathers an instance's files and a game's output into a zip,
 * scrubbing each part.
 */
using System.IO.Compression;

namespace Kiln.Core.Tests;

// The reasons are checked in English, and the language is process-wide.
[Collection("Shared state")]
public class DiagnosticsTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test begins with the language set
    /// to English before it compares reason text.
    /// </summary>
    public DiagnosticsTests() => Localizer.Shared.Language = AppLanguage.En;

    [Theory]
    [InlineData("java.lang.UnsupportedClassVersionError: net/minecraft/client/main/Main has been compiled by a more recent version of the Java Runtime (class file version 65.0)", "needs Java 21")]
    [InlineData("java.lang.IllegalArgumentException: Unsupported class file major version 61", "Java is too new")]
    [InlineData("Could not reserve enough space for 8388608KB object heap", "Lower the game's memory")]
    [InlineData("java.lang.OutOfMemoryError: Java heap space", "ran out of memory")]
    [InlineData("[LWJGL] GLFW error 65542: WGL: The driver does not appear to support OpenGL", "graphics driver")]
    [InlineData("net.minecraftforge.fml.loading.DuplicateModsFoundException: Found duplicate mods", "installed twice")]
    [InlineData("\t - Mod 'Sodium' (sodium) 0.5.3 requires version 1.20.1 of 'Minecraft' (minecraft), but only the wrong version is present: 1.20.4!", "different game version")]
    [InlineData("\t - Mod 'Sodium Extra' (sodium-extra) 0.5.1 requires any version of sodium, which is missing!", "depends on")]
    [InlineData("Mixin apply for mod examplemod failed examplemod.mixins.json:MixinFoo from mod examplemod", "mixin failed to load: examplemod")]
    [InlineData("Could not execute entrypoint stage 'main' due to errors, provided by 'examplemod'!", "failed to load: examplemod")]
    [InlineData("[Render thread/INFO]: Stopping!", null)]
    public void AnalyzeNamesTheCause(string line, string? reason)
    {
        // A harmless first line comes before the line under test, so any finding has to come from
        // the later line.
        var finding = CrashAnalyzer.Analyze(["[main/INFO]: Loading Minecraft", line], TestEnvironment.NewFolder("game"));
        // A null reason in the data means no cause is expected, as with the normal shutdown line.
        Assert.Equal(reason == null, finding == null);
        if (finding == null) return;
        Assert.Contains(reason!, finding.Reason);
        // Detail holds the matching line with its leading tab trimmed.
        Assert.Equal(line.Trim(), finding.Detail);
    }

    [Fact]
    public void AnalyzeReadsTheCrashReportTheGameNames()
    {
        var game = TestEnvironment.NewFolder("game");
        Directory.CreateDirectory(Path.Combine(game, "crash-reports"));
        File.WriteAllText(Path.Combine(game, "crash-reports", "crash-1.txt"), "---- Minecraft Crash Report ----\nSuspected Mods: Create (create)\n");
        // The printed path is gone (an alias, say), so the file is found by name in the instance.
        var finding = CrashAnalyzer.Analyze(["#@!@# Game crashed! Crash report saved to: #@!@# /gone/crash-reports/crash-1.txt"], game);
        // The reason is built from the report's Suspected Mods line.
        Assert.Contains("failed to load: Create (create)", finding?.Reason);
    }

    [Fact]
    public void ScrubHidesTokensAndKeepsTheRest()
    {
        var text = Diagnostics.Scrub("--username Steve --accessToken abc.def --uuid 1234 secret-1 Authorization: Bearer xyz eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.sig", "secret-1");
        // The value after --accessToken, the given secret, the text after Bearer and the
        // dot-separated token are each replaced with eight asterisks, while the --username and
        // --uuid values stay.
        Assert.Equal("--username Steve --accessToken ******** --uuid 1234 ******** Authorization: Bearer ******** ********", text);
    }

    [Fact]
    public async Task ExportZipsEachPartScrubbed()
    {
        var folder = TestEnvironment.NewFolder("mc");
        var dir = Path.Combine(folder, "versions", "Test");
        Directory.CreateDirectory(Path.Combine(dir, ".kiln"));
        Directory.CreateDirectory(Path.Combine(dir, "crash-reports"));
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        File.WriteAllText(Path.Combine(dir, "Test.json"), """{"id": "Test", "type": "release"}""");
        File.WriteAllText(Path.Combine(dir, ".kiln", "setup.json"), """{"isolation": true}""");
        File.WriteAllText(Path.Combine(dir, "crash-reports", "crash-1.txt"), "Session: tok-123\n");
        File.WriteAllText(Path.Combine(dir, "logs", "latest.log"), "Setting user: Steve tok-123\n");
        var instance = new McInstance(folder, "Test");
        // Secret is scrubbed from every part in addition to the token patterns.
        var game = new GameProcess("Test") { Instance = instance, Secret = "tok-123", CommandLine = "java --accessToken ********" };
        game.Append("output with tok-123\n");

        var zipPath = Path.Combine(folder, "diagnostics.zip");
        await Diagnostics.Export(instance, game, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        var texts = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        // Entries sit at the archive root by file name, except crash reports, which keep their
        // folder; game-output.log, launcher.log and summary.txt are not written above, so Export
        // produces them itself.
        Assert.Equal(["Test.json", "crash-reports/crash-1.txt", "game-output.log", "latest.log", "launcher.log", "setup.json", "summary.txt"],
            texts.Keys.Order(StringComparer.Ordinal));
        Assert.Contains("Setting user: Steve ********", texts["latest.log"]);
        Assert.Contains("output with ********", texts["game-output.log"]);
        Assert.Contains("--accessToken ********", texts["summary.txt"]);
        // No entry may still contain the secret anywhere.
        Assert.DoesNotContain(texts.Values, t => t.Contains("tok-123"));
    }
}
