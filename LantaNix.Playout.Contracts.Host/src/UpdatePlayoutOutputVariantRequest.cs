namespace LantaNix.Playout.Contracts.Host;

/// <summary>Begär uppdatering av en befintlig output-variant med optimistisk revision.</summary>
/// <param name="Id">Output-variantens stabila identitet.</param>
/// <param name="ChannelId">Kanal som varianten tillhör.</param>
/// <param name="Name">Operatörens namn på varianten.</param>
/// <param name="Enabled">Om varianten efterfrågas.</param>
/// <param name="FormatPreset">Stabil format-preset-identitet.</param>
/// <param name="VideoCodec">Video-codec-namn.</param>
/// <param name="Encoder">Encoder-namn/id.</param>
/// <param name="EncoderDevice">Maskinberoende encoderenhet eller tom sträng.</param>
/// <param name="RateControl">Rate-control-läge.</param>
/// <param name="VideoBitRateKbps">Video-bitrate i kbps.</param>
/// <param name="MaximumVideoBitRateKbps">Högsta video-bitrate i kbps.</param>
/// <param name="GopFrames">GOP-längd i bildrutor.</param>
/// <param name="AudioCodec">Audio-codec-namn.</param>
/// <param name="AudioBitRateKbps">Audio-bitrate i kbps.</param>
/// <param name="AudioSampleRate">Audio-samplingsfrekvens i Hz.</param>
/// <param name="AudioLayout">Audio-layout (mono/stereo).</param>
/// <param name="ExpectedRevision">Senast kända revision för optimistisk konkurrenskontroll.</param>
public sealed record UpdatePlayoutOutputVariantRequest(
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
    long ExpectedRevision);
