using System.Text.Json;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Modules.Sdk;

/// <summary>
/// A running instance of one module: created by the registry from a <see cref="ModuleModel"/>,
/// started, stopped and polled for metrics by the UI and the hub client.
/// </summary>
public interface IModule
{
    ModuleModel Model { get; }

    Task StartAsync(CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);

    ModuleMetrics GetCurrentMetrics();

    /// <summary>Copies the live metrics onto <see cref="Model"/> for the UI.</summary>
    void SyncToModel();

    string? GetPreviewStreamUrl();

    JsonElement Serialize();

    /// <summary>Id of the owned OS process; 0 when the module runs none.</summary>
    int ProcessId => 0;
}
