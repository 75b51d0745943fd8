/*
 * Builds one display row per media stream reported by the playout host. The stream kind picks a
 * localized header, and codec and profile are joined into one line. The detail line depends on the
 * kind: video, audio and all other streams each list different fields. Flag labels for the default
 * and forced streams are gathered last. Empty parts are dropped, and a placeholder dash stands in
 * for any line that ends up empty.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutMediaStreamViewModel(
    string Header,
    string CodecText,
    string DetailText,
    string FlagsText,
    bool HasFlags)
{
    public static PlayoutMediaStreamViewModel FromDto(PlayoutMediaStreamDto stream)
    {
        string kind = stream.Kind switch
        {
            "Video" => Localization.Get("playoutMediaStreamVideo", "Video"),
            "Audio" => Localization.Get("playoutMediaStreamAudio", "Audio"),
            "Subtitle" => Localization.Get("playoutMediaStreamSubtitle", "Subtitles"),
            "Data" => Localization.Get("playoutMediaStreamData", "Data"),
            "Attachment" => Localization.Get("playoutMediaStreamAttachment", "Attachment"),
            _ => Localization.Get("playoutMediaStreamOther", "Other")
        };
        // Codec name and profile are joined by " · ", and null or blank parts are skipped, so a
        // stream with only a codec name shows just that name.
        string codec = string.Join(" · ", new[] { stream.CodecName, stream.Profile }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        // FormatBitRate returns "—" when no rate is known, and each list filters that dash out
        // along with blank entries. The video colour values are joined with "/" first; if all
        // three are missing that gives an empty string, which is then dropped. An audio sample
        // rate of 44100 shows as "44.1 kHz", and 48000 as "48 kHz".
        string detail = stream.Kind switch
        {
            "Video" => string.Join(" · ", new[]
            {
                stream.Width is > 0 && stream.Height is > 0 ? $"{stream.Width}×{stream.Height}" : null,
                stream.AverageFrameRate,
                stream.ScanMode == "Unknown" ? null : stream.ScanMode,
                stream.PixelFormat,
                FormatBitRate(stream.BitRate),
                string.Join("/", new[] { stream.ColorPrimaries, stream.ColorTransfer, stream.ColorSpace }
                    .Where(value => !string.IsNullOrWhiteSpace(value)))
            }.Where(value => !string.IsNullOrWhiteSpace(value) && value != "—")),
            "Audio" => string.Join(" · ", new[]
            {
                stream.SampleRate is > 0 ? $"{stream.SampleRate.Value / 1000d:0.###} kHz" : null,
                stream.Channels is > 0 ? $"{stream.Channels} ch" : null,
                stream.ChannelLayout,
                FormatBitRate(stream.BitRate),
                stream.Language
            }.Where(value => !string.IsNullOrWhiteSpace(value) && value != "—")),
            _ => string.Join(" · ", new[]
            {
                stream.Language,
                FormatBitRate(stream.BitRate)
            }.Where(value => !string.IsNullOrWhiteSpace(value) && value != "—"))
        };
        // Only flags that are set add a label, so a stream that is neither default nor forced gets
        // an empty string and HasFlags is false.
        string flags = string.Join(" · ", new[]
        {
            stream.IsDefault ? Localization.Get("playoutMediaStreamDefault", "Default") : null,
            stream.IsForced ? Localization.Get("playoutMediaStreamForced", "Forced") : null
        }.Where(value => value is not null));

        // The header uses the stream index, for example "#1 · Audio".
        return new PlayoutMediaStreamViewModel(
            $"#{stream.Index} · {kind}",
            string.IsNullOrWhiteSpace(codec) ? "—" : codec,
            string.IsNullOrWhiteSpace(detail) ? "—" : detail,
            flags,
            flags.Length > 0);
    }

    /// <summary>
    /// Returns "—" for a null, zero or negative rate. For example, 5_500_000 becomes "5.5 Mb/s" and
    /// 128_000 becomes "128 kb/s".
    /// </summary>
    private static string FormatBitRate(long? bitsPerSecond)
    {
        if (bitsPerSecond is not > 0)
        {
            return "—";
        }

        return bitsPerSecond >= 1_000_000
            ? $"{bitsPerSecond.Value / 1_000_000d:0.##} Mb/s"
            : $"{bitsPerSecond.Value / 1_000d:0.##} kb/s";
    }
}
