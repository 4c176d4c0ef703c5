/*
 * Runs an on-screen self-test of the app's customized input controls. It shows a text box, a
 * password box, a dropdown, a number field and a slider in a bordered fixture, then drives them in
 * a fixed order and flushes layout between steps. Each result goes to the check callback, and a
 * broken precondition throws instead. Later steps depend on earlier ones: headers are cleared
 * before the menu test, the text box is made read-only and then editable again, and the number
 * field's stored value carries from one check to the next.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Kiln.App.Pages;
using Windows.UI;
namespace Kiln.App;

internal static class ControlUiChecks
{
    internal static async Task Run(MainWindow window, Action<string, bool> check)
    {
        TextBox text = new() { Width = 320, PlaceholderText = "搜索 / Search" };
        PasswordBox password = new() { Width = 320, PlaceholderText = "API key" };
        ComboBox combo = Ui.Combo(["第一项 / First", "第二项 / Second", "第三项 / Third"], 0, _ => { });
        combo.Width = 320;
        double stored = 2;
        NumberBox number = Ui.Num(stored, 1, 3, 0.5, value => stored = value);
        number.Width = 320;
        Slider slider = new() { Width = 320, Minimum = 1, Maximum = 10, Value = 2, StepFrequency = 0.5 };
        StackPanel content = Ui.Col(text, password, combo, number, slider);
        content.HorizontalAlignment = HorizontalAlignment.Left;
        Border fixture = new() { Padding = new(28, 48, 28, 24), Child = content };
        window.ShowDiagnostics(fixture);
        // Waits briefly so pending template work can run, then forces a synchronous layout pass,
        // so that the ActualHeight, transform and visibility values read afterward are current.
        async Task Flush() { await Task.Delay(30); fixture.UpdateLayout(); }
        await Flush();
        // If the field height is wrong, the centering check means nothing, so this throws and
        // lists every element's actual, desired and minimum height to show which template part is
        // off; heights must be within half a unit of 28.
        if (Math.Abs(text.ActualHeight - 28) > .5 || Math.Abs(password.ActualHeight - 28) > .5)
            throw new InvalidOperationException(
                $"Field heights: text {text.ActualHeight} minimum {text.MinHeight}, password {password.ActualHeight} minimum {password.MinHeight}; " +
                string.Join("; ", SettingsUiChecks.Tree(text).OfType<FrameworkElement>()
                    .Select(e => $"{e.Name}/{e.GetType().Name} {e.ActualHeight} desired {e.DesiredSize.Height} min {e.MinHeight}")));
        // Center returns the placeholder's vertical midpoint in field coordinates, and 14 is half
        // of the 28 height just verified, so each placeholder must be within one unit of it.
        check("Custom text/password fields keep placeholders centered in 28-point surfaces",
            Math.Abs(Center(Layout<TextBlock>(text, "PlaceholderTextContentPresenter"), text) - 14) < 1 &&
            Math.Abs(Center(Layout<TextBlock>(password, "PlaceholderTextContentPresenter"), password) - 14) < 1);
        text.Header = "名称 / Name"; text.Description = "说明 / Description"; password.Header = "密钥 / Key";
        await Flush();
        check("Custom fields preserve visible headers and descriptions",
            Layout<ContentPresenter>(text, "HeaderContentPresenter").Visibility == Visibility.Visible &&
            Layout<ContentPresenter>(text, "DescriptionPresenter").Visibility == Visibility.Visible &&
            Layout<ContentPresenter>(password, "HeaderContentPresenter").Visibility == Visibility.Visible);
        text.Header = text.Description = null; password.Header = null;
        // Selecting the first six characters and making the box read-only sets up the menu states
        // checked below: Copy needs a selection, while Cut, Paste and Undo must turn off.
        text.Text = "Select this text"; text.Select(0, 6); text.IsReadOnly = true;
        // The cast assumes the field already carries a MenuFlyout; showing it raises Opening,
        // which recomputes the item states before they are read.
        MenuFlyout menu = (MenuFlyout)text.ContextFlyout!;
        menu.ShowAt(text);
        await Flush();
        MenuFlyoutItem[] items = [.. menu.Items.OfType<MenuFlyoutItem>()];
        // The six items are Undo, Redo, Cut, Copy, Paste and Select all in that order, so indices
        // 0, 2 and 4 must be off and 3 and 5 on.
        check("Custom read-only editing menu keeps Copy and Select All, disabling mutations",
            items.Length == 6 && !items[0].IsEnabled && !items[2].IsEnabled && items[3].IsEnabled && !items[4].IsEnabled && items[5].IsEnabled &&
            text.SelectionFlyout is null);
        ((IInvokeProvider)new MenuFlyoutItemAutomationPeer(items[5]).GetPattern(PatternInterface.Invoke)!).Invoke();
        await Flush();
        check("Select All from the custom menu uses the native text selection",
            text.SelectionLength == text.Text.Length);
        menu.Hide(); text.IsReadOnly = false;
        check("Password editing menu exposes Paste only",
            password.ContextFlyout is MenuFlyout passwordMenu && passwordMenu.Items.OfType<MenuFlyoutItem>().Count() == 1);
        // Each round opens the dropdown, selects the next index through its generated container
        // and closes it. Round 0 picks 1, round 1 picks 2, and round 2 wraps to 0, four times
        // over. A missing container or an uncommitted selection aborts the run.
        for (int round = 0; round < 12; round++)
        {
            combo.IsDropDownOpen = true;
            await Flush();
            (combo.ContainerFromIndex((round + 1) % 3) as ComboBoxItem
                ?? throw new InvalidOperationException("The dropdown did not generate its item containers")).IsSelected = true;
            combo.IsDropDownOpen = false;
            await Flush();
            if (combo.SelectedIndex != (round + 1) % 3)
                throw new InvalidOperationException("Combo selection was not committed");
        }
        check("Custom dropdown selects and reopens repeatedly without orphan popups",
            VisualTreeHelper.GetOpenPopupsForXamlRoot(fixture.XamlRoot).Count == 0);
        var up = Layout<RepeatButton>(number, "UpSpinButton");
        var down = Layout<RepeatButton>(number, "DownSpinButton");
        ((IInvokeProvider)new RepeatButtonAutomationPeer(up).GetPattern(PatternInterface.Invoke)!).Invoke();
        await Flush();
        check("Custom numeric spinner increments and updates the bound setting", number.Value == 2.5 && stored == 2.5);
        number.Value = 3; await Flush();
        check("Numeric spinner disables increment at the maximum", !up.IsEnabled && down.IsEnabled);
        number.Value = 1; await Flush();
        check("Numeric spinner disables decrement at the minimum", up.IsEnabled && !down.IsEnabled);
        // There is no flush here, so stored must still hold the 1 set two steps earlier, showing
        // that no NaN reached the callback.
        number.Value = double.NaN;
        check("Clearing a numeric field does not save an invalid value", stored == 1);
        var thumb = Layout<Thumb>(slider, "HorizontalThumb");
        double before = SettingsUiChecks.Left(thumb, slider);
        ((IRangeValueProvider)new SliderAutomationPeer(slider).GetPattern(PatternInterface.RangeValue)!).SetValue(8);
        await Flush();
        check("Custom slider moves its thumb when its accessible value changes",
            slider.Value == 8 && SettingsUiChecks.Left(thumb, slider) > before + 50 &&
            SettingsUiChecks.Right(thumb, slider) <= slider.ActualWidth + .5);
        var colors = new List<Color>();
        var textColors = new List<Color>();
        var marker = Ui.Text("Theme label");
        content.Children.Add(marker);
        var shell = (FrameworkElement)window.Content;
        // Saved so that the finally block restores the window's own theme even if a lookup or cast
        // throws partway through the loop.
        var originalTheme = shell.RequestedTheme;
        try
        {
            foreach (ElementTheme theme in new[] { ElementTheme.Light, ElementTheme.Dark })
            {
                shell.RequestedTheme = theme; await Flush();
                colors.Add(((SolidColorBrush)Layout<Border>(text, "BorderElement").Background!).Color);
                textColors.Add(((SolidColorBrush)marker.Foreground).Color);
            }
        }
        finally { shell.RequestedTheme = originalTheme; await Flush(); }
        check("Custom input surfaces resolve both light and dark palettes", colors[0] != colors[1]);
        // Index 0 was sampled in the light theme and index 1 in the dark theme, so label text must
        // be dark first and light second, judged by the red channel alone.
        check("Existing code-built page labels update with a system theme change",
            textColors[0] != textColors[1] && textColors[0].R < 100 && textColors[1].R > 200);
    }
    /// <summary>
    /// Picks the one element of type T with this name from those Tree yields for parent; Single
    /// throws when none or several match, which fails the run.
    /// </summary>
    internal static T Layout<T>(DependencyObject parent, string name) where T : FrameworkElement =>
        SettingsUiChecks.Tree(parent).OfType<T>().Single(e => e.Name == name);
    /// <summary>
    /// Maps the child's vertical midpoint into parent coordinates. For example, a 20-high child
    /// whose top sits at 4 in the parent gives 14.
    /// </summary>
    internal static double Center(FrameworkElement child, FrameworkElement parent) =>
        child.TransformToVisual(parent).TransformPoint(new(0, child.ActualHeight / 2)).Y;
}
