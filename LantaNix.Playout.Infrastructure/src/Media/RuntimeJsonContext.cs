using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Infrastructure.Media;

/// <summary>
/// Contexto AOT para serializar/deserializar el manifest del runtime.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(RuntimeManifestDto))]
internal sealed partial class RuntimeJsonContext : JsonSerializerContext
{
}
