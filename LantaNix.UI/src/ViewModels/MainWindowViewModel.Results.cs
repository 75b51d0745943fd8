/*
 * Plain init-only data rows for the results view: a chart sample carrying its value, time label
 * and tooltip, and one module's statistics row.
 */
using System.Collections.Immutable;
using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed class ChartPoint
{
    public double Value { get; init; }
    /// <summary>
    /// String members default to empty, so an instance made without them never exposes null text to
    /// bindings.
    /// </summary>
    public string Time { get; init; } = "";
    public string Tooltip { get; init; } = "";
}

public sealed class ModuleStatRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string Uptime { get; init; } = "";
    public int Restarts { get; init; }
    public double AvgFps { get; init; }
}
