/*
 * A module that runs nothing of its own: its start and stop finish at once, its metrics are empty,
 * it has no preview, and it persists only its config. A random color is assigned when the config
 * has none. The static AggregateGroupStatus derives a group's status from its children's statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Group;

public sealed class GroupModule : IModule
{
    private readonly GroupModel _config;
    private readonly IModuleRegistry? _registry;

    public ModuleModel Model { get; }

    public GroupModule(ModuleModel model, JsonElement? data, IServiceProvider services)
    {
        Model = model;

        _registry = (IModuleRegistry?)services.GetService(typeof(IModuleRegistry));

        _config = data.HasValue
            ? JsonSerializer.Deserialize<GroupModel>(data.Value.GetRawText(), new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new GroupModel()
            : new GroupModel();

        if (string.IsNullOrEmpty(_config.Color))
        {
            _config.Color = GroupModel.GetRandomColor();
        }
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Precedence: all stopped gives stopped; any restarting gives restarting; any active or
    /// starting gives active; otherwise stopped. For example, [active, restarting] gives
    /// restarting, while [stopped, "error"] gives stopped.
    /// </summary>
    public static void AggregateGroupStatus(ModuleModel group, IEnumerable<ModuleModel> children)
    {
        // The children are materialized once, so the three checks below do not enumerate the
        // sequence three times.
        var list = children.ToList();
        // Gives the same result that allStopped would, since All is true on an empty list.
        if (list.Count == 0)
        {
            group.Status = "stopped";
            return;
        }

        var anyActive = list.Any(c => c.Status is "active" or "starting");
        var anyRestarting = list.Any(c => c.Status == "restarting");
        var allStopped = list.All(c => c.Status == "stopped");

        if (allStopped)
        {
            group.Status = "stopped";
        }
        else if (anyRestarting)
        {
            group.Status = "restarting";
        }
        else if (anyActive)
        {
            group.Status = "active";
        }
        else
        {
            group.Status = "stopped";
        }
    }

    public ModuleMetrics GetCurrentMetrics()
    {
        return new ModuleMetrics();
    }

    public void SyncToModel()
    {
    }

    public string? GetPreviewStreamUrl() => null;

    public JsonElement Serialize()
    {
        return JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }
}
