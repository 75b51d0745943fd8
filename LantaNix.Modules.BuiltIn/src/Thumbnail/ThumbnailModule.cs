/*
 * Captures still frames from a stream with ffmpeg, either overwriting one {id}.jpg or writing a
 * timestamped JPEG per interval, and prunes old timestamped files. The constructor merges JSON
 * data with module config, where a usable config entry overrides the data value, then falls back
 * to the app's ffmpeg. StartAsync creates the output folder before the process starts and arms an
 * hourly cleanup timer for rolling mode only. GenerateArguments resolves input and folder and
 * hands off to the static BuildArguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Thumbnail;

public sealed class ThumbnailModule : ModuleBase
{
    internal const string ModeSingle = "single";
    internal const string ModeRolling = "rolling";

    private readonly ThumbnailModel _config;
    private readonly IAppService _appService;
    private Timer? _cleanupTimer;

    public ThumbnailModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        _config = data.HasValue
            ? JsonSerializer.Deserialize<ThumbnailModel>(data.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ThumbnailModel()
            : new ThumbnailModel();

        ApplyExtraConfig();

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
            _config.ProcessingAppPath = _appService.FfmpegPath;

        Model.CheckMinFPS = false;
        Model.CheckSpeed = false;
        Model.CheckFreezes = false;
    }

    /// <summary>
    /// Every non-empty string entry or parsed number here replaces the value from data, so module
    /// config wins over data for these fields.
    /// </summary>
    private void ApplyExtraConfig()
    {
        ModuleModel model = Model;
        void ReadString(string key, Action<string> set)
        {
            string value = model.GetConfig(key, "");
            if (!string.IsNullOrEmpty(value)) set(value);
        }
        void ReadInt(string key, int min, int max, Action<int> set)
        {
            if (ConfigurationValueParser.TryInt(model.GetConfig(key, ""), min, max, out int value))
                set(value);
        }

        ReadString("ProcessingAppPath", v => _config.ProcessingAppPath = v);
        ReadString("InputStreamLink", v => _config.InputStreamLink = v);
        ReadString("InputStreamType", v => _config.InputStreamType = v);
        ReadString("InputInterfaceAddress", v => _config.InputInterfaceAddress = v);
        if (ConfigurationValueParser.TryFiniteDouble(model.GetConfig("StreamLatency", ""), 0, 3_600_000, out double latency))
            _config.StreamLatency = latency;

        // Bounds passed to the parser: interval 1 to 86,400 seconds, width 1 to 16,384 pixels,
        // retention 0 to 36,500 days.
        ReadInt("IntervalSeconds", 1, 86_400, v => _config.IntervalSeconds = v);
        ReadInt("Width", 1, 16_384, v => _config.Width = v);
        ReadString("Mode", v => _config.Mode = v);
        ReadString("OutputFolder", v => _config.OutputFolder = v);
        ReadInt("RetentionDays", 0, 36_500, v => _config.RetentionDays = v);
        ReadString("CustomArgs", v => _config.CustomArgs = v);
    }

    protected override string GetExecutablePath()
        => _config.ProcessingAppPath;

    /// <summary>Folder snapshots are written to (explicit, or thumbnails under the app root).</summary>
    internal string ResolveFolder()
    {
        if (!string.IsNullOrWhiteSpace(_config.OutputFolder))
            return _config.OutputFolder;

        return Path.Combine(_appService.RootPath, "thumbnails");
    }

    public override async Task StartAsync(CancellationToken ct = default)
    {
        // These checks run first so no folder is created for a disposed module or a cancelled
        // start.
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        WithLiveResources(() =>
        {
            // The folder is created before the base start so ffmpeg has somewhere to write its
            // first frame; a failure only logs a warning and the start continues.
            try { Directory.CreateDirectory(ResolveFolder()); }
            catch (Exception ex) { _logger?.Warning(Model.Name, $"Cannot create thumbnail folder: {ex.Message}"); }
        });

        await base.StartAsync(ct);

        WithLiveResources(() =>
        {
            // Cleanup runs only in rolling mode with a positive RetentionDays; single mode
            // overwrites one file, so nothing accumulates.
            if (Model.Status == "active"
                && IsRolling(_config.Mode)
                && _config.RetentionDays > 0)
            {
                _cleanupTimer?.Dispose();
                _cleanupTimer = new Timer(
                    _ => CleanupOldSnapshots(),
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
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
        await base.StopAsync(ct);
    }

    protected override string GenerateArguments()
    {
        // CustomArgs is returned before any input or folder check, so it is used even with no
        // stream link configured.
        if (!string.IsNullOrWhiteSpace(_config.CustomArgs))
            return _config.CustomArgs;

        string input = StreamUrlBuilder.BuildStreamInput(
            _config.InputStreamLink, _config.InputStreamType,
            _config.InputInterfaceAddress, _config.StreamLatency);

        if (string.IsNullOrWhiteSpace(input)) return "";

        string folder = ResolveFolder();
        if (string.IsNullOrWhiteSpace(folder)) return "";

        return BuildArguments(
            StreamUrlBuilder.BuildInputFlags(_config.InputStreamType),
            input, folder, Model.Id, _config);
    }

    /// <summary>
    /// Single: one fixed <c>{id}.jpg</c> with <c>-update 1</c> (overwritten, so it is
    /// also the "latest" frame with no listing needed). Rolling: <c>{id}_%Y-%m-%d_%H-%M-%S.jpg</c>
    /// via <c>-strftime</c>.
    /// </summary>
    internal static string BuildArguments(string inputFlags, string input, string folder, string moduleId, ThumbnailModel cfg)
    {
        // Non-positive interval or width fall back to 10 seconds and 320 pixels. Example: interval
        // 30 and width 640 give fps=1/30,scale=640:-2, one frame every 30 seconds, 640 wide, with
        // an even height that keeps the aspect ratio.
        int interval = cfg.IntervalSeconds > 0 ? cfg.IntervalSeconds : 10;
        int width = cfg.Width > 0 ? cfg.Width : 320;
        string scale = $"fps=1/{interval},scale={width}:-2";

        if (IsRolling(cfg.Mode))
        {
            string pattern = Path.Combine(folder, moduleId + "_%Y-%m-%d_%H-%M-%S.jpg");
            return $"{inputFlags}-i \"{input}\" -vf \"{scale}\" -strftime 1 -y \"{pattern}\"";
        }

        // Any mode other than rolling, including blank or unknown text, takes this single-file
        // path, and -update 1 keeps overwriting the same image.
        string file = Path.Combine(folder, moduleId + ".jpg");
        return $"{inputFlags}-i \"{input}\" -vf \"{scale}\" -update 1 -y \"{file}\"";
    }

    /// <summary>
    /// Trims and ignores case, so " Rolling " counts as rolling.
    /// </summary>
    internal static bool IsRolling(string? mode)
        => string.Equals((mode ?? "").Trim(), ModeRolling, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches only {id}_*.jpg, the rolling names, so the single-mode {id}.jpg is never deleted;
    /// files older than RetentionDays by last write time are removed, and per-file failures are
    /// logged at debug level.
    /// </summary>
    private void CleanupOldSnapshots()
    {
        try
        {
            string folder = ResolveFolder();
            if (!Directory.Exists(folder)) return;

            DateTime cutoff = DateTime.Now.AddDays(-_config.RetentionDays);
            foreach (string file in Directory.EnumerateFiles(folder, Model.Id + "_*.jpg"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger?.Debug(Model.Name, $"Cannot delete {file}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.Warning(Model.Name, $"Thumbnail cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Releases the cleanup timer on disposal, the same way StopAsync does.
    /// </summary>
    protected override void DisposeModuleResources()
    {
        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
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
