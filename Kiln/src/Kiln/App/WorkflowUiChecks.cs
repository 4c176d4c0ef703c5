/*
 * Drives real WinUI workflow pages and hosted dialogs through UI Automation peers and reports each
 * outcome through the supplied check callback. Run proceeds in a fixed order. It first seeds a
 * config folder, then exercises the export form, the launcher import form and the manual-download
 * sheet against file-system fixtures. Next it sweeps three languages across three window sizes,
 * checking that dialog buttons stay inside the window and the dialog surface. Last, it drives the
 * modpack install confirmation for the cancel and failure cases. Two local helpers share the
 * XamlRoot: one polls for an overlay button and invokes it, and the other shows a dialog, measures
 * its buttons and hides it in a finally block.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Kiln.Core;

namespace Kiln.App;

// Real WinUI dialogs exercised in UIA test mode. These pages need a live XamlRoot;
// leaving them behind a manual click exempts both their layout and native behavior.
static class WorkflowUiChecks {
    /// <summary>
    /// fixtureRoot is a scratch directory for every folder and archive created here. check receives
    /// a label and a pass flag, while states that make later steps meaningless throw instead. Steps
    /// rely on fixed delays for layout, so this must run on the UI thread that owns window and
    /// root.
    /// </summary>
    public static async Task Run(MainWindow window, XamlRoot root, McInstance instance,
        string fixtureRoot, Action<string, bool> check) {
        // Polls every 20 ms for up to 3 seconds for a button inside the KilnModalOverlay grid
        // whose Content equals text, then invokes it once.
        async Task ClickDialogButton(string text) {
            // ContentDialog is hosted in a popup layer, so overlay discovery cannot
            // start at the preview window root. Explicit root-to-sheet traversal.
            var timeout = Stopwatch.StartNew();
            while (timeout.Elapsed < TimeSpan.FromSeconds(3)) {
                // Each pass refreshes layout so that a dialog opened since the previous pass is in
                // the tree. A null sheet only means the overlay has not appeared yet.
                root.Content.UpdateLayout();
                var sheet = Descendants(root.Content).OfType<Grid>()
                    .FirstOrDefault(g => g.Name == "KilnModalOverlay");
                // Content is compared as a string, so a button whose content is not a plain string
                // never matches.
                var button = sheet == null ? null : Descendants(sheet).OfType<Button>()
                    .FirstOrDefault(b => b.Content as string == text);
                if (button != null) {
                    // Drive the button's invoke callback directly through automation.
                    ((IInvokeProvider)new ButtonAutomationPeer(button)
                        .GetPattern(PatternInterface.Invoke)).Invoke();
                    return;
                }
                await Task.Delay(20);
            }
            // Reached only when no matching button appeared within the 3 seconds.
            throw new InvalidOperationException("Expected workflow dialog button: " + text);
        }
        // Throws if any visible button extends more than half a pixel outside root.Size or outside
        // the KilnDialogSurface grid, or if the primary and close buttons' tops differ by more
        // than one pixel.
        async Task AssertDialogFooterInBounds(KilnDialog dialog) {
            // Start the real Show, inspect the dynamically populated sheet, then
            // dismiss it without exposing a production test-only close path.
            var shown = dialog.ShowAsync();
            try {
                // If ShowAsync has already faulted, its own exception is rethrown here instead of
                // a later missing-element error.
                if (shown.IsFaulted) await shown;
                await Task.Delay(50);
                root.Content.UpdateLayout();
                var overlay = Descendants(root.Content).OfType<Grid>()
                    .Single(g => g.Name == "KilnModalOverlay");
                var surface = Descendants(overlay).OfType<Grid>()
                    .Single(g => g.Name == "KilnDialogSurface");
                // origin is the surface's top-left corner in root coordinates. For a surface at
                // (200, 80) that is 520 wide, a button's left edge may range from 199.5 up to
                // 720.5 minus its width.
                var origin = surface.TransformToVisual(root.Content).TransformPoint(new Windows.Foundation.Point(0, 0));
                var buttonTops = new List<double>();
                foreach (var button in Descendants(overlay).OfType<Button>()
                    .Where(b => b.Visibility == Visibility.Visible && b.ActualWidth > 0)) {
                    // The XamlRoot's coordinate space is the measurement boundary.
                    var point = button.TransformToVisual(root.Content).TransformPoint(new Windows.Foundation.Point(0, 0));
                    // A button with zero ActualWidth is skipped by the filter above, since the
                    // position of an unmeasured or collapsed button says nothing about clipping.
                    if (point.X < -0.5 || point.Y < -0.5 ||
                        point.X + button.ActualWidth > root.Size.Width + 0.5 || point.Y + button.ActualHeight > root.Size.Height + 0.5)
                        throw new InvalidOperationException("Sheet button outside the window: " + button.Content);
                    if (point.X < origin.X - 0.5 || point.Y < origin.Y - 0.5 ||
                        point.X + button.ActualWidth > origin.X + surface.ActualWidth + 0.5 ||
                        point.Y + button.ActualHeight > origin.Y + surface.ActualHeight + 0.5)
                        throw new InvalidOperationException("Sheet button outside the dialog: " + button.Content);
                    // Only the primary and close labels are recorded, so leading content may sit
                    // on another row. Tops of 540 and 540.4 pass; tops of 540 and 580 mean the
                    // footer wrapped, and the check below throws.
                    if (button.Content is string label && (
                        label == dialog.PrimaryButtonText || label == dialog.CloseButtonText)) buttonTops.Add(point.Y);
                }
                // KilnDialog owns the supported footer placement. Do not also require
                // ContentDialog's private StandardButtonsGrid child to be an Arrange
                // target; WinUI can legitimately use a different primitive.
                if (buttonTops.Count > 1 && buttonTops.Max() - buttonTops.Min() > 1)
                    throw new InvalidOperationException("Dialog footer buttons wrapped onto separate rows.");
            } finally {
                // Hide runs even after an assertion throws. Awaiting shown afterwards lets the
                // ShowAsync task finish before the next dialog is opened.
                dialog.Hide();
                await shown;
            }
        }
        // A config folder containing a file gives the export form a config entry to preselect.
        var oldConfig = Path.Combine(instance.GameDir, "config");
        Directory.CreateDirectory(oldConfig);
        File.WriteAllText(Path.Combine(oldConfig, "test.cfg"), "test");

        var items = Modpack.ExportItems(instance);
        var export = new Pages.ModpackExportForm("Workflow fixture", items);
        window.ShowDiagnostics(export);
        await Task.Delay(100);
        export.UpdateLayout();
        // By default, config is expected to be selected and screenshots not.
        check("Export UI keeps screenshots opt-in", export.Selected.Contains("config") && !export.Selected.Contains("screenshots"));
        // Single requires exactly one checkbox tagged screenshots. Toggling it through its
        // automation peer exercises the same path a user click takes.
        var screenshotOption = Descendants(export).OfType<CheckBox>().Single(c => c.Tag as string == "screenshots");
        ((IToggleProvider)new CheckBoxAutomationPeer(screenshotOption)
            .GetPattern(PatternInterface.Toggle)).Toggle();
        await Task.Delay(30);
        // Passes only when the selection, IsChecked and the visible CheckGlyph icon all agree.
        check("Custom checkbox toggles file selection", export.Selected.Contains("screenshots") &&
            screenshotOption.IsChecked == true &&
            Descendants(screenshotOption).OfType<FontIcon>().Any(i => i.Name == "CheckGlyph" && i.Visibility == Visibility.Visible));
        // Fields are found by Tag, and the form's properties are then read back to confirm it
        // picks up edited text.
        foreach (var box in Descendants(export).OfType<TextBox>()) {
            if (Equals(box.Tag, "PackName")) box.Text = "Edited pack";
            if (Equals(box.Tag, "PackVersion")) box.Text = "3.0.1";
            if (Equals(box.Tag, "PackSummary")) box.Text = "Edited summary";
        }
        check("Export UI reads all editable metadata", export.PackName == "Edited pack" &&
            export.Version == "3.0.1" && export.Summary == "Edited summary");

        var sourceA = Path.Combine(fixtureRoot, "Source A");
        var sourceB = Path.Combine(fixtureRoot, "Source B");
        Directory.CreateDirectory(sourceA);
        Directory.CreateDirectory(sourceB);
        // The first candidate's directory is passed below as already imported, the second has a
        // long name for clipping, and the third is marked Unsupported and should render as a
        // disabled checkbox.
        var candidates = new[] {
            new LauncherImport.Candidate { Name = "Example instance", ContentDir = sourceA,
                GameVersion = "1.21.1", Source = LauncherImport.Source.MRDIS },
            new LauncherImport.Candidate { Name = "A very long instance name for clipping and alignment verification", ContentDir = sourceB,
                GameVersion = "1.21.1", Source = LauncherImport.Source.XMCL },
            new LauncherImport.Candidate { Name = "Unsupported instance", ContentDir = sourceB + "-unsupported",
                Unsupported = "Unsupported test loader", Source = LauncherImport.Source.HMCL }
        };
        // The second argument lists directories that were already imported, so the sourceA
        // candidate should be labelled Imported.
        var launcherImport = new Pages.LauncherImportForm(candidates, new[] { sourceA });
        window.ShowDiagnostics(launcherImport);
        await Task.Delay(100);
        launcherImport.UpdateLayout();
        check("Import UI marks imported and unsupported sources", Descendants(launcherImport).OfType<TextBlock>()
            .Any(t => t.Text == Localization.T("已导入", "Imported")) &&
            Descendants(launcherImport).OfType<CheckBox>().Any(c => !c.IsEnabled));
        var multipleOption = Descendants(launcherImport).OfType<CheckBox>()
            .Single(c => Equals(c.Tag, candidates[1].Id));
        ((IToggleProvider)new CheckBoxAutomationPeer(multipleOption)
            .GetPattern(PatternInterface.Toggle)).Toggle();
        await Task.Delay(30);
        // A count of 2 means toggling candidates[1] added to a selection that already held one
        // candidate.
        check("Import UI supports selecting multiple sources", launcherImport.Selected.Count == 2);
        // The form is stopped and awaited before it is left behind.
        await launcherImport.Stop();

        // Manual download collection is observable without network access:
        // expected files placed in the downloads folder get collected.
        var downloads = Path.Combine(fixtureRoot, "Download fixtures");
        Directory.CreateDirectory(downloads);
        // hash is the lowercase hex SHA-1 of the UTF-8 text the fixture files are later written
        // with, so each file matches once that text lands in the download folder.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes("fixture"))).ToLowerInvariant();
        var manualFiles = new[] {
            new Modpack.ManualFile("Sample A", "sample-a.jar", "https://example.invalid",
                Path.Combine(fixtureRoot, "Collected", "a.jar"), hash),
            new Modpack.ManualFile("Sample B", "sample-b.jar", "https://example.invalid",
                Path.Combine(fixtureRoot, "Collected", "b.jar"), hash)
        };
        // Each collection pass appends elapsed milliseconds and the pending count before and
        // after, such as "1200ms:2->1". The trace is embedded in the failure message below.
        var trace = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var elapsed = Stopwatch.StartNew();
        var manual = new Pages.ManualDownloadsForm(manualFiles,
            pending => {
                // Returns the files still missing, which the form treats as remaining.
                var left = Modpack.CollectManualDownloads(pending, downloads);
                trace.Enqueue($"{elapsed.ElapsedMilliseconds}ms:{pending.Count}->{left.Count}");
                return left;
            });
        // Use the production hosted-sheet layout rather than embedding manual
        // collection in the outer preview dialog. The grid is the dialog content,
        // so its row template must keep the list star-sized and scrollable.
        var dialog = new KilnDialog { XamlRoot = root, Content = manual,
            LeadingContent = manual.Actions, SheetLayout = true, PreferredWidth = 520,
            CloseButtonText = "Later" };
        // ShowAsync is started but not awaited, so the dialog stays open while the checks run, and
        // polling starts only after it is shown.
        var shown = dialog.ShowAsync();
        manual.Start();
        // Holds a caught exception until polling is stopped and the dialog is closed.
        Exception? failure = null;
        // Close before propagating a failed assertion so a leaked modal dialog
        // does not make later checks fail as well.
        try {
            if (shown.IsFaulted) await shown;
            root.Content.UpdateLayout();
            await Task.Delay(100);
            manual.UpdateLayout();
            // This forced pass runs against an empty folder, so both files are still pending
            // before sample-a.jar appears.
            await manual.RefreshAsync();
            // Automatic polling must discover this file without a click.
            File.WriteAllText(Path.Combine(downloads, "sample-a.jar"), "fixture");
            var detect = Stopwatch.StartNew();
            // Waits up to 6 seconds without calling RefreshAsync, so only the form's own polling
            // can move RemainingCount from 2 to 1.
            while (manual.RemainingCount == 2 && detect.Elapsed < TimeSpan.FromSeconds(6))
                await Task.Delay(50);
            if (manual.RemainingCount != 1 || !File.Exists(manualFiles[0].Destination))
                throw new InvalidOperationException($"Automatic collection: {manual.PollState}, left={manual.RemainingCount}, destination={File.Exists(manualFiles[0].Destination)}, trace={string.Join(';', trace)}");
            check("Manual download UI automatically collects without a click",
                manual.RemainingCount == 1 && File.Exists(manualFiles[0].Destination));
            // Second file completes the real folder; do not require a manual button.
            File.WriteAllText(Path.Combine(downloads, "sample-b.jar"), "fixture");
            // This pass is forced directly instead of waiting for the poll timer.
            await manual.RefreshAsync();
            check("Manual download UI reaches the completed state",
                manual.RemainingCount == 0 && Descendants(manual).OfType<TextBlock>()
                    .Any(t => t.Text == Localization.T("全部文件已就位", "All files are in place")));
        } catch (Exception ex) {
            failure = ex;
        }
        // Stop polling before the dialog closes and the language is switched below.
        manual.Stop();
        dialog.Hide();
        await shown;
        // Rethrows the original exception with its original stack trace, now that the dialog is
        // closed.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();

        // Restore the user's language and window size after the layout sweep.
        var language = Localizer.Shared.Language;
        // The saved language and size are put back in the finally block below, even if a dialog
        // check throws.
        var originalSize = window.AppWindow.Size;
        try {
            // Three languages times three sizes gives nine passes, and each pass shows three
            // dialogs.
            foreach (var testLanguage in new[] { AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En }) {
                Localizer.Shared.Language = testLanguage;
                foreach (var (width, height) in new[] { (920, 620), (1040, 680), (1200, 800) }) {
                    // Sizes are given in view pixels and scaled to device pixels, so at a
                    // RasterizationScale of 1.5, 920x620 becomes 1380x930.
                    window.AppWindow.Resize(new Windows.Graphics.SizeInt32(
                        (int)(width * root.RasterizationScale), (int)(height * root.RasterizationScale)));
                    // Gives root.Size time to follow the resize before anything is measured.
                    await Task.Delay(50);
                    // A new form is built for each dialog, so it is created under the current
                    // language and is never reused as another dialog's content.
                    var sheet = new Pages.ModpackExportForm("Layout fixture", items);
                    await AssertDialogFooterInBounds(new KilnDialog {
                        XamlRoot = root, Title = Localization.T("导出整合包", "Export modpack"),
                        Content = sheet, PreferredWidth = 520, SheetLayout = true,
                        PrimaryButtonText = Localization.T("导出…", "Export…"),
                        CloseButtonText = Localization.T("取消", "Cancel") });
                    var importForm = new Pages.LauncherImportForm(candidates, new[] { sourceA });
                    await AssertDialogFooterInBounds(new KilnDialog {
                        XamlRoot = root, Title = Localization.T("从其他启动器导入", "Import from other launchers"),
                        Content = importForm, LeadingContent = importForm.ChooseButton, PreferredWidth = 560, SheetLayout = true,
                        PrimaryButtonText = Localization.T("导入（1）", "Import (1)"),
                        CloseButtonText = Localization.T("取消", "Cancel") });
                    // The import form is stopped after its dialog has been hidden.
                    await importForm.Stop();
                    var index = new Modpack.Info(Modpack.Format.Modrinth, "Example modpack", "2.0",
                        "A sample modpack", "1.21.1", ("Fabric", "0.16.0"), 48, Json.Null);
                    await AssertDialogFooterInBounds(new KilnDialog {
                        XamlRoot = root, Title = Localization.T("安装整合包", "Install modpack"),
                        Content = new Pages.ModpackInstallForm(index, fixtureRoot), PreferredWidth = 480, SheetLayout = true,
                        PrimaryButtonText = Localization.T("安装", "Install"),
                        CloseButtonText = Localization.T("取消", "Cancel") });
                    // Reached only when none of the three dialogs threw, so the flag is constant.
                    check($"Workflow sheets stay inside {width}x{height} ({testLanguage})", true);
                }
            }
        } finally {
            Localizer.Shared.Language = language;
            window.AppWindow.Resize(originalSize);
        }

        // Real modpack-install confirmation: cancelling it must create no job.
        var cancelArchive = Path.Combine(fixtureRoot, "cancel-fixture.mrpack");
        // A minimal mrpack with only modrinth.index.json and an empty files list is enough to
        // reach the install confirmation.
        using (var zip = System.IO.Compression.ZipFile.Open(cancelArchive, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open()))
            w.Write("{\"formatVersion\":1,\"name\":\"Cancel fixture\",\"versionId\":\"1.0.0\",\"dependencies\":{\"minecraft\":\"1.21.1\"},\"files\":[]}");
        // Snapshot of the job count, so that cancelling can be shown to add no job.
        var jobCount = MainWindow.AllJobs.Count;
        // Not awaited yet: the call waits on the confirmation dialog that ClickDialogButton
        // dismisses.
        var installCanceled = Pages.ImportPage.InstallModpack(root, cancelArchive);
        await ClickDialogButton(Localization.T("取消", "Cancel"));
        check("Cancelling the real install confirmation creates no job",
            await installCanceled == Pages.ImportPage.InstallResult.Cancelled && MainWindow.AllJobs.Count == jobCount);

        // A file that isn't a loadable modpack must be reported as a failure.
        var invalidArchive = Path.Combine(fixtureRoot, "invalid-fixture.zip");
        // Plain text, not a zip archive, so loading it is expected to fail.
        File.WriteAllText(invalidArchive, "not a modpack");
        var installFailed = Pages.ImportPage.InstallModpack(root, invalidArchive);
        // The failure is shown in a dialog with an OK button, and the result is awaited only after
        // that dialog is dismissed.
        await ClickDialogButton(Localization.T("好", "OK"));
        check("Invalid modpack reports failure rather than cancellation",
            await installFailed == Pages.ImportPage.InstallResult.Failed);
    }

    /// <summary>
    /// Yields the whole subtree lazily in depth-first preorder, with recursion as deep as the tree.
    /// Child counts are read while iterating, so the tree must not change during a walk.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject parent) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
}
