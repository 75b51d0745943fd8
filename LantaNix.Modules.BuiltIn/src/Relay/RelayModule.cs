using System.Text;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Relay;

/// <summary>One fan-out destination inside a Relay node.</summary>
public sealed class RelayOutput
{
    /// <summary>Destination URL.</summary>
    public string Url { get; set; } = "";

    /// <summary>Whether this destination is muxed into the relay.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Muxer format: auto (derive from the URL), flv, mpegts, hls.</summary>
    public string Format { get; set; } = "auto";
}

/// <summary>Configuration for a Relay node: one ingest stream re-muxed to N destinations without decode.</summary>
public sealed class RelayModel
{
    public string ProcessingAppPath { get; set; } = "";

    /// <summary>Input stream URL.</summary>
    public string InputStreamLink { get; set; } = "";

    /// <summary>Input transport/protocol (udp/tcp/rtp/rtsp/http/rtmp/...) or Auto to derive from the URL scheme.</summary>
    public string InputStreamType { get; set; } = "Auto";

    /// <summary>Override network interface (e.g. udp multicast group/source address).</summary>
    public string InputInterfaceAddress { get; set; } = "";

    /// <summary>Demuxer probe/analyze reads in milliseconds; raise for thin ingests.</summary>
    public double StreamLatency { get; set; } = 1000;

    /// <summary>copy = pure remux; aac = re-encode audio only (still no video decode).</summary>
    public string AudioMode { get; set; } = "copy";

    public string AudioBitrate { get; set; } = "128k";

    /// <summary>JSON array of <see cref="RelayOutput"/>, edited by the visual destination list.</summary>
    public string OutputsJson { get; set; } = "[]";

    /// <summary>Raw FFmpeg arguments — bypasses graph assembly when non-empty.</summary>
    public string CustomArgs { get; set; } = "";
}

/// <summary>
/// Re-muxes one input stream to several destinations without decode — every output gets
/// the codecs the source arrived with (<c>-c copy</c>), which is how one encoded program
/// fans out without paying the per-destination encode cost. Multiple destinations use
/// FFmpeg's tee muxer, where a failed destination costs its own branch but never the
/// rest.
/// </summary>
public sealed class RelayModule : ModuleBase
{
    private readonly RelayModel _config;
    private readonly IAppService _appService;

    public RelayModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;
        _config = data is JsonElement json
            ? JsonSerializer.Deserialize<RelayModel>(json.GetRawText(), OutputsJsonOptions) ?? new RelayModel()
            : new RelayModel();

        ApplyExtraConfig();

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;
    }

    private void ApplyExtraConfig()
    {
        var m = Model;
        // Unlike in ScreenCapture, path, link and custom arguments are taken from the model only
        // when the JSON left them empty.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = m.GetConfig("ProcessingAppPath", "");

        if (string.IsNullOrEmpty(_config.InputStreamLink))
            _config.InputStreamLink = m.GetConfig("InputStreamLink", "");
        var v = m.GetConfig("InputStreamType", "");
        if (!string.IsNullOrEmpty(v)) _config.InputStreamType = v;
        v = m.GetConfig("InputInterfaceAddress", "");
        if (!string.IsNullOrEmpty(v)) _config.InputInterfaceAddress = v;
        v = m.GetConfig("StreamLatency", "");
        // Latency outside 0 to 3,600,000 ms, or a non-finite one, is ignored and the prior value
        // stays.
        if (ConfigurationValueParser.TryFiniteDouble(v, 0, 3_600_000, out var latency))
            _config.StreamLatency = latency;
        v = m.GetConfig("AudioMode", "");
        if (!string.IsNullOrEmpty(v)) _config.AudioMode = v;
        v = m.GetConfig("AudioBitrate", "");
        if (!string.IsNullOrEmpty(v)) _config.AudioBitrate = ConfigurationValueParser.BitrateOrDefault(v, "128k");
        // The model key is named Outputs, not OutputsJson, and it replaces the whole destination
        // list.
        v = m.GetConfig("Outputs", "");
        if (!string.IsNullOrEmpty(v)) _config.OutputsJson = v;
        if (string.IsNullOrEmpty(_config.CustomArgs))
            _config.CustomArgs = m.GetConfig("CustomArgs", "");
    }

    protected override string GetExecutablePath() => _config.ProcessingAppPath;

    internal static List<RelayOutput> ParseOutputs(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        // Malformed JSON yields an empty list; with no outputs GenerateArguments then returns an
        // empty command.
        try { return JsonSerializer.Deserialize<List<RelayOutput>>(json, OutputsJsonOptions) ?? []; }
        catch { return []; }
    }

    private static readonly JsonSerializerOptions OutputsJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    protected override string GenerateArguments()
    {
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs;

        var enabled = ParseOutputs(_config.OutputsJson)
            .Where(o => o.Enabled && !string.IsNullOrWhiteSpace(o.Url))
            .ToList();
        // Destinations that RelayPlatforms reports as unfinished are dropped with a warning and
        // not sent to FFmpeg.
        var outputs = enabled.Where(o => !RelayPlatforms.IsUnfinished(o.Url)).ToList();
        foreach (var skipped in enabled.Except(outputs))
            _logger?.Warning(Model.Name, "Output skipped — stream key not filled in: " + skipped.Url);

        var inputUrl = BuildInputUrl();
        // Returns an empty command when there is no input or no usable destination, after skipped
        // outputs have been logged.
        if (string.IsNullOrWhiteSpace(inputUrl) || outputs.Count == 0) return "";

        var inputFlags = BuildInputFlags();
        var sb = new StringBuilder();
        // If any tee branch is FLV, audio is encoded to AAC once before the split, whatever
        // AudioMode says.
        var multi = outputs.Count > 1 && outputs.Any(o => ResolveTeeFormat(o) == "flv");
        if (multi && !string.Equals(_config.AudioMode, "aac", StringComparison.OrdinalIgnoreCase))
            _logger?.Warning(Model.Name, "FLV in a multi-output relay requires AAC audio; encoding audio once before the tee split.");
        // map 0 carries every input stream; the audio override comes after -c copy so it replaces
        // copy for audio only.
        sb.Append($"{inputFlags}-i \"{inputUrl}\" -map 0 -c copy{BuildAudioOverride(_config, multi)}");

        if (outputs.Count == 1)
        {
            var output = outputs[0];
            sb.Append($" {ResolveFormatFlag(output)} \"{output.Url}\"");
            return sb.ToString();
        }

        // Several destinations go through the tee muxer: each muxes independently and
        // onfail=ignore drops a dead destination instead of ending the whole relay.
        sb.Append(BuildFlvTagFix(outputs));
        // The tee spec is quoted as one argument, so its | and [ ] reach the tee muxer and are not
        // seen by a shell.
        sb.Append($" -f tee \"{BuildTeeSpec(outputs)}\"");
        return sb.ToString();
    }

    /// <summary>The single explicit encode Relay does, for thin inputs that need it.</summary>
    internal static string BuildAudioOverride(RelayModel cfg, bool forceAac = false)
    {
        // With forceAac set, AAC is encoded even when AudioMode is copy.
        if (!forceAac && !string.Equals(cfg.AudioMode, "aac", StringComparison.OrdinalIgnoreCase)) return "";
        var bitrate = string.IsNullOrWhiteSpace(cfg.AudioBitrate) ? "128k" : cfg.AudioBitrate.Trim();
        return $" -c:a aac -b:a {bitrate}";
    }

    /// <summary>
    /// When the tee fans out to an FLV destination, the copied streams get fixed FLV tag
    /// codes so the FLV muxer accepts them. Internal for tests.
    /// </summary>
    internal static string BuildFlvTagFix(IReadOnlyList<RelayOutput> outputs)
    {
        // -tag:v/-tag:a set the tag codes of the copied streams (7 = AVC/H.264, 10 = AAC).
        return outputs.Any(o => ResolveTeeFormat(o) == "flv") ? " -tag:v 7 -tag:a 10" : "";
    }

    /// <summary>
    /// FFmpeg tee slave syntax: [opt=val:opt=val]url separated by |, with each URL escaped
    /// by <see cref="EscapeTeeUrl"/>.
    /// </summary>
    internal static string BuildTeeSpec(IReadOnlyList<RelayOutput> outputs) => string.Join("|", outputs.Select(o =>
    {
        var opts = new List<string> { "f=" + ResolveTeeFormat(o) };
        // One dead destination must never take the relay down with itself.
        opts.Add("onfail=ignore");
        // This matches the single-output case: no seek-back header rewrite on a live FLV push.
        if (ResolveTeeFormat(o) == "flv") opts.Add("flvflags=no_duration_filesize");
        return "[" + string.Join(":", opts) + "]" + EscapeTeeUrl(o.Url);
    }));

    /// <summary>
    /// Backslash-escapes the tee-special characters [, ], \ and | inside a slave URL.
    /// Internal for tests.
    /// </summary>
    internal static string EscapeTeeUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        var sb = new StringBuilder(url.Length);
        foreach (var c in url)
        {
            if (c is '[' or '\\' or ']' or '|')
                sb.Append('\\');
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Muxer name for the tee f= option. An explicit flv/mpegts/hls is kept; anything else
    /// derives from the destination URL, falling back to mpegts.
    /// </summary>
    internal static string ResolveTeeFormat(RelayOutput output)
    {
        var overrideFormat = (output.Format ?? "").Trim().ToLowerInvariant();
        if (overrideFormat is "flv" or "mpegts" or "hls") return overrideFormat;

        var derived = OutputFormatHelper.DetectFormat(output.Url);
        // DetectFormat returns flags, so the muxer name is the text after the last "-f ".
        var idx = derived.LastIndexOf("-f ", StringComparison.Ordinal);
        var muxer = idx >= 0 ? derived[(idx + 3)..].Trim() : "mpegts";
        // Muxers other than flv, mpegts and hls fall back to mpegts, so tee f= only ever gets
        // these three.
        return muxer is "flv" or "mpegts" or "hls" ? muxer : "mpegts";
    }

    private static string ResolveFormatFlag(RelayOutput output)
    {
        var format = ResolveTeeFormat(output);
        return format == "flv" ? "-f flv -flvflags no_duration_filesize" : "-f " + format;
    }

    private string BuildInputFlags() => StreamUrlBuilder.BuildInputFlags(_config.InputStreamType);

    private string BuildInputUrl() => StreamUrlBuilder.BuildStreamInput(
        _config.InputStreamLink, _config.InputStreamType, _config.InputInterfaceAddress, _config.StreamLatency);

    public override JsonElement Serialize() =>
        JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
}
