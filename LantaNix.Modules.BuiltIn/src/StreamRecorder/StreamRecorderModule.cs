/*
 * Records a stream to timestamped segment files with ffmpeg and prunes old segments on a timer.
 * The constructor layers settings in order: JSON data, legacy v2 keys, module config, then the
 * app's ffmpeg path. GenerateArguments resolves the output folder, builds the input URL through
 * StreamUrlBuilder and emits a segment-muxer command. The cleanup timer armed in StartAsync
 * deletes files following the same {id}_*.{ext} naming, and StopAsync and DisposeModuleResources
 * both release it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.StreamRecorder;

/// <summary>
/// The default values of InputStreamType, ArchiveDays, SegmentTime, OutputFormat and StreamLatency
/// double as "not set" markers while merging.
/// </summary>
public sealed class StreamRecorderModel
{
    public string ProcessingAppPath { get; set; } = ""; // path to FFmpeg.exe
    public string InputStreamLink { get; set; } = "";   // stream URL or SRT port
    public string InputStreamType { get; set; } = "Auto"; // "Auto","RTSP over UDP","RTSP over TCP","mpegts udp","mpegts srt"
    public string InputInterfaceAddress { get; set; } = "";
    public double StreamLatency { get; set; } = 1000;     // RTSP latency, ms
    public string RecordFolder { get; set; } = "";       // output directory
    public int ArchiveDays { get; set; } = 7;            // for clean-up after N days
    /// <summary>
    /// Kept as text and inserted verbatim after -segment_time; values taken from config are
    /// rewritten as invariant digits.
    /// </summary>
    public string SegmentTime { get; set; } = "3600";    // segment length in seconds
    public string OutputFormat { get; set; } = "ts";     // file extension
    public string CustomArgs { get; set; } = "";         // overrides everything if set
}

public sealed class StreamRecorderModule : ModuleBase
{
    private readonly StreamRecorderModel _config;
    private readonly IAppService _appService;
    private Timer? _archiveCleanupTimer;

    public StreamRecorderModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        _config = data.HasValue
            ? JsonSerializer.Deserialize<StreamRecorderModel>(data.Value.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new StreamRecorderModel()
            : new StreamRecorderModel();

        // Legacy keys are read from the same raw JSON after typed deserialization, so they only
        // fill fields still empty or at their defaults.
        if (data.HasValue) ApplyLegacyV2DataFallback(data.Value);
        ApplyExtraConfig();

        // Last resort, applied only after data, legacy keys and config all left the path empty.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;
    }

    /// <summary>Maps legacy v2 data (including the absolute recordFolder) onto the model.</summary>
    private void ApplyLegacyV2DataFallback(JsonElement data)
    {
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";
        if (string.IsNullOrEmpty(_config.InputStreamLink))
            _config.InputStreamLink = LegacyV2DataFallback.TryGetString(data, "inputStream", "inputStreamLink") ?? "";
        // A field equal to its default counts as unset, so an explicit data value of Auto, 7 or
        // 3600 can still be replaced by a legacy key.
        if (_config.InputStreamType == "Auto")
        {
            string? type = LegacyV2DataFallback.TryGetString(data, "streamType", "inputStreamType");
            if (!string.IsNullOrEmpty(type)) _config.InputStreamType = type!;
        }
        if (string.IsNullOrEmpty(_config.InputInterfaceAddress))
            _config.InputInterfaceAddress = LegacyV2DataFallback.TryGetString(data, "interfaceAddress", "inputInterfaceAddress") ?? "";
        if (string.IsNullOrEmpty(_config.RecordFolder))
            _config.RecordFolder = LegacyV2DataFallback.TryGetString(data, "recordFolder") ?? "";
        if (_config.ArchiveDays == 7)
        {
            int? days = LegacyV2DataFallback.TryGetInt(data, "archiveDeepDays", "archiveDays");
            if (days.HasValue) _config.ArchiveDays = days.Value;
        }
        if (_config.SegmentTime == "3600")
        {
            string? seg = LegacyV2DataFallback.TryGetString(data, "segmentTime");
            if (!string.IsNullOrEmpty(seg)) _config.SegmentTime = seg!;
        }
    }

    /// <summary>
    /// Every field here is filled from config only while still empty or at its default, so data and
    /// legacy values take precedence over module config.
    /// </summary>
    private void ApplyExtraConfig()
    {
        ModuleModel model = Model;

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = model.GetConfig("ProcessingAppPath", "");

        if (string.IsNullOrEmpty(_config.InputStreamLink))
            _config.InputStreamLink = model.GetConfig("InputStreamLink", "");

        if (string.IsNullOrEmpty(_config.RecordFolder))
            _config.RecordFolder = model.GetConfig("RecordFolder", "");

        string configValue;
        if (_config.ArchiveDays == 7
            && ConfigurationValueParser.TryInt(model.GetConfig("ArchiveDays", ""), 0, 36500, out int archiveDays))
            _config.ArchiveDays = archiveDays;

        // SegmentTime must parse within 1 to 86,400 seconds, and the number is rewritten with
        // invariant culture so the argument holds plain digits.
        if (_config.SegmentTime == "3600"
            && ConfigurationValueParser.TryInt(model.GetConfig("SegmentTime", ""), 1, 86400, out int segmentTime))
            _config.SegmentTime = segmentTime.ToString(CultureInfo.InvariantCulture);

        // Only apply the manifest default when no value from data.
        if (_config.OutputFormat == "ts")
        {
            string configuredFormat = model.GetConfig("OutputFormat", "");
            if (!string.IsNullOrEmpty(configuredFormat))
                _config.OutputFormat = configuredFormat == "mpegts" ? "ts" : configuredFormat;
        }

        // New stream fields
        configValue = model.GetConfig("InputStreamType", "");
        if (_config.InputStreamType == "Auto" && !string.IsNullOrEmpty(configValue)) _config.InputStreamType = configValue;
        configValue = model.GetConfig("InputInterfaceAddress", "");
        if (string.IsNullOrEmpty(_config.InputInterfaceAddress) && !string.IsNullOrEmpty(configValue)) _config.InputInterfaceAddress = configValue;
        configValue = model.GetConfig("StreamLatency", "");
        // Exact comparison with 1000 treats the default as unset; the config entry must be a
        // finite number from 0 to 3,600,000.
        if (_config.StreamLatency == 1000
            && ConfigurationValueParser.TryFiniteDouble(configValue, 0, 3_600_000, out double latency))
            _config.StreamLatency = latency;

        if (string.IsNullOrEmpty(_config.CustomArgs))
            _config.CustomArgs = model.GetConfig("CustomArgs", "");
    }

    protected override string GetExecutablePath() => _config.ProcessingAppPath;

    /// <summary>
    /// The timer is created after the base start and only when the module reports active status
    /// with a positive ArchiveDays; the first cleanup runs after 5 minutes, then hourly.
    /// </summary>
    public override async Task StartAsync(CancellationToken ct = default)
    {
        await base.StartAsync(ct);

        WithLiveResources(() =>
        {
            // Start archive cleanup timer if archive is enabled
            if (Model.Status == "active" && _config.ArchiveDays > 0)
            {
                // Disposing any earlier timer keeps repeated starts from leaving several cleanup
                // timers running.
                _archiveCleanupTimer?.Dispose();
                _archiveCleanupTimer = new Timer(
                    _ => CleanupOldRecordings(),
                    null,
                    TimeSpan.FromMinutes(5),
                    TimeSpan.FromHours(1));
            }
        });
    }

    public override async Task StopAsync(CancellationToken ct = default)
    {
        // The timer is released before the base stop, so no further cleanup is scheduled for a
        // stopped module.
        _archiveCleanupTimer?.Dispose();
        _archiveCleanupTimer = null;
        await base.StopAsync(ct);
    }

    protected override string GenerateArguments()
    {
        string outputFolder = _config.RecordFolder;
        if (string.IsNullOrWhiteSpace(outputFolder))
            outputFolder = Path.Combine(_appService.RootPath, "records");

        // The folder is created on every argument build, even when CustomArgs is returned
        // afterwards.
        if (!Directory.Exists(outputFolder))
            Directory.CreateDirectory(outputFolder);

        string ext = _config.OutputFormat == "mpegts" ? "ts" : _config.OutputFormat;
        // Example: module id cam1 with format ts gives cam1_%Y-%m-%d_%H-%M-%S.ts, and -strftime 1
        // makes ffmpeg fill in the time fields for each segment.
        string outputFile = Path.Combine(outputFolder, Model.Id + "_%Y-%m-%d_%H-%M-%S." + ext);

        // Custom args override everything
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs;

        // Input flags depend on the stream type.
        string inputFlags = _config.InputStreamType switch
        {
            "RTSP over UDP" => "-rtsp_transport udp -fflags +genpts ",
            "RTSP over TCP" => "-rtsp_transport tcp -fflags +genpts ",
            "mpegts udp" or "mpegts srt" => "-fflags +genpts ",
            _ => ""
        };

        // --- Format-specific container flags ---
        string formatArgs = ext switch
        {
            "mp4" or "mov" => " -segment_format_options movflags=+frag_keyframe+empty_moov+default_base_moof",
            "m4v" => " -segment_format mp4 -segment_format_options movflags=+frag_keyframe+empty_moov+default_base_moof",
            _ => ""
        };

        string inputUrl = BuildInputUrl();

        // Example for RTSP over TCP, segment time 3600 and ts: -rtsp_transport tcp -fflags +genpts
        // -i "url" -map 0 -c copy -f segment -segment_time 3600 -strftime 1 -reset_timestamps 1
        // "folder/cam1_….ts"; for mp4, mov and m4v the fragmented-MP4 movflags come before the
        // output path, and -reset_timestamps restarts each segment's timestamps at zero.
        return $"{inputFlags}" +
               $"-i \"{inputUrl}\" " +
               $"-map 0 -c copy -f segment -segment_time {_config.SegmentTime} " +
               $"-strftime 1 -reset_timestamps 1{formatArgs} " +
               $"\"{outputFile}\"";
    }

    /// <summary>
    /// Builds the input URL from the configured link, stream type, interface address and latency.
    /// </summary>
    private string BuildInputUrl()
    {
        return StreamUrlBuilder.BuildStreamInput(
            _config.InputStreamLink,
            _config.InputStreamType,
            _config.InputInterfaceAddress,
            _config.StreamLatency);
    }

    /// <summary>
    /// Timer callback that deletes matching files whose last write time is older than ArchiveDays
    /// in local time; each failed delete is logged and skipped, and the outer catch keeps other
    /// errors from escaping the timer thread.
    /// </summary>
    private void CleanupOldRecordings()
    {
        try
        {
            string outputFolder = _config.RecordFolder;
            if (string.IsNullOrWhiteSpace(outputFolder))
                outputFolder = Path.Combine(_appService.RootPath, "records");

            if (!Directory.Exists(outputFolder)) return;

            DateTime cutoff = DateTime.Now.AddDays(-_config.ArchiveDays);
            string extension = _config.OutputFormat == "mpegts" ? "ts" : _config.OutputFormat;
            // Example: id cam1 and format ts give the pattern cam1_*.ts, which covers every
            // timestamped segment name; a leading dot in the format is dropped.
            string pattern = Model.Id + "_*." + extension.TrimStart('.');

            foreach (string file in Directory.EnumerateFiles(outputFolder, pattern))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger?.Warning(Model.Name, $"Failed to delete old recording {file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.Warning(Model.Name, $"Archive cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Releases the cleanup timer on disposal, the same way StopAsync does.
    /// </summary>
    protected override void DisposeModuleResources()
    {
        _archiveCleanupTimer?.Dispose();
        _archiveCleanupTimer = null;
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
