/*
 * Describes the outcome of thumbnail generation as a success flag with either a derived artifact
 * record or an error code and message.
 */
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

public sealed record MediaThumbnailGenerationResult(
    bool Succeeded,
    MediaDerivedArtifactRecord? Artifact,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// Leaves both error fields null.
    /// </summary>
    public static MediaThumbnailGenerationResult Success(MediaDerivedArtifactRecord artifact) =>
        new(true, artifact, null, null);

    public static MediaThumbnailGenerationResult Failure(string code, string message) =>
        new(false, null, code, message);
}
