using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>What a player hands to someone helping with a problem: scrubbed logs and a diagnostics zip.</summary>
public static class Diagnostics
{
    /// <summary>The machine's physical memory, the same figure the launcher sizes the game's memory from.</summary>
    public static double PhysicalMemoryGB => Launcher.TotalPhysicalBytes / 1024.0 / 1024.0 / 1024.0;

    /// <summary>
    /// Tokens that can show up in logs beside the account's own: a launch line's access token, an
    /// Authorization header, a JSON token field or a bare JWT (Microsoft and Yggdrasil tokens are JWTs).
    /// </summary>
    static readonly Regex Secrets = new(
        @"(?<keep>--accessToken\s+|Bearer\s+|""?(?:access|refresh|client)_?token""?\s*[:=]\s*""?)[^\s""',}]+|eyJ[\w-]{8,}\.[\w-]+\.[\w-]*",
        RegexOptions.IgnoreCase);

    /// <summary>Hides <paramref name="secret"/> and the other tokens with the mask <see cref="Launcher.Redact"/> uses.</summary>
    public static string Scrub(string text, string? secret)
    {
        if (!string.IsNullOrEmpty(secret)) text = text.Replace(secret, "********");
        return Secrets.Replace(text, m => m.Groups["keep"].Value + "********");
    }

    /// <summary>
    /// Writes one zip: a summary with Kiln, the system, the Java and the command line, the launcher
    /// log, this game's log, the instance's crash reports and latest.log, its version JSON and setup.
    /// </summary>
    public static Task Export(McInstance instance, GameProcess? game, string zipPath) => Task.Run(() =>
    {
        var summary = new StringBuilder()
            .AppendLine($"Kiln {AppInfo.Version}")
            .AppendLine($"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}, {PhysicalMemoryGB:F1} GB")
            .AppendLine($"Instance: {instance.Name} ({instance.VanillaVersion} {string.Join(" ", instance.Loaders)})")
            .AppendLine($"Game directory: {instance.GameDir}");
        if (game != null)
            summary.AppendLine($"Java: {game.Java?.Path} {game.Java?.Version} {game.Java?.Arch}")
                .AppendLine($"State: {game.State}, exit code {game.ExitCode?.ToString() ?? "-"}, started {game.StartedAt:u}, ended {game.EndedAt:u}")
                .AppendLine($"Command line: {game.CommandLine}");

        using var zip = new ZipArchive(new FileStream(zipPath, FileMode.Create), ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(Scrub(text, game?.Secret));
        }
        void AddFile(string name, string path)
        {
            if (File.Exists(path)) Add(name, string.Join("\n", CrashAnalyzer.ReadLines(path)));
        }

        Add("summary.txt", summary.ToString());
        AddFile("launcher.log", Log.LogFile);
        if (game != null)
        {
            if (game.LogFilePath != null && File.Exists(game.LogFilePath)) AddFile("game-output.log", game.LogFilePath);
            else Add("game-output.log", string.Join("\n", game.Lines));
        }
        var reports = Path.Combine(instance.GameDir, "crash-reports");
        if (Directory.Exists(reports))
            foreach (var report in Directory.EnumerateFiles(reports))
                AddFile("crash-reports/" + Path.GetFileName(report), report);
        AddFile("latest.log", Path.Combine(instance.GameDir, "logs", "latest.log"));
        AddFile(instance.Name + ".json", Path.Combine(instance.Dir, instance.Name + ".json"));
        AddFile("setup.json", Path.Combine(instance.Dir, ".kiln", "setup.json"));
    });
}
