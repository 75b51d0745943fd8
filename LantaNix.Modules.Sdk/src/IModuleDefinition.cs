/*
 * Describes one kind of module: its key, display name, category, config and view types, and a
 * factory that builds the module.
 */
using System.Text.Json;

namespace LantaNix.Modules.Sdk;

public interface IModuleDefinition
{
    string TypeKey { get; }

    string DisplayName { get; }

    string Category { get; }

    Type ConfigModelType { get; }

    Type ViewType { get; }

    IModule Create(ModuleModel model, JsonElement? data, IServiceProvider services);
}
