/*
 * Builds an ffmpeg argument line that takes one input stream and sends it to up to three outputs
 * at 720, 480 and 360 lines. The constructor fills _config in a fixed order: first the saved JSON,
 * then older keys found in that JSON, then the module's config store, then the application's
 * ffmpeg path. GenerateArguments uses custom arguments when they are set. Otherwise it builds a
 * null output, plain stream copies, or a filter graph that scales and splits the picture, with
 * optional hardware upload, and encodes each output at its own bitrate. Serialize writes _config
 * back as camelCase JSON, which the constructor's case-insensitive reader accepts again.
 */
using System.Text;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.BuiltIn.WebTranscoderHD;

/// <summary>
/// Renders an HD (H.264, AAC) web transcoder: up to three rendition outputs.
/// </summary>
public sealed class WebTranscoderHDModule : ModuleBase
{
    /// <summary>
    /// Merged settings; every argument builder below reads from it, and nothing writes to it after
    /// the constructor.
    /// </summary>
    private readonly WebTranscoderHDModel _config;

    /// <summary>
    /// Used only to supply FfmpegPath when no other source gives a processing path.
    /// </summary>
    private readonly IAppService _appService;

    public WebTranscoderHDModule(LantaNix.Modules.Sdk.ModuleModel model, System.Text.Json.JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = services.GetService<IAppService>()!;
        // The case-insensitive match accepts both the camelCase names that Serialize writes and
        // PascalCase names; with no data, or a null result, every field keeps its default.
        _config = data.HasValue ? System.Text.Json.JsonSerializer.Deserialize<WebTranscoderHDModel>(data.Value.GetRawText(), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new WebTranscoderHDModel() : new WebTranscoderHDModel();
        if (data.HasValue)
        {
            ApplyLegacyV2DataFallback(data.Value);
        }

        // This must run after the legacy fallback. Links, path and custom args are only filled
        // when empty, but types, interfaces, codecs, latency and denoise are overwritten by any
        // non-empty config value, so the config store wins for those.
        ApplyExtraConfig();

        // Last resort: if the JSON, the legacy keys and the config store all leave the path empty,
        // the application's ffmpeg path is used.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = _appService.FfmpegPath;
        }
    }

    /// <summary>
    /// Fills fields that are still empty, or still at their default, from older keys in the same
    /// JSON; the key "app" feeds ProcessingAppPath.
    /// </summary>
    private void ApplyLegacyV2DataFallback(System.Text.Json.JsonElement data)
    {
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";
        }

        if (string.IsNullOrEmpty(_config.InputStreamLink))
        {
            _config.InputStreamLink = LegacyV2DataFallback.TryGetString(data, "inputStreamLink") ?? "";
        }

        // Fields with a non-empty default count as unset while they equal that default, and an
        // empty legacy value leaves the default in place. The same rule applies to Deinterlacing,
        // TranscoderStandart, VideoCodec and AudioCodec below.
        if (_config.InputStreamType == WebTranscoderHDModel.DefaultInputStreamType)
        {
            string? inType = LegacyV2DataFallback.TryGetString(data, "inputStreamType");
            if (!string.IsNullOrEmpty(inType))
            {
                _config.InputStreamType = inType;
            }
        }

        if (string.IsNullOrEmpty(_config.OutputStreamType))
        {
            _config.OutputStreamType = LegacyV2DataFallback.TryGetString(data, "outputStreamType") ?? "";
        }

        if (string.IsNullOrEmpty(_config.InputInterfaceAddress))
        {
            _config.InputInterfaceAddress = LegacyV2DataFallback.TryGetString(data, "inputInterfaceAddress") ?? "";
        }

        if (string.IsNullOrEmpty(_config.OutputInterfaceAddress))
        {
            _config.OutputInterfaceAddress = LegacyV2DataFallback.TryGetString(data, "outputInterfaceAddress") ?? "";
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink720))
        {
            _config.OutputStreamLink720 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink720") ?? "";
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink480))
        {
            _config.OutputStreamLink480 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink480") ?? "";
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink360))
        {
            _config.OutputStreamLink360 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink360") ?? "";
        }

        if (_config.Deinterlacing == "Disable")
        {
            string? d = LegacyV2DataFallback.TryGetString(data, "deinterlacing");
            if (!string.IsNullOrEmpty(d))
            {
                _config.Deinterlacing = d;
            }
        }

        if (_config.TranscoderStandart == "PAL")
        {
            string? s = LegacyV2DataFallback.TryGetString(data, "transcoderStandart");
            if (!string.IsNullOrEmpty(s))
            {
                _config.TranscoderStandart = s;
            }
        }

        if (_config.VideoCodec == WebTranscoderHDModel.DefaultVideoCodec)
        {
            string? v = LegacyV2DataFallback.TryGetString(data, "videoCodec");
            if (!string.IsNullOrEmpty(v))
            {
                _config.VideoCodec = v;
            }
        }

        if (_config.AudioCodec == WebTranscoderHDModel.DefaultAudioCodec)
        {
            string? a = LegacyV2DataFallback.TryGetString(data, "audioCodec");
            if (!string.IsNullOrEmpty(a))
            {
                _config.AudioCodec = a;
            }
        }
    }

    /// <summary>
    /// Each key is read with an empty default, so a missing key never clears a value that is
    /// already set.
    /// </summary>
    private void ApplyExtraConfig()
    {
        var m = Model;
        
        if (string.IsNullOrEmpty(_config.ProcessingAppPath)) _config.ProcessingAppPath = m.GetConfig<string>("ProcessingAppPath", "");
        
        if (string.IsNullOrEmpty(_config.InputStreamLink)) _config.InputStreamLink = m.GetConfig<string>("InputStreamLink", "");
        if (string.IsNullOrEmpty(_config.OutputStreamLink720)) _config.OutputStreamLink720 = m.GetConfig<string>("OutputStreamLink720", "");
        if (string.IsNullOrEmpty(_config.OutputStreamLink480)) _config.OutputStreamLink480 = m.GetConfig<string>("OutputStreamLink480", "");
        if (string.IsNullOrEmpty(_config.OutputStreamLink360)) _config.OutputStreamLink360 = m.GetConfig<string>("OutputStreamLink360", "");
        
        var inType = m.GetConfig<string>("InputStreamType", "");
        if (!string.IsNullOrEmpty(inType)) _config.InputStreamType = inType;
        
        var inIface = m.GetConfig<string>("InputInterfaceAddress", "");
        if (!string.IsNullOrEmpty(inIface)) _config.InputInterfaceAddress = inIface;
        
        // Latency arrives as text and is used only if it parses as a finite number from 0 to
        // 3600000; otherwise the earlier value, such as 1000, stays.
        string latencyText = m.GetConfig<string>("StreamLatency", "");
        if (ConfigurationValueParser.TryFiniteDouble(latencyText, 0, 3600000, out double latency))
            _config.StreamLatency = latency;
        
        var outType = m.GetConfig<string>("OutputStreamType", "");
        if (!string.IsNullOrEmpty(outType)) _config.OutputStreamType = outType;
        
        var outIface = m.GetConfig<string>("OutputInterfaceAddress", "");
        if (!string.IsNullOrEmpty(outIface)) _config.OutputInterfaceAddress = outIface;
        
        var deint = m.GetConfig<string>("Deinterlacing", "");
        if (!string.IsNullOrEmpty(deint)) _config.Deinterlacing = deint;
        
        var standard = m.GetConfig<string>("TranscoderStandart", "");
        if (!string.IsNullOrEmpty(standard)) _config.TranscoderStandart = standard;
        
        var vCodec = m.GetConfig<string>("VideoCodec", "");
        if (!string.IsNullOrEmpty(vCodec)) _config.VideoCodec = vCodec;

        var encDev = m.GetConfig<string>("EncoderDevice", "");
        // Trimmed so that stray spaces do not reach the hardware device arguments.
        if (!string.IsNullOrEmpty(encDev)) _config.EncoderDevice = encDev.Trim();

        var aCodec = m.GetConfig<string>("AudioCodec", "");
        if (!string.IsNullOrEmpty(aCodec)) _config.AudioCodec = aCodec;
        
        var denoise = m.GetConfig<string>("EnableDenoise", "");
        // Only text that bool.TryParse accepts ("true" or "false", in any case) changes the flag;
        // any other text is ignored.
        if (!string.IsNullOrEmpty(denoise) && bool.TryParse(denoise, out bool dn))
            _config.EnableDenoise = dn;
        
        if (string.IsNullOrEmpty(_config.CustomArgs)) _config.CustomArgs = m.GetConfig<string>("CustomArgs", "");
    }
    
    protected override string GetExecutablePath() => _config.ProcessingAppPath;
    
    protected override string GenerateArguments()
    {
        // Non-blank custom arguments replace the whole generated line, and every other setting is
        // ignored.
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
        {
            return _config.CustomArgs;
        }
        
        // Example: "AAC" gives "-c:a aac" and "MP3" gives "-c:a mp3".
        string acodec = _config.AudioCodec.ToLowerInvariant() == "aac" ? "-c:a aac" : "-c:a " + _config.AudioCodec.ToLowerInvariant();
        // NTSC uses a keyframe interval of 60 frames; any other standard, PAL included, uses 50,
        // giving "-g 50 -keyint_min 50".
        var (gopFrames, keyintMin) = _config.TranscoderStandart == "NTSC" ? (60, 60) : (50, 50);
        string standardArgs = "-g " + gopFrames + " -keyint_min " + keyintMin;
        
        // An output is active when its link is not blank. Setting only the 720 and 360 links gives
        // totalOutputs = 2, which becomes the split count below.
        bool outEn1 = !string.IsNullOrWhiteSpace(_config.OutputStreamLink720);
        bool outEn2 = !string.IsNullOrWhiteSpace(_config.OutputStreamLink480);
        bool outEn3 = !string.IsNullOrWhiteSpace(_config.OutputStreamLink360);
        int totalOutputs = (outEn1 ? 1 : 0) + (outEn2 ? 1 : 0) + (outEn3 ? 1 : 0);
        
        string inFlags = BuildInputFlags();
        string inputUrl = BuildInputUrl();

        if (totalOutputs == 0)
        {
            // With no outputs, the input is still opened and mapped to ffmpeg's null muxer writing
            // to "-", so the process runs but writes nothing.
            return inFlags + "-i \"" + inputUrl + "\" -map 0 -f null -";
        }

        // In copy mode no filter graph is built: each output takes the first video stream
        // unchanged.
        if (VideoCodecCatalog.IsCopy(_config.VideoCodec))
        {
            var copyArgs = new StringBuilder(inFlags + "-i \"" + inputUrl + "\"");
            
            if (outEn1)
            {
                AppendCopyOutput(copyArgs, _config.OutputStreamLink720, acodec);
            }
            
            if (outEn2)
            {
                AppendCopyOutput(copyArgs, _config.OutputStreamLink480, acodec);
            }
            
            if (outEn3)
            {
                AppendCopyOutput(copyArgs, _config.OutputStreamLink360, acodec);
            }
            
            return copyArgs.ToString();
        }

        var filterComplexParts = new System.Collections.Generic.List<string>();
        var mapLabels = new System.Collections.Generic.List<string>();
        var filterOutputs = new System.Collections.Generic.List<string>();

        string hwFilter = HardwareVideoPipeline.HardwareUploadFilter(_config.VideoCodec, _config.EncoderDevice);
        // An empty upload filter means a software pipeline; otherwise every branch must pass
        // through the upload filter before it is encoded.
        bool useHw = hwFilter.Length > 0;

        // In software mode the first split branch is already 1280x720, so it goes straight to
        // [out1]; the 480 and 360 branches go through [link2] and [link3] to be scaled again. In
        // hardware mode every branch becomes [rawN] and is uploaded later.
        if (outEn1)
        {
            mapLabels.Add(useHw ? "[raw1]" : "[out1]");
        }
        
        if (outEn2)
        {
            mapLabels.Add(useHw ? "[raw2]" : "[link2]");
        }
        
        if (outEn3)
        {
            mapLabels.Add(useHw ? "[raw3]" : "[link3]");
        }

        // yadif mode 0 gives one frame per input frame and mode 1 gives one frame per field. Any
        // other value adds no deinterlacer. The trailing comma chains this filter into the scale
        // filter that follows.
        string deintStr = _config.Deinterlacing switch
        {
            "25/30p" => "yadif=0:-1:0,",
            "50/60p" => "yadif=1:-1:0,",
            _ => ""
        };

        // The leading comma is there because this filter follows the scale filter in the same
        // chain.
        string denoiseStr = _config.EnableDenoise ? ", hqdn3d=2:1.5:3:2.25" : "";

        // Example, software mode, all three outputs, "25/30p": "[0:v] yadif=0:-1:0,<1280x720
        // scale>, split=3[out1][link2][link3]".
        filterComplexParts.Add($"[0:v] {deintStr}{TranscodeScaleFilter.FixedFrame(1280, 720)}{denoiseStr}, split={totalOutputs}{string.Join("", mapLabels)}");

        // The 720 branch needs its own chain only in hardware mode; in software mode [out1] comes
        // straight out of split.
        if (outEn1 && useHw)
        {
            filterOutputs.Add("[raw1]" + hwFilter + "[out1]");
        }
        
        // The 480 and 360 branches are scaled down from the 720 split copy. In hardware mode the
        // scaling runs before the upload filter, on frames still in system memory.
        if (outEn2)
        {
            filterOutputs.Add(useHw
                ? $"[raw2]{TranscodeScaleFilter.FixedFrame(854, 480)},{hwFilter}[out2]"
                : "[link2]" + TranscodeScaleFilter.FixedFrame(854, 480) + "[out2]");
        }
        
        if (outEn3)
        {
            filterOutputs.Add(useHw
                ? $"[raw3]{TranscodeScaleFilter.FixedFrame(640, 360)},{hwFilter}[out3]"
                : "[link3]" + TranscodeScaleFilter.FixedFrame(640, 360) + "[out3]");
        }

        // The main chain comes first and the branch chains follow, joined with ";" as
        // filter_complex syntax requires.
        string filterStr = string.Join(";", filterComplexParts.Concat(filterOutputs));
        var sb = new StringBuilder();
        // Device arguments go before the input flags and "-i" so that ffmpeg treats them as global
        // options.
        sb.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs(_config.VideoCodec, _config.EncoderDevice));
        sb.Append($"{inFlags}-i \"{inputUrl}\" -filter_complex \"{filterStr}\"");

        // Bitrates per output: 3000k for 720, 1500k for 480 and 750k for 360. Outputs are appended
        // in the same order as their labels.
        if (outEn1)
        {
            AppendOutput(sb, "[out1]", _config.OutputStreamLink720, _config.VideoCodec, acodec, standardArgs, "3000k");
        }

        if (outEn2)
        {
            AppendOutput(sb, "[out2]", _config.OutputStreamLink480, _config.VideoCodec, acodec, standardArgs, "1500k");
        }

        if (outEn3)
        {
            AppendOutput(sb, "[out3]", _config.OutputStreamLink360, _config.VideoCodec, acodec, standardArgs, "750k");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Only the RTSP types add a transport option. The trailing space is needed because the result
    /// is placed directly before "-i".
    /// </summary>
    private string BuildInputFlags()
    {
        return _config.InputStreamType switch
        {
            "RTSP over UDP" => "-rtsp_transport udp ",
            "RTSP over TCP" => "-rtsp_transport tcp ",
            _ => "",
        };
    }

    private string BuildInputUrl() =>
        StreamUrlBuilder.BuildStreamInput(
            _config.InputStreamLink,
            _config.InputStreamType,
            _config.InputInterfaceAddress,
            _config.StreamLatency);

    /// <summary>
    /// Adds output options to a link based on OutputStreamType; a blank link is returned unchanged.
    /// </summary>
    private string BuildOutputUrl(string link)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return link;
        }

        if (_config.OutputStreamType is "SRT caller" or "SRT listener")
        {
            string mode = _config.OutputStreamType == "SRT caller" ? "caller" : "listener";
            var parts = new System.Collections.Generic.List<string> { "mode=" + mode };
            if (_config.StreamLatency > 0)
            {
                parts.Add("latency=" + StreamUrlBuilder.FfmpegSrtLatencyUs(_config.StreamLatency));
            }

            if (!string.IsNullOrWhiteSpace(_config.OutputInterfaceAddress))
            {
                parts.Add("localaddr=" + _config.OutputInterfaceAddress);
            }

            // If the link already has a query, the new options are joined with '&' instead of
            // starting a second '?'.
            char sep = link.Contains('?') ? '&' : '?';
            return link + sep + string.Join("&", parts);
        }

        // Plain UDP output gets only the local interface; every other type returns the link
        // unchanged.
        if (_config.OutputStreamType == "mpegts udp" && !string.IsNullOrWhiteSpace(_config.OutputInterfaceAddress))
        {
            return StreamUrlBuilder.AppendQuery(link, ["localaddr=" + _config.OutputInterfaceAddress]);
        }

        return link;
    }

    /// <summary>
    /// The chosen output type overrides the format detected from the link. Icecast means an
    /// audio-only ADTS stream.
    /// </summary>
    private string GetOutputFormatFlag(string fallback)
    {
        return _config.OutputStreamType switch
        {
            "RTMP" => "-f flv",
            "SRT caller" or "SRT listener" => "-f mpegts",
            "Icecast" => "-content_type audio/aac -f adts",
            _ => fallback,
        };
    }

    /// <summary>
    /// An ADTS output drops video and sends the first audio stream at a fixed 128k. Any other
    /// output maps its filter label plus the first audio stream, if one exists (the "?"), and
    /// encodes at CBR with the given bitrate, device options and GOP settings.
    /// </summary>
    private void AppendOutput(StringBuilder sb, string mapLabel, string link, string videoCodec, string acodec, string standardArgs, string bitrate)
    {
        string fmt = OutputFormatHelper.DetectFormat(link);
        string outFlag = GetOutputFormatFlag(fmt);
        string outUrl = BuildOutputUrl(link);
        
        if (outFlag.Contains("-f adts"))
        {
            sb.Append($" -vn -map 0:a:0 -b:a 128k {acodec} {outFlag} \"{outUrl}\"");
        }
        else
        {
            // no_duration_filesize stops the FLV muxer from going back to patch duration and size
            // fields, which a live RTMP stream cannot do.
            string flvFlags = outFlag.Contains("-f flv") ? " -flvflags no_duration_filesize" : "";
            // Worked out the same way as in GenerateArguments, so the video arguments match
            // whether the frames were uploaded to the device.
            bool hwUpload = HardwareVideoPipeline.HardwareUploadFilter(videoCodec, _config.EncoderDevice).Length > 0;
            string outVideoArgs = VideoCodecCatalog.BuildVideoArgs(videoCodec, VideoCodecCatalog.RateMode.Cbr, bitrate, 0, true, hwUpload);
            string outputDeviceArgs = HardwareVideoPipeline.BuildPerOutputDeviceArgs(videoCodec, _config.EncoderDevice);
            string outputDeviceSuffix = outputDeviceArgs.Length > 0 ? " " + outputDeviceArgs : "";
            sb.Append($" -map {mapLabel} -map 0:a:0? {outVideoArgs}{outputDeviceSuffix} {standardArgs} {acodec} {outFlag}{flvFlags} \"{outUrl}\"");
        }
    }

    /// <summary>
    /// Uses the same format and URL rules as AppendOutput. Video is copied and audio is coded with
    /// acodec; the ADTS branch sets no audio bitrate.
    /// </summary>
    private void AppendCopyOutput(StringBuilder sb, string link, string acodec)
    {
        string fmt = OutputFormatHelper.DetectFormat(link);
        string outFlag = GetOutputFormatFlag(fmt);
        string outUrl = BuildOutputUrl(link);
        
        if (outFlag.Contains("-f adts"))
        {
            sb.Append($" -vn -map 0:a:0 {acodec} {outFlag} \"{outUrl}\"");
        }
        else
        {
            string flvFlags = outFlag.Contains("-f flv") ? " -flvflags no_duration_filesize" : "";
            sb.Append($" -map 0:v:0 -map 0:a:0? -c:v copy {acodec} {outFlag}{flvFlags} \"{outUrl}\"");
        }
    }

    public override System.Text.Json.JsonElement Serialize()
    {
        // camelCase names here round-trip through the constructor's case-insensitive
        // deserialisation.
        return System.Text.Json.JsonSerializer.SerializeToElement(_config, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
    }
}
