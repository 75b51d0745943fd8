using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Persisted floating system widget layout and presentation switches (always-on overlay).
/// </summary>
public sealed class WidgetSettings
{
    /// <summary>
    /// Valid opacity is the range 40 to 100 inclusive; ClampedOpacity enforces it.
    /// </summary>
    public const int MinBackgroundOpacity = 40;
    public const int MaxBackgroundOpacity = 100;

    /// <summary>Window left offset in device-independent WPF pixels; negative uses default placement.</summary>
    public double Left { get; set; } = -1;

    /// <summary>Window top offset in device-independent WPF pixels; negative uses default placement.</summary>
    public double Top { get; set; } = -1;

    /// <summary>Window width in device-independent WPF pixels.</summary>
    public double Width { get; set; } = 320;

    /// <summary>Background opacity percentage between MinBackgroundOpacity-MaxBackgroundOpacity.</summary>
    public int BackgroundOpacity { get; set; } = 92;

    /// <summary>Snap edge identifier —"left"/"right"/"top"/"bottom"/empty for free drag.</summary>
    public string SnapEdge { get; set; } = "";

    /// <summary>Show unhealthy modules only.</summary>
    public bool ShowOnlyProblems { get; set; }

    /// <summary>Enable click-through (transparent to mouse events).</summary>
    public bool ClickThrough { get; set; }

    /// <summary>Whether the widget list is expanded.</summary>
    public bool IsExpanded { get; set; } = true;

    /// <summary>Show CPU/RAM sparkline in header.</summary>
    public bool ShowSparkline { get; set; } = true;

    /// <summary>Expand widget automatically when problems are detected.</summary>
    public bool AutoExpandOnProblem { get; set; } = true;

    /// <summary>
    /// Keeps undeclared JSON properties through a save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }

    /// <summary>Clamps the persisted opacity to the supported [40, 100] range and returns the value.</summary>
    public int ClampedOpacity()
    {
        // Example: a stored 25 comes back as 40 and 120 as 100; the stored property itself is not
        // modified.
        return Math.Clamp(BackgroundOpacity, MinBackgroundOpacity, MaxBackgroundOpacity);
    }
}
