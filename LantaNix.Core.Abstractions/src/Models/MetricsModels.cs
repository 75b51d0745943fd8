using System;

namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Modül çalışma metrikleri.
/// </summary>
public sealed class ModuleMetrics
{
    public double Fps { get; set; }
    /// <summary>
    /// Bitrate and Speed units are not fixed here; producers and chart code must agree on them.
    /// </summary>
    public double Bitrate { get; set; }
    public int Drop { get; set; }
    public double Speed { get; set; }
    public double DropRate { get; set; }
    public string Uptime { get; set; } = "";
    public int RestartCounter { get; set; }
}

/// <summary>
/// Metrik grafiği için zaman serisi örnek noktası.
/// </summary>
public sealed record ModuleMetricsSample
{
    /// <summary>
    /// One sample per point on the chart; as a record it compares by value, so identical samples
    /// are equal.
    /// </summary>
    public DateTime Timestamp { get; init; }
    public double Fps { get; init; }
    public double Bitrate { get; init; }
    public int Drop { get; init; }
    public double Speed { get; init; }
}
