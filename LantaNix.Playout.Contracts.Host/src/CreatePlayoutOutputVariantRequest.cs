namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Add-variant request for a channel's Program Output, carrying the requested
/// format preset, video encoding and audio encoding settings.
/// </summary>
public sealed record CreatePlayoutOutputVariantRequest(
    string ChannelId,
    string Name,
    bool Enabled,
    string FormatPreset,
    string VideoCodec,
    string Encoder,
    string EncoderDevice,
    string RateControl,
    int VideoBitRateKbps,
    int MaximumVideoBitRateKbps,
    int GopFrames,
    string AudioCodec,
    int AudioBitRateKbps,
    int AudioSampleRate,
    string AudioLayout);
