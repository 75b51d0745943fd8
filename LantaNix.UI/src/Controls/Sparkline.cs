using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace LantaNix.UI.Controls;

/// <summary>A small line of recent values, scaled to the largest one.</summary>
public sealed class Sparkline : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<Sparkline, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<Sparkline, IBrush?>(nameof(Stroke));

    static Sparkline()
    {
        AffectsRender<Sparkline>(ValuesProperty, StrokeProperty);
    }

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var values = Values;
        if (values is null || values.Count < 2 || Stroke is null) return;
        var max = values.Max();
        if (max <= 0) max = 1;
        var step = Bounds.Width / (values.Count - 1);
        var pen = new Pen(Stroke, 1);
        var previous = new Point(0, Bounds.Height - values[0] / max * Bounds.Height);
        for (var i = 1; i < values.Count; i++)
        {
            var point = new Point(i * step, Bounds.Height - values[i] / max * Bounds.Height);
            context.DrawLine(pen, previous, point);
            previous = point;
        }
    }
}
