/*
 * Drives the launcher's setup page through its five settings sections inside the window's
 * diagnostics host and reports each expectation through the supplied check callback. Run builds
 * one throwaway settings object and one fixture Java, then shows sections by index. It changes
 * controls either by setting their properties or through automation Invoke, so the page's own
 * handlers run, and then reads back both the settings and the laid-out visual tree. A layout sweep
 * repeats over three languages and three window sizes and throws on any clipped or mis-sized
 * control, and a finally block restores the language and window size. The run ends by exercising
 * the cache maintenance helpers against files under the fixture root.
 */
using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using Kiln.App.Pages;
using Windows.Graphics;

namespace Kiln.App;
/// <summary>
/// Exercises the settings controls with the same event flow used when the user
/// interacts with them.
/// </summary>
internal static class SettingsUiChecks
{
    /// <summary>
    /// Steps share one settings object, so order matters: the memory, window-size and Java checks
    /// read values that earlier steps wrote. Ordinary checks report a pass flag, but the layout
    /// sweep throws instead of reporting false.
    /// </summary>
    internal static async Task Run(MainWindow window, string fixtureRoot, Action<string, bool> check)
    {
        // The short delay yields to the dispatcher so that deferred handlers can run, and the
        // forced layout pass keeps ActualWidth, ActualHeight and Visibility current for the reads
        // that follow.
        async Task Settle()
        {
            await Task.Delay(30);
            window.Content.UpdateLayout();
        }

        // The content is wrapped in a padded Border. It settles twice so that elements created
        // during the first layout pass get a second pass before any geometry is measured.
        async Task Show(UIElement content)
        {
            window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = content });
            await Settle();
            await Settle();
        }

        // Single throws when a name is missing or repeated, so a renamed or duplicated control
        // aborts the run rather than producing a false check.
        T Named<T>(string name) where T : FrameworkElement =>
            window.Content.Tree().OfType<T>().Single(e => e.Name == name);

        var settings = LauncherSettings.Ephemeral();
        var java = new JavaInfo(Path.Combine(fixtureRoot, "Java 21", "bin", "java.exe"), "21.0.8", 21, "x64", false);
        // Listing the fixture as a custom Java makes its row removable, and the later removal
        // check depends on that.
        settings.CustomJavas = [java.Path];
        var setup = new SetupPage(settings, [java]);
        await Show(setup.Section(0));

        var automatic = Named<ToggleSwitch>("AutomaticMemory");
        var manualRow = Named<Grid>("ManualMemoryRow");
        var memoryBar = window.Content.Tree().OfType<MemoryAllocationBar>().Single();
        check("Automatic memory hides the manual slider and shows the original quarter-width bar",
            automatic.IsOn && manualRow.Visibility == Visibility.Collapsed && Math.Abs(memoryBar.Fraction - 0.25) < 0.001);

        // The slider is set only after manual mode is turned off. MemoryGB should then be 2.5, and
        // the bar fraction should be 2.5 divided by physical memory, for example 0.15625 with 16
        // GB.
        automatic.IsOn = false;
        Named<Slider>("ManualMemory").Value = 2.5;
        await Settle();
        check("Manual memory slider updates the setting and allocation bar",
            manualRow.Visibility == Visibility.Visible && settings.MemoryGB == 2.5 &&
            Math.Abs(memoryBar.Fraction - 2.5 / Diagnostics.PhysicalMemoryGB) < 0.001);

        // No Settle precedes this check, so the setting and the row visibility must update
        // synchronously when the toggle changes.
        automatic.IsOn = true;
        check("Returning to automatic memory preserves the manual allocation",
            settings.MemoryAuto && settings.MemoryGB == 2.5 && manualRow.Visibility == Visibility.Collapsed);

        var gameWindow = Named<ComboBox>("GameWindowMode");
        check("Default game window hides custom dimensions", Named<Grid>("CustomGameWindow").Visibility == Visibility.Collapsed);
        gameWindow.SelectedIndex = 2; // Custom
        // Settling lets the custom-size grid become visible and its NumberBoxes load before their
        // values are set.
        await Settle();
        Named<NumberBox>("GameWindowWidth").Value = 1280;
        Named<NumberBox>("GameWindowHeight").Value = 720;
        check("Custom game window reveals and stores both dimensions",
            Named<Grid>("CustomGameWindow").Visibility == Visibility.Visible && settings.WindowWidth == 1280 && settings.WindowHeight == 720);
        gameWindow.SelectedIndex = 0; // Fullscreen hides inapplicable geometry without losing it.
        check("Fullscreen hides dimensions without discarding them",
            Named<Grid>("CustomGameWindow").Visibility == Visibility.Collapsed && settings.WindowWidth == 1280);

        await Show(setup.Section(1));
        var garbageCollector = Named<Grid>("GarbageCollectorChoice");
        // The last button in the choice grid is the generational option. The segment's height must
        // be within half a pixel of 28.
        Invoke(garbageCollector.Tree().OfType<Button>().Last()); // Generational.
        check("Performance segments select generational ZGC at the original 28-point height", settings.GcMode == GCMode.Zgc &&
            Math.Abs(garbageCollector.ActualHeight - 28) < .5);

        await Show(setup.Section(2));
        // The row is found by its Tag, which holds the Java path. It is looked up again after
        // Settle because selection may rebuild the row.
        Invoke(window.Content.Tree().OfType<Button>().Single(b => b.Name == "JavaChoice" && (string)b.Tag == java.Path));
        await Settle();
        var selectedJava = window.Content.Tree().OfType<Button>()
            .Single(b => b.Name == "JavaChoice" && (string)b.Tag == java.Path)
            .Tree().OfType<Grid>().Single(grid => grid.Name == "JavaRow");
        var selectedCheck = Named<FontIcon>("JavaSelectedCheck");
        // The gap between the row's right edge and the check's right edge must be 11 to 14. For
        // example, with a 600-wide row and the check's right edge at 588, the gap is 12 and
        // passes.
        check("Java selection fills the entire row with a right-aligned check",
            settings.JavaPath == java.Path && selectedJava.ActualWidth > 500 &&
            selectedJava.ActualWidth - Right(selectedCheck, selectedJava) is >= 11 and <= 14);
        // The removal button is found by its minus-sign content. Afterwards exactly one JavaChoice
        // button may remain, and the path and custom list must both be empty.
        Invoke(window.Content.Tree().OfType<Button>().Single(b => Equals(b.Content, "−"))); // Remove custom entry.
        await Settle();
        check("Removing a custom Java returns to automatic and removes its row",
            settings.JavaPath.Length == 0 && settings.CustomJavas.Count == 0 &&
            window.Content.Tree().OfType<Button>().Count(b => Equals(b.Name, "JavaChoice")) == 1);

        await Show(setup.Section(3));
        // Both the stored count and some TextBlock showing "37" are required, so the label must
        // follow the slider.
        Named<Slider>("DownloadConcurrency").Value = 37;
        check("Concurrent download slider stores its count",
            settings.DownloadThreads == 37 && window.Content.Tree().OfType<TextBlock>().Any(t => t.Text == "37"));

        await Show(setup.Section(4));
        // The active language is captured so that the later check can confirm it did not change
        // and the finally block can restore it.
        var language = Localizer.Shared.Language;
        var english = Named<Grid>("LanguageChoice")
            .Tree().OfType<Button>().Last();
        Invoke(english);
        check("Diagnostic settings can change language without changing the user's active language",
            settings.Language == AppLanguage.En && Localizer.Shared.Language == language);
        check("Clear-cache action is restored beside data and logs",
            Named<Button>("ClearCache").IsEnabled);

        // Every reachable row state must have exactly this geometry at 920,
        // 1040 and 1200 dp, in every language.
        // The layout probe uses the window's rasterisation scale to request
        // those physical sizes and restores the user's window afterwards.
        var originalSize = window.AppWindow.Size;
        // The finally block restores the language and window size even when a layout assertion
        // throws partway through the sweep.
        try
        {
            foreach (var layoutLanguage in new[] { AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En })
            {
                foreach (var targetLayout in new[] { (Width: 920, Height: 620),
                                                     (Width: 1040, Height: 680),
                                                     (Width: 1200, Height: 800) })
                {
                    // The language is set before the page is built so that every section is
                    // created with localized text of that language's length.
                    Localizer.Shared.Language = layoutLanguage;
                    var rasterisationScale = window.Content.XamlRoot.RasterizationScale;
                    // Device-independent sizes are multiplied by the rasterisation scale and
                    // truncated to physical pixels. For example, 1040 at scale 1.5 requests 1560
                    // pixels.
                    window.AppWindow.Resize(new SizeInt32((int)(targetLayout.Width * rasterisationScale),
                                                          (int)(targetLayout.Height * rasterisationScale)));
                    // A fresh page is built for each language and size pair, so no control carries
                    // over layout from an earlier pass.
                    var freshPage = new SetupPage(settings, [java]);
                    for (var sectionIndex = 0; sectionIndex < 5; sectionIndex++)
                    {
                        await Show(freshPage.Section(sectionIndex));
                        // The first ScrollViewer whose content is a StackPanel is treated as the
                        // section's page, and rows are searched only inside it.
                        var page = window.Content.Tree().OfType<ScrollViewer>().First(s => s.Content is StackPanel);
                        foreach (var row in page.Tree().OfType<Grid>().Where(g => g.Name == "SettingRow" &&
                                 g.Visibility == Visibility.Visible).ToArray())
                        {
                            // Child 1 is taken as the control column. A left edge below 245 means
                            // it overlaps the label area, and a right edge more than half a pixel
                            // past the row means it is clipped.
                            var control = (FrameworkElement)row.Children[1];
                            if (Left(control, row) < 245 || Right(control, row) > row.ActualWidth + .5)
                                throw new InvalidOperationException($"Clipped settings control: {sectionIndex}/{control.GetType().Name}, {row.ActualWidth}, {Right(control, row)}");
                            if (control is ComboBox or TextBox or PasswordBox or NumberBox or Button ||
                                control.Name is "LanguageChoice" or "GarbageCollectorChoice")
                            {
                                // Field-like controls and the two segmented choices must all
                                // measure 320 by 28, within half a pixel.
                                if (Math.Abs(control.ActualWidth - 320) > .5 ||
                                    Math.Abs(control.ActualHeight - 28) > .5)
                                    throw new InvalidOperationException($"Incorrect field size: {sectionIndex}/{control.GetType().Name} {control.ActualWidth}x{control.ActualHeight}");
                            }
                        }
                        // Any grid with more than one child where every child is a Button counts
                        // as an action group. Button widths may differ by at most 1, and no button
                        // may extend past the group.
                        foreach (var actions in page.Tree().OfType<Grid>().Where(g => g.Children.Count > 1 &&
                                 g.Children.All(c => c is Button)))
                        {
                            var actionButtons = actions.Children.Cast<Button>().ToArray();
                            if (actionButtons.Max(b => b.ActualWidth) - actionButtons.Min(b => b.ActualWidth) > 1 ||
                                actionButtons.Any(b => Right(b, actions) > actions.ActualWidth + .5))
                                throw new InvalidOperationException("Unequal settings action buttons");
                        }
                    }
                    // Reaching this line means nothing threw, so the reported flag is simply true
                    // and failures surface as exceptions.
                    check($"All five settings sections align at {targetLayout.Width}x{targetLayout.Height} ({layoutLanguage})", true);
                }
            }
        }
        finally
        {
            Localizer.Shared.Language = language;
            window.AppWindow.Resize(originalSize);
        }

        // The nested directory and the sibling file let the check tell the cleared root apart from
        // unrelated content beside it.
        var safeDirectory = Path.Combine(fixtureRoot, "Cache test");
        var outsideFile = Path.Combine(fixtureRoot, "Keep outside.txt");
        Directory.CreateDirectory(Path.Combine(safeDirectory, "nested"));
        File.WriteAllText(Path.Combine(safeDirectory, "nested", "payload.txt"), "fixture");
        File.WriteAllText(outsideFile, "keep");
        CacheMaintenance.ClearContents(safeDirectory);
        // The root must still exist but be empty, and the sibling file must keep its text.
        check("Cache clearing preserves its root and unrelated files",
            Directory.Exists(safeDirectory) && !Directory.EnumerateFileSystemEntries(safeDirectory).Any() &&
            File.ReadAllText(outsideFile) == "keep");
        var refusedWhileBusy = false;
        // A single queued job with no running game processes is expected to make EnsureIdle throw
        // LauncherException.
        try { CacheMaintenance.EnsureIdle([new Job("Busy fixture", false)], Array.Empty<GameProcess>()); }
        catch (LauncherException) { refusedWhileBusy = true; }
        // A child path such as "worlds" counts as overlap, but a sibling that only shares the name
        // prefix, such as "Cache test sibling", must not.
        check("Cache clearing refuses running tasks and game-data overlap", refusedWhileBusy &&
              CacheMaintenance.ContainsGameData(safeDirectory, [Path.Combine(safeDirectory, "worlds")]) &&
              !CacheMaintenance.ContainsGameData(safeDirectory, [safeDirectory + " sibling"]));
    }

    /// <summary>
    /// The automation peer's Invoke pattern raises the button's Click the same way a user press
    /// does. Setting properties directly would not trigger it.
    /// </summary>
    internal static void Invoke(Button button) =>
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Transforming the origin point gives the element's left edge in the coordinate space of the
    /// relative element.
    /// </summary>
    internal static double Left(FrameworkElement element, UIElement relative) =>
        element.TransformToVisual(relative).TransformPoint(new()).X;

    internal static double Right(FrameworkElement element, UIElement relative) =>
        Left(element, relative) + element.ActualWidth;

    /// <summary>
    /// The walk is lazy, depth-first and pre-order, yielding each child before its descendants. Its
    /// recursion depth equals the depth of the visual tree.
    /// </summary>
    internal static IEnumerable<DependencyObject> Tree(this DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in child.Tree()) yield return descendant;
        }
    }

    /// <summary>
    /// Polls until <paramref name="condition"/> holds or <paramref name="seconds"/> pass, laying
    /// the window out between tries so that timers and bindings can catch up.
    /// </summary>
    internal static async Task<bool> Eventually(this Window window, Func<bool> condition, double seconds = 3)
    {
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        // The condition is checked once more after the loop, so a condition that becomes true
        // during the final delay still returns true.
        while (!condition() && elapsed.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            await Task.Delay(30);
            window.Content.UpdateLayout();
        }
        return condition();
    }
}
