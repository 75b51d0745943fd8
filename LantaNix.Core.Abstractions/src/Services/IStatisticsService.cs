using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// The unified analytics service: per-module statistics, system resource
/// samples and their persistence.
/// </summary>
public interface IStatisticsService
{
    /// <summary>Starts sampling. Idempotent.</summary>
    void Initialize();

    /// <summary>
    /// Sets the sampling interval in seconds.
    /// </summary>
    void SetSamplingInterval(double seconds);

    /// <summary>
    /// Apply the persisted analytics settings.
    /// </summary>
    void ApplySettings(StatisticsSettings settings);

    /// <summary>
    /// Manual rescan trigger.
    /// </summary>
    void Rescan();

    /// <summary>Loads stored samples and counters from disk.</summary>
    Task LoadFromDiskAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes the in-memory samples to disk.
    /// </summary>
    Task DumpToDiskAsync(CancellationToken ct = default);

    /// <summary>Returns the rolling resource samples.</summary>
    IReadOnlyList<ResourceSample> GetResourceSamples();

    /// <summary>Current rolled-up metrics for a module.</summary>
    ModuleMetrics GetModuleMetrics(string moduleId);

    /// <summary>
    /// Sets the live metric source for running modules.
    /// </summary>
    void SetModuleSource(System.Func<System.Collections.Generic.IEnumerable<(string ModuleId, ModuleMetrics Metrics)>> source);

    /// <summary>Per-module sample history.</summary>
    IReadOnlyList<ModuleMetricsSample> GetModuleHistory(string moduleId);

    /// <summary>Async variant that loads the per-module sample history.</summary>
    Task<IReadOnlyList<ModuleMetricsSample>> LoadModuleHistoryAsync(string moduleId, CancellationToken ct = default);
}
