/*
 * Runs a scripted UI regression pass inside the live main window and records every named check
 * into a JSON report at the given path. It first exercises a search field, the window caption
 * colours, 100 modal dialog open/close cycles and the sidebar job indicator. Then it builds a
 * throwaway instance folder under the temp directory, renders several instance pages through the
 * window's diagnostics host and inspects their visual trees. After that it hands the same check
 * callback to a series of check groups. A failed check throws and ends the run, the catch appends
 * an exception entry, and the finally always clears the diagnostics-running state.
 */
using Kiln.Core;
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Kiln.App;

internal static class UiSmokeTest
{
    /// <summary>
    /// The report file is rewritten after every single check, so a crash or hang still leaves every
    /// result recorded up to that point on disk.
    /// </summary>
    internal static async Task Run(MainWindow window, string reportPath)
    {
        var results = new List<object>();
        // Appends the result, serializes the whole list again, then throws with the check name
        // when it failed. The outer catch adds a second, failing "UI regression exception" entry,
        // so a failed check shows up twice in the report.
        void Check(string name, bool passed, object? detail = null)
        {
            results.Add(new { name, passed, detail });
            File.WriteAllText(reportPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
            if (!passed) throw new InvalidOperationException(name);
        }

        try {
        // The placeholder string must match the lookup below exactly, since that lookup finds the
        // rendered TextBlock by its text.
        var input = new TextBox { PlaceholderText = "搜索… / Search…" };
        var field = Pages.Ui.SearchField(input);
        var fixture = new Grid { Padding = new Thickness(28), Background = Pages.Ui.Brush("KilnPanel") };
        field.VerticalAlignment = VerticalAlignment.Top;
        fixture.Children.Add(field);
        // The fixture is hosted by the window. The delay and the layout pass give it a XamlRoot,
        // which the null-forgiving access below assumes is set.
        window.ShowDiagnostics(fixture);
        await Task.Delay(200);
        fixture.UpdateLayout();
        var root = fixture.XamlRoot!;
        // Per the check names, a backdrop value of 0.02 counts as dark content and 0.8 as light.
        // Passing null afterwards resets the caption before the next checks.
        window.SetCaptionBackdrop(0.02);
        Check("Caption on dark content uses white glyphs and transparent background",
            window.AppWindow.TitleBar.ButtonForegroundColor == Microsoft.UI.Colors.White &&
            window.AppWindow.TitleBar.ButtonBackgroundColor?.A == 0 &&
            window.AppWindow.TitleBar.ButtonInactiveBackgroundColor?.A == 0);
        window.SetCaptionBackdrop(0.8);
        Check("Caption on light content uses black glyphs",
            window.AppWindow.TitleBar.ButtonForegroundColor == Microsoft.UI.Colors.Black &&
            window.AppWindow.TitleBar.ButtonInactiveForegroundColor == Microsoft.UI.Colors.Black);
        window.SetCaptionBackdrop(null);
        // Walks the visual tree depth-first in pre-order, recursing through VisualTreeHelper. Each
        // child is yielded before its own descendants.
        static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
                foreach (var nested in Descendants(child)) yield return nested;
            }
        }
        // Single throws when there is no matching TextBlock or more than one. The catch then
        // reports that as the run's exception.
        var placeholder = Descendants(field).OfType<TextBlock>().Single(t => t.Text == "搜索… / Search…");
        // Maps the element's vertical midpoint into the field's coordinates. The checks allow
        // under 1px of difference from half the field height, so a 40px field with a midpoint at
        // 20.4 passes.
        double Center(FrameworkElement element) => element.TransformToVisual(field).TransformPoint(new Windows.Foundation.Point(0, element.ActualHeight / 2)).Y;
        Check("Search placeholder vertically centered", Math.Abs(Center(placeholder) - field.ActualHeight / 2) < 1,
            new { center = Center(placeholder), bounds = field.ActualHeight });
        // Typing switches the TextBox to its editing layout. The short delay lets placeholder
        // visibility update before the next checks read it.
        input.Text = "Fabric API";
        await Task.Delay(30);
        fixture.UpdateLayout();
        // ContentElement is the ScrollViewer inside the TextBox template that hosts the editable
        // text.
        var searchScroller = Descendants(input).OfType<ScrollViewer>()
            .First(e => e.Name == "ContentElement");
        Check("Search editor vertically centered", Math.Abs(Center(searchScroller) - field.ActualHeight / 2) < 1,
            new { center = Center(searchScroller), bounds = searchScroller.ActualHeight });
        Check("Search placeholder hidden after typing", placeholder.Visibility == Visibility.Collapsed);
        input.Text = "";
        await Task.Delay(30);
        Check("Search placeholder restored after clearing", placeholder.Visibility == Visibility.Visible);

        // One body instance is reused by all 100 dialogs. Each cycle must therefore detach it
        // again, which the parent check after closing verifies.
        var body = Pages.Ui.Col(
            Pages.Ui.Text("Synthetic modal lifecycle test", 18),
            Pages.Ui.Row(Pages.Ui.Button("Action A", (_, _) => { }), Pages.Ui.Button("Action B", (_, _) => { })));
        // Even iterations press Cancel and expect None. Odd iterations press Continue and expect
        // Primary.
        for (var i = 0; i < 100; i++)
        {
            var dialog = new KilnDialog
            {
                XamlRoot = root,
                Title = "UI regression",
                Content = body,
                CloseButtonText = "Cancel test",
                PrimaryButtonText = "Continue test"
            };
            // The show task is not awaited yet, so the loop can interact with the open dialog. It
            // is awaited only when already faulted, which rethrows the error.
            var shown = dialog.ShowAsync();
            if (shown.IsFaulted) await shown;
            ((FrameworkElement)root.Content).UpdateLayout();
            // Disabling the primary button while the dialog is open tests that property changes
            // reach the rendered button. That check runs only on the first iteration.
            dialog.IsPrimaryButtonEnabled = false;
            // The open dialog is found through a Grid named KilnModalOverlay in the window
            // content. Single requires exactly one such overlay.
            var overlay = Descendants(root.Content).OfType<Grid>().Single(g => g.Name == "KilnModalOverlay");
            overlay.UpdateLayout();
            var buttons = Descendants(overlay).OfType<Button>().ToList();
            if (i == 0) Check("Live dialog primary state updates", !buttons.Single(b => b.Content as string == "Continue test").IsEnabled);
            // The primary button is re-enabled before the click, otherwise the odd iterations
            // could not invoke Continue.
            dialog.IsPrimaryButtonEnabled = true;
            var target = buttons.Single(b => b.Content as string == (i % 2 == 0 ? "Cancel test" : "Continue test"));
            ((IInvokeProvider)new ButtonAutomationPeer(target)
                .GetPattern(PatternInterface.Invoke))
                .Invoke();
            // The automation Invoke pattern simulates a real click. Awaiting the show task then
            // returns the dialog result.
            var result = await shown;
            // After each close, the result, IsOpen, open popups, the body's parent and any
            // leftover overlay are all checked. This failure throws directly, so only the catch
            // entry records it, with the iteration index.
            if (result != (i % 2 == 0 ? ContentDialogResult.None : ContentDialogResult.Primary) ||
                KilnDialog.IsOpen || VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Count != 0 ||
                VisualTreeHelper.GetParent(body) != null ||
                Descendants(root.Content).OfType<Grid>().Any(g => g.Name == "KilnModalOverlay"))
                throw new InvalidOperationException($"Orphan popup or content after iteration {i}");
        }
        // This line is reached only when all 100 iterations pass, so it is recorded as a plain
        // pass.
        Check("100 cancel/install/reopen cycles without orphan controls", true);
        Check("Window remains responsive after popup cancellation", fixture.IsLoaded && root.Size.Width > 0);

        // With FileFraction at 0.5, the check below expects the SidebarJobFill Border to be 17
        // wide, within 0.1.
        var firstJob = MainWindow.NewJob("Synthetic install progress", silent: false);
        firstJob.FileFraction = 0.5;
        window.RefreshJobIndicator();
        ((FrameworkElement)root.Content).UpdateLayout();
        // Polls every 16ms for up to 3 seconds until the fill Border appears. If it never does,
        // the Single below throws.
        var indicatorWait = System.Diagnostics.Stopwatch.StartNew();
        while (!Descendants(root.Content).OfType<Border>().Any(b => b.Name == "SidebarJobFill") &&
               indicatorWait.Elapsed < TimeSpan.FromSeconds(3))
        {
            await Task.Delay(16);
            ((FrameworkElement)root.Content).UpdateLayout();
        }
        var indicatorFill = Descendants(root.Content).OfType<Border>()
            .Single(b => b.Name == "SidebarJobFill");
        Check("Sidebar switches to an advancing task bar", Math.Abs(indicatorFill.Width - 17) < .1);
        // A second unfinished job should make the sidebar show the localized two-task label.
        var concurrentJob = MainWindow.NewJob("Synthetic second install", silent: false);
        window.RefreshJobIndicator();
        Check("Sidebar counts concurrent installs", Descendants(root.Content).OfType<TextBlock>()
            .Any(t => t.Text == Localization.T("2 个任务", "2 tasks")));
        // Success and Failed are both expected to count as finished, so the fill Border should
        // disappear. The finished jobs are then cleared.
        firstJob.State = Job.JobState.Success;
        concurrentJob.State = Job.JobState.Failed;
        window.RefreshJobIndicator();
        ((FrameworkElement)root.Content).UpdateLayout();
        Check("Sidebar restores its task icon after installs finish", !Descendants(root.Content)
            .OfType<Border>().Any(b => b.Name == "SidebarJobFill"));
        MainWindow.ClearFinishedJobs();

        // The "N" format gives 32 hex digits without hyphens, so every run gets its own folder
        // name.
        var fixtureRoot = Path.Combine(Path.GetTempPath(), "kiln-ui-" + Guid.NewGuid().ToString("N"));
        var version = Path.Combine(fixtureRoot, "versions", "UI fixture");
        Directory.CreateDirectory(version);
        // A minimal version JSON is written so McInstance can be built over the fixture folder.
        File.WriteAllText(Path.Combine(version, "UI fixture.json"),
            "{\"id\":\"UI fixture\",\"mainClass\":\"test\",\"type\":\"release\",\"javaVersion\":{\"majorVersion\":21},\"releaseTime\":\"2026-10-21T00:00:00Z\"}");
        var instance = new McInstance(fixtureRoot, "UI fixture");
        var world = Path.Combine(instance.GameDir, "saves", "World with a long display name for layout checks");
        Directory.CreateDirectory(world);
        // The world gets an empty level.dat and a long folder name, which the layout checks use.
        File.WriteAllBytes(Path.Combine(world, "level.dat"), []);
        var packDir = Path.Combine(instance.GameDir, "resourcepacks");
        Directory.CreateDirectory(packDir);
        // The zip holds only a pack.mcmeta of "{}". The resource pack check expects a count of 1
        // and the title "Sample pack".
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(packDir, "Sample pack.zip"), System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("pack.mcmeta").Open()))
                writer.Write("{}");
        var shots = Path.Combine(instance.GameDir, "screenshots");
        Directory.CreateDirectory(shots);
        // The app icon is copied three times, matching the gallery check's expectation of exactly
        // three children.
        for (var i = 0; i < 3; i++) File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png"), Path.Combine(shots, $"Sample {i}.png"));

        Pages.Ui.SelectTab("instance");
        // Wraps the page in a padded Border and runs two delay-plus-layout passes, so named
        // elements exist before lookups.
        async Task Show(UIElement page)
        {
            window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = page });
            await Task.Delay(100);
            ((FrameworkElement)root.Content).UpdateLayout();
            await Task.Delay(30);
            ((FrameworkElement)root.Content).UpdateLayout();
        }
        await Show(new Pages.InstanceDetailPage(instance));
        Check("Overview restores folders and management cards", Descendants(root.Content).OfType<TextBlock>()
                  .Any(t => t.Text == Localization.T("文件夹", "Folders")) &&
              Descendants(root.Content).OfType<TextBlock>().Any(t => t.Text == Localization.T("管理", "Manage")));
        await Show(new Pages.ModManager(instance));
        var modFilters = Descendants(root.Content).OfType<Grid>().Single(g => g.Name == "ModFilters");
        var modActions = Descendants(root.Content).OfType<Grid>().Single(g => g.Name == "ModActions");
        var modList = Descendants(root.Content).OfType<Border>().Single(g => g.Name == "ModList");
        Check("Mod search, actions and list share both edges",
            Math.Abs(modFilters.ActualWidth - modList.ActualWidth) < 1 &&
            Math.Abs(modActions.ActualWidth - modList.ActualWidth) < 1,
            new { filters = modFilters.ActualWidth, actions = modActions.ActualWidth, list = modList.ActualWidth });
        await Show(new Pages.ContentFilesPage(instance, "resourcepacks"));
        Check("Resource pack card shows count and file details", Descendants(root.Content).OfType<TextBlock>()
                  .Any(t => t.Text == $"{Localization.T("资源包", "Resource packs")} · 1") &&
              Descendants(root.Content).OfType<TextBlock>().Any(t => t.Text == "Sample pack"));
        await Show(new Pages.ContentFilesPage(instance, "screenshots"));
        var gallery = Descendants(root.Content).OfType<Grid>().Single(g => g.Name == "ScreenshotGallery");
        Check("Screenshots use an adaptive multi-column gallery",
            gallery.ColumnDefinitions.Count >= 2 && gallery.Children.Count == 3);
        // Each group receives the same Check, so its failures also rewrite the report and stop the
        // run. Several groups share fixtureRoot.
        await WorkflowUiChecks.Run(window, root, instance, fixtureRoot, (name, passed) => Check(name, passed));
        await InstanceLayoutUiChecks.Run(window, instance, (name, passed) => Check(name, passed));
        await ActivationUiChecks.Run(window, instance, fixtureRoot, (name, passed) => Check(name, passed));
        await ShortcutUiChecks.Run(instance, fixtureRoot, (name, passed) => Check(name, passed));
        await HintUiChecks.Run(window, (name, passed) => Check(name, passed));
        await SystemUiChecks.Run(window, fixtureRoot, (name, passed) => Check(name, passed));
        await AccountUiChecks.Run(window, fixtureRoot, (name, passed) => Check(name, passed));
        await UpdateUiChecks.Run(window, (name, passed) => Check(name, passed));
        await ControlUiChecks.Run(window, (name, passed) => Check(name, passed));
        await SettingsUiChecks.Run(window, fixtureRoot, (name, passed) => Check(name, passed));
        await TaskUiChecks.Run(window, fixtureRoot, (name, passed) => Check(name, passed));
        await HomeUiChecks.Run(window, (name, passed) => Check(name, passed));
        // The diagnostic error collection is attached as detail, so any recorded errors appear in
        // the report.
        Check("No unhandled UI exceptions during native regression", App.DiagnosticErrors.Count == 0, App.DiagnosticErrors);

        // The instance page is left showing once all checks are done.
        Pages.Ui.SelectTab("instance");
        await Show(new Pages.InstanceDetailPage(instance));
        window.Closed += (_, _) => {
            // Deletion runs only when the fixture path lies under the temp directory, compared
            // case-insensitively. Delete errors are swallowed.
            if (!Path.GetFullPath(fixtureRoot).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) return;
            if (Directory.Exists(fixtureRoot))
                try { Directory.Delete(fixtureRoot, true); } catch { }
        };
        // Optional command-line flags switch the window to a preview scene after the checks
        // finish.
        if (Environment.GetCommandLineArgs().Contains("--show-account-scene"))
            window.ShowDiagnostics(AccountUiChecks.Preview(fixtureRoot));
        if (Environment.GetCommandLineArgs().Contains("--show-settings"))
        {
            Pages.Ui.SelectTab("setup");
            await Show(new Pages.SetupPage(LauncherSettings.Ephemeral(), null));
        }
        if (Environment.GetCommandLineArgs().Contains("--show-tasks"))
            await Show(TaskUiChecks.Preview());
        if (Environment.GetCommandLineArgs().Contains("--preview-dark"))
            ((FrameworkElement)window.Content).RequestedTheme = ElementTheme.Dark;
        // The changed title marks a window that has finished the UI check run.
        window.Title = "Kiln · UI 检查";
        } catch (Exception e) {
            // Records any exception, including one thrown by a failed Check, as a failing entry
            // and rewrites the report.
            results.Add(new { name = "UI regression exception", passed = false, detail = e.ToString() });
            File.WriteAllText(reportPath, JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        } finally { window.SetDiagnosticsRunning(false); }
    }
}
