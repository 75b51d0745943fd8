/*
 * Runs FFmpeg to pull an RTSP camera feed, optionally mixes in an external audio source and an
 * image overlay, and pushes the result to a single output link. The constructor fills the config
 * in layers. Deserialized JSON comes first, legacy v2 field names fill blanks, the model's extra
 * config fills blanks or overrides certain fields, and the app's FFmpeg path is the last default.
 * GenerateArguments turns that config into one command line, taking the camera URL from
 * BuildCameraRtspUrl. Serialize writes the same config back in camelCase.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.BuiltIn.WebcamTranscoder;

public sealed class WebcamTranscoderModule : ModuleBase
{
    /// <summary>
    /// The single config instance. The constructor helpers fill it in, and GenerateArguments and
    /// Serialize then only read it.
    /// </summary>
    private readonly WebcamTranscoderModel _config;
    private readonly IAppService? _appService;

    public WebcamTranscoderModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = services.GetService<IAppService>();
        // Property names match case-insensitively, so the camelCase JSON that Serialize writes
        // loads back. A null deserialization result becomes a default model.
        _config = data.HasValue
            ? JsonSerializer.Deserialize<WebcamTranscoderModel>(data.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new();
        // Legacy fallback runs before ApplyExtraConfig, so for fields that are filled only when
        // empty, legacy values win over model config.
        if (data.HasValue) ApplyLegacyV2DataFallback(data.Value);
        ApplyExtraConfig();

        // Set defaults from app configuration if not provided
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService!.FfmpegPath;
    }

    /// <summary>
    /// Fills only fields still empty after deserialization, so current-format values always take
    /// precedence over legacy names. Several legacy names are passed for fields that were renamed
    /// or split.
    /// </summary>
    private void ApplyLegacyV2DataFallback(JsonElement data)
    {
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";

        if (string.IsNullOrEmpty(_config.CameraRtspLink))
            _config.CameraRtspLink = LegacyV2DataFallback.TryGetString(data, "cameraAddress", "cameraRtspLink") ?? "";

        if (string.IsNullOrEmpty(_config.CameraUsername))
            _config.CameraUsername = LegacyV2DataFallback.TryGetString(data, "cameraLogin", "cameraUsername") ?? "";

        if (string.IsNullOrEmpty(_config.CameraPassword))
            _config.CameraPassword = LegacyV2DataFallback.TryGetString(data, "cameraPassword") ?? "";

        // CameraType counts as unset while it equals "Generic", so only then can a legacy value
        // replace it.
        if (_config.CameraType == "Generic")
        {
            var legacyCameraType = LegacyV2DataFallback.TryGetString(data, "cameraType");
            if (!string.IsNullOrEmpty(legacyCameraType))
                _config.CameraType = legacyCameraType;
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink))
            _config.OutputStreamLink = LegacyV2DataFallback.TryGetString(data, "outputStreamLink720p", "outputStreamLink480p", "outputStreamLink360p") ?? "";

        if (string.IsNullOrEmpty(_config.OverlayImagePath))
            _config.OverlayImagePath = LegacyV2DataFallback.TryGetString(data, "overlayPath", "overlayImagePath") ?? "";

        if (string.IsNullOrEmpty(_config.ExternalAudioSource))
            _config.ExternalAudioSource = LegacyV2DataFallback.TryGetString(data, "externalAudioStreamLink", "externalAudioFile", "externalAudioSource") ?? "";
    }

    /// <summary>
    /// Paths, links and custom args are filled only when blank. Camera type, credentials, channel,
    /// overlay position, codecs and encoder device are overridden by any non-empty config value.
    /// Resolution is replaced only while it still equals "1280x720".
    /// </summary>
    private void ApplyExtraConfig()
    {
        var m = Model;
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = m.GetConfig("ProcessingAppPath");
        if (string.IsNullOrEmpty(_config.CameraRtspLink))
            _config.CameraRtspLink = m.GetConfig("CameraRtspLink");
        if (string.IsNullOrEmpty(_config.OutputStreamLink))
            _config.OutputStreamLink = m.GetConfig("OutputStreamLink");
        if (_config.Resolution == "1280x720")
        {
            var extra = m.GetConfig("Resolution");
            if (!string.IsNullOrEmpty(extra)) _config.Resolution = extra;
        }
        if (string.IsNullOrEmpty(_config.OverlayImagePath))
            _config.OverlayImagePath = m.GetConfig("OverlayImagePath");
        if (string.IsNullOrEmpty(_config.ExternalAudioSource))
            _config.ExternalAudioSource = m.GetConfig("ExternalAudioSource");

        var configValue = m.GetConfig("CameraType");
        if (!string.IsNullOrEmpty(configValue)) _config.CameraType = configValue;
        configValue = m.GetConfig("CameraUsername");
        if (!string.IsNullOrEmpty(configValue)) _config.CameraUsername = configValue;
        configValue = m.GetConfig("CameraPassword");
        if (!string.IsNullOrEmpty(configValue)) _config.CameraPassword = configValue;
        configValue = m.GetConfig("CameraChannel");
        // The channel is set only when TryInt accepts the value with bounds 1 and 9999, and it is
        // stored as an invariant-culture string.
        if (ConfigurationValueParser.TryInt(configValue, 1, 9999, out var channelNumber))
            _config.CameraChannel = channelNumber.ToString(CultureInfo.InvariantCulture);
        configValue = m.GetConfig("OverlayPosition");
        if (!string.IsNullOrEmpty(configValue)) _config.OverlayPosition = configValue;
        configValue = m.GetConfig("VideoCodec");
        if (!string.IsNullOrEmpty(configValue)) _config.VideoCodec = configValue;
        configValue = m.GetConfig("EncoderDevice");
        if (!string.IsNullOrEmpty(configValue)) _config.EncoderDevice = configValue.Trim();
        configValue = m.GetConfig("AudioCodec");
        if (!string.IsNullOrEmpty(configValue)) _config.AudioCodec = configValue;
        if (string.IsNullOrEmpty(_config.CustomArgs))
            _config.CustomArgs = m.GetConfig("CustomArgs");
    }

    protected override string GetExecutablePath()
        => _config.ProcessingAppPath;

    protected override string GenerateArguments()
    {
        // If custom args are provided, use them directly
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
        {
            // Custom args are returned verbatim and bypass every other setting, including the
            // output link.
            return _config.CustomArgs;
        }

        var hasExternalAudio = !string.IsNullOrWhiteSpace(_config.ExternalAudioSource);
        // The overlay needs its file to exist when arguments are generated; a missing file
        // silently drops the overlay.
        var hasOverlay = !string.IsNullOrWhiteSpace(_config.OverlayImagePath) && File.Exists(_config.OverlayImagePath);
        var isStaticOverlay = hasOverlay && IsStaticImage(_config.OverlayImagePath!);

        var videoCopy = VideoCodecCatalog.IsCopy(_config.VideoCodec);
        if (videoCopy && hasOverlay)
        {
            // Stream copy cannot pass through a filter graph, so an overlay forces re-encoding.
            videoCopy = false;
            _logger?.Warning(Model.Name, "Video copy is incompatible with overlay; using H.264 encoding.");
        }

        // Copy survives only without an overlay. A forced-off copy or a "no video" codec becomes
        // "H264 Fast", so the output always has a video stream to encode.
        var outputVideoCodec = videoCopy ? "copy"
            : VideoCodecCatalog.IsCopy(_config.VideoCodec) || VideoCodecCatalog.IsNoVideo(_config.VideoCodec)
                ? "H264 Fast"
                : _config.VideoCodec;

        // Build camera RTSP URL with auth if needed
        var cameraUrl = BuildCameraRtspUrl();

        // Build FFmpeg command
        var args = new StringBuilder();
        // Global device options must precede the first -i. The next append starts with no
        // separator, so any non-empty result here must carry its own trailing space.
        args.Append(HardwareVideoPipeline.BuildGlobalDeviceArgs(outputVideoCodec, _config.EncoderDevice));

        // Input: Camera RTSP over TCP with a connection timeout
        args.Append($"-rtsp_transport tcp -timeout 5000000 -i \"{cameraUrl}\"");

        // Input: External audio source (if provided)
        if (hasExternalAudio)
        {
            // External audio becomes input 1, shifting the overlay's input index.
            args.Append($" -i \"{_config.ExternalAudioSource}\"");
        }

        // Input: Overlay image (if provided)
        if (hasOverlay)
        {
            // -loop 1 makes a single image an endless stream, so the overlay stays up for the
            // whole camera feed instead of ending after one frame.
            if (isStaticOverlay)
            {
                // For static images, loop the input and set framerate
                args.Append($" -loop 1 -framerate 25 -i \"{_config.OverlayImagePath}\"");
            }
            else
            {
                // Non-image overlays such as video files are read as ordinary inputs without
                // looping.
                args.Append($" -i \"{_config.OverlayImagePath}\"");
            }
        }

        // Build overlay filter
        if (hasOverlay)
        {
            // The camera is always input 0; the overlay follows external audio if present. With
            // audio the overlay is input 2, otherwise 1.
            int overlayInputIndex = hasExternalAudio ? 2 : 1;
            // In FFmpeg's overlay filter, W and H are the main frame size and w and h the overlay
            // size, so "x=W-w" pins the overlay to the right edge.
            string overlayPosition = _config.OverlayPosition switch
            {
                "top-right" => "x=W-w:y=0",
                "bottom-left" => "x=0:y=H-h",
                "bottom-right" => "x=W-w:y=H-h",
                "center" => "x=(W-w)/2:y=(H-h)/2",
                _ => "x=0:y=0" // top-left default
            };

            var uploadFilter = HardwareVideoPipeline.HardwareUploadFilter(outputVideoCodec, _config.EncoderDevice);
            var overlayFilter = $"overlay={overlayPosition}";
            // Scaling and overlay compositing happen first, and any hardware upload step is
            // chained after them.
            overlayFilter = HardwareVideoPipeline.AppendFilter(overlayFilter, uploadFilter);
            // "1280x720" becomes "scale=1280:720". The overlay is drawn on the scaled frame, so
            // its position uses output dimensions.
            args.Append($" -filter_complex \"[0:v]scale={_config.Resolution.Replace('x', ':')}[scaled];[scaled][{overlayInputIndex}:v]{overlayFilter}[vout]\"");
            // Only the filter output is mapped, not the camera's raw video.
            args.Append(" -map [vout]");
        }
        else
        {
            args.Append(" -map 0:v:0");

            // Copy mode adds no -vf, because filters cannot apply to a copied stream.
            if (!videoCopy)
            {
                var uploadFilter = HardwareVideoPipeline.HardwareUploadFilter(outputVideoCodec, _config.EncoderDevice);
                var scaleVf = HardwareVideoPipeline.AppendFilter(
                    $"scale={_config.Resolution.Replace('x', ':')}",
                    uploadFilter);
                args.Append($" -vf \"{scaleVf}\"");
            }
        }

        // Audio mapping
        if (hasExternalAudio)
        {
            // The trailing "?" makes the audio mapping optional, so a source without audio does
            // not abort FFmpeg.
            args.Append(" -map 1:a:0?");
        }
        else
        {
            args.Append(" -map 0:a:0?");
        }

        // Video encoding parameters
        const string webcamBitrate = "2500k";
        // The upload filter is recomputed only so that whether it is non-empty can be passed as
        // the last argument of BuildVideoArgs.
        var uploadForRates = HardwareVideoPipeline.HardwareUploadFilter(outputVideoCodec, _config.EncoderDevice);
        // Webcam output uses a fixed CBR mode and 2500k bitrate regardless of any profile or
        // config setting.
        var videoRateArgs = VideoCodecCatalog.BuildVideoArgs(
            outputVideoCodec,
            VideoCodecCatalog.RateMode.Cbr,
            webcamBitrate,
            0,
            true,
            uploadForRates.Length > 0);
        args.Append($" {videoRateArgs}");
        var webcamDeviceArgs = HardwareVideoPipeline.BuildPerOutputDeviceArgs(outputVideoCodec, _config.EncoderDevice);
        // Appended only when non-empty, to avoid a stray separator.
        if (webcamDeviceArgs.Length > 0)
            args.Append(' ').Append(webcamDeviceArgs);

        // Audio encoding
        args.Append($" -c:a {_config.AudioCodec}");
        // AAC gets a fixed 128k bitrate and 44100 Hz sample rate; other codecs keep FFmpeg's
        // defaults.
        if (_config.AudioCodec.Equals("aac", StringComparison.OrdinalIgnoreCase))
        {
            args.Append(" -b:a 128k -ar 44100");
        }

        // Shortest: end when shortest stream ends (handles external audio gracefully)
        if (hasExternalAudio)
        {
            args.Append(" -shortest"); // End output when shortest stream ends
        }

        // Output format based on URL
        var outputFormat = OutputFormatHelper.DetectFormat(_config.OutputStreamLink);

        // For FLV output, add no_duration_filesize
        var flvFlags = outputFormat.Contains("-f flv") ? " -flvflags no_duration_filesize" : "";
        // The output link must be the last argument, as FFmpeg's output target. The FLV flag is
        // added only when the detected format selects flv.
        args.Append($" {outputFormat}{flvFlags} \"{_config.OutputStreamLink}\"");

        return args.ToString();
    }

    /// <summary>
    /// The extension is lowercased, so ".PNG" matches. ".gif" is not listed, so GIFs are treated as
    /// non-looping inputs.
    /// </summary>
    private static bool IsStaticImage(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".bmp" or ".tif" or ".jpeg" or ".tiff" or ".webp";
    }

    private string BuildCameraRtspUrl()
    {
        var link = _config.CameraRtspLink ?? "";

        // If already a full RTSP URL, check if auth needs to be injected
        if (link.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
        {
            // Insert auth credentials if provided and not already in URL
            if (!string.IsNullOrEmpty(_config.CameraUsername) &&
                !link.Contains('@'))
            {
                var protocolEnd = link.IndexOf("://", StringComparison.Ordinal) + 3;
                var credentials = System.Uri.EscapeDataString(_config.CameraUsername);
                if (!string.IsNullOrEmpty(_config.CameraPassword))
                    credentials += ":" + System.Uri.EscapeDataString(_config.CameraPassword);
                return link[..protocolEnd] + credentials + "@" + link[protocolEnd..];
            }
            return link;
        }

        // Build URL from parts
        var cameraIp = string.IsNullOrEmpty(link) ? "127.0.0.1" : link;
        var auth = "";
        if (!string.IsNullOrEmpty(_config.CameraUsername))
        {
            auth = System.Uri.EscapeDataString(_config.CameraUsername);
            if (!string.IsNullOrEmpty(_config.CameraPassword))
                auth += ":" + System.Uri.EscapeDataString(_config.CameraPassword);
            auth += "@";
        }

        // Use camera-specific path format
        var channel = string.IsNullOrEmpty(_config.CameraChannel) ? "1" : _config.CameraChannel;
        // Hikvision appends "01" to the channel, so channel 2 gives "/Streaming/Channels/201".
        // Axis ignores the channel, and any other type gives only the host.
        var path = _config.CameraType switch
        {
            "Dahua" => $"rtsp://{auth}{cameraIp}/cam/realmonitor?channel={channel}&subtype=0",
            "Hikvision" => $"rtsp://{auth}{cameraIp}/Streaming/Channels/{channel}01",
            "Axis" => $"rtsp://{auth}{cameraIp}/axis-media/media.amp",
            _ => $"rtsp://{auth}{cameraIp}"
        };

        return path;
    }

    /// <summary>
    /// Writes camelCase names, which the constructor's case-insensitive read accepts.
    /// </summary>
    public override JsonElement Serialize()
        => JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
}
