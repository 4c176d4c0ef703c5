/*
 * Measure and arrange walk the children with the same rule: each child is placed Spacing after the
 * previous one, or starts a new line Spacing below the current line's tallest child when it would
 * not fit. The two loops must stay identical or the arranged positions will not match the measured
 * size.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Kiln.App.Pages;

/// <summary>
/// Lays its children out left to right and wraps onto a new line when the
/// next child would overflow the available width.
/// </summary>
public sealed class FlowRow : Panel
{
    public double Spacing { get; set; } = 12;

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, lineHeight = 0, width = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(available.Width, available.Height));
            var size = child.DesiredSize;
            // A child that is first on its line never wraps, so one wider than the available width
            // overflows on its own line. With infinite available width, nothing wraps.
            if (x > 0 && x + size.Width > available.Width)
            {
                y += lineHeight + Spacing;
                x = 0;
                lineHeight = 0;
            }
            // Using x + size.Width leaves the trailing Spacing after each line's last child out of
            // the width.
            width = Math.Max(width, x + size.Width);
            x += size.Width + Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return new Size(width, y + lineHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, lineHeight = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // Arrange applies measure's wrap test to finalSize.Width, reusing DesiredSize instead
            // of measuring again.
            if (x > 0 && x + size.Width > finalSize.Width)
            {
                y += lineHeight + Spacing;
                x = 0;
                lineHeight = 0;
            }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        return finalSize;
    }
}
