using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App;

/// <summary>
/// Checks the hints stacked over the content region and the feedback a finished task gives, on the
/// live window.
/// </summary>
internal static class HintUiChecks
{
    internal static async Task Run(MainWindow window, Action<string, bool> check)
    {
        var overlay = window.Content.Tree().OfType<HintOverlay>().Single();
        bool Shown(string text) => overlay.Tree().OfType<TextBlock>().Any(t => t.Text == text);

        Hint.Show("Hint fixture: saved", HintKind.Success);
        check("Success hint shows its text and check mark at the bottom without taking clicks",
            await window.Eventually(() => Shown("Hint fixture: saved")) && !overlay.IsHitTestVisible &&
            overlay.VerticalAlignment == VerticalAlignment.Bottom &&
            overlay.Tree().OfType<FontIcon>().Any(i => i.Glyph == "\uE73E"));

        // Jobs report from worker threads; the window has to take the hint onto its own thread.
        await Task.Run(() => Hint.Show("Hint fixture: from a worker", HintKind.Info));
        check("Hint sent from a background thread reaches the window", await window.Eventually(() => Shown("Hint fixture: from a worker")));

        Hint.Show("Hint fixture: failed", HintKind.Error);
        Hint.Show("Hint fixture: second", HintKind.Success);
        Hint.Show("Hint fixture: third", HintKind.Success);
        window.Content.UpdateLayout();
        check("A burst of hints keeps only the three newest",
            !Shown("Hint fixture: saved") && !Shown("Hint fixture: from a worker") &&
            Shown("Hint fixture: failed") && Shown("Hint fixture: second") && Shown("Hint fixture: third"));

        // Other hints go after 3 seconds and a 180 ms fade; the error stays for 6.
        await Task.Delay(3000);
        var othersGone = await window.Eventually(() => !Shown("Hint fixture: second") && !Shown("Hint fixture: third"), 2);
        check("Error hint outlasts the others, then clears as well",
            othersGone && Shown("Hint fixture: failed") && await window.Eventually(() => !overlay.Tree().OfType<TextBlock>().Any(), 4));

        // A diagnostics window hands every completion to JobCompleted but shows no hint itself.
        var feedback = new Dictionary<Job, JobFeedback?>();
        void Completed(Job job, JobFeedback? result) => feedback[job] = result;
        window.JobCompleted += Completed;
        try
        {
            var done = MainWindow.NewJob("Hint fixture job");
            var failed = MainWindow.NewJob("Hint fixture install");
            var silent = MainWindow.NewJob("Hint fixture refresh", silent: true);
            done.State = Job.JobState.Success;
            failed.Fail("Disk full");
            silent.State = Job.JobState.Success;
            check("Finished, failed and silent tasks give their feedback without a hint in diagnostics",
                await window.Eventually(() => feedback.Count == 3) &&
                feedback[done] is { Kind: HintKind.Success } success && success.Hint == Localization.T("Hint fixture job 已完成", "Hint fixture job finished") &&
                feedback[failed] is { Kind: HintKind.Error, Body: "Disk full" } && feedback[silent] is null &&
                !overlay.Tree().OfType<TextBlock>().Any());
        }
        finally
        {
            window.JobCompleted -= Completed;
            MainWindow.ClearFinishedJobs();
        }
    }
}
