using Kiln.App.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace Kiln.App;

/// <summary>
/// Short hints stacked at the bottom of the content region. Each fades in, stays a few seconds and
/// fades out; the overlay never takes clicks from the page beneath it.
/// </summary>
internal sealed class HintOverlay : UserControl
{
    private readonly StackPanel _stack = new() { Spacing = 8 };

    internal HintOverlay()
    {
        IsHitTestVisible = false;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(24, 0, 24, 24);
        Content = _stack;
    }

    internal void Show(string text, HintKind kind)
    {
        var (glyph, tone) = kind switch
        {
            HintKind.Success => ("\uE73E", "KilnGreen"),
            HintKind.Error => ("\uE7BA", "KilnRed"),
            _ => ("\uE946", "KilnAccent"),
        };
        var label = Ui.Text(text, 12.5);
        label.MaxWidth = 520;
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14, Foreground = Ui.Brush(tone), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(label);
        var hint = new Border
        {
            Background = Ui.Brush("KilnPanel"),
            BorderBrush = Ui.Brush("KilnEdge"),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(14, 9, 14, 9),
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0,
            Child = row
        };
        // Only the three newest stay, so a burst of hints can't climb over the page.
        if (_stack.Children.Count == 3) _stack.Children.RemoveAt(0);
        _stack.Children.Add(hint);
        Fade(hint, 1, null);
        // Errors stay longer: they usually carry a message worth reading.
        _ = Expire(hint, TimeSpan.FromSeconds(kind == HintKind.Error ? 6 : 3));
    }

    private async Task Expire(Border hint, TimeSpan after)
    {
        await Task.Delay(after);
        Fade(hint, 0, () => _stack.Children.Remove(hint));
    }

    private static void Fade(UIElement hint, double to, Action? done)
    {
        var animation = new DoubleAnimation { To = to, Duration = new Duration(TimeSpan.FromMilliseconds(180)) };
        Storyboard.SetTarget(animation, hint);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        if (done is not null) storyboard.Completed += (_, _) => done();
        storyboard.Begin();
    }
}
