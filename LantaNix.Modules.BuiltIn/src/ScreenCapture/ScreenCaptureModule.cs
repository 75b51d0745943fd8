/*
 * Builds one FFmpeg command line that grabs the screen on Windows, Linux or macOS, adds up to two
 * audio devices, encodes the video and pushes it to a single output URL. The constructor reads the
 * JSON config, lets non-empty module config keys override it, and then falls back to the app's
 * FFmpeg path. GenerateArguments returns CustomArgs verbatim when set; otherwise the static
 * BuildArguments does the work in a fixed order. That order is: resolve the engine, build the
 * video input, append the audio inputs, then filters, stream maps, codec arguments and the output
 * format.
 */
using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.ScreenCapture;

/// <summary>
/// Platform capture family the source pipeline maps onto.
/// </summary>
internal enum CapturePlatform { Windows, MacOS, Linux }

/// <summary>
/// Grabs the desktop (or a monitor / window / region) through FFmpeg and publishes it,
/// with optional system / microphone audio.
///
/// Per platform the capture input is gdigrab/ddagrab (Windows), x11grab (Linux) or
/// avfoundation (macOS). Encoding reuses the central VideoCodecCatalog.
/// </summary>
public sealed class ScreenCaptureModule : ModuleBase
{
    /// <summary>
    /// Engine names are compared after Trim and ToLowerInvariant, so config values such as "DDAGRAB
    /// " still match these lowercase constants.
    /// </summary>
    internal const string EngineAuto = "auto";
    internal const string EngineDdagrab = "ddagrab";
    internal const string EngineGdigrab = "gdigrab";

    /// <summary>
    /// ScreenCaptureModel uses these as its defaults; NormalizeTarget maps any other value to
    /// TargetDesktop.
    /// </summary>
    internal const string TargetDesktop = "desktop";
    internal const string TargetMonitor = "monitor";
    internal const string TargetWindow = "window";
    internal const string TargetRegion = "region";

    private readonly ScreenCaptureModel _config;
    private readonly IAppService _appService;

    public ScreenCaptureModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;
        // Property names are matched case-insensitively, so the camelCase JSON written by
        // Serialize reads back into the PascalCase properties; a null result falls back to the
        // model defaults.
        _config = data is JsonElement json
            ? JsonSerializer.Deserialize<ScreenCaptureModel>(json.GetRawText(),
                  new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
              ?? new ScreenCaptureModel()
            : new ScreenCaptureModel();

        // Runs after deserialization so that any non-empty module config key overrides the JSON
        // value; the FFmpeg path fallback below runs last, so it applies only when neither source
        // gave a path.
        ApplyExtraConfig();

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;
    }

    private void ApplyExtraConfig()
    {
        var m = Model;

        // Each helper calls set only for a usable value; an empty key or a failed parse leaves the
        // JSON or default value in place.
        StringParam(m, "ProcessingAppPath", v => _config.ProcessingAppPath = v);
        StringParam(m, "CaptureEngine", v => _config.CaptureEngine = v);
        StringParam(m, "CaptureTarget", v => _config.CaptureTarget = v);

        // The min/max pair is handed to ConfigurationValueParser.TryInt, and set runs only when it
        // returns true.
        IntParam(m, "MonitorIndex", 0, 1024, v => _config.MonitorIndex = v);
        StringParam(m, "WindowTitle", v => _config.WindowTitle = v);
        IntParam(m, "RegionX", int.MinValue, int.MaxValue, v => _config.RegionX = v);
        IntParam(m, "RegionY", int.MinValue, int.MaxValue, v => _config.RegionY = v);
        IntParam(m, "RegionWidth", 0, 16384, v => _config.RegionWidth = v);
        IntParam(m, "RegionHeight", 0, 16384, v => _config.RegionHeight = v);
        BoolParam(m, "ShowRegionBorder", v => _config.ShowRegionBorder = v);

        IntParam(m, "Framerate", 1, 240, v => _config.Framerate = v);
        BoolParam(m, "DrawMouse", v => _config.DrawMouse = v);

        StringParam(m, "AudioDevice", v => _config.AudioDevice = v);
        StringParam(m, "AudioDevice2", v => _config.AudioDevice2 = v);

        StringParam(m, "VideoCodec", v => _config.VideoCodec = v);
        // Unlike the other string keys, the device is trimmed before it is stored.
        StringParam(m, "EncoderDevice", v => _config.EncoderDevice = v.Trim());
        StringParam(m, "VideoBitrate", v => _config.VideoBitrate = ConfigurationValueParser.BitrateOrDefault(v, "4000k"));
        // The lower bound is 1 here, so this key cannot set Gop to 0; the "encoder decides" value
        // 0 can come only from the JSON config.
        IntParam(m, "Gop", 1, 10000, v => _config.Gop = v);
        StringParam(m, "AudioCodec", v => _config.AudioCodec = v);
        StringParam(m, "AudioBitrate", v => _config.AudioBitrate = ConfigurationValueParser.BitrateOrDefault(v, "128k"));

        StringParam(m, "OutputUrl", v => _config.OutputUrl = v);
        StringParam(m, "CustomArgs", v => _config.CustomArgs = v);

        static void StringParam(ModuleModel model, string key, Action<string> set)
        {
            var value = model.GetConfig(key, "");
            if (!string.IsNullOrEmpty(value)) set(value);
        }

        static void IntParam(ModuleModel model, string key, int min, int max, Action<int> set)
        {
            if (ConfigurationValueParser.TryInt(model.GetConfig(key, ""), min, max, out var value))
                set(value);
        }

        static void BoolParam(ModuleModel model, string key, Action<bool> set)
        {
            var value = model.GetConfig(key, "");
            // bool.TryParse accepts only "true" or "false", in any letter case; values such as "1"
            // or "yes" leave the setting unchanged.
            if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out var flag))
                set(flag);
        }
    }

    protected override string GetExecutablePath() => _config.ProcessingAppPath;

    protected override string GenerateArguments()
    {
        // CustomArgs wins over everything, including an empty OutputUrl that would otherwise
        // produce no command.
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs;

        // Fallback notes go to the module logger under the module's name; with no logger they are
        // dropped.
        return BuildArguments(CurrentPlatform(), _config,
            msg => _logger?.Warning(Model.Name, msg));
    }

    /// <summary>The platform family of the pipeline under construction.</summary>
    internal static CapturePlatform CurrentPlatform()
    {
        if (OperatingSystem.IsWindows()) return CapturePlatform.Windows;
        if (OperatingSystem.IsMacOS()) return CapturePlatform.MacOS;
        // Any OS that is neither Windows nor macOS takes the Linux path, which means x11grab and
        // PulseAudio or ALSA audio.
        return CapturePlatform.Linux;
    }

    /// <summary>Pure command builder (internal for tests); <paramref name="warn"/> receives
    /// non-fatal fallback notes.</summary>
    internal static string BuildArguments(
        CapturePlatform platform, ScreenCaptureModel cfg, Action<string>? warn = null)
    {
        // An empty return means no command is built at all.
        if (string.IsNullOrWhiteSpace(cfg.OutputUrl))
            return "";

        var engine = ResolveEngine(platform, cfg, warn);
        var video = BuildVideoInput(platform, engine, cfg, warn);
        if (video.Length == 0) return "";

        // Blank names are dropped, so an empty AudioDevice with a filled AudioDevice2 still yields
        // exactly one audio input.
        var audios = new[] { cfg.AudioDevice, cfg.AudioDevice2 }
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .ToList();
        var hasAudio = audios.Count > 0;

        var videoCodec = cfg.VideoCodec;
        // A raw screen grab has no encoded stream to copy, so copy and no-video choices are
        // replaced by a real encoder.
        if (VideoCodecCatalog.IsCopy(videoCodec) || VideoCodecCatalog.IsNoVideo(videoCodec))
        {
            warn?.Invoke("Video copy is not valid for raw screen capture; using H264 Veryfast.");
            videoCodec = "H264 Veryfast";
        }

        var sb = new StringBuilder();
        // Device arguments are appended first, ahead of every -i.
        sb.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs(videoCodec, cfg.EncoderDevice));
        // This is an input option that applies to the next -i, which is the video grab; it is
        // added only when audio inputs compete with it.
        if (hasAudio) sb.Append("-thread_queue_size 1024 ");
        sb.Append(video);
        // Input order matters: video is input 0 and the audio devices are inputs 1 and 2, which
        // the -map and amix labels below rely on.
        foreach (var ad in audios)
        {
            // Audio ports can stall while frames are block-read; a larger queue avoids
            // "thread message queue blocking" on loopback devices.
            sb.Append(" -thread_queue_size 1024 ");
            sb.Append(BuildAudioInput(platform, ad));
        }

        // ddagrab yields D3D11 frames; encoders that cannot take them, or a selected device,
        // need system-memory frames, so download before any matching upload filter.
        var deviceSelected = HardwareVideoPipeline.NormalizeDevice(videoCodec, cfg.EncoderDevice);
        // Example: ddagrab with an encoder that takes D3D11 frames and no device selected gives no
        // download, so frames stay on the GPU; ddagrab with a software encoder gives
        // "hwdownload,format=bgra".
        var applyDdaDownload = engine == EngineDdagrab &&
            (!HardwareVideoPipeline.AcceptsD3d11Frames(videoCodec) || deviceSelected.Length > 0);
        var videoFilter = applyDdaDownload ? "hwdownload,format=bgra" : "";
        // Any upload filter for the codec and device comes after the download, so frames leave
        // D3D11 memory before they enter the target device.
        videoFilter = HardwareVideoPipeline.AppendFilter(
            videoFilter, HardwareVideoPipeline.HardwareUploadFilter(videoCodec, cfg.EncoderDevice));
        if (videoFilter.Length > 0) sb.Append($" -vf \"{videoFilter}\"");

        if (audios.Count > 1)
        {
            // [1:a] and [2:a] are the two audio inputs; duration=longest keeps the mix running
            // until the longer input ends.
            sb.Append(" -filter_complex \"[1:a][2:a]amix=inputs=2:duration=longest[aout]\"");
            sb.Append(" -map 0:v:0 -map \"[aout]\"");
        }
        else if (audios.Count == 1)
        {
            // The trailing ? makes this map optional, so FFmpeg carries on with video only if the
            // device exposes no audio stream.
            sb.Append(" -map 0:v:0 -map 1:a:0?");
        }
        else
        {
            sb.Append(" -map 0:v:0");
        }

        // hardwareFrames tells the catalog that frames arrive in GPU memory, either straight from
        // ddagrab with no download or through an upload filter.
        sb.Append(' ').Append(VideoCodecCatalog.BuildVideoArgs(
            videoCodec, VideoCodecCatalog.RateMode.Cbr,
            cfg.VideoBitrate, qualityLevel: 0, zeroLatency: true,
            hardwareFrames: (engine == EngineDdagrab && !applyDdaDownload) ||
                      HardwareVideoPipeline.HardwareUploadFilter(videoCodec, cfg.EncoderDevice).Length > 0));

        var outputDeviceArgs = HardwareVideoPipeline.BuildPerOutputDeviceArgs(videoCodec, cfg.EncoderDevice);
        if (outputDeviceArgs.Length > 0) sb.Append(' ').Append(outputDeviceArgs);

        // Setting keyint_min equal to -g fixes the key-frame spacing; for example, Gop 50 at 25
        // fps gives a key frame every 2 seconds.
        if (cfg.Gop > 0)
            sb.Append($" -g {cfg.Gop} -keyint_min {cfg.Gop}");

        if (hasAudio)
        {
            // With no audio inputs there is no audio stream, so no audio codec arguments are
            // added.
            var audioArgs = VideoCodecCatalog.BuildAudioArgs(cfg.AudioCodec, cfg.AudioBitrate);
            if (audioArgs.Length > 0) sb.Append(' ').Append(audioArgs);
        }

        var outputFormat = OutputFormatHelper.DetectFormat(cfg.OutputUrl);
        // For FLV the muxer is told not to write duration and filesize, which it would otherwise
        // try to seek back and fill in at the end.
        var flvFix = outputFormat.Contains("-f flv") ? " -flvflags no_duration_filesize" : "";
        sb.Append($" {outputFormat}{flvFix} \"{cfg.OutputUrl}\"");

        return sb.ToString();
    }

    /// <summary>Capture engine for the platform. On Windows, window capture needs gdigrab
    /// (ddagrab is monitor-only) and region borders need show_region, which ddagrab lacks.</summary>
    internal static string ResolveEngine(CapturePlatform platform, ScreenCaptureModel cfg,
        Action<string>? warn = null)
    {
        // On Linux and macOS the CaptureEngine setting is ignored.
        switch (platform)
        {
            case CapturePlatform.Linux:
                return "x11grab";
            case CapturePlatform.MacOS:
                return "avfoundation";
        }

        // Windows.
        var requested = (cfg.CaptureEngine ?? EngineAuto).Trim().ToLowerInvariant();
        var target = NormalizeTarget(cfg.CaptureTarget);

        // A window target always forces gdigrab, whatever engine was requested.
        if (target == TargetWindow)
        {
            if (requested == EngineDdagrab)
                warn?.Invoke("ddagrab cannot capture a single window — falling back to gdigrab.");
            return EngineGdigrab;
        }
        // With a region border, auto picks gdigrab; an explicit ddagrab is kept and draws no
        // border; an explicit gdigrab falls through to the final choice.
        if (target == TargetRegion && cfg.ShowRegionBorder)
        {
            if (requested == EngineAuto) return EngineGdigrab;
            if (requested == EngineDdagrab)
                warn?.Invoke("ddagrab has no show_region option — the region border will not be drawn. Switch the engine to gdigrab or auto to see it.");
        }

        // Unknown engine strings act as auto, which is gdigrab.
        return requested == EngineGdigrab ? EngineGdigrab
             : requested == EngineDdagrab ? EngineDdagrab
             : EngineGdigrab; // auto
    }

    internal static string NormalizeTarget(string? target)
    {
        var t = (target ?? "").Trim().ToLowerInvariant();
        // For example, "Screen" becomes "desktop".
        return t is TargetDesktop or TargetMonitor or TargetWindow or TargetRegion ? t : TargetDesktop;
    }

    private static string BuildVideoInput(
        CapturePlatform platform, string engine, ScreenCaptureModel cfg, Action<string>? warn)
    {
        var target = NormalizeTarget(cfg.CaptureTarget);
        // A framerate of zero or below, possible through JSON, becomes 25.
        var fps = cfg.Framerate > 0 ? cfg.Framerate : 25;

        // The window target is downgraded before dispatch, so the non-Windows builders never
        // receive it.
        if (platform != CapturePlatform.Windows && target == TargetWindow)
        {
            warn?.Invoke("Window capture is only available on Windows — capturing the whole screen instead.");
            target = TargetDesktop;
        }

        return platform switch
        {
            CapturePlatform.Windows => engine == EngineDdagrab
                ? BuildDdagrabInput(cfg, target, fps)
                : BuildGdigrabInput(cfg, target, fps),
            CapturePlatform.Linux => BuildX11GrabInput(cfg, target, fps),
            _ => BuildAvFoundationInput(cfg, fps),
        };
    }

    private static string BuildDdagrabInput(ScreenCaptureModel cfg, string target, int fps)
    {
        // Only the monitor target chooses an output index; any other target uses 0, and a negative
        // index is clamped to 0.
        var opts = new List<string>
        {
            $"output_idx={(target == TargetMonitor ? Math.Max(0, cfg.MonitorIndex) : 0)}",
            $"framerate={fps}"
        };
        if (!cfg.DrawMouse) opts.Add("draw_mouse=0");
        // A crop happens only when both width and height are positive; the monitor target honours
        // the region rectangle too.
        if ((target == TargetRegion || target == TargetMonitor) &&
            cfg.RegionWidth > 0 && cfg.RegionHeight > 0)
        {
            opts.Add($"offset_x={cfg.RegionX}");
            opts.Add($"offset_y={cfg.RegionY}");
            opts.Add($"video_size={cfg.RegionWidth}x{cfg.RegionHeight}");
        }
        // ddagrab is a lavfi source filter, so its options are colon-joined inside the filter
        // string instead of being passed as input flags.
        return $"-f lavfi -i \"ddagrab={string.Join(":", opts)}\"";
    }

    private static string BuildGdigrabInput(ScreenCaptureModel cfg, string target, int fps)
    {
        var opts = new List<string> { "-f gdigrab", $"-framerate {fps}" };
        if (!cfg.DrawMouse) opts.Add("-draw_mouse 0");
        if (cfg.ShowRegionBorder && target == TargetRegion) opts.Add("-show_region 1");

        if ((target == TargetRegion || target == TargetMonitor) &&
            cfg.RegionWidth > 0 && cfg.RegionHeight > 0)
        {
            opts.Add($"-offset_x {cfg.RegionX}");
            opts.Add($"-offset_y {cfg.RegionY}");
            opts.Add($"-video_size {cfg.RegionWidth}x{cfg.RegionHeight}");
        }

        // A window target with a blank title falls back to "desktop", the whole virtual desktop.
        var source = target == TargetWindow && !string.IsNullOrWhiteSpace(cfg.WindowTitle)
            ? $"title={cfg.WindowTitle}"
            : TargetDesktop;

        opts.Add($"-i \"{source}\"");
        return string.Join(" ", opts);
    }

    private static string BuildX11GrabInput(ScreenCaptureModel cfg, string target, int fps)
    {
        var opts = new List<string> { "-f x11grab", $"-framerate {fps}" };
        if (!cfg.DrawMouse) opts.Add("-draw_mouse 0");
        if (cfg.ShowRegionBorder && target == TargetRegion) opts.Add("-show_region 1");

        var hasCut = (target == TargetRegion || target == TargetMonitor) &&
                     cfg.RegionWidth > 0 && cfg.RegionHeight > 0;
        if (hasCut) opts.Add($"-video_size {cfg.RegionWidth}x{cfg.RegionHeight}");

        // For example, DISPLAY ":1" with region 100,50 1280x720 gives -video_size 1280x720 -i
        // ":1+100,50"; an unset DISPLAY becomes ":0.0".
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrWhiteSpace(display)) display = ":0.0";
        var offset = hasCut || target == TargetMonitor ? $"+{cfg.RegionX},{cfg.RegionY}" : "";

        opts.Add($"-i \"{display}{offset}\"");
        return string.Join(" ", opts);
    }

    private static string BuildAvFoundationInput(ScreenCaptureModel cfg, int fps)
    {
        // Screen index (0-based in avfoundation "Capture screen" terms). no audio (:none),
        // audio is a separate -f avfoundation -i ":N" input like every other platform.
        var screen = Math.Max(0, cfg.MonitorIndex);
        // Only MonitorIndex and fps reach the macOS input; target, region and mouse settings are
        // not used here.
        return $"-f avfoundation -framerate {fps} -i \"{screen}:none\"";
    }

    /// <summary>Audio input source for the platform (internal for tests).</summary>
    internal static string BuildAudioInput(CapturePlatform platform, string device)
    {
        switch (platform)
        {
            // The device is used as a DirectShow audio device name.
            case CapturePlatform.Windows:
                // DirectShow audio filter names (VB-Cable Input, Stereo Mix, virtual capturers).
                return $"-f dshow -i \"audio={device}\"";
            case CapturePlatform.MacOS:
                // An empty video part before the colon makes avfoundation open the device for
                // audio only.
                return $"-f avfoundation -i \":{device}\"";
            default:
                // "alsa:hw:0" becomes -f alsa -i "hw:0"; a "pulse:" prefix is stripped, and a name
                // with no prefix also goes to pulse.
                if (device.StartsWith("alsa:", StringComparison.OrdinalIgnoreCase))
                    return $"-f alsa -i \"{device["alsa:".Length..]}\"";
                if (device.StartsWith("pulse:", StringComparison.OrdinalIgnoreCase))
                    device = device["pulse:".Length..];
                return $"-f pulse -i \"{device}\"";
        }
    }

    /// <summary>
    /// Writes camelCase names, which the case-insensitive constructor reads back.
    /// </summary>
    public override JsonElement Serialize() =>
        JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
}
