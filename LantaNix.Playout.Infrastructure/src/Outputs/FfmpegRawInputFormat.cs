using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// Raw video and PCM audio input format passed to FFmpeg.
/// </summary>
/// <param name="Width">Input video width.</param>
/// <param name="Height">Input video height.</param>
/// <param name="FrameRate">Input video frame rate.</param>
/// <param name="ScanMode">Explicit transmitted scan mode.</param>
/// <param name="AudioSampleRate">Input audio sample rate.</param>
/// <param name="AudioLayout">Channel layout accepted by FFmpeg.</param>
public sealed record FfmpegRawInputFormat(
    int Width,
    int Height,
    Rational FrameRate,
    VideoScanMode ScanMode,
    int AudioSampleRate,
    string AudioLayout);
/// <summary>
/// Text burn-in for one output variant.
/// </summary>
/// <param name="ChannelName">Human-readable channel name.</param>
/// <param name="FontFile">Resolved font file.</param>
public sealed record FfmpegBurnIn(string ChannelName, string FontFile);
