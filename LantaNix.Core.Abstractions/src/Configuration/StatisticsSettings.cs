using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Statistics collection and retention configuration.
/// </summary>
public sealed class StatisticsSettings
{
    /// <summary>
    /// Master toggle for per-module metric sampling.
    /// </summary>
    public bool ModuleMetricsEnabled { get; set; } = true;

    /// <summary>
    /// Seconds between per-module metric samples.
    /// </summary>
    public int ModuleSamplingIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// Seconds between system resource collection passes
    /// (CPU / GPU / RAM / net / disk / temperature).
    /// </summary>
    public int SystemSamplingIntervalSeconds { get; set; } = 1;

    /// <summary>
    /// How many hours of samples are kept.
    /// </summary>
    public int RetentionHours { get; set; } = 72;

    /// <summary>
    /// Round-trips unknown JSON keys on save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownSettings { get; set; }
}
