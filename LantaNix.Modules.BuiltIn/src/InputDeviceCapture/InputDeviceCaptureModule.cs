/*
 * Builds an FFmpeg command line that captures from a video device, an audio device or both,
 * encodes the result and sends it out as MPEG-TS. The constructor fills one
 * InputDeviceCaptureModel in layers: the supplied JSON first, then legacy keys from that JSON,
 * then the module's key/value config, then the app's FFmpeg path. Each later layer mostly fills
 * only fields still empty or at their default. GenerateArguments chooses the input format by
 * operating system, then adds stream maps, a video filter chain, encoder options from
 * VideoCodecCatalog and HardwareVideoPipeline, and the output address. Serialize writes the model
 * back as camelCase JSON.
 */
using System.Text.Json;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.InputDeviceCapture;

/// <summary>
/// Settings for one capture module; the defaults "Auto", "Disable", 5000, 10000 and false also act
/// as the "not set" markers that the constructor's fallbacks test, so changing a default here means
/// changing those comparisons too.
/// </summary>
public sealed class InputDeviceCaptureModel
{
    public string ProcessingAppPath { get; set; } = "";
    public string VideoDevice { get; set; } = ""; // Windows FFmpeg dshow: moniker / DevicePath.
    public string AudioDevice { get; set; } = ""; // Windows FFmpeg dshow: moniker / DevicePath.
    public string Fps { get; set; } = "Auto";
    public string PixelFormat { get; set; } = "Auto";
    public string Resolution { get; set; } = "Auto";
    public string Aspect { get; set; } = "Auto";
    public bool InterlaceInput { get; set; }
    /// <summary>
    /// Uses "Disable" as its off value, unlike the "Auto" defaults; the recognised values are the
    /// ones matched in GenerateArguments.
    /// </summary>
    public string Deinterlacing { get; set; } = "Disable";
    public string FrameSize { get; set; } = "Auto";
    public int ZmqPort { get; set; } = 5000;
    /// <summary>
    /// Emitted as -rtbufsize in kilobytes, e.g. 10000 gives "-rtbufsize 10000k"; zero drops the
    /// option.
    /// </summary>
    public long InputBuffer { get; set; } = 10000;
    public string PixelFormatTranscoding { get; set; } = "Auto";
    /// <summary>
    /// Catalogue name read by VideoCodecCatalog and HardwareVideoPipeline; it decides the encoder
    /// backend and any hardware device arguments.
    /// </summary>
    public string VideoCodec { get; set; } = "H264 Ultrafast";
    public string EncoderDevice { get; set; } = "";
    /// <summary>
    /// Must be a positive number ending in k or M when arguments are built, otherwise 4000k is
    /// used.
    /// </summary>
    public string VideoBitrate { get; set; } = "4000k";
    /// <summary>
    /// Either "Auto" or an integer string giving the audio stream index used in -map.
    /// </summary>
    public string AudioTrack { get; set; } = "Auto";
    public string StreamOutputLink { get; set; } = "";
}

public sealed class InputDeviceCaptureModule : ModuleBase
{
    private readonly InputDeviceCaptureModel _config;
    private readonly IAppService _appService;
    /// <summary>
    /// Resolved with "as", so it is null when no IDeviceEnumerator is registered, and automatic
    /// device picking is then skipped.
    /// </summary>
    private readonly IDeviceEnumerator? _deviceEnumerator;

    /// <summary>
    /// JSON names are matched ignoring case, so the camelCase output of Serialize loads back; a
    /// JSON null yields a default model. The call order sets precedence: JSON values, then legacy
    /// JSON keys, then module config, then the FFmpeg path.
    /// </summary>
    public InputDeviceCaptureModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;
        _deviceEnumerator = services.GetService(typeof(IDeviceEnumerator)) as IDeviceEnumerator;
        _config = data.HasValue
            ? JsonSerializer.Deserialize<InputDeviceCaptureModel>(data.Value.GetRawText(),
                  new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new();
        // Legacy keys are looked up only when JSON data was supplied.
        if (data.HasValue)
            ApplyLegacyV2DataFallback(data.Value);
        ApplyExtraConfig();

        // Last fallback for the executable: if neither JSON nor config named one, the app's FFmpeg
        // path is used.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;

        // These re-read keys that ApplyExtraConfig already checked, and only fill fields that are
        // still empty.
        SyncFromExtraConfig("VideoDevice");
        SyncFromExtraConfig("AudioDevice");
        SyncFromExtraConfig("StreamOutput", "StreamOutputLink");
    }

    /// <summary>
    /// Copies older key names such as "app" or "videoDevice" from the raw JSON into fields still
    /// empty or at their default. A field whose JSON value happens to equal the default, such as
    /// Fps given as "Auto", counts as unset and may be replaced. A missing or empty legacy string
    /// leaves the field as it was.
    /// </summary>
    private void ApplyLegacyV2DataFallback(JsonElement data)
    {
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";
        if (string.IsNullOrEmpty(_config.VideoDevice))
            _config.VideoDevice = LegacyV2DataFallback.TryGetString(data, "videoDevice") ?? "";
        if (string.IsNullOrEmpty(_config.AudioDevice))
            _config.AudioDevice = LegacyV2DataFallback.TryGetString(data, "audioDevice") ?? "";
        if (_config.Fps == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "fps");
            if (!string.IsNullOrEmpty(v))
                _config.Fps = v;
        }

        if (_config.PixelFormat == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "pixelFormat");
            if (!string.IsNullOrEmpty(v))
                _config.PixelFormat = v;
        }

        if (_config.Resolution == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "resolution");
            if (!string.IsNullOrEmpty(v))
                _config.Resolution = v;
        }

        if (_config.Aspect == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "aspect");
            if (!string.IsNullOrEmpty(v))
                _config.Aspect = v;
        }

        if (_config.Deinterlacing == "Disable")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "deinterlacing");
            if (!string.IsNullOrEmpty(v))
                _config.Deinterlacing = v;
        }

        if (_config.FrameSize == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "frameSize");
            if (!string.IsNullOrEmpty(v))
                _config.FrameSize = v;
        }

        if (_config.PixelFormatTranscoding == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "pixelFormatTranscoding");
            if (!string.IsNullOrEmpty(v))
                _config.PixelFormatTranscoding = v;
        }

        if (_config.AudioTrack == "Auto")
        {
            var v = LegacyV2DataFallback.TryGetString(data, "audioTrack");
            if (!string.IsNullOrEmpty(v))
                _config.AudioTrack = v;
        }

        // A stored 5000 looks the same as no value, so a legacy zmqPort of 6000 replaces it.
        if (_config.ZmqPort == 5000)
        {
            var v = LegacyV2DataFallback.TryGetInt(data, "zmqPort");
            if (v is not null)
                _config.ZmqPort = v.Value;
        }

        if (_config.InputBuffer == 10000)
        {
            var v = LegacyV2DataFallback.TryGetLong(data, "inputBuffer");
            if (v is not null)
                _config.InputBuffer = v.Value;
        }

        // False counts as unset, so a legacy true turns interlacing on, while a legacy false
        // changes nothing.
        if (!_config.InterlaceInput)
        {
            var v = LegacyV2DataFallback.TryGetBool(data, "interlaceInput");
            if (v is not null)
                _config.InterlaceInput = v.Value;
        }

        if (string.IsNullOrEmpty(_config.StreamOutputLink))
            _config.StreamOutputLink = LegacyV2DataFallback.TryGetString(data, "streamOutputLink") ?? "";
    }

    /// <summary>
    /// Writes a config value into a model field only when the value is non-empty and the field is
    /// still empty. fieldOverride lets the config key differ from the field name; e.g. key
    /// "StreamOutput" fills StreamOutputLink. An unknown field name matches no case and changes
    /// nothing.
    /// </summary>
    private void SyncFromExtraConfig(string key, string? fieldOverride = null)
    {
        var v = Model.GetConfig(key, "");
        if (string.IsNullOrEmpty(v))
            return;
        var field = fieldOverride ?? key;
        switch (field)
        {
            case "VideoDevice":
                if (string.IsNullOrEmpty(_config.VideoDevice))
                    _config.VideoDevice = v;
                break;
            case "AudioDevice":
                if (string.IsNullOrEmpty(_config.AudioDevice))
                    _config.AudioDevice = v;
                break;
            // The when guard makes a filled StreamOutputLink match no case, which has the same
            // effect as the if checks in the other cases.
            case "StreamOutputLink" when string.IsNullOrEmpty(_config.StreamOutputLink):
                _config.StreamOutputLink = v;
                break;
        }
    }

    /// <summary>
    /// Fills unset fields from the module's key/value config. VideoCodec, EncoderDevice and
    /// VideoBitrate do not follow the unset rule: any non-empty config value overwrites them, so
    /// for those three the config wins over JSON.
    /// </summary>
    private void ApplyExtraConfig()
    {
        var extra = Model;
        // May stay empty here; the constructor falls back to the FFmpeg path afterwards.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = extra.GetConfig("ProcessingAppPath", "");
        if (string.IsNullOrEmpty(_config.VideoDevice))
            _config.VideoDevice = extra.GetConfig("VideoDevice", "");
        if (string.IsNullOrEmpty(_config.AudioDevice))
            _config.AudioDevice = extra.GetConfig("AudioDevice", "");
        if (_config.Resolution == "Auto")
        {
            var ov = extra.GetConfig("Resolution", "");
            if (!string.IsNullOrEmpty(ov))
                _config.Resolution = ov;
        }

        if (_config.Fps == "Auto")
        {
            var v = extra.GetConfig("Fps", "");
            if (!string.IsNullOrEmpty(v))
                _config.Fps = v;
        }

        if (_config.PixelFormat == "Auto")
        {
            var v = extra.GetConfig("PixelFormat", "");
            if (!string.IsNullOrEmpty(v))
                _config.PixelFormat = v;
        }

        if (_config.Aspect == "Auto")
        {
            var v = extra.GetConfig("Aspect", "");
            if (!string.IsNullOrEmpty(v))
                _config.Aspect = v;
        }

        if (_config.Deinterlacing == "Disable")
        {
            var v = extra.GetConfig("Deinterlacing", "");
            if (!string.IsNullOrEmpty(v))
                _config.Deinterlacing = v;
        }

        if (_config.FrameSize == "Auto")
        {
            var v = extra.GetConfig("FrameSize", "");
            if (!string.IsNullOrEmpty(v))
                _config.FrameSize = v;
        }

        if (_config.PixelFormatTranscoding == "Auto")
        {
            var v = extra.GetConfig("PixelFormatTranscoding", "");
            if (!string.IsNullOrEmpty(v))
                _config.PixelFormatTranscoding = v;
        }

        if (_config.AudioTrack == "Auto")
        {
            var v = extra.GetConfig("AudioTrack", "");
            // "Auto" in any letter case stays "Auto"; an integer accepted by TryInt in the range 0
            // to int.MaxValue is stored in invariant form; any other text, e.g. "abc", leaves
            // AudioTrack at "Auto".
            if (v.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                _config.AudioTrack = "Auto";
            else if (ConfigurationValueParser.TryInt(v, 0, int.MaxValue, out var audioTrack))
                _config.AudioTrack = audioTrack.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var codec = extra.GetConfig("VideoCodec", "");
        if (!string.IsNullOrEmpty(codec))
            _config.VideoCodec = codec;
        var enc = extra.GetConfig("EncoderDevice", "");
        // Trimmed, so " 1 " is stored as "1".
        if (!string.IsNullOrEmpty(enc))
            _config.EncoderDevice = enc.Trim();
        var bitrate = extra.GetConfig("VideoBitrate", "");
        // Passed through BitrateOrDefault with "4000k" as the fallback value.
        if (!string.IsNullOrEmpty(bitrate))
            _config.VideoBitrate = ConfigurationValueParser.BitrateOrDefault(bitrate, "4000k");
        // Applied only while InputBuffer is still 10000, and TryLong is given a minimum of 1.
        if (_config.InputBuffer == 10000 && ConfigurationValueParser.TryLong(extra.GetConfig("InputBuffer", ""), 1L, long.MaxValue, out var inputBuffer))
            _config.InputBuffer = inputBuffer;
        if (!_config.InterlaceInput)
        {
            var interlaceText = extra.GetConfig("InterlaceInput", "");
            // bool.TryParse accepts "true" or "false" in any letter case; other text is ignored.
            if (!string.IsNullOrEmpty(interlaceText) && bool.TryParse(interlaceText, out var interlaceInput))
                _config.InterlaceInput = interlaceInput;
        }

        // Applied only while the port is still 5000, with the port bounded by TryInt's 1 and 65535
        // arguments.
        if (_config.ZmqPort == 5000 && ConfigurationValueParser.TryInt(extra.GetConfig("ZmqPort", ""), 1, 65535, out var zmqPort))
            _config.ZmqPort = zmqPort;
        // When both keys are set, "StreamOutput" wins over "StreamOutputLink".
        if (string.IsNullOrEmpty(_config.StreamOutputLink))
        {
            _config.StreamOutputLink = extra.GetConfig("StreamOutput", "");
            if (string.IsNullOrEmpty(_config.StreamOutputLink))
                _config.StreamOutputLink = extra.GetConfig("StreamOutputLink", "");
        }
    }

    protected override string GetExecutablePath()
    {
        return _config.ProcessingAppPath;
    }

    /// <summary>
    /// Joins all options with spaces. Input options (-rtbufsize, -pixel_format, -framerate,
    /// -video_size) come first because FFmpeg applies options placed before an -i to that input.
    /// Returns an empty string when no device is set or the OS is not Windows, Linux or macOS. On
    /// Windows the call can also write auto-picked devices into Model's config.
    /// </summary>
    protected override string GenerateArguments()
    {
        var parts = new List<string>();

        if (_config.InputBuffer != 0)
            parts.Add($"-rtbufsize {_config.InputBuffer}k");
        if (_config.PixelFormat != "Auto" && !string.IsNullOrEmpty(_config.PixelFormat))
            parts.Add("-pixel_format " + _config.PixelFormat);
        if (_config.Fps != "Auto" && !string.IsNullOrEmpty(_config.Fps))
            parts.Add("-framerate " + _config.Fps);
        if (_config.Resolution != "Auto" && !string.IsNullOrEmpty(_config.Resolution))
            parts.Add("-video_size " + _config.Resolution);

        var combinedVideoAudioInput = false;
        bool hasVideoDev, hasAudioDev;
        string codec, pixCodec, deinterlace;
        List<string> vfParts;
        bool useYadif;
        string normalizedFrameSize, hwUpload, vfPath, normalizedBr;
        string hwGlobal;
        string hwOutputDevice;
        // Devices resolve in this order: model field, module config, then the first device the
        // enumerator reports. A picked device is saved with SetConfig so later runs reuse it. Any
        // exception during enumeration is caught, and the branch goes on with whatever is already
        // set.
        if (OperatingSystem.IsWindows())
        {
            if (string.IsNullOrEmpty(_config.VideoDevice))
                _config.VideoDevice = Model.GetConfig("VideoDevice", "");
            if (string.IsNullOrEmpty(_config.AudioDevice))
                _config.AudioDevice = Model.GetConfig("AudioDevice", "");
            if (string.IsNullOrEmpty(_config.VideoDevice) || string.IsNullOrEmpty(_config.AudioDevice))
                try
                {
                    {
                        if (_deviceEnumerator != null)
                        {
                            if (string.IsNullOrEmpty(_config.VideoDevice))
                            {
                                var videoDevices = _deviceEnumerator.GetVideoDevices();
                                if (videoDevices.Count > 0)
                                {
                                    _config.VideoDevice = videoDevices[0].DevicePath;
                                    Model.SetConfig("VideoDevice", _config.VideoDevice);
                                }
                            }

                            if (string.IsNullOrEmpty(_config.AudioDevice))
                            {
                                var audioDevices = _deviceEnumerator.GetAudioDevices();
                                if (audioDevices.Count > 0)
                                {
                                    _config.AudioDevice = audioDevices[0].DevicePath;
                                    Model.SetConfig("AudioDevice", _config.AudioDevice);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

            hasVideoDev = !string.IsNullOrEmpty(_config.VideoDevice);
            hasAudioDev = !string.IsNullOrEmpty(_config.AudioDevice);
            var videoEsc = EscapeDshowDevice(_config.VideoDevice);
            var audioEsc = EscapeDshowDevice(_config.AudioDevice);
            // With both devices, dshow opens them as one input, so both streams come from input 0
            // and combinedVideoAudioInput stays false.
            if (hasVideoDev && hasAudioDev)
                parts.Add($"-f dshow -i video=\"{videoEsc}\":audio=\"{audioEsc}\"");
            else if (hasVideoDev)
                parts.Add($"-f dshow -i video=\"{videoEsc}\"");
            else if (hasAudioDev)
                parts.Add($"-f dshow -i audio=\"{audioEsc}\"");
            else
            {
                _logger?.Warning(Model.Name, "No video or audio device selected. Open module settings and pick at least one dshow device.");
                // An empty string means no command can be built.
                return "";
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            hasVideoDev = !string.IsNullOrEmpty(_config.VideoDevice);
            hasAudioDev = !string.IsNullOrEmpty(_config.AudioDevice);
            var bothDevices = hasVideoDev && hasAudioDev;
            if (hasVideoDev)
            {
                if (bothDevices)
                    parts.Add("-thread_queue_size 1024");
                // EscapeDshowDevice only backslash-escapes double quotes, so it serves for v4l2
                // paths as well.
                parts.Add($"-f v4l2 -i \"{EscapeDshowDevice(_config.VideoDevice)}\"");
            }

            if (hasAudioDev)
            {
                if (bothDevices)
                    parts.Add("-thread_queue_size 1024");
                parts.Add(BuildLinuxAudioInput(_config.AudioDevice));
            }

            if (!hasVideoDev && !hasAudioDev)
            {
                _logger?.Warning(Model.Name, "No video or audio device selected. Open module settings and pick at least one v4l2 / ALSA device.");
                return "";
            }

            combinedVideoAudioInput = bothDevices;
        }
        else if (OperatingSystem.IsMacOS())
        {
            var videoEsc = !string.IsNullOrEmpty(_config.VideoDevice) ? _config.VideoDevice : "none";
            var audioEsc = !string.IsNullOrEmpty(_config.AudioDevice) ? _config.AudioDevice : "none";
            if (videoEsc == "none" && audioEsc == "none")
            {
                _logger?.Warning(Model.Name, "No video or audio device selected. Open module settings and pick at least one AVFoundation device.");
                return "";
            }

            parts.Add($"-f avfoundation -i \"{EscapeDshowDevice(videoEsc)}:{EscapeDshowDevice(audioEsc)}\"");
            hasVideoDev = videoEsc != "none";
            hasAudioDev = audioEsc != "none";
        }
        else
        {
            // Other platforms get no command.
            return "";
        }

        // Maps follow how the inputs were opened. Linux with two inputs takes video from input 0
        // and audio from input 1, while Windows or macOS with both devices take both from input 0.
        // A numeric AudioTrack picks the audio stream, e.g. "2" gives -map 1:a:2 on Linux; "Auto"
        // or unparsable text uses 0.
        if (combinedVideoAudioInput)
        {
            parts.Add("-map 0:v:0");
            var audioIndexInMux = 0;
            if (_config.AudioTrack != "Auto" && int.TryParse(_config.AudioTrack, out var ti))
                audioIndexInMux = ti;
            parts.Add($"-map 1:a:{audioIndexInMux}");
        }
        else if (hasVideoDev && hasAudioDev)
        {
            parts.Add("-map 0:v:0");
            var demuxAudioStream = 0;
            if (_config.AudioTrack != "Auto" && int.TryParse(_config.AudioTrack, out var ti))
                demuxAudioStream = ti;
            parts.Add($"-map 0:a:{demuxAudioStream}");
        }
        else if (hasVideoDev)
        {
            parts.Add("-map 0:v:0");
        }
        else if (hasAudioDev)
        {
            // Single-device cases ignore AudioTrack and take the first stream.
            parts.Add("-map 0:a:0");
        }

        // Copy and no-video choices are replaced by "H264 Ultrafast", so captured video always
        // gets a real encoder.
        codec = VideoCodecCatalog.IsCopy(_config.VideoCodec) || VideoCodecCatalog.IsNoVideo(_config.VideoCodec)
            ? "H264 Ultrafast"
            : _config.VideoCodec;
        // Anything other than yuv422p or nv12 (trimmed, any case), including "Auto", becomes
        // yuv420p.
        pixCodec = NormalizeOutputPixelFormat(_config.PixelFormatTranscoding);
        if (hasVideoDev)
        {
            // Hardware device setup goes at the very front, ahead of -rtbufsize and the input
            // options.
            hwGlobal = HardwareVideoPipeline.BuildGlobalDeviceArgs(codec, _config.EncoderDevice).Trim();
            if (hwGlobal.Length > 0)
                parts.Insert(0, hwGlobal);
        }
        if (_config.Aspect != "Auto" && !string.IsNullOrEmpty(_config.Aspect))
            parts.Add("-aspect " + _config.Aspect);
        vfParts = new List<string>();
        // Added before any deinterlace filter, so frames are marked top-field-first before
        // deinterlacing.
        if (_config.InterlaceInput)
            vfParts.Add("setfield=tff");
        deinterlace = _config.Deinterlacing;
        // Taken from the raw setting before the switch below; the CUDA choice maps to an empty
        // filter there and is built separately further down.
        useYadif = deinterlace is "yadif_cuda" or "Yadif CUDA";
        if (_config.Deinterlacing != "Disable" && !string.IsNullOrEmpty(_config.Deinterlacing))
        {
            // "25/30p" gives bwdif in send_frame mode and "50/60p" in send_field mode; unknown
            // names add no filter.
            deinterlace = _config.Deinterlacing switch
            {
                "25/30p" => "bwdif=mode=send_frame:parity=auto:deint=all",
                "50/60p" => "bwdif=mode=send_field:parity=auto:deint=all",
                "yadif" or "Yadif" => "yadif",
                "yadif_cuda" or "Yadif CUDA" => "",
                "w3fdif" or "W3FDIF" => "w3fdif",
                _ => ""
            };
            if (deinterlace.Length > 0)
                vfParts.Add(deinterlace);
        }

        // Example: "1280x720" stays "1280x720", while "Auto", "720" or "0x720" give "", meaning no
        // scaling.
        normalizedFrameSize = NormalizeFrameSize(_config.FrameSize);
        // Frames are converted to nv12 and uploaded to the CUDA device, which defaults to "0" when
        // EncoderDevice normalises to empty. They are deinterlaced and optionally scaled there,
        // e.g. 1280x720 gives scale_cuda=w=1280:h=720. Unless the encoder backend is NVENC, the
        // frames are downloaded again and converted to pixCodec.
        if (useYadif)
        {
            var cudaDev = HardwareVideoPipeline.NormalizeDevice("H264 NVENC", _config.EncoderDevice);
            if (cudaDev.Length == 0)
                cudaDev = "0";
            vfParts.Add("format=nv12");
            vfParts.Add("hwupload_cuda=device=" + cudaDev);
            vfParts.Add("yadif_cuda");
            if (normalizedFrameSize.Length > 0)
                vfParts.Add("scale_cuda=w=" + normalizedFrameSize.Replace('x', ':').Replace(":", ":h="));
            if (VideoCodecCatalog.BackendOf(codec) != VideoCodecCatalog.EncoderBackend.Nvenc)
            {
                vfParts.Add("hwdownload");
                vfParts.Add("format=" + pixCodec);
            }
        }
        else if (normalizedFrameSize.Length > 0)
        {
            // Software scaling uses w:h, e.g. 1280x720 gives scale=1280:720.
            vfParts.Add("scale=" + normalizedFrameSize.Replace('x', ':'));
        }

        // The hardware upload filters are comma-separated and go last, after deinterlacing and
        // scaling.
        hwUpload = HardwareVideoPipeline.HardwareUploadFilter(codec, _config.EncoderDevice);
        if (hwUpload.Length > 0)
            vfParts.AddRange(hwUpload.Split(','));
        // -vf is only emitted when there is a video input; filters collected for an audio-only run
        // are dropped.
        if (hasVideoDev && vfParts.Count > 0)
        {
            vfPath = string.Join(',', vfParts);
            parts.Add("-vf \"" + vfPath + "\"");
        }

        if (hasVideoDev)
        {
            normalizedBr = NormalizeBitrate(_config.VideoBitrate);
            // Video is encoded at constant bitrate. The last argument is true when the filter
            // chain ends with an upload filter or yadif_cuda feeds an NVENC encoder.
            var videoArgs = VideoCodecCatalog.BuildVideoArgs(
                codec, VideoCodecCatalog.RateMode.Cbr, normalizedBr, 0,
                true,
                hwUpload.Length > 0
                || (useYadif && VideoCodecCatalog.BackendOf(codec) == VideoCodecCatalog.EncoderBackend.Nvenc));
            // Only software encoders get an explicit -pix_fmt, and only when it differs from
            // yuv420p.
            if (VideoCodecCatalog.BackendOf(codec) == VideoCodecCatalog.EncoderBackend.Software
                && pixCodec != "yuv420p")
                videoArgs += " -pix_fmt " + pixCodec;
            hwOutputDevice = HardwareVideoPipeline.BuildPerOutputDeviceArgs(codec, _config.EncoderDevice);
            if (hwOutputDevice.Length > 0)
                videoArgs += " " + hwOutputDevice;
            parts.Add(videoArgs);
        }

        // Audio is always encoded as AAC at 128k.
        if (hasAudioDev)
            parts.Add("-c:a aac -b:a 128k");
        var zmqOutput = !string.IsNullOrEmpty(_config.StreamOutputLink)
            ? _config.StreamOutputLink
            : $"tcp://127.0.0.1:{_config.ZmqPort}";
        parts.Add($"-f mpegts \"{EscapeDshowDevice(zmqOutput)}\"");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Backslash-escapes double quotes so a name fits inside a quoted argument; null or empty input
    /// is returned unchanged.
    /// </summary>
    private static string EscapeDshowDevice(string name)
    {
        return string.IsNullOrEmpty(name)
            ? name
            : name.Replace("\"", "\\\"");
    }

    /// <summary>
    /// A "pulse:" prefix (any case) selects PulseAudio and is stripped, e.g. "pulse:default" gives
    /// -f pulse -i "default". An "alsa:" prefix is stripped, and any other name goes to ALSA as it
    /// is.
    /// </summary>
    internal static string BuildLinuxAudioInput(string device)
    {
        if (device.StartsWith("pulse:", StringComparison.OrdinalIgnoreCase))
            return "-f pulse -i \"" + EscapeDshowDevice(device["pulse:".Length..]) + "\"";
        if (device.StartsWith("alsa:", StringComparison.OrdinalIgnoreCase))
            device = device["alsa:".Length..];
        return "-f alsa -i \"" + EscapeDshowDevice(device) + "\"";
    }

    /// <summary>
    /// Splits at the first 'x' or 'X' and needs positive integers on both sides, e.g. "1920X1080"
    /// gives "1920x1080". Null, "Auto" or malformed text give "", which callers read as no scaling.
    /// </summary>
    internal static string NormalizeFrameSize(string? value)
    {
        var t = (value ?? "").Trim();
        if (t.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return "";
        var x = t.IndexOf('x', StringComparison.OrdinalIgnoreCase);
        if (x <= 0 || !int.TryParse(t[..x], out var w) || w <= 0
            || !int.TryParse(t[(x + 1)..], out var h) || h <= 0)
            return "";
        return $"{w}x{h}";
    }

    internal static string NormalizeOutputPixelFormat(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "yuv422p" => "yuv422p",
            "nv12" => "nv12",
            _ => "yuv420p"
        };
    }

    /// <summary>
    /// Keeps the trimmed value only if it ends in lowercase k or uppercase M and the rest parses as
    /// a positive invariant-culture number, e.g. "2500k" or "1.5M". Values such as "2500", "4000K"
    /// or "0k" become "4000k".
    /// </summary>
    internal static string NormalizeBitrate(string? value)
    {
        var t = (value ?? "").Trim();
        if (t.Length > 1 && (t.EndsWith('k') || t.EndsWith('M'))
            && double.TryParse(t[..^1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0)
            return t;
        return "4000k";
    }

    /// <summary>
    /// Writes every model field, including values filled from config, legacy keys or auto-picked
    /// devices, so they load back as JSON values next time.
    /// </summary>
    public override JsonElement Serialize()
    {
        // Written camelCase; the constructor reads the names back ignoring case.
        return JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }
}
