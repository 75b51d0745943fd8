/*
 * Builds an ffmpeg argument line that reads one RTSP camera, can overlay an image and add an
 * external audio input, and encodes to a single output whose format is taken from its link. The
 * constructor reads saved JSON through TextCodec, merges module config values under the legacy
 * field names, and then falls back to the application's ffmpeg path. GenerateArguments builds the
 * camera URL with its login and channel, picks one of four video argument shapes depending on the
 * overlay and hardware upload, and adds fixed GOP and bitrate values. Serialize writes the
 * settings back as camelCase JSON.
 */
using LantaNix.Core.Abstractions.Diagnostics;
using LantaNix.Core.Abstractions.Media;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.BuiltIn.WebcamTranscoder;

/// <summary>
/// Renders an RTSP webcam transcoder command.
/// </summary>
public sealed class WebcamTranscoderModule : ModuleBase
{
    private readonly WebcamTranscoderModel _config;

    public WebcamTranscoderModule(LantaNix.Modules.Sdk.ModuleModel model, System.Text.Json.JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        // Missing data, or a null result from deserialisation, leaves every field at its default.
        _config = data.HasValue ? TextCodec.Deserialize<WebcamTranscoderModel>(data.Value.GetRawText()) ?? new WebcamTranscoderModel() : new WebcamTranscoderModel();
        ApplyExtraConfig();
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            // GetRequiredService throws if no IAppService is registered, but it is only called
            // when no processing path was found anywhere else.
            _config.ProcessingAppPath = services.GetRequiredService<IAppService>().FfmpegPath;
        }
    }
    
    /// <summary>
    /// Path, output link, overlay, external audio and custom args are filled only when empty.
    /// Camera type is replaced only while it is still "Generic". All other keys overwrite the value
    /// whenever the config value is not empty, so the Ip key replaces a saved CameraRtspLink.
    /// </summary>
    private void ApplyExtraConfig()
    {
        var m = Model;
        if (string.IsNullOrEmpty(_config.ProcessingAppPath)) _config.ProcessingAppPath = m.GetConfig<string>(LegacyDataFieldNames.App, "");
        if (_config.CameraType == "Generic")
        {
            var val = m.GetConfig<string>(LegacyDataFieldNames.CameraType, "");
            if (!string.IsNullOrEmpty(val)) _config.CameraType = val;
        }

        var ip = m.GetConfig<string>(LegacyDataFieldNames.Ip, "");
        if (!string.IsNullOrEmpty(ip)) _config.CameraRtspLink = ip;
        
        var user = m.GetConfig<string>(LegacyDataFieldNames.Username, "");
        if (!string.IsNullOrEmpty(user)) _config.CameraUsername = user;
        
        var pass = m.GetConfig<string>(LegacyDataFieldNames.Password, "");
        if (!string.IsNullOrEmpty(pass)) _config.CameraPassword = pass;
        
        var ch = m.GetConfig<string>(LegacyDataFieldNames.Channel, "");
        if (!string.IsNullOrEmpty(ch)) _config.CameraChannel = ch;
        
        if (string.IsNullOrEmpty(_config.OutputStreamLink)) _config.OutputStreamLink = m.GetConfig<string>(LegacyDataFieldNames.OutputStreamLink, "");
        if (string.IsNullOrEmpty(_config.OverlayImagePath)) _config.OverlayImagePath = m.GetConfig<string>(LegacyDataFieldNames.OverlayImagePath, "");
        if (string.IsNullOrEmpty(_config.ExternalAudioSource)) _config.ExternalAudioSource = m.GetConfig<string>(LegacyDataFieldNames.ExternalAudioSource, "");
        
        var vCodec = m.GetConfig<string>(LegacyDataFieldNames.VideoCodec, "");
        if (!string.IsNullOrEmpty(vCodec)) _config.VideoCodec = vCodec;

        var encDev = m.GetConfig<string>(LegacyDataFieldNames.EncoderDevice, "");
        // Trimmed so that stray spaces do not reach the hardware device arguments.
        if (!string.IsNullOrEmpty(encDev)) _config.EncoderDevice = encDev.Trim();

        var aCodec = m.GetConfig<string>(LegacyDataFieldNames.AudioCodec, "");
        if (!string.IsNullOrEmpty(aCodec)) _config.AudioCodec = aCodec;
        
        var res = m.GetConfig<string>(LegacyDataFieldNames.Resolution, "");
        if (!string.IsNullOrEmpty(res)) _config.Resolution = res;
        
        var pos = m.GetConfig<string>(LegacyDataFieldNames.OverlayPosition, "");
        if (!string.IsNullOrEmpty(pos)) _config.OverlayPosition = pos;
        
        if (string.IsNullOrEmpty(_config.CustomArgs)) _config.CustomArgs = m.GetConfig<string>(LegacyDataFieldNames.CustomArgs, "");
    }
    
    protected override string GetExecutablePath() => _config.ProcessingAppPath;

    /// <summary>
    /// Resolves the login, adds a channel query suffix that depends on camera type and channel, and
    /// builds the RTSP source with the password encoded for a query.
    /// </summary>
    private static string BuildRtspUrl(WebcamTranscoderModel config)
    {
        var (user, pwd) = RtspUrlBuilder.ResolveBasicAuth(config.CameraUsername, config.CameraPassword);
        string? extraQuery = RtspUrlBuilder.HikvisionChannelQuery(offsetHikvisionTrackId: true, config.CameraType, config.CameraChannel);
        return RtspUrlBuilder.BuildRtspSource(
            config.CameraRtspLink,
            user,
            pwd,
            queryEncodedPassword: true,
            extraQuerySuffix: extraQuery);
    }
    
    protected override string GenerateArguments()
    {
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
        {
            return _config.CustomArgs;
        }
        
        // Unlike the HD module, this is the bare lowercased name, for example "AAC" gives "aac",
        // because the "-c:a" prefix is written where it is used.
        string acodec = _config.AudioCodec.ToLowerInvariant() == "aac" ? "aac" : _config.AudioCodec.ToLowerInvariant();
        // The GOP is fixed at 25 frames whatever the input standard.
        const int g = 25;
        const int keyintMin = 25;
        string standartArgs = "-g " + g + " -keyint_min " + keyintMin;
        int bv = 1000;
        int resoutx = 1280;
        int resouty = 720;
        
        // Every codec name except the four listed also gets a buffer size, so standartArgs becomes
        // "-g 25 -keyint_min 25 -bufsize 1000k".
        if (_config.VideoCodec != "av1" && _config.VideoCodec != "h265-hevc" && _config.VideoCodec != "HEVC H265" && _config.VideoCodec != "CopyV")
        {
            standartArgs += " -bufsize " + bv + "k";
        }

        string url = BuildRtspUrl(_config);
        // The external audio is a second input read at its native rate (-re); the trailing space
        // separates it from the video arguments.
        string hasExtAudio = string.IsNullOrWhiteSpace(_config.ExternalAudioSource) ? "" : "-re -i \"" + _config.ExternalAudioSource + "\" ";
        string overlayPathTrim = string.IsNullOrWhiteSpace(_config.OverlayImagePath) ? "" : _config.OverlayImagePath.Trim();
        int textVertOffset = 350;

        // The bottom positions leave 350 pixels below the image, for example "10:H-h-350"; any
        // position not listed falls back to bottom-right.
        string overlayPos = _config.OverlayPosition switch
        {
            "top-left" => "10:10",
            "top-right" => "W-w-10:10",
            "bottom-left" => "10:H-h-" + textVertOffset,
            "bottom-right" => "W-w-10:H-h-" + textVertOffset,
            _ => "W-w-10:H-h-" + textVertOffset
        };

        string hwFilter = HardwareVideoPipeline.HardwareUploadFilter(_config.VideoCodec, _config.EncoderDevice);

        // Without an overlay, only codec and bitrate arguments are set, with the upload filter as
        // a simple -filter:v when hardware is used. With an overlay, a filter graph scales input 0
        // to 1280x720, loads the image with the movie source and places it at overlayPos. In
        // hardware mode the result also passes through the upload filter, and "[0:a]acopy" passes
        // the camera audio through.
        string videoArgs = overlayPathTrim.Length == 0
            ? hwFilter.Length == 0
                ? "-c:v " + _config.VideoCodec + " -c:a " + acodec + " -b:a 128k -b:v " + bv + "k"
                : "-filter:v \"" + hwFilter + "\" -c:v " + _config.VideoCodec + " -c:a " + acodec + " -b:a 128k -b:v " + bv + "k"
            : hwFilter.Length == 0
                ? "-filter_complex \"[0:v]scale=" + resoutx + ":" + resouty + "[outv];movie=" + overlayPathTrim + "[overleft];[outv][overleft]overlay=" + overlayPos + ";[0:a]acopy\" -c:v " + _config.VideoCodec + " -c:a " + acodec + " -b:a 128k -b:v " + bv + "k"
                : "-filter_complex \"[0:v]scale=" + resoutx + ":" + resouty + "[outv];movie=" + overlayPathTrim + "[overleft];[outv][overleft]overlay=" + overlayPos + "[overlaid];[overlaid]" + hwFilter + ";[0:a]acopy\" -c:v " + _config.VideoCodec + " -c:a " + acodec + " -b:a 128k -b:v " + bv + "k";

        // The muxer name comes from the output link, and the link itself is used as the output
        // without any added query.
        var format = OutputFormatHelper.Detect(_config.OutputStreamLink);
        string fmtFlag = "-f " + format.FormatName;
        string outUrl = _config.OutputStreamLink;

        // Example, no overlay, no external audio, software "libx264": -i "<rtsp>" -c:v libx264
        // -c:a aac -b:a 128k -b:v 1000k -g 25 -keyint_min 25 -bufsize 1000k -c:a aac -f <format>
        // "<output>".
        return
            $"-i \"{url}\" {hasExtAudio}{videoArgs} {standartArgs} -c:a {acodec} {fmtFlag} \"{outUrl}\"";
    }

    public override System.Text.Json.JsonElement Serialize()
    {
        // Uses TextCodec's camelCase options so that the constructor's TextCodec.Deserialize can
        // read the result back.
        return System.Text.Json.JsonSerializer.SerializeToElement(_config, LantaNix.Core.Abstractions.Diagnostics.TextCodec.CamelCase);
    }
}
