/*
 * Builds the FFmpeg argument string for an audio-only radio relay with one input and up to three
 * outputs at 128k, 64k and 32k. The constructor fills settings in layers: deserialized saved data
 * first, then older saved keys for fields still empty, then per-module options, then the app's
 * FFmpeg path. GenerateArguments returns custom arguments verbatim when they are set. Otherwise it
 * builds the input part through StreamUrlBuilder and calls AppendOutput for each enabled output.
 * AppendOutput detects the format, picks the container, rewrites the URL, coerces the codec and
 * appends one output group. Serialize writes the merged settings back as camel-cased JSON.
 */
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.BuiltIn.WebRadio;

/// <summary>
/// Renders an audio-only FFmpeg web radio transcoder command.
/// </summary>
public sealed class WebRadioModule : ModuleBase
{
    /// <summary>
    /// Settings merged from saved data, older fields, per-module options and the app default path.
    /// </summary>
    private readonly WebRadioModel _config;

    /// <summary>
    /// Read only in the constructor, for the FFmpeg path used when every other source leaves the
    /// path empty.
    /// </summary>
    private readonly IAppService _appService;

    /// <summary>
    /// A null data value skips deserialization and the older-key pass, so only options and the app
    /// path can fill the defaults.
    /// </summary>
    public WebRadioModule(LantaNix.Modules.Sdk.ModuleModel model, System.Text.Json.JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = services.GetService<IAppService>()!;
        // Case-insensitive matching lets the camel-cased JSON written by Serialize load back into
        // the model; a JSON null literal deserializes to null and falls back to defaults.
        _config = data.HasValue ? JsonSerializer.Deserialize<WebRadioModel>(data.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new WebRadioModel() : new WebRadioModel();
        
        if (data.HasValue)
        {
            // Runs after deserialization, so older keys only fill fields that the saved model left
            // empty.
            ApplyLegacyV2DataFallback(data.Value);
        }
        
        // For link and path fields, options only fill what is still empty; stream types,
        // interfaces, codec and enable flags are overwritten when the option is set.
        ApplyExtraConfig();
        // Checked last, so saved data, older keys and the ProcessingAppPath option all take
        // precedence over the app-wide FFmpeg path.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = _appService.FfmpegPath;
        }
    }

    /// <summary>
    /// A missing older key yields an empty string through the null fallback, so a field that stays
    /// empty here can still be filled by options later.
    /// </summary>
    private void ApplyLegacyV2DataFallback(JsonElement data)
    {
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";
        }
        
        if (string.IsNullOrEmpty(_config.InputStreamLink))
        {
            _config.InputStreamLink = LegacyV2DataFallback.TryGetString(data, "inputStreamLink") ?? "";
        }
        
        // The input type is tested against "Auto" rather than empty, and an older value replaces
        // it only when that value is non-empty.
        if (_config.InputStreamType == "Auto")
        {
            var iType = LegacyV2DataFallback.TryGetString(data, "inputStreamType");
            if (!string.IsNullOrEmpty(iType))
            {
                _config.InputStreamType = iType;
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
        
        if (string.IsNullOrEmpty(_config.OutputStreamLink128))
        {
            // Older data may use either the "k"-suffixed key or the plain one.
            _config.OutputStreamLink128 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink128k", "outputStreamLink128") ?? "";
        }
        
        if (string.IsNullOrEmpty(_config.OutputStreamLink64))
        {
            _config.OutputStreamLink64 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink64k", "outputStreamLink64") ?? "";
        }
        
        if (string.IsNullOrEmpty(_config.OutputStreamLink32))
        {
            _config.OutputStreamLink32 = LegacyV2DataFallback.TryGetString(data, "outputStreamLink32k", "outputStreamLink32") ?? "";
        }
    }
    
    private void ApplyExtraConfig()
    {
        var m = Model;
        if (string.IsNullOrEmpty(_config.ProcessingAppPath)) _config.ProcessingAppPath = m.GetConfig<string>("ProcessingAppPath", "");
        if (string.IsNullOrEmpty(_config.InputStreamLink)) _config.InputStreamLink = m.GetConfig<string>("InputStreamLink", "");
        if (string.IsNullOrEmpty(_config.OutputStreamLink128))
        {
            _config.OutputStreamLink128 = m.GetConfig<string>("OutputStreamLink128", "");
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink64))
        {
            _config.OutputStreamLink64 = m.GetConfig<string>("OutputStreamLink64", "");
        }

        if (string.IsNullOrEmpty(_config.OutputStreamLink32))
        {
            _config.OutputStreamLink32 = m.GetConfig<string>("OutputStreamLink32", "");
        }
        
        // A non-empty option overrides the stream type even when saved data already set one.
        var inType = m.GetConfig<string>("InputStreamType", "");
        if (!string.IsNullOrEmpty(inType)) _config.InputStreamType = inType;
        
        var inIface = m.GetConfig<string>("InputInterfaceAddress", "");
        if (!string.IsNullOrEmpty(inIface)) _config.InputInterfaceAddress = inIface;
        
        string latencyText = m.GetConfig<string>("StreamLatency", "");
        // The option is accepted only when it is a finite number from 0 to 3600000; for example,
        // "abc" or "-5" leaves the current latency unchanged.
        if (ConfigurationValueParser.TryFiniteDouble(latencyText, 0, 3600000, out double latency))
            _config.StreamLatency = latency;
        
        var outType = m.GetConfig<string>("OutputStreamType", "");
        if (!string.IsNullOrEmpty(outType)) _config.OutputStreamType = outType;
        
        var outIface = m.GetConfig<string>("OutputInterfaceAddress", "");
        if (!string.IsNullOrEmpty(outIface)) _config.OutputInterfaceAddress = outIface;
        
        var aCodec = m.GetConfig<string>("AudioCodec", "");
        if (!string.IsNullOrEmpty(aCodec)) _config.AudioCodec = aCodec;
        
        var en128 = m.GetConfig<string>("EnableStreamLink128", "");
        // Enable flags change only when the option parses as a boolean.
        if (!string.IsNullOrEmpty(en128) && bool.TryParse(en128, out bool bool128)) _config.EnableStreamLink128 = bool128;

        var en64 = m.GetConfig<string>("EnableStreamLink64", "");
        if (!string.IsNullOrEmpty(en64) && bool.TryParse(en64, out bool bool64)) _config.EnableStreamLink64 = bool64;

        var en32 = m.GetConfig<string>("EnableStreamLink32", "");
        if (!string.IsNullOrEmpty(en32) && bool.TryParse(en32, out bool bool32)) _config.EnableStreamLink32 = bool32;

        // Custom arguments follow the link rule: the option is used only when saved and older data
        // gave none.
        if (string.IsNullOrEmpty(_config.CustomArgs)) _config.CustomArgs = m.GetConfig<string>("CustomArgs", "");
    }
    
    protected override string GetExecutablePath() => _config.ProcessingAppPath;
    
    protected override string GenerateArguments()
    {
        // Hard override if custom args provided
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
        {
            return _config.CustomArgs;
        }

        // Lowercasing lets the exact-match codec tests in GetOutputFormatFlag and
        // CoerceCodecForFormat accept "AAC" as "aac".
        string acodec = _config.AudioCodec.ToLowerInvariant();
        string inFlags = BuildInputFlags();
        string inputUrl = BuildInputUrl();
        
        var sb = new System.Text.StringBuilder();
        // Each output group appended below starts with its own leading space, so the groups join
        // onto this input part.
        sb.Append($"{inFlags}-i \"{inputUrl}\"");

        // An enabled output with a blank link is skipped inside AppendOutput, so enable alone adds
        // nothing.
        if (_config.EnableStreamLink128)
        {
            // Outputs are always emitted in the order 128k, 64k, 32k, and each is placed after the
            // single shared input.
            AppendOutput(sb, _config.OutputStreamLink128, acodec, "128k");
        }

        if (_config.EnableStreamLink64)
        {
            AppendOutput(sb, _config.OutputStreamLink64, acodec, "64k");
        }

        if (_config.EnableStreamLink32)
        {
            AppendOutput(sb, _config.OutputStreamLink32, acodec, "32k");
        }

        return sb.ToString();
    }

    private string BuildInputFlags() =>
        StreamUrlBuilder.BuildInputFlags(_config.InputStreamType);

    private string BuildInputUrl() =>
        StreamUrlBuilder.BuildStreamInput(
            _config.InputStreamLink,
            _config.InputStreamType,
            _config.InputInterfaceAddress,
            _config.StreamLatency);

    /// <summary>
    /// Blank links come back unchanged. The Icecast rewrite and the SRT query are never both
    /// applied, because an SRT output type yields "-f mpegts", which leaves isIcecast false.
    /// </summary>
    private string BuildOutputUrl(string link, bool isIcecast)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return link;
        }

        if (isIcecast)
        {
            if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                // Icecast outputs use the icecast scheme; the https prefix is also rewritten, and
                // TLS is requested separately.
                link = "icecast://" + link["http://".Length..];
            }
            else if (link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                link = "icecast://" + link["https://".Length..];
            }
        }

        if (_config.OutputStreamType is "SRT caller" or "SRT listener")
        {
            string mode = _config.OutputStreamType == "SRT caller" ? "caller" : "listener";
            var parts = new System.Collections.Generic.List<string> { "mode=" + mode };
            // A latency of zero omits the parameter; a positive value is converted by
            // FfmpegSrtLatencyUs before it is appended.
            if (_config.StreamLatency > 0)
            {
                parts.Add("latency=" + StreamUrlBuilder.FfmpegSrtLatencyUs(_config.StreamLatency));
            }

            if (!string.IsNullOrWhiteSpace(_config.OutputInterfaceAddress))
            {
                parts.Add("localaddr=" + _config.OutputInterfaceAddress);
            }

            // The separator depends on whether the link already has a query, so existing
            // parameters are kept and the new ones are joined with "&".
            char sep = link.Contains('?') ? '&' : '?';
            return link + sep + string.Join("&", parts);
        }

        return link;
    }

    /// <summary>
    /// SRT always uses MPEG-TS; Icecast or an ADTS-detected link picks the container from the audio
    /// codec, and unknown codecs fall back to ADTS.
    /// </summary>
    private string GetOutputFormatFlag(string fallback, string acodec)
    {
        // The SRT type is checked before Icecast and before the detected format, so SRT outputs
        // always get MPEG-TS whatever the link looks like.
        if (_config.OutputStreamType is "SRT caller" or "SRT listener")
        {
            return "-f mpegts";
        }

        // A detected format containing "adts" is re-mapped by codec even when the type is not
        // Icecast; for example, a libopus codec then gets the ogg container.
        if (_config.OutputStreamType == "Icecast" || fallback.Contains("adts"))
        {
            return acodec switch
            {
                "aac" or "libfdk_aac" => "-content_type audio/aac -f adts",
                "libmp3lame" or "mp3" => "-content_type audio/mpeg -f mp3",
                "libopus" or "opus" => "-content_type audio/ogg -f ogg",
                _ => "-content_type audio/aac -f adts"
            };
        }

        // Any other detected format is returned unchanged, which can include containers that
        // CoerceCodecForFormat then checks.
        return fallback;
    }

    /// <summary>
    /// Keeps codec and container consistent: ADTS needs AAC, MP3 needs an MP3 encoder; other
    /// formats keep the requested codec.
    /// </summary>
    private static string CoerceCodecForFormat(string acodec, string fmt)
    {
        // For example, "flac" under Icecast falls to the default ADTS branch and is replaced by
        // "aac" here.
        if (fmt.Contains("-f adts") && acodec != "aac" && acodec != "libfdk_aac")
        {
            return "aac";
        }

        // GetOutputFormatFlag only produces "-f mp3" for the MP3 codecs, so this branch applies
        // when the detected format itself carries "-f mp3".
        if (fmt.Contains("-f mp3") && acodec != "libmp3lame" && acodec != "mp3")
        {
            return "libmp3lame";
        }

        return acodec;
    }

    /// <summary>
    /// Does nothing for a blank link; otherwise appends exactly one output group with no separator
    /// of its own beyond its leading space.
    /// </summary>
    private void AppendOutput(System.Text.StringBuilder sb, string link, string acodec, string bitrate)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return;
        }

        // The format is detected from the original link, before any scheme rewrite.
        string fmt = OutputFormatHelper.DetectFormat(link);
        string outFlag = GetOutputFormatFlag(fmt, acodec);
        // Any of the three audio containers is treated as Icecast, which drives the scheme rewrite
        // and TLS flag.
        bool isIcecast = outFlag.Contains("-f adts") || outFlag.Contains("-f mp3") || outFlag.Contains("-f ogg");
        string outUrl = BuildOutputUrl(link, isIcecast);

        string codec = CoerceCodecForFormat(acodec, outFlag);
        // TLS is decided from the original link, because outUrl has already lost its https scheme
        // to the icecast rewrite.
        string tls = isIcecast && link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? " -tls 1" : "";
        // Copy mode takes no bitrate, so the argument is omitted.
        string bitrateArg = codec.Equals("copy", StringComparison.OrdinalIgnoreCase) ? "" : (" -b:a " + bitrate);
        sb.Append($" -vn -map 0:a:0 -c:a {codec}{bitrateArg}{tls} {outFlag} \"{outUrl}\"");
    }

    public override System.Text.Json.JsonElement Serialize()
    {
        // Camel-cased names still load through the case-insensitive deserialization in the
        // constructor, so saved settings round-trip.
        return System.Text.Json.JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }
}
