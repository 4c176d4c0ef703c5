/*
 * Runs one game launch or launch-script export at a time and tracks it as a job in
 * MainWindow.LaunchJob. It also ties the game's window and exit events to the launcher's
 * visibility setting. The Launcher.Launch callbacks post their work to the window's
 * DispatcherQueue, so window and dialog calls run there. ApplyVisibility hides, minimizes or exits
 * the launcher once the game window is visible, and RestoreVisibility undoes that when the game
 * exits.
 */
using System;
using System.Threading.Tasks;
using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

internal static class LaunchCoordinator
{
    public static async Task Launch(McInstance instance, LaunchOptions options)
    {
        // LaunchJob works as a single-launch lock: it is set before the try and cleared only in
        // finally, so a second call during preparation throws instead of starting a parallel job.
        if (MainWindow.LaunchJob != null) throw new LauncherException(Localization.T("已有版本正在准备启动，请等待或取消当前启动任务。", "An instance is already preparing to launch. Wait or cancel that task."));
        var account = AccountStore.Shared.AccountFor(instance.Setup) ?? throw new LauncherException(Localization.T("请先添加账号。", "Add an account first."));
        var window = MainWindow.Current!;
        var job = MainWindow.NewJob(options.ExportScript == null ? Localization.T("启动 " + instance.Name, "Play " + instance.Name) : Localization.T("导出 " + instance.Name + " 启动脚本", "Export launch script for " + instance.Name), true);
        MainWindow.LaunchJob = job;
        try
        {
            var process = await Launcher.Launch(instance, account, options, job, new LaunchCallbacks
            {
                OnWindow = process =>
                {
                    // Only a Visible state changes the launcher, so other window events leave it
                    // as it is.
                    window.DispatcherQueue.TryEnqueue(() => { if (process.State == GameProcess.GameState.Visible) ApplyVisibility(); });
                },
                OnExit = process =>
                {
                    window.DispatcherQueue.TryEnqueue(async () =>
                    {
                        // This runs on every exit; after a crash a launcher set to quit after exit is
                        // shown instead, so the crash notice below can be read.
                        if (process.State == GameProcess.GameState.Crashed && LauncherSettings.Shared.Visibility == VisibilityMode.HideAndClose) window.AppWindow.Show();
                        else RestoreVisibility();
                        // A normal exit stops here after restoring visibility; only a crash goes
                        // on to notify, analyse the output lines and show a dialog.
                        if (process.State != GameProcess.GameState.Crashed) return;
                        SystemIntegration.Notify("Kiln", Localization.T(instance.Name + " 崩溃了", instance.Name + " crashed"), "log");
                        var finding = CrashAnalyzer.Analyze(process.Lines, instance.GameDir);
                        // The analyzer result may be null, so the message falls back to a generic
                        // text, and Detail is appended on a new line only when non-empty.
                        await Ui.ShowError(window.Content.XamlRoot, (finding?.Reason ?? Localization.T("游戏崩溃了。", "The game crashed.")) + (!string.IsNullOrEmpty(finding?.Detail) ? "\n" + finding.Detail : ""));
                    });
                }
            });
            // A null result adds nothing; otherwise the newest process goes to the front of
            // MainWindow.Games.
            if (process != null) MainWindow.Games.Insert(0, process);
            job.State = Job.JobState.Success;
        }
        catch (OperationCanceledException)
        {
            job.State = Job.JobState.Cancelled;
            // Both handlers record the outcome on the job and rethrow, so callers still see the
            // error; cancellation is recorded as Cancelled rather than as a failure.
            throw;
        }
        catch (Exception e)
        {
            job.Fail(e.Friendly());
            throw;
        }
        finally
        {
            MainWindow.LaunchJob = null;
        }
    }

    static void ApplyVisibility()
    {
        var window = MainWindow.Current!;
        switch (LauncherSettings.Shared.Visibility)
        {
            case VisibilityMode.CloseOnStart: Application.Current.Exit(); break;
            // The two Hide modes act the same here and differ only on exit, in RestoreVisibility.
            case VisibilityMode.HideAndReopen or VisibilityMode.HideAndClose: window.AppWindow.Hide(); break;
            // If the presenter is not an OverlappedPresenter, the cast gives null and the window
            // is left as it is.
            case VisibilityMode.Minimize: (window.AppWindow.Presenter as Microsoft.UI.Windowing.OverlappedPresenter)?.Minimize(); break;
        }
    }

    static void RestoreVisibility()
    {
        // HideAndClose exits the launcher instead of showing it again.
        if (LauncherSettings.Shared.Visibility == VisibilityMode.HideAndClose) { Application.Current.Exit(); return; }
        if (LauncherSettings.Shared.Visibility is VisibilityMode.HideAndReopen or VisibilityMode.Minimize) MainWindow.Current!.AppWindow.Show();
    }
}
