/*
 * Paints one day as a vertical strip with a background, hour lines every six hours and a rounded
 * bar for each segment, placed by fractions of the strip's height. Brushes come from theme
 * resources with fixed fallbacks, and assigning a new Segments value triggers a repaint.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LantaNix.UI.Controls;

/// <summary>Draws one day against a generated 24-hour rail.</summary>
public sealed class ScheduleDayColumn : Control
{
    private const double MinimumLabelHeight = 16d;

    public static readonly StyledProperty<System.Collections.Generic.IReadOnlyList<ScheduleDaySegment>?> SegmentsProperty =
        AvaloniaProperty.Register<ScheduleDayColumn, System.Collections.Generic.IReadOnlyList<ScheduleDaySegment>?>(nameof(Segments));

    static ScheduleDayColumn() => Visual.AffectsRender<ScheduleDayColumn>(SegmentsProperty);

    public System.Collections.Generic.IReadOnlyList<ScheduleDaySegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        Rect bounds = Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        IBrush background = Resource("SectionBg", Brushes.Gainsboro);
        IBrush border = Resource("CardBorder", Brushes.LightGray);
        IBrush accent = Resource("PrimaryBrush", Brushes.SteelBlue);
        IBrush text = Resource("TextPrimary", Brushes.Black);
        context.FillRectangle(background, new Rect(0, 0, bounds.Width, bounds.Height));
        Pen hourPen = new(border);
        // Draws lines at hours 6, 12 and 18; on a strip 240 high they fall at y = 60, 120 and 180.
        for (var hour = 6; hour < 24; hour += 6)
        {
            var y = bounds.Height * hour / 24;
            context.DrawLine(hourPen, new Point(0, y), new Point(bounds.Width, y));
        }
        foreach (var segment in Segments ?? [])
        {
            // On a strip 240 high, StartFraction 0.5 with WidthFraction 0.25 gives a bar from y
            // 120 that is 60 tall. Bars are at least 2 tall and are cut at the bottom edge, so a
            // bar starting at 1 gets height 0 and is skipped.
            var y = Math.Clamp(segment.StartFraction, 0, 1) * bounds.Height;
            var h = Math.Max(2, Math.Clamp(segment.WidthFraction, 0, 1) * bounds.Height);
            h = Math.Min(h, bounds.Height - y);
            if (h <= 0) continue;
            // A null or unparsable ColorHex falls back to the theme accent brush.
            IBrush fill = segment.ColorHex is not null && Color.TryParse(segment.ColorHex, out var c) ? new SolidColorBrush(c) : accent;
            context.FillRectangle(fill, new Rect(1, y, Math.Max(1, bounds.Width - 2), h), 2);
            // Labels appear only on bars at least 16 tall, as a single trimmed line inset 4 from
            // the left.
            if (h >= MinimumLabelHeight && !string.IsNullOrEmpty(segment.Label))
            {
                var formatted = new FormattedText(segment.Label,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 10, text)
                { MaxTextWidth = Math.Max(1, bounds.Width - 8), MaxTextHeight = h, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                context.DrawText(formatted, new Point(4, y + 2));
            }
        }
    }

    private IBrush Resource(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;

    private void OnRenderInvalidated(object? sender, EventArgs e) => InvalidateVisual();
}

/// <summary>
/// StartFraction and WidthFraction place a bar as parts of the column's 24-hour height and are
/// clamped to 0..1 when drawn.
/// </summary>
public sealed record ScheduleDaySegment(
    string? Id, double StartFraction, double WidthFraction, ScheduleDaySegmentKind Kind,
    bool IsHardTime, bool HasBlockingIssue, bool HasWarning, string Label, string? ColorHex = null);
