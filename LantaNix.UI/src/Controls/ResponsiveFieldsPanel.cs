/*
 * Arranges visible children in equal-width columns whose count follows the available width,
 * between one and MaximumColumns, with a fixed 10-unit gap. Measure and arrange compute the same
 * column count and item width, so rows break at the same children in both passes. Each row takes
 * the height of its tallest child. Changing MinimumItemWidth or MaximumColumns triggers a new
 * measure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Linq;

namespace LantaNix.UI.Controls;
public sealed class ResponsiveFieldsPanel : Panel
{
    public static readonly StyledProperty<double> MinimumItemWidthProperty =
        AvaloniaProperty.Register<ResponsiveFieldsPanel, double>(nameof(MinimumItemWidth), 220);
    public static readonly StyledProperty<int> MaximumColumnsProperty =
        AvaloniaProperty.Register<ResponsiveFieldsPanel, int>(nameof(MaximumColumns), 3);

    private const double Gap = 10d;

    static ResponsiveFieldsPanel() => AffectsMeasure<ResponsiveFieldsPanel>(MinimumItemWidthProperty, MaximumColumnsProperty);
    public double MinimumItemWidth { get => GetValue(MinimumItemWidthProperty); set => SetValue(MinimumItemWidthProperty, value); }
    public int MaximumColumns { get => GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }

    /// <summary>
    /// Each column needs MinimumItemWidth (floored at 60) plus a gap. Width 700 with the default
    /// 220 gives (700 + 10) / 230 = 3.08, which truncates to 3 and is then clamped to
    /// 1..MaximumColumns. Unbounded width gives one column.
    /// </summary>
    private int Columns(double width) =>
        !double.IsFinite(width) ? 1 : Math.Clamp((int)((width + Gap) / (Math.Max(60, MinimumItemWidth) + Gap)), 1, Math.Max(1, MaximumColumns));

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.Where(child => child.IsVisible).ToArray();
        var columns = Columns(availableSize.Width);
        // Unbounded width falls back to MinimumItemWidth, and the panel reports this width as its
        // desired width.
        var width = double.IsFinite(availableSize.Width) ? availableSize.Width : MinimumItemWidth;
        // Width 700 in three columns leaves (700 - 20) / 3 ≈ 226.7 per item.
        var itemWidth = Math.Max(0, (width - Gap * (columns - 1)) / columns);
        double height = 0;
        for (var start = 0; start < children.Length; start += columns)
        {
            double rowHeight = 0;
            foreach (var child in children.Skip(start).Take(columns))
            {
                child.Measure(new Size(itemWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            height += rowHeight + Gap;
        }
        // Removes the gap added after the final row; with no visible children the height is 0.
        return new Size(width, Math.Max(0, height - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(child => child.IsVisible).ToArray();
        var columns = Columns(finalSize.Width);
        var itemWidth = Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns);
        double y = 0;
        for (var start = 0; start < children.Length; start += columns)
        {
            var rowHeight = children.Skip(start).Take(columns).Max(child => child.DesiredSize.Height);
            for (var offset = 0; offset < columns && start + offset < children.Length; offset++)
            {
                children[start + offset].Arrange(new Rect(offset * (itemWidth + Gap), y, itemWidth, rowHeight));
            }
            y += rowHeight + Gap;
        }
        return finalSize;
    }
}
