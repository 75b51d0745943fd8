/*
 * Holds the view-model for one row of the transcoder profile grid, plus the routed-event data for
 * template requests. Each row keeps its settings as plain string and int properties. Every numeric
 * setting is paired with a text property; SetNumber and SetNumberText keep each pair in step, so a
 * text box can hold half-typed or out-of-range input while the number keeps its last valid value.
 * Changing Resolution also re-raises the two dimension hints derived from it. From rebuilds a row
 * from the engine dto, replacing blanks and out-of-range numbers with the grid's defaults, and
 * ToDto copies the row back field for field. Presets and Ladders build ready-made rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using AvaloniaEdit;

namespace LantaNix.UI.Views.Components.Modules;

public partial class TranscoderView : UserControl
{
}

/// <summary>
/// View-model of one encode output of a multi-output transcoder job. Each instance is one row
/// of the profile grid; <see cref="ToDto"/> / <see cref="From"/> bridge it to the engine's
/// JSON contract. Kept public so the Avalonia editor binds to it.
/// </summary>
public sealed class TranscodeProfileRow : INotifyPropertyChanged
{
    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no dashes) unless From supplies a stored one; the
    /// private setter limits assignment to this class's own initializers.
    /// </summary>
    public string Id { get; private set; } = Guid.NewGuid().ToString("N");

    private string _name = "";
    /// <summary>
    /// A null name is stored as an empty string, and Set raises no event when the text is
    /// unchanged.
    /// </summary>
    public string Name { get => _name; set => Set(ref _name, value ?? "", nameof(Name)); }

    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        // Raises only on a real change, matching the behaviour of Set for the string properties.
        set { if (_enabled != value) { _enabled = value; Raise(nameof(Enabled)); } }
    }

    private string _url = "";
    public string Url { get => _url; set => Set(ref _url, value ?? "", nameof(Url)); }

    private string _container = "auto";
    /// <summary>
    /// A null container falls back to "auto", not to an empty string.
    /// </summary>
    public string Container { get => _container; set => Set(ref _container, value ?? "auto", nameof(Container)); }

    private string _resolution = "source";

    /// <summary>"source", "custom" or an exact "WxH" preset (e.g. "1280x720").</summary>
    public string Resolution
    {
        get => _resolution;
        set
        {
            // The old value is captured because Set swallows no-op writes; only a real change
            // needs the two derived hints re-raised.
            var old = _resolution;
            Set(ref _resolution, value ?? "source", nameof(Resolution));
            if (old != _resolution)
            {
                Raise(nameof(WidthHint));
                Raise(nameof(HeightHint));
            }
        }
    }

    /// <summary>Dimension hints: the width/height a WxH preset fixes, or caption text otherwise.</summary>
    public string WidthHint => PresetDimension(0) ?? Localization.Get("optionSource", "Same as source");

    /// <summary>
    /// "Source"/"Auto" normally — but a WxH preset fixes both dimensions, so the height is shown
    /// as the value you'd get rather than a generic caption.
    /// </summary>
    public string HeightHint =>
        PresetDimension(1) ?? (string.Equals(Resolution, "custom", StringComparison.OrdinalIgnoreCase)
            ? Localization.Get("optionAuto", "Auto")
            : Localization.Get("optionSource", "Same as source"));

    /// <summary>
    /// Returns the requested side of a "WxH" value, or null. For example, "1280x720" gives "1280"
    /// for index 0 and "720" for index 1. "source" splits into one part and gives null, and
    /// "1280x0" gives null for index 1 because the value must be positive. The parsed number is
    /// re-rendered, so "1280x0720" yields "720".
    /// </summary>
    private string? PresetDimension(int index)
    {
        var dims = (Resolution ?? "").Split('x', 'X');
        return dims.Length == 2
            && int.TryParse(dims[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > 0
            ? v.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Zero is shown as an empty text box because of zeroAsEmpty, so a blank width reads as "fit
    /// from the height".
    /// </summary>
    private int _customWidth;

    /// <summary>Used only with <see cref="Resolution"/> == "custom"; 0 = fit from the height.</summary>
    public int CustomWidth { get => _customWidth; set => SetNumber(ref _customWidth, ref _customWidthText, value, nameof(CustomWidth), nameof(CustomWidthText), zeroAsEmpty: true); }

    private int _customHeight;
    public int CustomHeight { get => _customHeight; set => SetNumber(ref _customHeight, ref _customHeightText, value, nameof(CustomHeight), nameof(CustomHeightText), zeroAsEmpty: true); }

    private string _fps = "source";
    /// <summary>"source" (follow the input) or an explicit number/fraction, e.g. 25 or 30000/1001.</summary>
    public string Fps { get => _fps; set => Set(ref _fps, value ?? "source", nameof(Fps)); }

    private string _videoCodec = "H264 Veryfast";
    public string VideoCodec { get => _videoCodec; set => Set(ref _videoCodec, value ?? "H264 Veryfast", nameof(VideoCodec)); }

    /// <summary>Optional GPU selector for HW codecs — DXGI adapter index, a CUDA ordinal, or a VA-API render node. Empty = FFmpeg default.</summary>
    private string _encoderDevice = "";
    public string EncoderDevice { get => _encoderDevice; set => Set(ref _encoderDevice, value ?? "", nameof(EncoderDevice)); }

    private string _rateMode = "cbr";
    public string RateMode { get => _rateMode; set => Set(ref _rateMode, value ?? "cbr", nameof(RateMode)); }

    private string _videoBitrate = "3000k";
    /// <summary>
    /// Unlike most string setters, a null bitrate becomes empty instead of a default; From is where
    /// a blank bitrate is replaced with "3000k".
    /// </summary>
    public string VideoBitrate { get => _videoBitrate; set => Set(ref _videoBitrate, value ?? "", nameof(VideoBitrate)); }

    private int _qualityLevel = 23;
    /// <summary>
    /// The int setter does no range check; only the text setter and From clamp it to 0–63.
    /// </summary>
    public int QualityLevel { get => _qualityLevel; set => SetNumber(ref _qualityLevel, ref _qualityLevelText, value, nameof(QualityLevel), nameof(QualityLevelText)); }

    private int _gop = 50;
    public int Gop { get => _gop; set => SetNumber(ref _gop, ref _gopText, value, nameof(Gop), nameof(GopText)); }

    private string _audioCodec = "aac";
    public string AudioCodec { get => _audioCodec; set => Set(ref _audioCodec, value ?? "aac", nameof(AudioCodec)); }

    private string _audioBitrate = "128k";
    public string AudioBitrate { get => _audioBitrate; set => Set(ref _audioBitrate, value ?? "", nameof(AudioBitrate)); }

    private int _audioChannels;
    /// <summary>
    /// The default of 0 is accepted by From and shown as "0" in the text box.
    /// </summary>
    public int AudioChannels { get => _audioChannels; set => SetNumber(ref _audioChannels, ref _audioChannelsText, value, nameof(AudioChannels), nameof(AudioChannelsText)); }

    private int _audioSampleRate;
    public int AudioSampleRate { get => _audioSampleRate; set => SetNumber(ref _audioSampleRate, ref _audioSampleRateText, value, nameof(AudioSampleRate), nameof(AudioSampleRateText)); }

    /// <summary>
    /// The initial texts must mirror the numeric defaults by hand, because field initializers do
    /// not run SetNumber. Width and height start blank since their 0 is shown as empty.
    /// </summary>
    private string _customWidthText = "";
    private string _customHeightText = "";
    private string _qualityLevelText = "23";
    private string _gopText = "50";
    private string _audioChannelsText = "0";
    private string _audioSampleRateText = "0";

    public string CustomWidthText
    {
        get => _customWidthText;
        // Accepts 0–16384, and clearing the box sets the width back to 0 through emptyAsZero.
        set => SetNumberText(ref _customWidthText, ref _customWidth, value, nameof(CustomWidthText), nameof(CustomWidth), 0, 16384, emptyAsZero: true);
    }

    public string CustomHeightText
    {
        get => _customHeightText;
        set => SetNumberText(ref _customHeightText, ref _customHeight, value, nameof(CustomHeightText), nameof(CustomHeight), 0, 16384, emptyAsZero: true);
    }

    public string QualityLevelText
    {
        get => _qualityLevelText;
        // Text outside 0–63 stays in the box while the number keeps its last valid value; typing
        // "70" leaves QualityLevel at 23.
        set => SetNumberText(ref _qualityLevelText, ref _qualityLevel, value, nameof(QualityLevelText), nameof(QualityLevel), 0, 63);
    }

    public string GopText
    {
        get => _gopText;
        // The range starts at 1, so typing "0" never reaches Gop.
        set => SetNumberText(ref _gopText, ref _gop, value, nameof(GopText), nameof(Gop), 1, 10000);
    }

    public string AudioChannelsText
    {
        get => _audioChannelsText;
        set => SetNumberText(ref _audioChannelsText, ref _audioChannels, value, nameof(AudioChannelsText), nameof(AudioChannels), 0, 32);
    }

    public string AudioSampleRateText
    {
        get => _audioSampleRateText;
        // Zero passes through allowZero although it is below min. While typing 44100, the partial
        // text "4410" is out of range, so the number only changes once "44100" is complete.
        set => SetNumberText(ref _audioSampleRateText, ref _audioSampleRate, value, nameof(AudioSampleRateText), nameof(AudioSampleRate), 8000, 384000, allowZero: true);
    }

    /// <summary>
    /// The first two entries are keywords; the rest are exact WxH presets that PresetDimension can
    /// parse.
    /// </summary>
    public string[] Resolutions { get; } = { "source", "custom", "1920x1080", "1280x720", "854x480", "640x360", "426x240" };

    /// <summary>
    /// Every profile video codec this build can offer on this platform, including "no video" and "copy".
    /// </summary>
    public ObservableCollection<string> Codecs { get; } = new(
        LantaNix.Modules.BuiltIn.VideoCodecCatalog.DisplayNamesForCurrentPlatform(true, true));

    /// <summary>
    /// Replaces <see cref="Codecs"/> with the given codecs, keeping a row's current codec
    /// selectable even when it isn't in the list (so a saved profile is never silently rewritten).
    /// </summary>
    internal void SetCodecs(IEnumerable<string> codecs)
    {
        // The current codec is read before Clear so it can be put back if the new list omits it.
        var current = VideoCodec;
        Codecs.Clear();
        foreach (var codec in codecs)
            Codecs.Add(codec);
        // The comparison is case-insensitive, so a saved "h264 veryfast" counts as present and is
        // not listed twice.
        if (!Codecs.Contains(current, StringComparer.OrdinalIgnoreCase))
            Codecs.Add(current);
        // Raised in addition to the collection's own change notifications, for bindings that watch
        // the property itself.
        Raise(nameof(Codecs));
    }

    public string[] RateModes { get; } = { "cbr", "quality" };
    public string[] Containers { get; } = { "auto", "flv", "mpegts", "hls" };
    public string[] AudioCodecs { get; } = { "copy", "aac", "libmp3lame", "libopus" };

    /// <summary>Quick-fill presets — resolution + codec + bitrates.</summary>
    public static (string Name, Func<TranscodeProfileRow> Make)[] Presets { get; } = {
        ("1080p H.264 (x264)", () => new TranscodeProfileRow { Name = "1080p", Resolution = "1920x1080", VideoCodec = "H264 Veryfast", VideoBitrate = "6000k" }),
        ("1080p H.264 (NVENC)", () => new TranscodeProfileRow { Name = "1080p", Resolution = "1920x1080", VideoCodec = "H264 NVENC", VideoBitrate = "6000k" }),
        ("720p H.264", () => new TranscodeProfileRow { Name = "720p", Resolution = "1280x720", VideoCodec = "H264 Veryfast", VideoBitrate = "3000k" }),
        ("480p H.264", () => new TranscodeProfileRow { Name = "480p", Resolution = "854x480", VideoCodec = "H264 Veryfast", VideoBitrate = "1500k" }),
        ("720p HEVC", () => new TranscodeProfileRow { Name = "720p HEVC", Resolution = "1280x720", VideoCodec = "H265 Fast", VideoBitrate = "2000k" }),
        ("Audio only", () => new TranscodeProfileRow { Name = "audio", Resolution = "source", VideoCodec = "none", AudioCodec = "aac", AudioBitrate = "128k" }),
        ("Copy (no re-encode)", () => new TranscodeProfileRow { Name = "copy", Resolution = "source", VideoCodec = "copy", AudioCodec = "copy" }),
    };

    /// <summary>Auto-ladder: three renditions for adaptive viewers.</summary>
    public static (string Name, Func<IReadOnlyList<TranscodeProfileRow>> Make)[] Ladders { get; } = {
        ("ABR 1080p + 720p + 480p (x264)", () => Ladder("H264 Veryfast")),
        ("ABR 1080p + 720p + 480p (NVENC)", () => Ladder("H264 NVENC")),
    };

    /// <summary>
    /// Each call builds three new rows with fresh Ids, sharing one codec and a GOP of 50 while
    /// stepping resolution and bitrates down.
    /// </summary>
    private static IReadOnlyList<TranscodeProfileRow> Ladder(string codec) => new[]
    {
        new TranscodeProfileRow { Name = "1080p", Resolution = "1920x1080", VideoCodec = codec, VideoBitrate = "6000k", AudioBitrate = "192k", Gop = 50 },
        new TranscodeProfileRow { Name = "720p", Resolution = "1280x720", VideoCodec = codec, VideoBitrate = "3000k", AudioBitrate = "128k", Gop = 50 },
        new TranscodeProfileRow { Name = "480p", Resolution = "854x480", VideoCodec = codec, VideoBitrate = "1500k", AudioBitrate = "96k", Gop = 50 },
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses ordinal string equality, so a change that only differs in case still raises an event.
    /// </summary>
    private void Set(ref string field, string value, string name)
    {
        if (field == value) return;
        field = value; Raise(name);
    }

    /// <summary>
    /// Writes the number and its text together and raises each name only if that side changed.
    /// Setting CustomWidth to 0 gives the text "", while QualityLevel set to 0 gives "0".
    /// </summary>
    private void SetNumber(ref int field, ref string textField, int value, string numberName, string textName,
        bool zeroAsEmpty = false)
    {
        var changed = field != value;
        var text = zeroAsEmpty && value == 0
            ? ""
            : value.ToString(CultureInfo.InvariantCulture);
        var textChanged = textField != text;
        field = value;
        textField = text;
        if (changed) Raise(numberName);
        if (textChanged) Raise(textName);
    }

    /// <summary>
    /// The reverse of SetNumber. The raw text is always kept verbatim, and the number is updated
    /// only when the text parses as an invariant-culture integer within range.
    /// </summary>
    private void SetNumberText(ref string textField, ref int field, string value, string textName, string numberName,
        int min, int max, bool allowZero = false, bool emptyAsZero = false)
    {
        var raw = value ?? "";
        if (textField != raw)
        {
            textField = raw;
            Raise(textName);
        }

        // A blank box means 0 for the custom dimensions, and the method returns early so the parse
        // below is not attempted on whitespace.
        if (emptyAsZero && string.IsNullOrWhiteSpace(raw))
        {
            if (field != 0)
            {
                field = 0;
                Raise(numberName);
            }
            return;
        }

        // && binds tighter than ||, so the test reads (allowZero and zero) or (min ≤ parsed ≤
        // max). Text that fails to parse leaves the number and raises nothing for it.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) &&
            (allowZero && parsed == 0 || parsed >= min && parsed <= max) &&
            field != parsed)
        {
            field = parsed;
            Raise(numberName);
        }
    }

    /// <summary>
    /// Every property notification goes through this helper.
    /// </summary>
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>This row as the engine's stable JSON dto.</summary>
    internal TranscoderView.ProfileDto ToDto() => new()
    {
        Id = Id, Name = Name, Enabled = Enabled, Url = Url, Container = Container,
        Resolution = Resolution, CustomWidth = CustomWidth, CustomHeight = CustomHeight, Fps = Fps,
        VideoCodec = VideoCodec, EncoderDevice = EncoderDevice, RateMode = RateMode, VideoBitrate = VideoBitrate, QualityLevel = QualityLevel, Gop = Gop,
        AudioCodec = AudioCodec, AudioBitrate = AudioBitrate, AudioChannels = AudioChannels, AudioSampleRate = AudioSampleRate,
    };

    /// <summary>
    /// A row built from a dto, sanitising every field to a safe value. Blanks and out-of-range
    /// numbers would otherwise build ffmpeg args that fail only at first-frame time;
    /// coercing to the grid's own defaults makes the preview reflect exactly what encodes.
    /// </summary>
    internal static TranscodeProfileRow From(TranscoderView.ProfileDto dto) => new()
    {
        Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("N") : dto.Id,
        Name = dto.Name ?? "",
        Enabled = dto.Enabled,
        Url = dto.Url ?? "",
        Container = string.IsNullOrWhiteSpace(dto.Container) ? "auto" : dto.Container,
        Resolution = string.IsNullOrWhiteSpace(dto.Resolution) ? "source" : dto.Resolution,
        CustomWidth = dto.CustomWidth is >= 0 and <= 16384 ? dto.CustomWidth : 0,
        CustomHeight = dto.CustomHeight is >= 0 and <= 16384 ? dto.CustomHeight : 0,
        Fps = string.IsNullOrWhiteSpace(dto.Fps) ? "source" : dto.Fps,
        VideoCodec = string.IsNullOrWhiteSpace(dto.VideoCodec) ? "H264 Veryfast" : dto.VideoCodec,
        EncoderDevice = dto.EncoderDevice ?? "",
        RateMode = string.IsNullOrWhiteSpace(dto.RateMode) ? "cbr" : dto.RateMode,
        VideoBitrate = string.IsNullOrWhiteSpace(dto.VideoBitrate) ? "3000k" : dto.VideoBitrate,
        QualityLevel = dto.QualityLevel is >= 0 and <= 63 ? dto.QualityLevel : 23,
        Gop = dto.Gop is >= 1 and <= 10000 ? dto.Gop : 50,
        AudioCodec = string.IsNullOrWhiteSpace(dto.AudioCodec) ? "aac" : dto.AudioCodec,
        AudioBitrate = string.IsNullOrWhiteSpace(dto.AudioBitrate) ? "128k" : dto.AudioBitrate,
        AudioChannels = dto.AudioChannels is >= 0 and <= 32 ? dto.AudioChannels : 0,
        AudioSampleRate = dto.AudioSampleRate == 0 || dto.AudioSampleRate is >= 8000 and <= 384000 ? dto.AudioSampleRate : 0,
    };
}

/// <summary>
/// Event data for a transcoder template request: the editor that raised it and the requested action.
/// </summary>
public sealed class TranscoderTemplateRequestEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The routed event is passed to the base class so routing works as usual, and the editor and
    /// action ride along as read-only data.
    /// </summary>
    public TranscoderTemplateRequestEventArgs(RoutedEvent routedEvent, TranscoderView editor, TranscoderTemplateAction action)
        : base(routedEvent)
    {
        Editor = editor;
        Action = action;
    }

    public TranscoderView Editor { get; }
    public TranscoderTemplateAction Action { get; }
}
