/*
 * Drives the real update prompt through each of three outcomes. For every choice, it shows the
 * prompt for a fixed release and finds the matching button inside the modal overlay. It then
 * presses that button through UI automation and reports whether the awaited result matches, the
 * dialog has closed and Primary stayed the default button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Kiln.Core.Updater;

namespace Kiln.App;

internal static class UpdateUiChecks
{
    internal static async Task Run(MainWindow window, Action<string, bool> check)
    {
        var fixture = new Release("99.0.0w", "# 修复\n**更新说明** [发布页](https://example.invalid)",
            "https://example.invalid", "https://example.invalid/update.zip", "update.zip",
            new string('a', 64), 1234);
        // None corresponds to the close button's text, so all three buttons get pressed once.
        var choices = new[] { ContentDialogResult.None, ContentDialogResult.Secondary, ContentDialogResult.Primary };
        foreach (var expected in choices)
        {
            var prompt = AppUpdates.CreatePrompt(window, fixture);
            var completion = prompt.ShowAsync();
            ((FrameworkElement)window.Content).UpdateLayout();

            // Single throws unless exactly one grid with this name is in the tree.
            var modal = Descendants(window.Content).OfType<Grid>().Single(g => g.Name == "KilnModalOverlay");
            var buttons = Descendants(modal).OfType<Button>().Where(b => b.Content is string).ToArray();
            var label = expected == ContentDialogResult.Primary ? prompt.PrimaryButtonText
                : expected == ContentDialogResult.Secondary ? prompt.SecondaryButtonText : prompt.CloseButtonText;
            // Single throws if two text buttons share a label, so the three button texts must
            // differ.
            var target = buttons.Single(b => (string)b.Content == label);
            ((IInvokeProvider)new ButtonAutomationPeer(target).GetPattern(PatternInterface.Invoke))
                .Invoke();
            var actual = await completion;
            check($"Real updater prompt returns the selected action without installing: {expected}",
                actual == expected && !KilnDialog.IsOpen
                && prompt.DefaultButton == ContentDialogButton.Primary);
        }
    }

    /// <summary>
    /// Walks depth-first in pre-order, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
}
