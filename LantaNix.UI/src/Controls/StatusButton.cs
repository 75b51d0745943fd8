using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LantaNix.UI.Converters;

namespace LantaNix.UI.Controls;

/// <summary>A round state dot of the given Size, coloured by a module status ("active", "stopped" ...).</summary>
public sealed class StatusButton : Control
{
    public static readonly StyledProperty<string?> StatusProperty =
        AvaloniaProperty.Register<StatusButton, string?>(nameof(Status));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<StatusButton, double>(nameof(Size), 10);

    static StatusButton()
    {
        AffectsRender<StatusButton>(StatusProperty);
        AffectsMeasure<StatusButton>(SizeProperty);
    }

    public string? Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    public override void Render(DrawingContext context)
    {
        var brush = StatusToBrushConverter.Instance.Convert(Status, typeof(IBrush), null, System.Globalization.CultureInfo.CurrentCulture) as IBrush;
        var radius = Size / 2;
        context.DrawEllipse(brush, null, new Point(Bounds.Width / 2, Bounds.Height / 2), radius, radius);
    }
}
