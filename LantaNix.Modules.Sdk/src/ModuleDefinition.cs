using System;
using System.Text.Json;

namespace LantaNix.Modules.Sdk
{
    /// <summary>
    /// Strongly-typed module definition for SDK packages. The
    /// <see cref="Create"/> call forwards the module model, the optional
    /// persisted JSON data and the service provider to a factory that builds
    /// the concrete module. View construction is handled by the host;
    /// modules only contribute view TYPES.
    /// </summary>
    public class ModuleDefinition<TModule, TConfig> : IModuleDefinition
        where TModule : IModule
    {
        public required string TypeKey { get; init; }
        public required string DisplayName { get; init; }
        public Type ConfigModelType => typeof(TConfig);
        public Type? ViewType { get; init; }
        /// <summary>
        /// Receives the model, the optional persisted JSON (null when none is given) and the
        /// service provider, in the order Create passes them.
        /// </summary>
        public required Func<ModuleModel, JsonElement?, IServiceProvider, TModule> Factory { get; init; }
        /// <summary>
        /// Defaults to "process" when the definition does not set a category.
        /// </summary>
        public string Category { get; init; } = "process";

        /// <summary>
        /// Returns the factory's result as IModule; any exception from the factory reaches the
        /// caller.
        /// </summary>
        public IModule Create(ModuleModel model, JsonElement? data, IServiceProvider services)
            => Factory(model, data, services);
    }
}
