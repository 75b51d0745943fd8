using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using LantaNix.Core.Abstractions.Platform;

namespace LantaNix.UI.Converters;

/// <summary>"#RRGGBB" (or any colour Avalonia parses) to a brush; a numeric parameter sets its opacity.</summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public static readonly HexToBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string text || !Color.TryParse(text, out var color))
            return Brushes.Transparent;
        var opacity = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : 1.0;
        return new SolidColorBrush(color, opacity);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A module status ("active", "starting", "restarting", "stopping", "stopped", "error") to its state brush.</summary>
public sealed class StatusToBrushConverter : IValueConverter
{
    public static readonly StatusToBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var (key, fallback) = (value?.ToString() ?? "").ToLowerInvariant() switch
        {
            "active" or "running" => ("StateOkBrush", Color.FromRgb(0x2A, 0xCA, 0x4E)),
            "starting" or "restarting" or "stopping" or "stoping" => ("StateWarnBrush", Color.FromRgb(0xE0, 0xA0, 0x30)),
            "error" or "failed" => ("StateErrorBrush", Color.FromRgb(0xE0, 0x55, 0x55)),
            _ => ("StateIdleBrush", Color.FromRgb(0x88, 0x88, 0x88))
        };
        return Resources.Find(key) as IBrush ?? new SolidColorBrush(fallback);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// First value is a format string (typically the element's own Tag bound to a localized resource),
/// the rest are its arguments.
/// </summary>
public sealed class LocalizedFormatConverter : IMultiValueConverter
{
    public static readonly LocalizedFormatConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count == 0 || values[0] is not string format)
            return string.Empty;
        var args = new object?[values.Count - 1];
        for (var i = 1; i < values.Count; i++)
            args[i - 1] = values[i] is UnsetValueType ? null : values[i];
        try { return string.Format(culture, format, args); }
        catch (FormatException) { return format; }
    }
}

/// <summary>Statistics period code ("5m", "1h", "24h" ...) to its localized label.</summary>
public sealed class PeriodCodeToLocalizedConverter : IValueConverter
{
    public static readonly PeriodCodeToLocalizedConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var code = value?.ToString() ?? "";
        if (code.Length < 2) return code;
        var number = code[..^1];
        var (key, fallback) = code[^1] switch
        {
            'm' => ("statsPeriodMinutesFormat", "{0} min"),
            'h' => ("statsPeriodHoursFormat", "{0} h"),
            'd' => ("statsPeriodDaysFormat", "{0} d"),
            _ => ("", "")
        };
        return key.Length == 0 ? code : string.Format(Localization.Get(key, fallback), number);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Search highlight of an output line: the line and the search text in, a soft brush out when the line contains it.</summary>
public sealed class SearchHighlightConverter : IMultiValueConverter
{
    public static readonly SearchHighlightConverter Instance = new();
    private static readonly IBrush Highlight = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xD5, 0x4F));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 2 || values[0] is not string line || values[1] is not string search || string.IsNullOrWhiteSpace(search))
            return Brushes.Transparent;
        return line.Contains(search, StringComparison.OrdinalIgnoreCase) ? Highlight : Brushes.Transparent;
    }
}

/// <summary>
/// Error and warning highlight of an output line: line, enabled flag, error patterns, warning patterns.
/// A pattern matches when the line contains it, ignoring case; errors win over warnings.
/// </summary>
public sealed class OutputLineHighlightConverter : IMultiValueConverter
{
    public static readonly OutputLineHighlightConverter Instance = new();
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xE0, 0x55, 0x55));
    private static readonly IBrush WarningBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xE0, 0xA0, 0x30));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 4 || values[0] is not string line || values[1] is not true)
            return Brushes.Transparent;
        if (Matches(line, values[2] as IEnumerable<string>)) return ErrorBrush;
        if (Matches(line, values[3] as IEnumerable<string>)) return WarningBrush;
        return Brushes.Transparent;
    }

    private static bool Matches(string line, IEnumerable<string>? patterns)
    {
        if (patterns is null) return false;
        foreach (var pattern in patterns)
            if (!string.IsNullOrEmpty(pattern) && line.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

/// <summary>A process priority to its localized name.</summary>
public sealed class ProcessPriorityToTextConverter : IValueConverter
{
    public static readonly ProcessPriorityToTextConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        ProcessPriority.Idle => Localization.Get("priorityIdle", "Idle"),
        ProcessPriority.BelowNormal => Localization.Get("priorityBelowNormal", "Below normal"),
        ProcessPriority.Normal => Localization.Get("priorityNormal", "Normal"),
        ProcessPriority.AboveNormal => Localization.Get("priorityAboveNormal", "Above normal"),
        ProcessPriority.High => Localization.Get("priorityHigh", "High"),
        ProcessPriority.RealTime => Localization.Get("priorityRealTime", "Real time"),
        _ => value?.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A scheduled-restart time unit ("seconds", "minutes", "hours", "days") to its localized name.</summary>
public sealed class TimeUnitToLocalizedConverter : IValueConverter
{
    public static readonly TimeUnitToLocalizedConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value?.ToString() ?? "").ToLowerInvariant() switch
        {
            "seconds" => Localization.Get("timeUnitSeconds", "seconds"),
            "minutes" => Localization.Get("timeUnitMinutes", "minutes"),
            "hours" => Localization.Get("timeUnitHours", "hours"),
            "days" => Localization.Get("timeUnitDays", "days"),
            _ => value?.ToString()
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>true wraps, false keeps one line.</summary>
public sealed class BoolToTextWrappingConverter : IValueConverter
{
    public static readonly BoolToTextWrappingConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? TextWrapping.Wrap : TextWrapping.NoWrap;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TextWrapping.Wrap;
}

/// <summary>true draws a border (2 px, or the parameter's thickness), false none.</summary>
public sealed class BoolToThicknessConverter : IValueConverter
{
    public static readonly BoolToThicknessConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not true) return new Thickness(0);
        return parameter is string text ? Thickness.Parse(text) : new Thickness(2);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Looks up application resources for converters that return themed brushes.</summary>
internal static class Resources
{
    public static object? Find(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;
}
