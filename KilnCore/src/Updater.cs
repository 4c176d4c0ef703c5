using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Kiln.Core;

/// <summary>
/// The launcher's own updates: finds a newer release where the app is published, stages it beside
/// the app folder and hands the swap to a step that runs after the launcher exits.
/// </summary>
public static class Updater
{
    public record Release(string Version, string Notes, string PageUrl, string DownloadUrl, string FileName,
        string Sha256, long Size);

    /// <summary>
    /// Compares runs of digits by value and everything else as text, so "H9" sorts before "H10"
    /// and "0.2.9" before "0.2.10". Null sorts first.
    /// </summary>
    public static int NumericCompare(string? a, string? b)
    {
        if (a == null || b == null) return a == b ? 0 : a == null ? -1 : 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var si = i; var sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros carry no value; then the longer run is the larger number.
                var x = a[si..i].TrimStart('0');
                var y = b[sj..j].TrimStart('0');
                var c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (c != 0) return c;
                continue;
            }
            var t = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
            if (t != 0) return t;
            i++; j++;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// The newest published release of the project named in <see cref="Net.UserAgent"/>, when its
    /// version is newer than the running one and it carries a zip for this machine; otherwise null.
    /// </summary>
    public static async Task<Release?> Check()
    {
        var project = Regex.Match(Net.UserAgent, @"https://github\.com/([^/\s)]+/[^/\s)]+)").Groups[1].Value;
        // GitHub's "latest" is the newest release that is neither a draft nor a pre-release.
        var release = await Net.json($"https://api.github.com/repos/{project}/releases/latest");
        var version = (release["tag_name"].String ?? "").TrimStart('v', 'V');
        if (version.Length == 0 || NumericCompare(version, AppInfo.Version) <= 0) return null;

        // The app is built for x64 and arm64: a zip naming this machine's architecture wins, and
        // one naming the other is never taken.
        var (mine, other) = ArchInfo.Native == "arm64" ? ("arm64", "x64") : ("x64", "arm64");
        var zips = release["assets"].Array.Where(a => a["name"].String?.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) == true).ToList();
        var asset = zips.FirstOrDefault(a => a["name"].String!.Contains(mine, StringComparison.OrdinalIgnoreCase));
        if (!asset.Exists) asset = zips.FirstOrDefault(a => !a["name"].String!.Contains(other, StringComparison.OrdinalIgnoreCase));
        // GitHub publishes each asset's digest as "sha256:<hex>"; without it the download couldn't
        // be verified, so it isn't offered.
        var digest = asset["digest"].String;
        if (digest == null || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) return null;
        return new Release(version, release["body"].String ?? "", release["html_url"].String ?? "",
            asset["browser_download_url"].String ?? "", asset["name"].String!, digest["sha256:".Length..].ToLowerInvariant(),
            asset["size"].Int ?? 0);
    }

    /// <summary>
    /// The folder of the running launcher when it runs as its own executable; null under a host
    /// such as <c>dotnet</c> or a test runner, whose folder is not Kiln's to replace.
    /// </summary>
    public static string? CurrentApp
    {
        get
        {
            var exe = Environment.ProcessPath;
            if (!OperatingSystem.IsWindows() || exe == null ||
                !Path.GetFileNameWithoutExtension(exe).Equals(AppInfo.ShortName, StringComparison.OrdinalIgnoreCase))
                return null;
            return Path.GetDirectoryName(exe);
        }
    }

    /// <summary>
    /// The swap renames the app folder and moves the staged one in beside it, so both the folder
    /// and its parent must be writable.
    /// </summary>
    public static void CheckReplaceable(string dir)
    {
        dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        var parent = Path.GetDirectoryName(dir) ?? throw new LauncherException(T.Invoke(
            "程序位于磁盘根目录，不能整目录自动替换。请从发布页下载安装包更新。",
            "The launcher is at the root of a drive. Use the installer from the release page to update it."));
        foreach (var folder in new[] { dir, parent })
        {
            var probe = Path.Combine(folder, ".kiln-write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new LauncherException(T.Invoke(
                    $"没有写入 {folder} 的权限，不能自动更新。请从发布页下载安装包更新。",
                    $"Kiln can't write to {folder}, so it can't update itself. Use the installer from the release page."));
            }
        }
    }

    /// <summary>The staging folder beside the app folder: the download and its unpacked files.</summary>
    static string Staging(string dir) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + ".update";

    /// <summary>
    /// Downloads the release beside <paramref name="dir"/>, refuses it unless its size and SHA-256
    /// match, unpacks it and returns the folder to swap in. Nothing stays staged when it fails.
    /// </summary>
    public static async Task<string> Prepare(Release release, string dir, Job job)
    {
        var root = Staging(dir);
        // A leftover from an earlier attempt is never reused.
        Discard(root, dir);
        try
        {
            var zip = Path.Combine(root, Path.GetFileName(release.FileName));
            job.Enter(T.Invoke("下载更新", "Downloading the update"), 0, 2);
            await Downloader.Run([new DownloadItem(release.DownloadUrl, zip, size: release.Size)], job);
            if (new FileInfo(zip).Length != release.Size ||
                !string.Equals(Hash.Sha256File(zip), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException(T.Invoke("更新文件校验失败，已放弃更新。", "The update failed verification and was not installed."));

            job.Enter(T.Invoke("解压更新", "Unpacking the update"), 1, 2);
            var staged = Path.Combine(root, "files");
            ZipFile.ExtractToDirectory(zip, staged);
            File.Delete(zip);
            // A zip that wraps everything in one folder is staged as that folder.
            var top = Directory.GetFileSystemEntries(staged);
            return top.Length == 1 && Directory.Exists(top[0]) ? top[0] : staged;
        }
        catch
        {
            Discard(root, dir);
            throw;
        }
    }

    /// <summary>
    /// Starts a hidden PowerShell step that waits for this process to exit, swaps
    /// <paramref name="staged"/> into <paramref name="dir"/> (putting the old folder back if the
    /// move fails) and starts Kiln again. The caller exits right after.
    /// </summary>
    public static IDisposable LaunchReplacement(string staged, string dir)
    {
        dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        var script = Path.Combine(Path.GetTempPath(), $"kiln-update-{Guid.NewGuid():N}.ps1");
        File.WriteAllText(script, ReplaceScript);
        var info = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script,
                     "-ProcessId", Environment.ProcessId.ToString(), "-Staged", Path.TrimEndingDirectorySeparator(staged),
                     "-Dir", dir, "-Staging", Staging(dir),
                     "-Exe", Path.GetFileName(Environment.ProcessPath ?? AppInfo.ShortName + ".exe") })
            info.ArgumentList.Add(arg);
        return Process.Start(info) ?? throw new LauncherException(T.Invoke("无法启动更新程序。", "Couldn't start the update step."));
    }

    // The old folder is renamed rather than deleted first, so a failed move can be undone; files
    // still locked for a moment after the exit are retried for up to a minute.
    const string ReplaceScript = """
        param([int]$ProcessId, [string]$Staged, [string]$Dir, [string]$Staging, [string]$Exe)
        Wait-Process -Id $ProcessId -ErrorAction SilentlyContinue
        $old = "$Dir.old"
        Remove-Item -LiteralPath $old -Recurse -Force -ErrorAction SilentlyContinue
        for ($i = 0; $i -lt 60; $i++) {
            try { Move-Item -LiteralPath $Dir -Destination $old -ErrorAction Stop; break } catch { Start-Sleep -Seconds 1 }
        }
        if (-not (Test-Path -LiteralPath $Dir)) {
            try { Move-Item -LiteralPath $Staged -Destination $Dir -ErrorAction Stop }
            catch { Move-Item -LiteralPath $old -Destination $Dir }
        }
        Start-Process -FilePath (Join-Path $Dir $Exe)
        Remove-Item -LiteralPath $old, $Staging -Recurse -Force -ErrorAction SilentlyContinue
        Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
        """;

    /// <summary>Removes what <see cref="Prepare"/> staged for <paramref name="dir"/>.</summary>
    public static void Discard(string staged, string dir)
    {
        foreach (var path in new[] { staged, Staging(dir) })
            if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
