/*
 * Turns a video codec name and a device selector into ffmpeg command-line fragments for hardware
 * encoding. Each method asks VideoCodecCatalog.BackendOf for the codec's backend. Device handling
 * goes through NormalizeDevice, which returns either a validated selector or an empty string
 * meaning automatic selection. The global, per-output and upload-filter builders all call it, so
 * an invalid selector quietly falls back to the default device behavior. AppendFilter joins
 * filter-chain pieces with commas.
 */
using System;
using System.Text.RegularExpressions;

namespace LantaNix.Modules.BuiltIn;

public static partial class HardwareVideoPipeline
{
    private const string DefaultVaapiDevice = "/dev/dri/renderD128";

    /// <summary>
    /// Any backend other than the four hardware ones maps to "software".
    /// </summary>
    public static string BackendKey(string codec) => VideoCodecCatalog.BackendOf(codec) switch
    {
        VideoCodecCatalog.EncoderBackend.Nvenc => "nvenc",
        VideoCodecCatalog.EncoderBackend.Qsv => "qsv",
        VideoCodecCatalog.EncoderBackend.Amf => "amf",
        VideoCodecCatalog.EncoderBackend.Vaapi => "vaapi",
        _ => "software"
    };

    /// <summary>
    /// Only NVENC takes its device per output, through "-gpu". The other backends choose a device
    /// once in the global arguments.
    /// </summary>
    public static bool SupportsPerOutputDevice(string codec) =>
        VideoCodecCatalog.BackendOf(codec) == VideoCodecCatalog.EncoderBackend.Nvenc;

    public static bool AcceptsD3d11Frames(string codec) =>
        VideoCodecCatalog.BackendOf(codec) is VideoCodecCatalog.EncoderBackend.Nvenc
            or VideoCodecCatalog.EncoderBackend.Amf;

    /// <summary>
    /// Empty input and "auto" both become "", as does any selector that fails its backend's format.
    /// NVENC and AMF take a bare index such as "0". QSV takes an index or a render node and returns
    /// the selector as given. VAAPI takes only a render node and returns it with forward slashes,
    /// so "\dev\dri\renderD129" becomes "/dev/dri/renderD129".
    /// </summary>
    public static string NormalizeDevice(string codec, string selector)
    {
        var value = (selector ?? "").Trim();
        if (value.Length == 0 || value.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "";
        return VideoCodecCatalog.BackendOf(codec) switch
        {
            VideoCodecCatalog.EncoderBackend.Nvenc or VideoCodecCatalog.EncoderBackend.Amf
                => NonNegativeInteger().IsMatch(value) ? value : "",
            VideoCodecCatalog.EncoderBackend.Qsv
                => IsQsvSelector(value) ? value : "",
            VideoCodecCatalog.EncoderBackend.Vaapi
                => VaapiRenderNode().IsMatch(value.Replace('\\', '/')) ? value.Replace('\\', '/') : "",
            _ => ""
        };
    }

    private static bool IsQsvSelector(string value)
    {
        return NonNegativeInteger().IsMatch(value)
               || VaapiRenderNode().IsMatch(value.Replace('\\', '/'));
    }

    /// <summary>
    /// QSV adds -qsv_device only when a selector survives normalization. AMF creates the filter
    /// device ec_amf only when a selector survives. VAAPI always creates ec_vaapi, falling back to
    /// renderD128. NVENC and software backends get "".
    /// </summary>
    public static string BuildGlobalDeviceArgs(string codec, string selector)
    {
        var normalized = NormalizeDevice(codec, selector);
        return VideoCodecCatalog.BackendOf(codec) switch
        {
            VideoCodecCatalog.EncoderBackend.Qsv
                => normalized.Length > 0 ? $"-qsv_device \"{normalized}\" " : "",
            VideoCodecCatalog.EncoderBackend.Amf
                => normalized.Length > 0
                    ? $"-init_hw_device amf=ec_amf:{normalized} -filter_hw_device ec_amf "
                    : "",
            VideoCodecCatalog.EncoderBackend.Vaapi
                => $"-init_hw_device vaapi=ec_vaapi:{(normalized.Length > 0 ? normalized : DefaultVaapiDevice)} " +
                   "-filter_hw_device ec_vaapi ",
            _ => ""
        };
    }

    public static string BuildPerOutputDeviceArgs(string codec, string selector)
    {
        var normalized = NormalizeDevice(codec, selector);
        // For selector "1" with an NVENC codec this yields "-gpu 1". Other backends, or an empty
        // normalized selector, give "".
        return SupportsPerOutputDevice(codec) && normalized.Length > 0
            ? $"-gpu {normalized}"
            : "";
    }

    /// <summary>
    /// Mirrors BuildGlobalDeviceArgs. AMF uploads frames only when an explicit device set up a
    /// filter device, while VAAPI always has one.
    /// </summary>
    public static string HardwareUploadFilter(string codec, string selector) =>
        VideoCodecCatalog.BackendOf(codec) switch
        {
            VideoCodecCatalog.EncoderBackend.Amf
                when NormalizeDevice(codec, selector).Length > 0
                => "format=nv12,hwupload",
            VideoCodecCatalog.EncoderBackend.Vaapi => "format=nv12,hwupload",
            _ => ""
        };

    /// <summary>
    /// Spaces and stray commas are trimmed from both pieces before joining.
    /// AppendFilter("scale=1280:720,", "format=nv12,hwupload") gives
    /// "scale=1280:720,format=nv12,hwupload". If one side is empty, the other is returned alone.
    /// </summary>
    public static string AppendFilter(string existing, string suffix)
    {
        var prefix = (existing ?? "").Trim().Trim(',');
        var command = (suffix ?? "").Trim().Trim(',');
        if (prefix.Length == 0) return command;
        return command.Length == 0 ? prefix : prefix + "," + command;
    }

    [GeneratedRegex(@"^\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex NonNegativeInteger();

    [GeneratedRegex(@"^/dev/dri/renderD\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VaapiRenderNode();
}
