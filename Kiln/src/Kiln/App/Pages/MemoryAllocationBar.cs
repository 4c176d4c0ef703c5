using Kiln.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Kiln.App.Pages;

/// <summary>
/// Shows the game's share of physical memory under the memory setting. Automatic allocation
/// depends on the instance, so it is drawn at a quarter, what a vanilla game gets.
/// </summary>
internal sealed class MemoryAllocationBar : UserControl
{
    private readonly double _physicalGB;
    private readonly ColumnDefinition _used = new(), _free = new();
    private readonly TextBlock _label = Ui.Text("", 11.5);

    internal double Fraction { get; private set; }

    internal MemoryAllocationBar(double physicalGB)
    {
        _physicalGB = physicalGB;
        // Two star columns split the track, so the fill follows the bar's width without measuring.
        var track = new Grid { Height = 6, Background = Ui.Brush("KilnStroke"), ColumnDefinitions = { _used, _free } };
        track.Children.Add(new Border { Background = Ui.Brush("KilnAccent") });
        _label.Foreground = Ui.Brush("KilnTextSecondary");
        var body = Ui.Col(track, _label);
        body.Spacing = 6;
        Content = body;
    }

    /// <summary>Null means automatic allocation.</summary>
    internal void Update(double? allocatedGB)
    {
        // A saved value above physical memory fills the bar rather than overflowing it.
        Fraction = allocatedGB is { } gb ? Math.Min(1, gb / _physicalGB) : 0.25;
        _used.Width = new GridLength(Fraction, GridUnitType.Star);
        _free.Width = new GridLength(1 - Fraction, GridUnitType.Star);
        _label.Text = allocatedGB is { } value
            ? Localization.T($"分配 {value:0.0} GB / 物理内存 {_physicalGB:0.0} GB", $"{value:0.0} GB of {_physicalGB:0.0} GB physical memory")
            : Localization.T($"自动分配 / 物理内存 {_physicalGB:0.0} GB", $"Automatic, {_physicalGB:0.0} GB physical memory");
    }
}
