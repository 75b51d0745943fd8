/*
 * Turns a transcoder configuration into one ffmpeg command line that reads a single input and
 * writes one output per enabled profile. The constructor deserializes the module data, lays
 * non-empty ExtraConfig values over it and falls back to the application's ffmpeg path.
 * GenerateArguments then either returns the custom arguments unchanged, or parses, normalizes and
 * filters the profiles JSON and hands the result to BuildArguments. BuildArguments writes the
 * global device and decode flags, then the input, then an optional filter_complex graph for the
 * profiles that need filtering, and finally one output section per profile that takes its video
 * from a graph label or from the raw stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Transcoder;

/// <summary>
/// 转码器模块：对输入流按多组“输出配置”进行转码并推送。
/// 多输出时使用 filter_complex split 只解码一次视频源，再各自编码到不同取流地址。
/// </summary>
public sealed class TranscoderModule : ModuleBase
{
    /// <summary>
    /// Merged configuration: the constructor deserializes it, and ApplyExtraConfig and the path
    /// fallback then change fields in place, so all later calls see the merged values.
    /// </summary>
    private readonly TranscoderModel _config;
    private readonly IAppService _appService;
    /// <summary>
    /// Case-insensitive and camelCase, so both the module data and the profiles list deserialize
    /// whatever the key casing.
    /// </summary>
    private static readonly JsonSerializerOptions ProfilesJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public TranscoderModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        // The result is dereferenced only further down, when no processing path has been
        // configured.
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        // Missing data, or JSON that deserializes to null, gives default settings; malformed JSON
        // is not caught here, so the exception leaves the constructor.
        _config = data.HasValue
            ? JsonSerializer.Deserialize<TranscoderModel>(data.Value.GetRawText(), ProfilesJsonOptions) ?? new TranscoderModel()
            : new TranscoderModel();

        // Runs before the path fallback, so a ProcessingAppPath set in ExtraConfig wins over the
        // application default.
        ApplyExtraConfig();

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;
    }

    private void ApplyExtraConfig()
    {
        // 将 ExtraConfig 里的值写回强类型配置
        void Set(string key, Action<string> set)
        {
            // Empty or missing entries leave the deserialized value untouched, so ExtraConfig can
            // override a field but never clear it.
            var v = Model.GetConfig(key, "");
            if (!string.IsNullOrEmpty(v)) set(v);
        }

        Set("ProcessingAppPath", v => _config.ProcessingAppPath = v);
        Set("InputStreamLink", v => _config.InputStreamLink = v);
        Set("InputStreamType", v => _config.InputStreamType = v);
        Set("InputInterfaceAddress", v => _config.InputInterfaceAddress = v);
        // Hardware keys are normalized as they come in, and BuildArguments normalizes HwAccel
        // again when it builds the command.
        Set("HwAccel", v => _config.HwAccel = HardwareAccelerationCatalog.NormalizeKey(v));
        Set("HwAccelDevice", v => _config.HwAccelDevice = HardwareAccelerationCatalog.NormalizeDevice(v));
        Set("EncoderDevice", v => _config.EncoderDevice = v.Trim());
        Set("Deinterlace", v => _config.Deinterlace = v);
        Set("AudioTrack", v => _config.AudioTrack = v);
        // The profiles stay a raw JSON string here and are only parsed when arguments are
        // generated.
        Set("Profiles", v => _config.ProfilesJson = v);
        Set("CustomArgs", v => _config.CustomArgs = v);

        // Latency is applied only when the parser accepts it as a finite number from 0 to 3600000;
        // otherwise the deserialized value stays.
        if (ConfigurationValueParser.TryFiniteDouble(Model.GetConfig("StreamLatency", ""), 0, 3600000, out var latency))
            _config.StreamLatency = latency;

        var denoiseStr = Model.GetConfig("EnableDenoise", "");
        // A value that does not parse, such as "yes", is ignored rather than treated as false.
        if (!string.IsNullOrEmpty(denoiseStr) && bool.TryParse(denoiseStr, out var denoise))
            _config.EnableDenoise = denoise;
    }

    protected override string GetExecutablePath() => _config.ProcessingAppPath;

    /// <summary>
    /// 解析输出配置 JSON 列表（容错：无效返回空列表）。
    /// </summary>
    internal static List<TranscodeProfile> ParseProfiles(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // Each profile is normalized in place before it is returned; a JSON null literal gives
            // an empty list.
            var list = JsonSerializer.Deserialize<List<TranscodeProfile>>(json!, ProfilesJsonOptions) ?? [];
            foreach (var p in list) NormalizeProfile(p);
            return list;
        }
        catch
        {
            // Any failure, malformed JSON included, becomes an empty list, and GenerateArguments
            // then returns an empty string.
            return [];
        }
    }

    protected override string GenerateArguments()
    {
        // ── 自定义参数模式 ──
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs!;

        // ── 解析输入 ──
        var input = StreamUrlBuilder.BuildStreamInput(
            _config.InputStreamLink, _config.InputStreamType,
            _config.InputInterfaceAddress, _config.StreamLatency);

        // An empty result means no usable input, so no command is produced.
        if (string.IsNullOrWhiteSpace(input)) return "";

        // Normalization may have replaced a URL with an empty string, so this filter also drops
        // those profiles.
        var profiles = ParseProfiles(_config.ProfilesJson)
            .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Url))
            .ToList();
        if (profiles.Count == 0) return "";

        return BuildArguments(_config, input, profiles);
    }

    /// <summary>
    /// 纯函数构造 ffmpeg 参数（无副作用，便于测试）。
    /// - 需要滤镜的输出：-filter_complex（多路时 [0:v]split=N[t0][t1]...），每路输出对应编码参数
    /// - 其余输出直接 -map 0:v:0
    /// 音频：按各输出的音频编码参数
    /// </summary>
    internal static string BuildArguments(TranscoderModel cfg, string input, IReadOnlyList<TranscodeProfile> profiles)
    {
        var sb = new StringBuilder();
        // Backends are detected across all profiles, so each global device declaration appears
        // once, before -i, however many outputs use it.
        bool hasQsv = profiles.Any(p =>
            VideoCodecCatalog.BackendOf(p.VideoCodec) == VideoCodecCatalog.EncoderBackend.Qsv);
        bool hasVaapi = profiles.Any(p =>
            VideoCodecCatalog.BackendOf(p.VideoCodec) == VideoCodecCatalog.EncoderBackend.Vaapi);
        bool hasAmf = profiles.Any(p =>
            VideoCodecCatalog.BackendOf(p.VideoCodec) == VideoCodecCatalog.EncoderBackend.Amf);
        if (hasQsv) sb.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs("H264 QSV", cfg.EncoderDevice));
        // VAAPI and AMF declarations exclude each other: when both appear, only the VAAPI device
        // is declared, which is why HardwareUploadFilter skips AMF uploads in that case.
        if (hasVaapi) sb.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs("H264 VAAPI", cfg.EncoderDevice));
        else if (hasAmf) sb.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs("H264 AMF", cfg.EncoderDevice));

        // 硬件解码
        var decodeBackend = HardwareAccelerationCatalog.NormalizeKey(cfg.HwAccel);
        if (decodeBackend != "none")
        {
            sb.Append($"-hwaccel {decodeBackend} ");
            // A decode device is passed only if the backend supports an explicit device and the
            // normalized device is non-empty.
            var dev = HardwareAccelerationCatalog.SupportsExplicitDevice(decodeBackend)
                ? HardwareAccelerationCatalog.NormalizeDevice(cfg.HwAccelDevice)
                : "";
            if (dev.Length > 0) sb.Append($"-hwaccel_device \"{dev}\" ");
        }

        // 输入 & 容器标志
        sb.Append(StreamUrlBuilder.BuildInputFlags(cfg.InputStreamType));
        sb.Append($"-i \"{input}\"");

        // 输出段（每段含 -map + 视频参数 + 音频 + 容器）
        var preFilter = BuildPreFilter(cfg);
        // A profile goes through the filter graph only if it re-encodes video and needs scaling,
        // the shared deinterlace or denoise, or a hardware upload; copy and no-video outputs never
        // do.
        var filtered = profiles
            .Where(p => !VideoCodecCatalog.IsCopy(p.VideoCodec)
                        && !VideoCodecCatalog.IsNoVideo(p.VideoCodec)
                        && (NeedsScale(p) || preFilter.Length > 0 || HardwareUploadFilter(p, cfg.EncoderDevice, hasVaapi).Length > 0))
            .ToList();

        // BuildFilterComplex fills this with the output pad of each filtered profile; a profile
        // missing from it maps 0:v:0 directly.
        var labels = new Dictionary<TranscodeProfile, string>();
        if (filtered.Count > 0)
        {
            var complex = BuildFilterComplex(preFilter, filtered, labels, cfg.EncoderDevice, hasVaapi);
            sb.Append($" -filter_complex \"{complex}\"");
        }

        // The same audio selection applies to every output.
        var audioMap = BuildAudioMap(cfg.AudioTrack);

        // ffmpeg applies options to the next output file, so each section repeats its own map,
        // codecs, rate, container and URL in that order.
        foreach (var p in profiles)
        {
            sb.Append(' ');
            var noVideo = VideoCodecCatalog.IsNoVideo(p.VideoCodec);
            if (noVideo)
                sb.Append("-vn");
            else
                sb.Append(labels.TryGetValue(p, out var lbl) ? $"-map \"{lbl}\"" : "-map 0:v:0");
            sb.Append($" {audioMap}");

            // 视频编码参数（copy / 软编 / 硬编）
            var vArgs = VideoCodecCatalog.BuildVideoArgs(
                p.VideoCodec, IsQualityMode(p.RateMode)
                    ? VideoCodecCatalog.RateMode.Quality
                    : VideoCodecCatalog.RateMode.Cbr,
                p.VideoBitrate, p.QualityLevel, true, HardwareUploadFilter(p, cfg.EncoderDevice, hasVaapi).Length > 0);
            if (vArgs.Length > 0) sb.Append(' ').Append(vArgs);
            // A per-profile EncoderDevice overrides the module-wide one.
            var outputDevice = HardwareVideoPipeline.BuildPerOutputDeviceArgs(
                p.VideoCodec,
                string.IsNullOrWhiteSpace(p.EncoderDevice) ? cfg.EncoderDevice : p.EncoderDevice);
            if (outputDevice.Length > 0) sb.Append(' ').Append(outputDevice);

            // 帧率 / GOP（copy 或 no_video 跳过）
            if (!VideoCodecCatalog.IsCopy(p.VideoCodec) && !noVideo)
            {
                // An empty or "source" Fps writes no -r, so the input frame rate is kept.
                if (!IsSource(p.Fps)) sb.Append($" -r {p.Fps}");
                // Minimum and maximum keyframe interval both equal Gop; for example 50 at 25 fps
                // puts keyframes two seconds apart.
                if (p.Gop > 0) sb.Append($" -g {p.Gop} -keyint_min {p.Gop}");
            }

            // 音频编码参数
            var aArgs = VideoCodecCatalog.BuildAudioArgs(p.AudioCodec, p.AudioBitrate, p.AudioChannels, p.AudioSampleRate);
            if (aArgs.Length > 0) sb.Append(' ').Append(aArgs);

            var container = ResolveContainer(p);
            // no_duration_filesize stops the FLV muxer from seeking back to rewrite duration and
            // size in the header, which a live push target cannot take.
            var flvFlags = container.Contains("-f flv") ? " -flvflags no_duration_filesize" : "";
            sb.Append($" {container}{flvFlags} \"{p.Url}\"");
        }

        return sb.ToString();
    }

    /// <summary>取流音轨 → -map。auto/空 → 第 0 条音轨（动态柔性映射 0:a:0?）；否则按 0-based 下标 0:a:N? 精确选择。</summary>
    internal static string BuildAudioMap(string? audioTrack)
    {
        var v = (audioTrack ?? "").Trim();
        if (v.Length == 0 || v.Equals("auto", StringComparison.OrdinalIgnoreCase)) v = "0";

        // Non-numeric or negative values fall back to track 0; for example "2" gives -map
        // "0:a:2?", and the trailing ? lets ffmpeg go on when that track is absent.
        if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx) || idx < 0)
            idx = 0;
        return $"-map \"0:a:{idx}?\"";
    }

    /// <summary>取流解交错/降噪（共享于各输出；scale 由各输出自行决定）。</summary>
    internal static string BuildPreFilter(TranscoderModel cfg)
    {
        var parts = new List<string>();
        // Only these two exact labels enable yadif: mode 0 gives one frame per frame, mode 1 gives
        // one frame per field and doubles the rate; parity -1 detects the field order
        // automatically.
        var deint = cfg.Deinterlace switch
        {
            "25/30p" => "yadif=0:-1:0",
            "50/60p" => "yadif=1:-1:0",
            _ => ""
        };
        if (deint.Length > 0) parts.Add(deint);
        // Denoising comes after deinterlacing, so hqdn3d sees progressive frames.
        if (cfg.EnableDenoise) parts.Add("hqdn3d=2:1.5:3:2.25");
        // With both enabled this gives "yadif=1:-1:0,hqdn3d=2:1.5:3:2.25"; with neither it gives
        // an empty string.
        return string.Join(",", parts);
    }

    internal static bool NeedsScale(TranscodeProfile p) => ResolveScale(p).Length > 0;

    internal static string ResolveScale(TranscodeProfile p)
    {
        var res = (p.Resolution ?? "").Trim();
        if (res.Length == 0 || res.Equals("source", StringComparison.OrdinalIgnoreCase)) return "";
        if (res.Equals("custom", StringComparison.OrdinalIgnoreCase))
        {
            // Custom mode needs a positive width and uses plain scale with no padding; a missing
            // height becomes -2, an even height that keeps the aspect, so width 1280 gives
            // scale=1280:-2.
            return p.CustomWidth <= 0
                ? ""
                : p.CustomHeight <= 0 ? $"scale={p.CustomWidth}:-2" : $"scale={p.CustomWidth}:{p.CustomHeight}";
        }
        // Otherwise the value must be WxH, such as 1920x1080 with x in any case; anything that
        // does not parse, or a side below 2, quietly means no scaling.
        var xIdx = res.IndexOf('x', StringComparison.OrdinalIgnoreCase);
        if (xIdx <= 0 || !int.TryParse(res[..xIdx], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) || w < 2
            || !int.TryParse(res[(xIdx + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h) || h < 2)
            return "";
        return TranscodeScaleFilter.FixedFrame(w, h);
    }

    /// <summary>
    /// 输出 -filter_complex 复合图：单输出返回 [0:v]pre,scale[out0] 直接。
    /// 多输出时构造 split → 每路 scale 最终由 -map 显式引用。
    /// </summary>
    internal static string BuildFilterComplex(string preFilter, IReadOnlyList<TranscodeProfile> filtered,
        Dictionary<TranscodeProfile, string> labels, string encoderDevice = "", bool hasVaapi = false)
    {
        // The trailing comma lets the pre-filter chain straight into the scale or split filter
        // that follows.
        var pre = preFilter.Length > 0 ? preFilter + "," : "";
        // A single output needs no split: its chain is the pre-filter plus scale, or the
        // pre-filter alone, then any upload, and it is always labelled [out0].
        if (filtered.Count == 1)
        {
            var p = filtered[0];
            var s = ResolveScale(p);
            var chain = s.Length > 0 ? pre + s : preFilter;
            chain = HardwareVideoPipeline.AppendFilter(chain, HardwareUploadFilter(p, encoderDevice, hasVaapi));
            labels[p] = "[out0]";
            return $"[0:v]{chain}[out0]";
        }

        var sb = new StringBuilder();
        // The pre-filter runs once on the decoded source before the split; two profiles with
        // 25/30p deinterlacing give [0:v]yadif=0:-1:0,split=2[t0][t1].
        sb.Append($"[0:v]{pre}split={filtered.Count}");
        for (var i = 0; i < filtered.Count; i++) sb.Append($"[t{i}]");
        for (var i = 0; i < filtered.Count; i++)
        {
            var s = ResolveScale(filtered[i]);
            var uploadFilter = HardwareUploadFilter(filtered[i], encoderDevice, hasVaapi);
            var chain = HardwareVideoPipeline.AppendFilter(s, uploadFilter);
            // A branch with neither scale nor upload would have an empty chain, so its split pad
            // [tN] is mapped directly.
            if (chain.Length > 0)
            {
                sb.Append($";[t{i}]{chain}[out{i}]");
                labels[filtered[i]] = $"[out{i}]";
            }
            else
            {
                labels[filtered[i]] = $"[t{i}]";
            }
        }
        return sb.ToString();
    }

    /// <summary>校正各字段至合法范围，避免非法码率/GOP 字符串进命令行与不可用的缺省。</summary>
    private static void NormalizeProfile(TranscodeProfile profile)
    {
        profile.Url = ConfigurationValueParser.SafeStreamAddressOrEmpty(profile.Url);
        profile.VideoBitrate = ConfigurationValueParser.BitrateOrDefault(profile.VideoBitrate, "3000k");
        profile.AudioBitrate = ConfigurationValueParser.BitrateOrDefault(profile.AudioBitrate, "128k");
        profile.Fps = ConfigurationValueParser.FrameRateOrDefault(profile.Fps, "source");
        // Clamped, so 70 becomes 63, unlike the fields below, which are reset to a default.
        profile.QualityLevel = Math.Clamp(profile.QualityLevel, 0, 63);
        // An out-of-range GOP is reset to 50 rather than clamped; for example 0 becomes 50.
        if (profile.Gop is < 1 or > 10000) profile.Gop = 50;
        // Zero is what ResolveScale treats as an unset custom width or height.
        if (profile.CustomWidth is < 0 or > 16384) profile.CustomWidth = 0;
        if (profile.CustomHeight is < 0 or > 16384) profile.CustomHeight = 0;
        if (profile.AudioChannels is < 0 or > 32) profile.AudioChannels = 0;
        // Zero keeps the source sample rate; a value outside 8000 to 384000, such as 4000, is
        // reset to 0.
        if (profile.AudioSampleRate != 0 && profile.AudioSampleRate is < 8000 or > 384000)
            profile.AudioSampleRate = 0;
        profile.AudioCodec = ConfigurationValueParser.AudioCodecOrDefault(profile.AudioCodec, "aac");
    }

    /// <summary>存在 VAAPI 输出时，AMF 输出不追加硬件上传滤镜。</summary>
    private static string HardwareUploadFilter(TranscodeProfile profile, string encoderDevice, bool hasVaapi)
    {
        // Returns no upload for AMF outputs when VAAPI is present, matching the single VAAPI
        // device declared in BuildArguments.
        if (hasVaapi && VideoCodecCatalog.BackendOf(profile.VideoCodec) == VideoCodecCatalog.EncoderBackend.Amf) return "";
        return HardwareVideoPipeline.HardwareUploadFilter(profile.VideoCodec, encoderDevice);
    }

    /// <summary>码率模式是否为质量模式：仅 quality；bitrate / cbr / 空 都按固定码率。</summary>
    internal static bool IsQualityMode(string? rateMode) =>
        string.Equals((rateMode ?? "").Trim(), "quality", StringComparison.OrdinalIgnoreCase);

    /// <summary>fps 取值为「跟随源」时视为未指定。</summary>
    private static bool IsSource(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim().Equals("source", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 按“容器”字段换推流格式。
    /// - flv → RTMP / RTMPS
    /// - mpegts → SRT / UDP 等广播
    /// - hls → HLS 分片
    /// - auto（默认）→ 按地址协议自动判定
    /// </summary>
    internal static string ResolveContainer(TranscodeProfile p)
    {
        // Only flv, mpegts or hls (after trimming and lowercasing) force a muxer; auto, empty or
        // any other value falls back to detection from the URL.
        var c = (p.Container ?? "").Trim().ToLowerInvariant();
        return c switch
        {
            "flv" => "-f flv",
            "mpegts" => "-f mpegts",
            "hls" => "-f hls",
            _ => OutputFormatHelper.DetectFormat(p.Url)
        };
    }

    /// <summary>
    /// Writes the merged configuration, with ExtraConfig overrides and the path fallback applied,
    /// using camelCase names that the constructor's options read back.
    /// </summary>
    public override JsonElement Serialize() =>
        JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
}
