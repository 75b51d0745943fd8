/*
 * Holds module definitions keyed by type key and builds modules through them. Each module is given
 * the registry's own service provider.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace LantaNix.Modules.Sdk;

public sealed class ModuleRegistry : IModuleRegistry
{
    private readonly IServiceProvider _services;
    /// <summary>
    /// Keys ignore case, so "Foo" and "foo" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IModuleDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    public ModuleRegistry(IServiceProvider services)
    {
        _services = services;
    }

    public void Register(IModuleDefinition definition)
    {
        // A second definition with the same key replaces the first without error.
        _definitions[definition.TypeKey] = definition;
    }

    /// <summary>
    /// Copies the values, so the list returned does not change with later registrations.
    /// </summary>
    public IReadOnlyList<IModuleDefinition> GetAll() => _definitions.Values.ToList().AsReadOnly();

    public IModuleDefinition? GetByTypeKey(string typeKey)
    {
        // Yields null for an unknown key.
        _definitions.TryGetValue(typeKey, out var definition);
        return definition;
    }

    public IModule CreateModule(string typeKey, ModuleModel model, JsonElement? data = null)
    {
        // An unknown key throws instead of returning null.
        var definition = GetByTypeKey(typeKey)
                         ?? throw new InvalidOperationException("Unknown module type: " + typeKey);
        return definition.Create(model, data, _services);
    }
}
