/*
 * Immutable record holding a prepared media source's state, path, video and audio process ids,
 * frames read, preparation time, error and update time.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

public sealed record PreparedMediaSourceSnapshot(
    PreparedMediaSourceState State,
    string? SourcePath,
    int? VideoProcessId,
    int? AudioProcessId,
    long FramesRead,
    TimeSpan PreparationElapsed,
    string? ErrorCode,
    string? ErrorDetail,
    DateTimeOffset UpdatedAt);
