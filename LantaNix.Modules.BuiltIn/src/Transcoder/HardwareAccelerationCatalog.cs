/*
 * Lists the FFmpeg hardware acceleration methods with display labels and filters them by host OS.
 * Callers detect the OS through CurrentPlatform and offer the matching subset from ForPlatform.
 * Stored values go through NormalizeKey before device support or the discovery backend is derived,
 * so blank or unknown input falls back to "none". NormalizeDevice is a separate check that passes
 * only short device selectors built from a fixed set of characters.
 */
namespace LantaNix.Modules.BuiltIn.Transcoder;

/// <summary>
/// Hardware acceleration choices for the current OS (FFmpeg <c>-hwaccel</c>).
/// </summary>
public static class HardwareAccelerationCatalog
{
    /// <summary>
    /// Other covers any OS the three checks in CurrentPlatform do not match, and ForPlatform gives
    /// it only none and auto.
    /// </summary>
    public enum HostPlatform
    {
        Windows,
        Linux,
        MacOS,
        Other,
    }

    /// <summary>
    /// Key is the value every lookup here compares, ignoring case. ResourceKey and FallbackLabel
    /// are only carried for display.
    /// </summary>
    public sealed record Option(string Key, string ResourceKey, string FallbackLabel);

    private static readonly Option None = new("none", "transcoderHwNone", "Software (CPU)");
    private static readonly Option Auto = new("auto", "transcoderHwAuto", "Automatic (FFmpeg)");
    private static readonly Option Cuda = new("cuda", "transcoderHwCuda", "NVIDIA CUDA / NVDEC");
    private static readonly Option Qsv = new("qsv", "transcoderHwQsv", "Intel Quick Sync");
    private static readonly Option D3d11va = new("d3d11va", "transcoderHwD3d11va", "Direct3D 11 (Windows)");
    private static readonly Option Vaapi = new("vaapi", "transcoderHwVaapi", "VA-API (Linux)");
    private static readonly Option VideoToolbox = new("videotoolbox", "transcoderHwVideoToolbox", "VideoToolbox (macOS)");

    /// <summary>
    /// Master list for NormalizeKey and IsKnown, so a key is accepted even on an OS that does not
    /// offer it: "vaapi" still normalizes to "vaapi" on Windows.
    /// </summary>
    private static readonly Option[] All =
    [
        None,
        Auto,
        Cuda,
        Qsv,
        D3d11va,
        Vaapi,
        VideoToolbox,
    ];

    public static HostPlatform CurrentPlatform
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return HostPlatform.Windows;
            if (OperatingSystem.IsLinux())
                return HostPlatform.Linux;
            if (OperatingSystem.IsMacOS())
                return HostPlatform.MacOS;
            return HostPlatform.Other;
        }
    }

    /// <summary>Options that apply to this host OS (plus none/auto).</summary>
    public static IReadOnlyList<Option> ForPlatform(HostPlatform platform) =>
        platform switch
        {
            HostPlatform.Windows => [None, Auto, Cuda, Qsv, D3d11va],
            HostPlatform.Linux => [None, Auto, Cuda, Qsv, Vaapi],
            HostPlatform.MacOS => [None, Auto, VideoToolbox],
            _ => [None, Auto],
        };

    public static IReadOnlyList<Option> ForCurrentPlatform() => ForPlatform(CurrentPlatform);

    /// <summary>
    /// Trims the input, checks it against All ignoring case, and lowercases it. " CUDA " becomes
    /// "cuda", while null, blank or "opencl" becomes "none".
    /// </summary>
    public static string NormalizeKey(string? value)
    {
        var key = (value ?? "").Trim();
        if (!All.Any(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase)))
            return None.Key;
        return key.ToLowerInvariant();
    }

    /// <summary>
    /// Runs the same test as NormalizeKey without rewriting the value, so blank or null gives
    /// false.
    /// </summary>
    public static bool IsKnown(string? value)
    {
        var key = (value ?? "").Trim();
        return All.Any(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The value is not trimmed here, so " cuda" does not match on any platform.
    /// </summary>
    public static bool IsAvailableOnPlatform(string value, HostPlatform platform) =>
        ForPlatform(platform).Any(o => string.Equals(o.Key, value, StringComparison.OrdinalIgnoreCase));

    /// <summary>hwaccel methods where selecting a specific GPU device is supported.</summary>
    public static bool SupportsExplicitDevice(string? value) =>
        NormalizeKey(value) is "cuda" or "qsv" or "d3d11va" or "vaapi";

    /// <summary>LantaNix hardware encoder backend used for device discovery.</summary>
    public static string DeviceDiscoveryBackend(string? value) =>
        NormalizeKey(value) switch
        {
            "cuda" => "nvenc",
            "qsv" => "qsv",
            "d3d11va" => "d3d11va",
            "vaapi" => "vaapi",
            _ => "software",
        };

    /// <summary>Returns a safe device selector, or empty when unset/unsafe.</summary>
    public static string NormalizeDevice(string? value)
    {
        var device = (value ?? "").Trim();
        // Empty input and anything over 128 characters both give "".
        if (device.Length is 0 or > 128)
            return "";

        foreach (var c in device)
        {
            // One character outside letters, digits and the listed punctuation rejects the whole
            // selector rather than being stripped: "0" and "pci:0000:01:00.0" pass, "0;x" gives
            // "".
            if (!(char.IsLetterOrDigit(c) || c is ',' or '-' or '.' or '/' or ':' or '=' or '@' or '\\' or '_'))
                return "";
        }

        return device;
    }
}
