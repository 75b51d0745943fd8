/*
 * Translates raw option values such as codec names, log levels, edges and module states into
 * localized display text. ResourceKey is the shared table: it maps a value to a resource key, or
 * to null when the value has no translation. Text uses that key for a one-time lookup in the
 * Localization snapshot. CreateChoice builds a ComboBoxItem whose Content follows the live
 * resource. Value reads the raw value back out of such an item through its Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace LantaNix.UI;

public static class OptionLabels
{
    /// <summary>
    /// Returns the raw value behind a selection: for a ComboBoxItem its Tag, or its Content when
    /// Tag is null; for any other object its ToString; null when item is null.
    /// </summary>
    public static string? Value(object? item)
    {
        if (item is ComboBoxItem comboItem)
        {
            var tag = comboItem.Tag ?? comboItem.Content;
            return tag?.ToString();
        }
        return item?.ToString();
    }

    public static string Text(string? value)
    {
        var key = ResourceKey(value);
        // An unmapped value comes back unchanged, and a null value yields an empty string. A
        // mapped value falls back to itself when the key is missing from the snapshot, so
        // "libopus" shows the optionAudioOpus text or else "libopus".
        return key is null ? value ?? "" : Localization.Get(key, value ?? "");
    }

    public static ComboBoxItem CreateChoice(string value)
    {
        // Tag keeps the raw value for Value to read back, and Content stays the raw value when no
        // key matches.
        var item = new ComboBoxItem { Tag = value, Content = value };
        var key = ResourceKey(value);
        if (key is not null)
        {
            // The DynamicResource binding re-resolves the text when the resources change, while
            // Text reads the snapshot only once.
            item.Bind(ContentControl.ContentProperty, new DynamicResourceExtension(key));
        }

        return item;
    }

    /// <summary>
    /// Lowercasing first makes matching case-insensitive, so "H264 Fast" maps to optionH264Fast.
    /// Several aliases share a key: "off", "disable" and "disabled" all map to optionDisable.
    /// </summary>
    public static string? ResourceKey(string? value) => value?.ToLowerInvariant() switch
    {
        "all" => "optionAll",
        "auto" => "optionAuto",
        "bottom-left" => "optionBottomLeft",
        "bottom-right" => "optionBottomRight",
        "caller" => "optionCaller",
        "cbr" => "optionCbr",
        "flv" => "optionContainerFlv",
        "mpegts" => "optionContainerMpegTs",
        "hls" => "optionContainerHls",
        "aac" => "optionAudioAac",
        "libmp3lame" => "optionAudioMp3",
        "libopus" => "optionAudioOpus",
        "capture" => "optionCapture",
        "center" => "optionCenter",
        "config" => "optionConfig",
        "copy" => "optionCopy",
        "custom" => "optionCustom",
        "debug" => "optionDebug",
        "default" => "optionDefault",
        "desktop" => "optionDesktop",
        "device" => "optionDevice",
        "disabled" => "optionDisable",
        "disable" => "optionDisable",
        "error" => "optionError",
        "fast" => "optionFast",
        "fatal" => "optionFatal",
        "file" => "optionFile",
        "generic" => "optionGeneric",
        "h264 fast" => "optionH264Fast",
        "h264 medium" => "optionH264Medium",
        "h264 nvenc fast" => "optionH264NvencFast",
        "h264 ultrafast" => "optionH264Ultrafast",
        "h264 veryfast" => "optionH264Veryfast",
        "h265 fast" => "optionH265Fast",
        "h265 medium" => "optionH265Medium",
        "info" => "optionInfo",
        "information" => "optionInfo",
        "warning" => "optionWarn",
        "lavfi (test)" => "optionLavfi",
        "listener" => "optionListener",
        "medium" => "optionMedium",
        "monitor" => "optionMonitor",
        "mpegts srt" => "optionMpegTsSrt",
        "mpegts udp" => "optionMpegTsUdp",
        "none" => "optionNone",
        "note" => "optionNote",
        "null" => "optionNull",
        "nvenc fast" => "optionNvencFast",
        "nvenc llhq" => "optionNvencLLHQ",
        "off" => "optionDisable",
        "other" => "optionOther",
        "quality" => "optionQuality",
        "radio" => "optionRadio",
        "region" => "optionRegion",
        "relay" => "optionRelay",
        "rendezvous" => "optionRendezvous",
        "rolling" => "optionRolling",
        "rtsp over tcp" => "optionRtspTcp",
        "rtsp over udp" => "optionRtspUdp",
        "single" => "optionSingle",
        "slow" => "optionSlow",
        "source" => "optionSource",
        "srt caller" => "optionSrtCaller",
        "srt listener" => "optionSrtListener",
        "top-left" => "optionTopLeft",
        "top-right" => "optionTopRight",
        "trace" => "optionTrace",
        "transcode" => "optionTranscode",
        "ultrafast" => "optionUltrafast",
        "veryfast" => "optionVeryfast",
        "warn" => "optionWarn",
        "window" => "optionWindow",
        "active" => "uiStateActive",
        "running" => "uiStateActive",
        "starting" => "uiStateStarting",
        "stopped" => "uiStateStopped",
        "stoping" => "uiStateStopping",
        "stopping" => "uiStateStopping",
        "restarting" => "uiStateRestarting",
        "unknown" => "uiStateUnknown",
        "group" => "uiGroup",
        "custom process" => "moduleTypeCustomProcess",
        "controlled process" => "moduleTypeControlledProcess",
        "controlled custom process" => "moduleTypeControlledProcess",
        "stream recorder" => "moduleTypeStreamRecorder",
        "web radio" => "moduleTypeWebRadio",
        "web transcoder hd" => "moduleTypeWebTranscoderHd",
        "input device capture" => "moduleTypeInputDeviceCapture",
        "input directshow" => "moduleTypeInputDeviceCapture",
        "input direct show" => "moduleTypeInputDeviceCapture",
        "webcam transcoder" => "moduleTypeWebcamTranscoder",
        "webcam transcoder 720p" => "moduleTypeWebcamTranscoder",
        "webcam 720p" => "moduleTypeWebcamTranscoder",
        "srt gateway" => "moduleTypeSrtGateway",
        "screen capture" => "moduleTypeScreenCapture",
        "thumbnail" => "moduleTypeThumbnail",
        "transcoder" => "moduleTypeTranscoder",
        "restream" => "optionRestream",
        "package" => "optionPackage",
        "record" => "optionRecord",
        _ => null
    };
}
