using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// Options for opening a single media source at an explicit raw frame position.
/// </summary>
public sealed record PreparedMediaSourceOptions(
    string SourcePath,
    FfmpegRawInputFormat OutputFormat,
    long SourceOffsetFrames,
    long FrameCount,
    bool HasAudio,
    bool Loop,
    double? AudioGainDb = null,
    bool IsStill = false);
