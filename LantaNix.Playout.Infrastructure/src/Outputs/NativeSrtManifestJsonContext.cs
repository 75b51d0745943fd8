using System.Text.Json.Serialization;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Source-generated reader of srt-runtime-manifest.json.</summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(NativeSrtManifest))]
internal sealed partial class NativeSrtManifestJsonContext : JsonSerializerContext
{
}
