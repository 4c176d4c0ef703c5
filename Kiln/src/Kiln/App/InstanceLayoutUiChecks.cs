/*
 * Steps the main window through three languages and three window sizes and, for each of the nine
 * combinations, renders instance detail, content-file, mod-manager and resource-search pages
 * inside a padded diagnostic border. It then checks the measured horizontal geometry of named
 * controls. The geometry helpers measure edges relative to an ancestor and throw
 * InvalidOperationException when an edge is off by more than half a pixel, so the first failure
 * ends the whole run. The window's size, the language and the instance tab are restored in the
 * finally block whatever happens.
 */
namespace Kiln.App;

using Kiln.App.Pages;
using Kiln.Core;
using static Kiln.Core.Modrinth;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

internal static class InstanceLayoutUiChecks
{
    /// <summary>
    /// The check callback is only ever called with true, once per passing combination; failures
    /// surface as exceptions instead.
    /// </summary>
    internal static async Task Run(MainWindow window, McInstance instance, Action<string, bool> check)
    {
        var oldSize = window.AppWindow.Size;
        var oldLanguage = Localizer.Shared.Language;

        try
        {
            foreach (var language in new[] { AppLanguage.ZhHans, AppLanguage.ZhHant, AppLanguage.En })
            foreach (var (width, height) in new[] { (920, 620), (1040, 680), (1200, 800) })
            {
                Localizer.Shared.Language = language;
                var scale = window.Content.XamlRoot.RasterizationScale;
                // Resize takes physical pixels, so the logical size is multiplied by the
                // rasterization scale; at scale 1.5, 920x620 becomes 1380x930.
                window.AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(width * scale), (int)(height * scale)));
                Ui.SelectTab("instance", 0);
                await Show(new InstanceDetailPage(instance));

                // Single throws if no grid, or more than one grid, has this name.
                var folders = window.Content.Descendants().OfType<Grid>().Single(g => g.Name == "InstanceFolders");
                if (folders.Children.Count != 8 || folders.ColumnDefinitions.Count < 2)
                    throw new InvalidOperationException("Missing adaptive folders");
                foreach (var card in folders.Children.OfType<Button>()) InsideHorizontally(card, folders);

                var management = window.Content.Descendants().OfType<Grid>().Single(g => g.Name == "InstanceManagement");
                foreach (var card in management.Descendants().OfType<Button>()) InsideHorizontally(card, management);
                var managementCards = management.Children.OfType<Button>().ToArray();
                // Requires nine buttons in three columns, widths that differ by at most 1 px and
                // every height within 0.5 px of 32.
                if (managementCards.Length != 9 || management.ColumnDefinitions.Count != 3
                    || managementCards.Max(b => b.ActualWidth) - managementCards.Min(b => b.ActualWidth) > 1
                    || managementCards.Any(b => Math.Abs(b.ActualHeight - 32) > .5))
                    throw new InvalidOperationException("Management buttons are not a uniform three-column grid");

                Ui.SelectTab("instance", 2);
                await Show(new InstanceDetailPage(instance));
                var record = window.Content.Descendants().OfType<Grid>().Single(g => g.Name == "WorldRecord");
                foreach (var card in record.Descendants().OfType<Button>()) InsideHorizontally(card, record);

                foreach (var folder in new[] { "resourcepacks", "shaderpacks", "screenshots" })
                {
                    var page = new ContentFilesPage(instance, folder);
                    await Show(page);
                    // Buttons with zero ActualWidth are skipped, so collapsed or unmeasured
                    // buttons cannot fail the bounds check.
                    foreach (var button in page.Descendants().OfType<Button>().Where(b => b.ActualWidth > 0))
                        InsideHorizontally(button, page);
                }

                var mods = new ModManager(instance);
                await Show(mods);
                var controls = mods.Descendants().OfType<FrameworkElement>().ToList();
                var filter = controls.Single(e => e.Name == "ModFilters");
                var actions = controls.Single(e => e.Name == "ModActions");
                var list = controls.Single(e => e.Name == "ModList");
                SameEdges(filter, list, mods);
                SameEdges(actions, list, mods);

                var search = controls.Single(e => e.Name == "ModSearchField");
                // The casts throw InvalidCastException if ModActions or ModFilters is not a Grid.
                var actionButtons = ((Grid)actions).Children.OfType<Button>().ToArray();
                var sortCombo = ((Grid)filter).Children.OfType<ComboBox>().Single();
                // The search field must start where the first action button starts, and the sort
                // combo must end where the last action button ends.
                if (Math.Abs(Left(search, mods) - Left(actionButtons[0], mods)) > .5
                    || Math.Abs(Right(sortCombo, mods) - Right(actionButtons[^1], mods)) > .5
                    || actionButtons.Max(b => b.ActualWidth) - actionButtons.Min(b => b.ActualWidth) > 1)
                    throw new InvalidOperationException("Mod search/action edges differ");

                foreach (var type in new[] { ProjectType.Mod, ProjectType.ResourcePack })
                {
                    var page = new ResourceSearchPage(type, false);
                    await Show(page);
                    var toolbar = page.Descendants().OfType<Grid>().Single(g => g.Name == "ResourceSearchToolbar");
                    var viewport = page.Descendants().OfType<ScrollViewer>().Single(g => g.Name == "ResourceResultsViewport");
                    SameEdges(toolbar, viewport, page);
                    // The first and last toolbar children must reach the left and right edges of
                    // the results viewport.
                    var firstControl = toolbar.Children.OfType<FrameworkElement>().First();
                    var targetControl = toolbar.Children.OfType<FrameworkElement>().Last();
                    if (Math.Abs(Left(firstControl, page) - Left(viewport, page)) > .5
                        || Math.Abs(Right(targetControl, page) - Right(viewport, page)) > .5)
                        throw new InvalidOperationException("Download search/target edges differ");
                }

                check($"Instance cards and actual Mod controls align at {width}x{height} ({language})", true);
            }
        }
        finally
        {
            Localizer.Shared.Language = oldLanguage;
            window.AppWindow.Resize(oldSize);
            Ui.SelectTab("instance", 0);
        }

        // Two delay-then-UpdateLayout rounds give the new content time to settle, so later reads
        // of ActualWidth and position reflect the finished layout.
        async Task Show(UIElement content)
        {
            window.ShowDiagnostics(new Border { Padding = new Thickness(28, 48, 28, 24), Child = content });
            await Task.Delay(60);
            window.Content.UpdateLayout();
            await Task.Delay(30);
            window.Content.UpdateLayout();
        }
    }

    static double Left(FrameworkElement element, UIElement relative)
        => element.TransformToVisual(relative).TransformPoint(new()).X;

    static double Right(FrameworkElement element, UIElement relative)
        => Left(element, relative) + element.ActualWidth;

    static void SameEdges(FrameworkElement a, FrameworkElement b, UIElement relative)
    {
        if (Math.Abs(Left(a, relative) - Left(b, relative)) > .5
            || Math.Abs(Right(a, relative) - Right(b, relative)) > .5)
            throw new InvalidOperationException($"Different edges: {a.Name}/{b.Name}");
    }

    static void InsideHorizontally(FrameworkElement child, FrameworkElement parent)
    {
        // The child must lie between -0.5 and the parent's width plus 0.5; with a 300-wide parent,
        // a right edge at 300.4 passes and one at 300.6 throws.
        if (Left(child, parent) < -.5 || Right(child, parent) > parent.ActualWidth + .5)
            throw new InvalidOperationException($"Card action is clipped: {child.Name}/{child.GetType().Name}");
    }

    /// <summary>
    /// Walks the tree depth first in pre-order, yielding the children and their descendants but
    /// never the parent itself.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(this DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
