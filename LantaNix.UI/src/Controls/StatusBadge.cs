/*
 * A templated Avalonia control that holds two styled strings, Text and Tone, for a theme's
 * template and styles to render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace LantaNix.UI.Controls;

public sealed class StatusBadge : TemplatedControl
{
    /// <summary>
    /// Defaults to "Unknown" until Text is set.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<StatusBadge, string>(nameof(Text), "Unknown");

    /// <summary>
    /// Defaults to "Info" until Tone is set.
    /// </summary>
    public static readonly StyledProperty<string> ToneProperty =
        AvaloniaProperty.Register<StatusBadge, string>(nameof(Tone), "Info");

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    /// <summary>
    /// Styles and templates select this control by the StatusBadge type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(StatusBadge);
}
