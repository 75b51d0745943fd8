namespace LantaNix.Playout.Infrastructure.Media;

/// <summary>
/// runtime-manifest.json beside the media tools: which runtime the directory holds, where it came
/// from, and the SHA-256 and version line each tool must show.
/// </summary>
internal sealed record RuntimeManifestDto(
    int SchemaVersion,
    string RuntimeVersion,
    string SourceUrl,
    string ArchiveSha256,
    RuntimeManifestFileDto[] Files);

/// <summary>One manifested tool; Path is relative to the runtime directory.</summary>
internal sealed record RuntimeManifestFileDto(string Tool, string Path, string Sha256, string Version);
