/*
 * Lays out visible form controls two to a row once the width reaches Breakpoint, and one per row
 * below it. A control marked with the IsWide attached property takes a full row. So does a normal
 * control with no normal control right after it. Measure sizes each child to column or full width.
 * CalculateHeight then replays the same pairing rules that ArrangeOverride uses to place children,
 * so the reported height matches the arranged layout. The pairing logic therefore has to change in
 * both places together. Gaps go only between rows, never after the last one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Generic;

namespace LantaNix.UI.Controls;

/// <summary>Places normal form controls in adjacent columns and gives wide controls their own row.</summary>
public sealed class ResponsiveFormPanel : Panel
{
    public static readonly StyledProperty<double> BreakpointProperty =
        AvaloniaProperty.Register<ResponsiveFormPanel, double>(nameof(Breakpoint), 560);

    public static readonly StyledProperty<double> ColumnGapProperty =
        AvaloniaProperty.Register<ResponsiveFormPanel, double>(nameof(ColumnGap), 12);

    public static readonly StyledProperty<double> RowGapProperty =
        AvaloniaProperty.Register<ResponsiveFormPanel, double>(nameof(RowGap), 11);

    public static readonly AttachedProperty<bool> IsWideProperty =
        AvaloniaProperty.RegisterAttached<ResponsiveFormPanel, Control, bool>("IsWide");

    static ResponsiveFormPanel()
    {
        AffectsMeasure<ResponsiveFormPanel>(BreakpointProperty, ColumnGapProperty, RowGapProperty);
        // Setting IsWide on a child invalidates this panel's measure, because it changes how rows
        // pair up.
        AffectsParentMeasure<ResponsiveFormPanel>(IsWideProperty);
    }

    public double Breakpoint { get => GetValue(BreakpointProperty); set => SetValue(BreakpointProperty, value); }
    public double ColumnGap { get => GetValue(ColumnGapProperty); set => SetValue(ColumnGapProperty, value); }
    public double RowGap { get => GetValue(RowGapProperty); set => SetValue(RowGapProperty, value); }
    public static bool GetIsWide(Control control) => control.GetValue(IsWideProperty);
    public static void SetIsWide(Control control, bool value) => control.SetValue(IsWideProperty, value);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Unbounded width measures at Breakpoint or 640, whichever is larger, which always lands
        // in the two-column layout.
        var width = double.IsInfinity(availableSize.Width) ? Math.Max(Breakpoint, 640) : Math.Max(0, availableSize.Width);
        var twoColumns = width >= Breakpoint;
        // With Breakpoint 560 and width 600 the layout uses two columns, each (600 - 12) / 2 = 294
        // wide.
        var columnWidth = twoColumns ? Math.Max(0, (width - ColumnGap) / 2) : width;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                // Hidden children get a zero-size measure and take no part in pairing or height.
                child.Measure(default);
                continue;
            }
            var full = !twoColumns || GetIsWide(child);
            child.Measure(new Size(full ? width : columnWidth, double.PositiveInfinity));
        }

        return new Size(width, CalculateHeight(twoColumns));
    }

    private List<Control> VisibleChildren()
    {
        var visible = new List<Control>(Children.Count);
        foreach (var child in Children)
        {
            if (child.IsVisible)
            {
                visible.Add(child);
            }
        }

        return visible;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var twoColumns = finalSize.Width >= Breakpoint;
        var columnWidth = twoColumns ? Math.Max(0, (finalSize.Width - ColumnGap) / 2) : finalSize.Width;
        double y = 0;
        var visible = VisibleChildren();
        for (var index = 0; index < visible.Count; index++)
        {
            var child = visible[index];
            if (!twoColumns || GetIsWide(child))
            {
                child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
                y += child.DesiredSize.Height;
                if (index + 1 < visible.Count)
                {
                    y += RowGap;
                }
                continue;
            }

            // A normal control pairs only with the next visible control, and only if that one is
            // also normal. A wide control after it leaves it alone in its row.
            var second = index + 1 < visible.Count && !GetIsWide(visible[index + 1])
                ? visible[index + 1]
                : null;
            var rowHeight = Math.Max(
                child.DesiredSize.Height,
                second?.DesiredSize.Height ?? 0);
            child.Arrange(new Rect(0, y, columnWidth, rowHeight));
            if (second is not null)
            {
                second.Arrange(new Rect(columnWidth + ColumnGap, y, columnWidth, rowHeight));
                // Skips the partner so the loop does not place it again.
                index++;
            }
            else
            {
                // With no partner, the control is arranged again across the full width, replacing
                // the half-width rectangle set just above.
                child.Arrange(new Rect(0, y, finalSize.Width, rowHeight));
            }

            y += rowHeight;
            if (index + 1 < visible.Count)
            {
                y += RowGap;
            }
        }

        return finalSize;
    }

    /// <summary>
    /// Counts one row per full-width control and one per pair, adding each row's tallest desired
    /// height. For A, B (wide), C, D in two columns the rows are A, B and C+D, which gives three
    /// heights plus two RowGaps.
    /// </summary>
    private double CalculateHeight(bool twoColumns)
    {
        double height = 0;
        var itemCount = 0;
        var visible = VisibleChildren();
        for (var index = 0; index < visible.Count; index++)
        {
            var child = visible[index];
            if (!twoColumns || GetIsWide(child))
            {
                height += child.DesiredSize.Height;
                itemCount++;
                continue;
            }

            var second = index + 1 < visible.Count && !GetIsWide(visible[index + 1])
                ? visible[index + 1]
                : null;
            height += Math.Max(child.DesiredSize.Height, second?.DesiredSize.Height ?? 0);
            if (second is not null)
            {
                index++;
            }
            itemCount++;
        }

        return height + Math.Max(0, itemCount - 1) * RowGap;
    }
}
