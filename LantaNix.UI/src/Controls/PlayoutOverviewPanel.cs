/*
 * Lays out visible children in a grid filled row by row, with a fixed 12-unit gap between tiles
 * and between rows. When IsTiles is off, or the width is unbounded, everything stacks in one
 * column. Otherwise the panel uses as many columns as fit while keeping each tile at least 360
 * wide. Measure and arrange both take the column count from Columns, and each row is as tall as
 * its tallest child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;

namespace LantaNix.UI.Controls;

/// <summary>Arranges playout overview tiles left-to-right and then down in a row-major grid.</summary>
public sealed class PlayoutOverviewPanel : Panel
{
    public static readonly StyledProperty<bool> IsTilesProperty =
        AvaloniaProperty.Register<PlayoutOverviewPanel, bool>(nameof(IsTiles));

    private const double Gap = 12d;
    private const double MinimumTileWidth = 360d;

    public bool IsTiles
    {
        get => GetValue(IsTilesProperty);
        set => SetValue(IsTilesProperty, value);
    }

    static PlayoutOverviewPanel()
    {
        // Toggling IsTiles changes the column count, so both layout passes must rerun.
        AffectsMeasure<PlayoutOverviewPanel>(IsTilesProperty);
        AffectsArrange<PlayoutOverviewPanel>(IsTilesProperty);
    }

    /// <summary>
    /// Finds the largest n for which n tiles of 360 plus n-1 gaps fit: width 1000 gives floor(1012
    /// / 372) = 2, and anything narrower than 360 still yields 1.
    /// </summary>
    private int Columns(double width) =>
        !IsTiles || !double.IsFinite(width) ? 1 : Math.Max(1, (int)Math.Floor((width + Gap) / (MinimumTileWidth + Gap)));

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Columns(availableSize.Width);
        var width = double.IsFinite(availableSize.Width)
            ? Math.Max(0d, (availableSize.Width - Gap * (columns - 1)) / columns) : MinimumTileWidth;
        double height = 0;
        double rowHeight = 0;
        int index = 0;
        foreach (var child in Children.Where(child => child.IsVisible))
        {
            child.Measure(new Size(width, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++index % columns == 0)
            {
                height += rowHeight + Gap;
                rowHeight = 0;
            }
        }
        // Closes a partly filled last row, which the modulo test inside the loop never reaches.
        if (index % columns != 0)
        {
            height += rowHeight + Gap;
        }
        // Removes the gap added after the final row; with no visible children the height clamps to
        // 0.
        return new Size(width * columns + Gap * (columns - 1), Math.Max(0d, height - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Columns(finalSize.Width);
        var width = Math.Max(0d, (finalSize.Width - Gap * (columns - 1)) / columns);
        var children = Children.Where(child => child.IsVisible).ToArray();
        double y = 0;
        for (var start = 0; start < children.Length; start += columns)
        {
            var rowHeight = children.Skip(start).Take(columns).Max(child => child.DesiredSize.Height);
            for (var column = 0; column < columns && start + column < children.Length; column++)
            {
                children[start + column].Arrange(new Rect(column * (width + Gap), y, width, rowHeight));
            }
            y += rowHeight + Gap;
        }
        return finalSize;
    }
}
