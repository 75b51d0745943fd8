using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LantaNix.UI.Controls;

/// <summary>
/// Vertical segmented level meter. Level and Peak run from 0 to 100; segments up to Level are lit,
/// and the segment at Peak is drawn as a hold marker.
/// </summary>
public sealed class AudioMeter : Control
{
    public static readonly StyledProperty<double> LevelProperty =
        AvaloniaProperty.Register<AudioMeter, double>(nameof(Level));

    public static readonly StyledProperty<double> PeakProperty =
        AvaloniaProperty.Register<AudioMeter, double>(nameof(Peak));

    public static readonly StyledProperty<int> SegmentCountProperty =
        AvaloniaProperty.Register<AudioMeter, int>(nameof(SegmentCount), 20);

    private static readonly IBrush Off = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(0x2A, 0xCA, 0x4E));
    private static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(0xE0, 0xA0, 0x30));
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(0xE0, 0x55, 0x55));

    static AudioMeter()
    {
        AffectsRender<AudioMeter>(LevelProperty, PeakProperty, SegmentCountProperty);
    }

    public double Level
    {
        get => GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public double Peak
    {
        get => GetValue(PeakProperty);
        set => SetValue(PeakProperty, value);
    }

    public int SegmentCount
    {
        get => GetValue(SegmentCountProperty);
        set => SetValue(SegmentCountProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var count = Math.Max(1, SegmentCount);
        var gap = 1.0;
        var height = (Bounds.Height - gap * (count - 1)) / count;
        if (height <= 0) return;
        var lit = (int)Math.Round(Math.Clamp(Level, 0, 100) / 100 * count);
        var peak = (int)Math.Round(Math.Clamp(Peak, 0, 100) / 100 * count);
        for (var i = 0; i < count; i++)
        {
            var fraction = (i + 1) / (double)count;
            var on = i < lit || (peak > 0 && i == peak - 1);
            var brush = !on ? Off : fraction > 0.9 ? Red : fraction > 0.75 ? Amber : Green;
            var y = Bounds.Height - (i + 1) * height - i * gap;
            context.FillRectangle(brush, new Rect(0, y, Bounds.Width, height));
        }
    }
}
