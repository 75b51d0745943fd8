/*
 * Builds the command line for relaying a stream between two URLs with either ffmpeg or
 * srt-live-transmit. The constructor merges JSON data with the module's config entries into a
 * SrtGatewayModel, and later calls read that merged model. GetExecutablePath picks the binary for
 * the chosen engine. GenerateArguments validates the passphrase first, then either returns custom
 * arguments verbatim or decorates each URL through BuildSideUrl and BuildSrtParameters and lays
 * them out in the engine's own syntax. Serialize writes the merged model back as camelCase JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.SrtGateway;

/// <summary>
/// Gateway settings after merging; blank strings, a zero latency or a negative Maxbw keep the
/// matching parameter out of the generated arguments.
/// </summary>
public sealed class SrtGatewayModel
{
    /// <summary>
    /// Packets between srt-live-transmit stats reports; 0 or less emits no -s flag, and StatsFormat
    /// is then ignored as well.
    /// </summary>
    public int StatsReportPackets { get; set; }
    public string ProcessingAppPath { get; set; } = ""; // path to the engine binary
    public string Engine { get; set; } = "ffmpeg"; // "ffmpeg" or "srt-live-transmit"
    public string InputUrl { get; set; } = "";
    public string OutputUrl { get; set; } = ""; 
    
    // Shared SRT mode ("caller", "listener", "rendezvous")
    public string Mode { get; set; } = "caller"; // Legacy fallback
    /// <summary>
    /// Argument building reads these per-side modes, not Mode; Mode only seeds them during the
    /// config merge when a side has no explicit config entry.
    /// </summary>
    public string InputMode { get; set; } = "listener";
    public string OutputMode { get; set; } = "caller";

    // SRT Socket Options
    public int Latency { get; set; } = 120; // SRT latency in ms
    
    // Encryption
    public string Passphrase { get; set; } = "";
    /// <summary>
    /// Only 16, 24 or 32 reach the URL, and only together with a non-blank passphrase; 0 or any
    /// other value leaves pbkeylen out.
    /// </summary>
    public int PbKeyLen { get; set; } = 16; // AES-128 default (0=disabled)

    // Connection / Bindings
    public string StreamId { get; set; } = ""; // Sent in caller mode only
    public long Maxbw { get; set; } = -1; // Maximum bandwidth in bytes/s (-1 = left unset)
    public string LocalAddr { get; set; } = ""; // Bind outgoing UDP to a specific local interface IP

    // Logging / stats
    public string StatsFormat { get; set; } = "default"; // SRT stats format: default, json, xml
    /// <summary>
    /// Affects srt-live-transmit only: false adds -a no, and true relies on that tool's default.
    /// </summary>
    public bool AutoReconnect { get; set; } = true;
    public string LogLevel { get; set; } = "warn"; // SRT log level: fatal, error, warn, note, info, debug

    // For advanced users
    public string CustomArgs { get; set; } = "";
}

/// <summary>
/// Settings are merged once in the constructor; argument building and executable lookup only read
/// them afterwards.
/// </summary>
public sealed class SrtGatewayModule : ModuleBase
{
    internal const string EngineFfmpeg = "ffmpeg";
    internal const string EngineSrtLiveTransmit = "srt-live-transmit";

    private readonly SrtGatewayModel _config;
    private readonly IAppService _appService;

    public SrtGatewayModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        // Case-insensitive names let both the camelCase JSON written by Serialize and PascalCase
        // keys load; a JSON null deserializes to defaults.
        _config = data.HasValue
            ? JsonSerializer.Deserialize<SrtGatewayModel>(data.Value.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new SrtGatewayModel()
            : new SrtGatewayModel();

        // Runs after deserialization so config entries can fill blanks or override, depending on
        // the field.
        ApplyExtraConfig();
    }

    /// <summary>
    /// Precedence differs per field: path, URLs, passphrase, StreamId, LocalAddr and CustomArgs
    /// come from config only when the data left them empty, while engine, modes, latency, key
    /// length, bandwidth, stats, reconnect and log level are replaced whenever config supplies a
    /// usable value.
    /// </summary>
    private void ApplyExtraConfig()
    {
        ModuleModel model = Model;

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = model.GetConfig("ProcessingAppPath", "");

        string configuredEngine = model.GetConfig("Engine", "");
        if (!string.IsNullOrEmpty(configuredEngine)) _config.Engine = configuredEngine;

        if (string.IsNullOrEmpty(_config.InputUrl))
            _config.InputUrl = model.GetConfig("InputUrl", "");

        if (string.IsNullOrEmpty(_config.OutputUrl))
            _config.OutputUrl = model.GetConfig("OutputUrl", "");

        // Example: config Mode=rendezvous with no InputMode and OutputMode=caller gives InputMode
        // rendezvous here, and OutputMode is then set to caller below.
        string s = model.GetConfig("Mode", "");
        if (!string.IsNullOrEmpty(s))
        {
            _config.Mode = s;
            // Provide fallback if no explicit InputMode/OutputMode provided
            if (string.IsNullOrEmpty(model.GetConfig("InputMode", ""))) _config.InputMode = s;
            if (string.IsNullOrEmpty(model.GetConfig("OutputMode", ""))) _config.OutputMode = s;
        }

        // Explicit per-side entries are applied after Mode, so they win over both Mode and the
        // data values.
        s = model.GetConfig("InputMode", "");
        if (!string.IsNullOrEmpty(s)) _config.InputMode = s;

        s = model.GetConfig("OutputMode", "");
        if (!string.IsNullOrEmpty(s)) _config.OutputMode = s;

        s = model.GetConfig("Latency", "");
        // The entry is parsed with bounds 0 to 3,600,000; a blank or unparsable entry leaves the
        // data or default value (120) untouched.
        if (ConfigurationValueParser.TryInt(s, 0, 3_600_000, out int latency))
            _config.Latency = latency;

        if (string.IsNullOrEmpty(_config.Passphrase))
            _config.Passphrase = model.GetConfig("Passphrase", "");

        s = model.GetConfig("PbKeyLen", "");
        // Any non-blank entry decides the key length: "24" gives 24, while "20" or "abc" gives 0,
        // which keeps pbkeylen out of the URL.
        if (!string.IsNullOrWhiteSpace(s))
            _config.PbKeyLen = (ConfigurationValueParser.TryInt(s, 16, 32, out int pbKeyLen)
                && pbKeyLen is 16 or 24 or 32)
                ? pbKeyLen
                : 0;

        if (string.IsNullOrEmpty(_config.StreamId))
            _config.StreamId = model.GetConfig("StreamId", "");

        s = model.GetConfig("Maxbw", "");
        // -1 is matched literally because the parse range starts at 0; it restores the unset value
        // even over a data setting.
        if (s == "-1")
            _config.Maxbw = -1;
        else if (ConfigurationValueParser.TryLong(s, 0, long.MaxValue, out long maxBandwidth))
            _config.Maxbw = maxBandwidth;

        if (string.IsNullOrEmpty(_config.LocalAddr))
            _config.LocalAddr = model.GetConfig("LocalAddr", "");

        s = model.GetConfig("StatsReportPackets", "");
        if (ConfigurationValueParser.TryInt(s, 0, int.MaxValue, out int statsReportPackets))
            _config.StatsReportPackets = statsReportPackets;

        s = model.GetConfig("StatsFormat", "");
        if (!string.IsNullOrEmpty(s)) _config.StatsFormat = s;

        s = model.GetConfig("AutoReconnect", "");
        // bool.TryParse accepts true or false in any letter case; other text keeps the current
        // value.
        if (!string.IsNullOrEmpty(s)
            && bool.TryParse(s, out bool autoReconnect))
            _config.AutoReconnect = autoReconnect;

        s = model.GetConfig("LogLevel", "");
        if (!string.IsNullOrEmpty(s)) _config.LogLevel = s;

        if (string.IsNullOrEmpty(_config.CustomArgs))
            _config.CustomArgs = model.GetConfig("CustomArgs", "");
    }

    /// <summary>
    /// The engine name is compared ignoring case; any value other than srt-live-transmit, including
    /// a misspelling, takes the ffmpeg paths.
    /// </summary>
    private bool UsesSrtLiveTransmit =>
        string.Equals(_config.Engine, EngineSrtLiveTransmit, StringComparison.OrdinalIgnoreCase);

    protected override string GetExecutablePath()
    {
        if (UsesSrtLiveTransmit)
        {
            // SrtLocator gets the configured path and the app root; a null result means the binary
            // was not located.
            string? located = SrtLocator.Locate(
                _config.ProcessingAppPath, _appService.RootPath);
            if (located is not null) return located;

            _logger?.Warning(
                Model.Name,
                $"{SrtLocator.ExeName} not found. Set the binary path in the module " +
                "settings, put it in <app>/tools/srt or <data>/srt, add it to PATH, " +
                "or switch the engine to ffmpeg. It can be built with " +
                "tools/get-srt-live-transmit.ps1.");
            // After the warning an empty path is returned instead of throwing.
            return "";
        }

        // For ffmpeg a blank configured path falls back to the application's shared ffmpeg path.
        return string.IsNullOrWhiteSpace(_config.ProcessingAppPath)
            ? _appService.FfmpegPath
            : _config.ProcessingAppPath;
    }

    protected override string GenerateArguments()
    {
        // Validation runs before the custom-argument check, so an invalid passphrase throws even
        // when CustomArgs is set.
        switch (SrtPassphraseValidation.Validate(_config.Passphrase))
        {
            case SrtPassphraseError.Length:
                throw new InvalidOperationException(
                    "SRT password must contain 10–79 UTF-8 bytes. " +
                    "Clear it only if encryption is not needed.");

            case SrtPassphraseError.Characters:
                throw new InvalidOperationException(
                    "SRT password cannot contain control characters, " +
                    "invalid Unicode, or only spaces.");
        }

        // Custom args override everything
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs;

        // Both URLs are decorated before either is checked; a blank side makes the whole argument
        // string empty.
        string input = BuildSideUrl(_config.InputUrl, isInput: true);
        string output = BuildSideUrl(_config.OutputUrl, isInput: false);

        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(output))
            return "";

        if (!UsesSrtLiveTransmit)
            return BuildFfmpegArgs(input, output);

        return BuildSrtLiveTransmitArgs(input, output);
    }

    /// <summary>
    /// srt-live-transmit takes positional input/output URLs, so the
    /// reconnect, stats and log-level knobs live in its option flags. Reconnect
    /// is its default behavior, so the flag only appears when it is switched off;
    /// the default "warn" log level is likewise left unspelled.
    /// </summary>
    private string BuildSrtLiveTransmitArgs(string input, string output)
    {
        // Example: AutoReconnect false, LogLevel debug, StatsReportPackets 100 and StatsFormat
        // json give -a no -ll debug -s 100 -pf json "in" "out".
        List<string> parts = new();

        if (!_config.AutoReconnect)
            parts.Add("-a no");

        if (!string.IsNullOrWhiteSpace(_config.LogLevel)
            && !_config.LogLevel.Equals("warn", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add("-ll " + _config.LogLevel);
        }

        if (_config.StatsReportPackets > 0)
        {
            parts.Add($"-s {_config.StatsReportPackets}");

            // The print format is nested under the stats check, so it is emitted only when -s is.
            if (!string.IsNullOrWhiteSpace(_config.StatsFormat)
                && !_config.StatsFormat.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                parts.Add("-pf " + _config.StatsFormat);
            }
        }

        parts.Add($"\"{input}\"");
        parts.Add($"\"{output}\"");

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Stream-copies every input stream into MPEG-TS, so nothing is re-encoded.
    /// </summary>
    private static string BuildFfmpegArgs(string input, string output)
        => $"-i \"{input}\" -map 0 -c copy -f mpegts \"{output}\"";

    private string BuildSideUrl(string rawUrl, bool isInput)
    {
        string url = (rawUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url)) return "";

        if (StreamUrlBuilder.HasScheme(url, "srt://"))
            return StreamUrlBuilder.AppendQuery(url, BuildSrtParameters(isInput));

        if (StreamUrlBuilder.HasScheme(url, "udp://") && !string.IsNullOrWhiteSpace(_config.LocalAddr))
        {
            // ffmpeg's udp protocol spells the local bind address "localaddr";
            // srt-live-transmit spells it "adapter", which ffmpeg does not accept.
            string bindParameter = UsesSrtLiveTransmit ? "adapter" : "localaddr";
            return StreamUrlBuilder.AppendQuery(url, [bindParameter + "=" + _config.LocalAddr]);
        }

        return url;
    }

    /// <summary>
    /// Builds the query parameters for one side. Example with srt-live-transmit, InputMode
    /// listener, latency 120 and no passphrase: mode=listener and latency=120; with ffmpeg the
    /// latency value comes from FfmpegSrtLatencyUs instead.
    /// </summary>
    private List<string> BuildSrtParameters(bool isInput)
    {
        List<string> parts = new();

        string activeMode = isInput ? _config.InputMode : _config.OutputMode;
        if (!string.IsNullOrWhiteSpace(activeMode)) parts.Add("mode=" + activeMode);

        // Latency 0 omits the parameter, leaving the engine's own default in effect.
        if (_config.Latency > 0)
        {
            // ffmpeg's srt protocol reads latency in microseconds; libsrt's own
            // URLs keep milliseconds.
            string latency = UsesSrtLiveTransmit
                ? _config.Latency.ToString(CultureInfo.InvariantCulture)
                : StreamUrlBuilder.FfmpegSrtLatencyUs(_config.Latency);
            parts.Add("latency=" + latency);
        }

        if (!string.IsNullOrWhiteSpace(_config.Passphrase))
        {
            // Escaping keeps spaces, & or = in the passphrase from breaking the query string; for
            // example "a b" becomes a%20b.
            parts.Add("passphrase=" + Uri.EscapeDataString(_config.Passphrase));
            if (_config.PbKeyLen is 16 or 24 or 32) parts.Add($"pbkeylen={_config.PbKeyLen}");
        }

        // StreamId is added only when this side's mode is caller, compared ignoring case; listener
        // or rendezvous sides drop it.
        if (!string.IsNullOrWhiteSpace(_config.StreamId)
            && activeMode.Equals("caller", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add("streamid=" + _config.StreamId);
        }

        // 0 passes through as maxbw=0; only negative values leave the parameter out.
        if (_config.Maxbw >= 0)
        {
            parts.Add($"maxbw={_config.Maxbw}");
        }

        if (!string.IsNullOrWhiteSpace(_config.LocalAddr) && UsesSrtLiveTransmit)
        {
            // srt-live-transmit's equivalent is "adapter"; carried on whichever
            // URL the module is building, so it reaches libsrt either way.
            parts.Add("adapter=" + _config.LocalAddr);
        }

        return parts;
    }

    /// <summary>
    /// Writes camelCase names, which the case-insensitive read in the constructor loads back.
    /// </summary>
    public override JsonElement Serialize() =>
        JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
}
