/*
 * Turns a playout output variant DTO into an immutable view record that carries both the raw
 * settings and ready-made display strings. FromDto derives the format label, the encoder name, the
 * technical summary, the state text and tone, and the endpoint list. The computed properties then
 * build localized text from the stored fields when they are read.
 */
using System;
using System.Linq;
using LantaNix.Playout.Contracts.Host;
using System.Collections.Generic;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutOutputVariantViewModel(
    string Id, string ChannelId, string Name, bool Enabled, string FormatPreset,
    string FormatText, string VideoCodec, string Encoder, string EncoderDevice,
    string EncoderDeviceName, string RateControl, int VideoBitRateKbps,
    int MaximumVideoBitRateKbps, int GopFrames, string AudioCodec, int AudioBitRateKbps,
    int AudioSampleRate, string AudioLayout, string TechnicalText, string StateText,
    string StateTone, IReadOnlyList<PlayoutOutputEndpointViewModel> Endpoints,
    bool HasEndpoints, long Revision)
{
    /// <summary>
    /// When EncoderDeviceName equals Encoder, the encoder name is looked up under a key built from
    /// Encoder; otherwise the device name is shown as is. For example, VideoCodec "h264" gives the
    /// key "playoutOutputCodech264", with "h264" passed as the second argument.
    /// </summary>
    public string TechnicalDisplayText => $"{Localization.Get($"playoutOutputCodec{VideoCodec}", VideoCodec)} · {(string.Equals(EncoderDeviceName, Encoder, StringComparison.Ordinal) ? Localization.Get($"playoutOutputEncoder{Encoder}", Encoder) : EncoderDeviceName)} · {VideoBitRateKbps} kb/s · {Localization.Get($"playoutOutputAudio{AudioCodec}", AudioCodec)} {AudioBitRateKbps} kb/s";
    /// <summary>
    /// Layouts other than the four listed are shown unchanged.
    /// </summary>
    public string AudioLayoutText => AudioLayout switch
    {
        "mono" => Localization.Get("playoutOutputLayoutMono", "Mono"),
        "stereo" => Localization.Get("playoutOutputLayoutStereo", "Stereo"),
        "5.1" => Localization.Get("playoutOutputLayout51", "5.1 channels"),
        "7.1" => Localization.Get("playoutOutputLayout71", "7.1 channels"),
        _ => AudioLayout
    };
    public static PlayoutOutputVariantViewModel FromDto(PlayoutOutputVariantDto item, string? encoderDeviceName = null)
    {
        // Endpoints are converted eagerly into an array, so HasEndpoints can use its length.
        var endpoints = item.Endpoints.Select(PlayoutOutputEndpointViewModel.FromDto).ToArray();
        // Presets that are not listed keep their raw text.
        var formatText = item.FormatPreset switch
        {
            "1080p25" => "Full HD · 25p",
            "1080p50" => "Full HD · 50p",
            "1080i25" => "Full HD · 25i",
            "720p50" => "HD · 50p",
            _ => item.FormatPreset
        };
        // Without a device name, Encoder is used for the display name. TechnicalText keeps the raw
        // codec values, and TechnicalDisplayText localizes them.
        return new PlayoutOutputVariantViewModel(
            item.Id, item.ChannelId, item.Name, item.Enabled, item.FormatPreset,
            formatText, item.VideoCodec, item.Encoder, item.EncoderDevice,
            encoderDeviceName ?? item.Encoder, item.RateControl, item.VideoBitRateKbps,
            item.MaximumVideoBitRateKbps, item.GopFrames, item.AudioCodec,
            item.AudioBitRateKbps, item.AudioSampleRate, item.AudioLayout,
            $"{item.VideoCodec} · {encoderDeviceName ?? item.Encoder} · {item.VideoBitRateKbps} kb/s · {item.AudioCodec} {item.AudioBitRateKbps} kb/s",
            item.Enabled ? Localization.Get("playoutOutputConfigured", "Configured") : Localization.Get("playoutOutputDisabled", "Disabled"),
            item.Enabled ? "Info" : "Muted", endpoints, endpoints.Length > 0, item.Revision);
    }
}
