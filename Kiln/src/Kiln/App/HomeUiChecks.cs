/*
 * Drives the home page through its states with fixture data: a page built over a list the check
 * owns, shown in the diagnostics window, then a fake launch job and fake game processes. Each step
 * changes that state, calls RefreshRunningGames where the list changed, and waits through
 * Eventually before checking. The shared LaunchJob is cleared first and restored in the finally
 * block. The checks must run in order, since each one starts from the sessions the one before left
 * behind.
 */
using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

/// <summary>
/// Checks the home page's play button and game-session records with fixture games, so no game
/// runs and the user's instances are never scanned.
/// </summary>
internal static class HomeUiChecks
{
    internal static async Task Run(MainWindow window, Action<string, bool> check)
    {
        // Single throws when no button or more than one carries the name, so a missing or
        // duplicated name fails the run.
        Button Named(string name) => window.Content.Tree().OfType<Button>().Single(b => b.Name == name);
        bool Shown(string text) => window.Content.Tree().OfType<TextBlock>().Any(t => t.Text == text);
        // For two sessions the English label is "Sessions · 2"; the checks compare the records
        // button's content with this.
        string Sessions(int count) => Localization.T($"运行记录 · {count}", $"Sessions · {count}");

        // LaunchJob is shared with the sidebar, so whatever it held is put back afterwards.
        var previousLaunch = MainWindow.LaunchJob;
        MainWindow.LaunchJob = null;
        var games = new List<GameProcess>();
        // The page reads this list itself, so fixtures reach it by being added here, and no game
        // process is started.
        var page = new HomePage(games);
        try
        {
            window.ShowDiagnostics(page);
            // The play button is the only 230 × 52 button; its fill is the first layer inside it.
            Button PlayButton() => window.Content.Tree().OfType<Button>().Single(b => b.Width == 230 && b.Height == 52);
            Border PlayFill() => (Border)((Grid)PlayButton().Content).Children[0];
            check("Home page without sessions hides the records and offers the game download",
                await window.Eventually(() => page.IsLoaded) && Shown(Localization.T("下载游戏", "Get the game")) &&
                Math.Abs(PlayFill().Width - 230) < .5 &&
                Named("HomeRunningRecords").Visibility == Visibility.Collapsed &&
                Named("DismissHomeSessions").Visibility == Visibility.Collapsed);

            // Stage 2 of 2 half done is 0.75, a 172.5-wide fill.
            var launch = new Job("Home fixture launch");
            launch.Enter("Home fixture stage", 1, 2);
            launch.FileFraction = 0.5;
            // Set only after the stage and fraction are filled in, so the page never sees a
            // half-built job.
            MainWindow.LaunchJob = launch;
            check("Play button shows the launch stage and fills with its progress",
                await window.Eventually(() => Shown("Home fixture stage") && Math.Abs(PlayFill().Width - 172.5) < .5));
            SettingsUiChecks.Invoke(PlayButton());
            // Checked at once, without Eventually, so the click itself has to cancel the token.
            check("Play button cancels the running launch", launch.Token.IsCancellationRequested);
            // With no launch, the button falls back to the download label before the session
            // checks begin.
            MainWindow.LaunchJob = null;
            await window.Eventually(() => Shown(Localization.T("下载游戏", "Get the game")));

            var running = new GameProcess("Home fixture") { State = GameProcess.GameState.Running };
            // Exit code 1 is what the expected text "Crashed, exit code 1" below is built from.
            var crashed = new GameProcess("Home fixture crashed") { State = GameProcess.GameState.Crashed, ExitCode = 1 };
            games.AddRange([running, crashed]);
            // Adding to the list shows nothing by itself; the page rebuilds its records only when
            // refreshed.
            page.RefreshRunningGames();
            check("Launched games show as session records with their count",
                await window.Eventually(() => Named("HomeRunningRecords").Content as string == Sessions(2)) &&
                Named("HomeRunningRecords").Visibility == Visibility.Visible &&
                Named("DismissHomeSessions").Visibility == Visibility.Visible);

            SettingsUiChecks.Invoke(Named("HomeRunningRecords"));
            // Stop buttons are counted across the whole window, so exactly one means only the
            // running game got one.
            check("Session records list both games, with Stop only for the running one",
                await window.Eventually(() => KilnDialog.IsOpen && Shown(Localization.T("崩溃了，退出码 1", "Crashed, exit code 1"))) &&
                Shown(Localization.T("运行中", "Running")) &&
                window.Content.Tree().OfType<Button>().Count(b => b.Content as string == Localization.T("结束", "Stop")) == 1);

            // Each dismiss button is named from its game's Id in "N" format, 32 hex digits without
            // dashes.
            SettingsUiChecks.Invoke(Named($"DismissGame_{crashed.Id:N}"));
            check("Hiding one session lowers the count and leaves the game alone",
                await window.Eventually(() => Named("HomeRunningRecords").Content as string == Sessions(1)) &&
                games.Contains(crashed) && KilnDialog.IsOpen);
            SettingsUiChecks.Invoke(Named($"DismissGame_{running.Id:N}"));
            check("Hiding the last session closes the records and keeps the game running",
                await window.Eventually(() => !KilnDialog.IsOpen && Named("HomeRunningRecords").Visibility == Visibility.Collapsed) &&
                !running.Killed);

            // Hide all only covers the sessions present when it is pressed.
            games.Add(new GameProcess("Home fixture second run") { State = GameProcess.GameState.Running });
            page.RefreshRunningGames();
            await window.Eventually(() => Named("DismissHomeSessions").Visibility == Visibility.Visible);
            SettingsUiChecks.Invoke(Named("DismissHomeSessions"));
            // Read right after the click, with no wait, so the records must collapse inside the
            // click handler.
            var allHidden = Named("HomeRunningRecords").Visibility == Visibility.Collapsed;
            // The two games hidden by Hide all stay hidden, so this new one alone brings the count
            // back to 1.
            games.Add(new GameProcess("Home fixture third run") { State = GameProcess.GameState.Starting });
            page.RefreshRunningGames();
            check("Hide all clears the current sessions, and a later game shows again",
                allHidden && await window.Eventually(() => Named("HomeRunningRecords").Content as string == Sessions(1)));
        }
        finally { MainWindow.LaunchJob = previousLaunch; }
    }
}
