/*
 * Lets definitions be registered, listed and looked up by type key, and creates modules from a
 * key.
 */
using System.Text.Json;

namespace LantaNix.Modules.Sdk;

public interface IModuleRegistry
{
    void Register(IModuleDefinition definition);

    IReadOnlyList<IModuleDefinition> GetAll();

    IModuleDefinition? GetByTypeKey(string typeKey);

    IModule CreateModule(string typeKey, ModuleModel model, JsonElement? data = null);
}
