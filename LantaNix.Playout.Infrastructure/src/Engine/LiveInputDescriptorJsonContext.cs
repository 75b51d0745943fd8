namespace LantaNix.Playout.Infrastructure.Engine
{
    using global::System.Text.Json.Serialization;

    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::LantaNix.Playout.Infrastructure.Engine.LiveInputExecutionDescriptor))]
    internal sealed partial class LiveInputDescriptorJsonContext
        : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
