/*
 * Tests the self-updater. NumericCompare orders version strings, and Prepare downloads a release
 * zip from LocalServer, checks it and stages it beside the app folder. Discard removes what
 * Prepare staged.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Kiln.Core.Tests;

public class UpdaterTests
{
    [Fact]
    public void NumericCompareOrdersDigitRunsByValue()
    {
        // Digit runs compare by value, so 0.2.9 sorts before 0.2.10 and H9 before H10. 0.2.10
        // sorts before 0.2.10w because it is a prefix of it.
        string[] sorted = ["0.2.9", "0.2.10", "0.2.10w", "H9", "H10", "I1"];
        var shuffled = sorted.Reverse().ToList();
        shuffled.Sort(Updater.NumericCompare);
        Assert.Equal(sorted, shuffled);
        // Leading zeros do not count: 02 and 2 compare equal.
        Assert.Equal(0, Updater.NumericCompare("1.02", "1.2"));
    }

    static byte[] AppZip()
    {
        using var ms = new MemoryStream();
        // The archive is disposed at the end of this inner using, before ToArray, so its central
        // directory has been written into the stream.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("Kiln/Kiln.exe").Open())) w.Write("new build");
        return ms.ToArray();
    }

    [Fact]
    public async Task PrepareStagesAVerifiedReleaseAndDiscardRemovesIt()
    {
        var zip = AppZip();
        using var server = new LocalServer().Add("/Kiln.zip", zip);
        var dir = Path.Combine(TestEnvironment.NewFolder("app"), "Kiln");
        Directory.CreateDirectory(dir);
        // The SHA-256 is given as uppercase hex, together with the zip's exact length.
        var release = new Updater.Release("99.0.0", "", "", server.Url("/Kiln.zip"), "Kiln.zip",
            Convert.ToHexString(SHA256.HashData(zip)), zip.Length);

        var staged = await Updater.Prepare(release, dir, new Job("update"));
        Assert.Equal("new build", File.ReadAllText(Path.Combine(staged, "Kiln.exe")));
        // The staged folder lies under dir + ".update" and holds Kiln.exe directly, not inside a
        // Kiln/ subfolder.
        Assert.StartsWith(dir + ".update", staged);
        // The downloaded zip itself is expected to be removed once it has been unpacked.
        Assert.False(File.Exists(Path.Combine(dir + ".update", "Kiln.zip")));

        Updater.Discard(staged, dir);
        Assert.False(Directory.Exists(dir + ".update"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PrepareRefusesAMismatchedDownloadAndStagesNothing(bool wrongHash)
    {
        var zip = AppZip();
        using var server = new LocalServer().Add("/Kiln.zip", zip);
        var dir = Path.Combine(TestEnvironment.NewFolder("app"), "Kiln");
        Directory.CreateDirectory(dir);
        // One case has a wrong hash with the right length, and the other the right hash with a
        // length one byte too large. Each must be refused without leaving a .update folder.
        var release = new Updater.Release("99.0.0", "", "", server.Url("/Kiln.zip"), "Kiln.zip",
            wrongHash ? new string('a', 64) : Convert.ToHexString(SHA256.HashData(zip)),
            wrongHash ? zip.Length : zip.Length + 1);

        await Assert.ThrowsAsync<LauncherException>(() => Updater.Prepare(release, dir, new Job("update")));
        Assert.False(Directory.Exists(dir + ".update"));
    }
}
