/*
 * Carries one output variant's channel link, video and audio encoding settings, revision and
 * endpoints as a single immutable positional record.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Record equality compares Endpoints by array reference, not by element contents.
/// </summary>
public sealed record PlayoutOutputVariantDto(
    string Id,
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
    string AudioLayout,
    long Revision,
    PlayoutOutputEndpointDto[] Endpoints);
