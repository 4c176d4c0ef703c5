using Kiln.App.Pages;
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

/// <summary>
/// Drives the real task page with jobs registered in the window: the empty state, a running job's
/// progress, cancelling, failures and clearing finished rows.
/// </summary>
internal static class TaskUiChecks
{
    /// <summary>
    /// The task page with one job in every state, for a person to look at (--show-tasks). The
    /// running job is left running, so its row keeps its bar and cancel button.
    /// </summary>
    internal static UIElement Preview()
    {
        var download = MainWindow.NewJob(Localization.T("安装 1.21.1", "Install 1.21.1"));
        download.Enter(Localization.T("下载依赖库", "Downloading libraries"), 1, 3);
        download.FileFraction = 0.6;
        download.FileText = "128 / 214";
        download.Speed = 3.4 * 1024 * 1024;
        MainWindow.NewJob(Localization.T("安装 Fabric API", "Install Fabric API")).State = Job.JobState.Success;
        MainWindow.NewJob(Localization.T("安装整合包", "Install modpack")).Fail(Localization.T("磁盘空间不足", "Not enough disk space"));
        MainWindow.NewJob(Localization.T("补全 1.20.4", "Repair 1.20.4")).State = Job.JobState.Cancelled;
        return new JobsPage();
    }

    internal static async Task Run(MainWindow window, string fixtureRoot, Action<string, bool> check)
    {
        T Named<T>(DependencyObject parent, string name) where T : FrameworkElement =>
            parent.Tree().OfType<T>().Single(e => e.Name == name);
        // Rows are found by the job id they carry, since every row names its parts the same.
        FrameworkElement? Row(Job job) =>
            window.Content.Tree().OfType<UserControl>().SingleOrDefault(r => r.Name == "TaskRow" && Equals(r.Tag, job.Id));

        MainWindow.ClearFinishedJobs();
        var page = new JobsPage();
        window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = page });
        check("Task page without tasks shows its empty state and no clear button",
            await window.Eventually(() => page.IsLoaded) && MainWindow.AllJobs.Count == 0 &&
            Named<StackPanel>(page, "EmptyTasks").Visibility == Visibility.Visible &&
            Named<Button>(page, "ClearFinishedTasks").Visibility == Visibility.Collapsed);

        // Stage 2 of 4 half done is (1 + 0.5) / 4 = 37.5 %, which the row shows truncated.
        var download = MainWindow.NewJob("Task fixture download");
        download.Enter("Downloading libraries", 1, 4);
        download.FileFraction = 0.5;
        download.FileText = "12 / 40";
        download.Speed = 2 * 1024 * 1024;
        check("Running task shows its stage, percentage, bar, speed and cancel button",
            await window.Eventually(() => Row(download) is { } row && Named<TextBlock>(row, "TaskPercent").Text == "37%") &&
            Row(download) is { } running &&
            Named<TextBlock>(running, "TaskStatus").Text == "Downloading libraries" &&
            Math.Abs(Named<ProgressBar>(running, "TaskProgress").Value - 0.375) < 0.001 &&
            running.Tree().OfType<TextBlock>().Any(t => t.Text == "12 / 40  " + Job.FormatSpeed(download.Speed)) &&
            Named<Button>(running, "CancelTask").Visibility == Visibility.Visible &&
            Named<StackPanel>(page, "EmptyTasks").Visibility == Visibility.Collapsed);

        SettingsUiChecks.Invoke(Named<Button>(Row(download)!, "CancelTask"));
        var cancelRequested = download.Token.IsCancellationRequested && !Named<Button>(Row(download)!, "CancelTask").IsEnabled;
        // The job's own work ends on the token and reports Cancelled, as an install does.
        download.State = Job.JobState.Cancelled;
        check("Cancel asks the job to stop, and the stopped row drops its bar and button",
            cancelRequested && await window.Eventually(() =>
                Named<TextBlock>(Row(download)!, "TaskStatus").Text == Localization.T("已取消", "Cancelled") &&
                Named<ProgressBar>(Row(download)!, "TaskProgress").Visibility == Visibility.Collapsed &&
                Named<Button>(Row(download)!, "CancelTask").Visibility == Visibility.Collapsed &&
                Named<TextBlock>(Row(download)!, "TaskPercent").Text.Length == 0));

        var install = MainWindow.NewJob("Task fixture install");
        install.Fail("Disk full");
        check("Failed task shows its error with the failure icon",
            await window.Eventually(() => Row(install) is { } row && Named<TextBlock>(row, "TaskStatus").Text == "Disk full") &&
            Named<FontIcon>(Row(install)!, "TaskIcon").Glyph == "\uE7BA" &&
            Named<Button>(page, "ClearFinishedTasks").Visibility == Visibility.Visible);

        var still = MainWindow.NewJob("Task fixture still running");
        await window.Eventually(() => Row(still) is not null);
        SettingsUiChecks.Invoke(Named<Button>(page, "ClearFinishedTasks"));
        window.Content.UpdateLayout();
        check("Clearing finished tasks keeps the running one",
            Row(download) is null && Row(install) is null && Row(still) is not null &&
            MainWindow.AllJobs.SequenceEqual([still]) &&
            Named<Button>(page, "ClearFinishedTasks").Visibility == Visibility.Collapsed);
        still.State = Job.JobState.Success;
        MainWindow.ClearFinishedJobs();
    }
}
