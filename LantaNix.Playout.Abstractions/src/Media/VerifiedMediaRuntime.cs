/*
 * Bundles a runtime directory, version, source URL, archive and manifest hashes with ffmpeg and
 * ffprobe tool identities.
 */
namespace LantaNix.Playout.Abstractions.Media;

public sealed record VerifiedMediaRuntime(
    string RuntimeDirectory,
    string RuntimeVersion,
    string SourceUrl,
    string ArchiveSha256,
    string ManifestSha256,
    MediaToolIdentity Ffmpeg,
    MediaToolIdentity Ffprobe);
