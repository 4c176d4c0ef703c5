/*
 * Checks for a newer launcher release, asks the user what to do with it, and installs it by
 * handing off to a replacement process. Check throttles automatic checks and uses a static flag to
 * stop overlapping checks. It then reports that the app is current, opens the release page, or
 * calls Install. Install refuses to run while a game is active or launching, or while game folders
 * sit inside the app directory, and it repeats these checks after staging the download. A staged
 * copy that never gets handed off is discarded.
 */
using System.Text.RegularExpressions;
using Kiln.Core;
using static Kiln.Core.Updater;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

internal static class AppUpdates
{
    /// <summary>
    /// Set for the whole of one Check, so a second call made meanwhile returns at once instead of
    /// showing a second prompt.
    /// </summary>
    static bool _checking;

    internal static async Task Check(MainWindow window, bool userInitiated)
    {
        var settings = LauncherSettings.Shared;
        // Automatic checks are skipped when disabled or when the last check was under 6 hours ago,
        // e.g. 5 hours ago. A null timestamp counts as MinValue, so the first run always checks.
        if (!userInitiated && (!settings.AutoCheckUpdates ||
            (DateTime.UtcNow - (settings.LastUpdateCheck ?? DateTime.MinValue)).TotalHours < 6))
            return;
        if (_checking) return;
        _checking = true;
        // Automatic check errors are only logged. Once the user has chosen to update, install
        // failures are also shown as a hint.
        var hadPrompt = false;
        try
        {
            var release = await Updater.Check();
            // Recorded only after Updater.Check succeeds, so a failed check is retried on the next
            // automatic call.
            settings.LastUpdateCheck = DateTime.UtcNow;
            if (release == null)
            {
                if (userInitiated) Hint.Show("已是最新版本".T("You're up to date"), HintKind.Success);
                return;
            }

            var prompt = CreatePrompt(window, release);
            var choice = await prompt.ShowAsync();
            if (choice == ContentDialogResult.Primary)
            {
                hadPrompt = true;
                await Install(release);
            }
            else if (choice == ContentDialogResult.Secondary)
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(release.PageUrl));
            }
        }
        catch (Exception e)
        {
            Log.log("[Update] " + e.Friendly());
            if (userInitiated || hadPrompt) Hint.Show(e.Friendly(), HintKind.Error);
        }
        finally { _checking = false; }
    }

    internal static KilnDialog CreatePrompt(MainWindow window, Release release)
    {
        var notes = PlainNotes(release.Notes);
        return new()
        {
            XamlRoot = window.Content.XamlRoot,
            Title = $"发现新版本 {release.Version}".T($"Kiln {release.Version} is available"),
            Content = $"当前版本 {AppInfo.Version}。".T($"You have {AppInfo.Version}.") +
                (notes.Length == 0 ? "" : $"\n\n{notes}"),
            PrimaryButtonText = "立即更新".T("Update now"),
            SecondaryButtonText = "查看发布页".T("View release"),
            CloseButtonText = "稍后".T("Later"),
            DefaultButton = ContentDialogButton.Primary
        };
    }

    internal static string PlainNotes(string markdown)
    {
        // Keeps only the text before the first line starting with "---". Bold markers, heading
        // marks, backticks and link targets are then stripped, and each link keeps its text.
        var notes = markdown.Split("\n---", 2)[0];
        notes = Regex.Replace(notes, @"\*\*([^*]+)\*\*", "$1");
        notes = Regex.Replace(notes, @"(?m)^#+\s*", "");
        notes = Regex.Replace(notes, @"\[([^\]]+)\]\([^)]+\)", "$1");
        notes = notes.Replace("`", "").Trim();
        // Length is counted in text elements, so truncation never splits a surrogate pair or
        // combining sequence. With 701 or more elements, limits[700] is where the 701st begins, so
        // exactly 700 are kept before the ellipsis.
        var limits = System.Globalization.StringInfo.ParseCombiningCharacters(notes);
        return limits.Length <= 700 ? notes : notes[..limits[700]] + "…";
    }

    internal static void EnsureIdle(IEnumerable<GameProcess> games)
    {
        // Idle and Visible count as busy here as well as Running.
        if (games.Any(g => g.State is GameProcess.GameState.Idle or GameProcess.GameState.Running or GameProcess.GameState.Visible))
            throw new LauncherException("请先退出正在运行的游戏，再更新启动器。".T("Quit the running game before updating the launcher."));
    }

    static void EnsureReady()
    {
        EnsureIdle(MainWindow.Games);
        if (MainWindow.LaunchJob?.State == Job.JobState.Running)
            throw new LauncherException("请先等待游戏启动完成，再更新启动器。".T("Wait for the game to finish launching before updating."));
    }

    internal static void EnsureDataOutsideApp(string appDirectory, IEnumerable<string> gameDirectories)
    {
        var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
        foreach (var gameDirectory in gameDirectories.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            var game = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDirectory));
            // The separator is appended so that a sibling such as "Kiln2" does not match an app
            // directory "Kiln". Only the directory itself or paths beneath it are rejected.
            if (!game.Equals(app, StringComparison.OrdinalIgnoreCase) &&
                !game.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            throw new LauncherException("游戏数据位于启动器程序目录内，不能整目录自动替换。请从发布页下载安装包更新。".T(
                "Game data is inside the launcher directory. Use the installer from the release page to update it."));
        }
    }

    static void EnsureSeparateData(string directory) => EnsureDataOutsideApp(directory,
        new[] { LauncherSettings.Shared.MinecraftFolder }.Concat(LauncherSettings.Shared.ExtraFolders));

    internal static async Task Install(Release release)
    {
        EnsureReady();
        var directory = Updater.CurrentApp
            ?? throw new LauncherException("无法定位程序目录。".T("Couldn't locate the app directory."));
        EnsureSeparateData(directory);
        Updater.CheckReplaceable(directory);
        var job = MainWindow.NewJob($"更新到 Kiln {release.Version}".T($"Update to Kiln {release.Version}"), true);
        string? staged = null;
        var handedOff = false;
        try
        {
            try
            {
                staged = await Updater.Prepare(release, directory, job);
                // Checked again because a game may have been started, or the settings changed,
                // while the download was being prepared.
                EnsureReady();
                EnsureSeparateData(directory);
                job.Token.ThrowIfCancellationRequested();
                // handedOff is set only after LaunchReplacement returns, so if it throws, the
                // finally block still discards the staged copy.
                using var ignored = Updater.LaunchReplacement(staged, directory);
                handedOff = true;
                job.Stage = "更新已准备，即将重启".T("Update prepared; restarting");
                job.State = Job.JobState.Success;
                Microsoft.UI.Xaml.Application.Current.Exit();
            }
            catch (OperationCanceledException) when (job.Token.IsCancellationRequested)
            {
                // Only cancellation requested through this job's token counts as Cancelled. Any
                // other OperationCanceledException falls through and fails the job.
                job.State = Job.JobState.Cancelled;
            }
            catch (Exception e)
            {
                job.Fail(e.Friendly());
                // Rethrown so Check logs the error and shows it to the user.
                throw;
            }
        }
        finally
        {
            if (!handedOff && staged != null) Updater.Discard(staged, directory);
        }
    }
}
