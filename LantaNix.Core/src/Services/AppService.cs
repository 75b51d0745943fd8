using System.Diagnostics;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;

namespace LantaNix.Core.Services;

/// <summary>
/// Main application service that manages LantaNix backend functionality.
/// Handles FFmpeg detection, process management, configuration persistence,
/// and coordinates all sub-services for the transcoder.
/// </summary>
public sealed class AppService : IAppService, IDisposable
{
    private readonly IConfigurationStore _configStore;
    private readonly IBackupService _backupService;
    private readonly ILoggerService _logger;
    private readonly IAutostart _autostart;
    private readonly IProcessManager _processManager;
    private readonly Abstractions.Events.IEventBus _eventBus;
    private readonly IStatisticsService? _statisticsService;

    private Timer? _backupTimer;
    private Timer? _logCleanupTimer;
    private CancellationTokenSource? _statisticsLoadCts;
    private Task? _statisticsLoadTask;
    private AppSettings _settings = new();
    private bool _initialized;
    private readonly SemaphoreSlim _initializationLock = new(1, 1);

    /// <summary>
    /// Gets the root data directory path.
    /// Contains config.json, state.json, logs folder, and FFmpeg files.
    /// </summary>
    public string RootPath { get; }
    
    /// <summary>
    /// Gets the path to the configuration file (config.json).
    /// Contains all saved modules and application settings.
    /// </summary>
    public string ConfigFilePath => Path.Combine(RootPath, "config.json");
    
    /// <summary>
    /// Gets the path to the runtime state file (state.json).
    /// Contains information about currently running modules.
    /// </summary>
    public string StateFilePath => Path.Combine(RootPath, "state.json");
    
    /// <summary>
    /// Gets the path to the logs directory. Contains daily log files.
    /// </summary>
    public string LogsDirectory => Path.Combine(RootPath, "logs");
    
    /// <summary>
    /// Gets the path to the FFmpeg executable. 
    /// Located via FfmpegLocator, falling back to the ffmpeg subdirectory of the data root.
    /// </summary>
    public string FfmpegPath { get; private set; }
    
    /// <summary>
    /// Gets the application version string.
    /// Used for versioning config files and update checks.
    /// </summary>
    public string Version => Constants.AppVersion;

    /// <summary>
    /// Creates a new AppService instance with all dependencies.
    /// </summary>
    /// <param name="dataPath">Root data directory path.</param>
    /// <param name="configStore">Configuration storage service.</param>
    /// <param name="backupService">Backup management service.</param>
    /// <param name="logger">Logging service.</param>
    /// <param name="autostart">Platform autostart service.</param>
    /// <param name="processManager">Process lifecycle manager.</param>
    /// <param name="eventBus">Event bus for module communications.</param>
    /// <param name="statisticsService">Statistics tracking service.</param>
    public AppService(
        string dataPath,
        IConfigurationStore configStore,
        IBackupService backupService,
        ILoggerService logger,
        IAutostart autostart,
        IProcessManager processManager,
        Abstractions.Events.IEventBus eventBus,
        IStatisticsService? statisticsService = null)
    {
        RootPath = dataPath;
        _configStore = configStore;
        _backupService = backupService;
        _logger = logger;
        _autostart = autostart;
        _processManager = processManager;
        _eventBus = eventBus;
        _statisticsService = statisticsService;

        // Determine FFmpeg path: bundled in data root, or use user-specified path
        var bundledPath = OperatingSystem.IsWindows()
            ? Path.Combine(RootPath, "ffmpeg", "ffmpeg.exe")
            : Path.Combine(RootPath, "ffmpeg", "ffmpeg");

        FfmpegPath = FfmpegLocator.Locate(null, RootPath) ?? bundledPath;
    }

    internal Task StatisticsLoadTask => _statisticsLoadTask ?? Task.CompletedTask;

    /// <summary>
    /// Initializes all application services. Must be called before using any other methods.
    /// Thread-safe and idempotent.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The semaphore serialises concurrent callers; the second one waits here and then returns
        // at the _initialized check.
        await _initializationLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;

            var stopwatch = Stopwatch.StartNew();

            // Keep startup bounded by directory setup, one-shot reaping, settings,
            // and timer creation. A full statistics replay on the activity feed
            // cannot delay persisted module restoration during process recovery.
            await Task.Run(() => InitializeCriticalPath(ct), ct).ConfigureAwait(false);

            // Runs after the critical path so _settings is already loaded when the statistics
            // settings are applied. History loading is started but not awaited, so InitializeAsync
            // returns before it finishes; tests can await StatisticsLoadTask instead.
            StartStatisticsLoad(ct);

            // Set only after the critical path succeeds, so a failed or cancelled startup can run
            // InitializeAsync again under the same lock.
            _initialized = true;

            _logger.Info("App", $"LantaNix Transcoder v{Version} initialized at {RootPath} " +
                $"in {stopwatch.ElapsedMilliseconds} ms; statistics history continues in background");
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Any exception from the locator becomes null plus a warning, so an optional nginx can never
    /// abort startup.
    /// </summary>
    internal static string? LocateOptionalNginxForCleanup(
        string dataPath,
        ILoggerService logger,
        Func<string, string?> locate)
    {
        try { return locate(dataPath); }
        catch (Exception ex)
        {
            logger.Warning("App", $"Could not validate nginx for orphan sweep: {ex.Message}");
            return null;
        }
    }

    private void InitializeCriticalPath(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Ensure directories exist
        if (!Directory.Exists(RootPath))
            Directory.CreateDirectory(RootPath);

        if (!Directory.Exists(LogsDirectory))
            Directory.CreateDirectory(LogsDirectory);

        // Ensure bundled FFmpeg exists on Windows (extract from assets if needed)
        if (OperatingSystem.IsWindows())
        {
            EnsureBundledFfmpeg();
            var bundledPath = Path.Combine(RootPath, "ffmpeg", "ffmpeg.exe");
            // Re-run after the copy above, because the path chosen in the constructor was computed
            // before the bundled files could exist.
            FfmpegPath = FfmpegLocator.Locate(null, RootPath) ?? bundledPath;
        }

        // Verify FFmpeg availability
        if (!File.Exists(FfmpegPath))
        {
            _logger.Warning("App", $"FFmpeg not found at {FfmpegPath}. Modules will fail to start. Install FFmpeg or place it in assets/ffmpeg/");
        }
        else
        {
            _logger.Info("App", $"FFmpeg: {FfmpegPath}");
        }

        ct.ThrowIfCancellationRequested();

        // Handle migration from v2
        if (ConfigMigrator.NeedsMigration(RootPath))
        {
            _logger.Info("App", "Migrating v2 config to v3...");
            ConfigMigrator.Migrate(RootPath);
            _logger.Info("App", "Migration complete");
        }

        // Kill orphan processes from previous session.
        LogReaped(
            _processManager.KillStalePids(Path.Combine(RootPath, "pids.json")),
            "it was still listed in pids.json");

        // Manual stop only forgets pid entries. Before restoring modules,
        // identify and close any process still using our known executable paths.
        // Normal module dispose is untouched; this runs only during a full
        // application initialization.
        var knownExecutables = new List<string>();
        if (!string.IsNullOrWhiteSpace(FfmpegPath))
            knownExecutables.Add(FfmpegPath);

        // Include nginx only when the portable launcher is actually present.
        // Optional validation never fails startup.
        var nginxTrackPath = LocateOptionalNginxForCleanup(
            RootPath, _logger, NginxLocator.Locate);
        if (!string.IsNullOrWhiteSpace(nginxTrackPath))
            knownExecutables.Add(nginxTrackPath);

        // Module paths are best effort: if LoadModules or JSON access throws, the sweep still runs
        // with FFmpeg and nginx alone.
        try
        {
            foreach (var path in CollectModuleExecutables())
            {
                if (!string.IsNullOrWhiteSpace(path))
                    knownExecutables.Add(path);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("App", $"Could not collect module exe paths for orphan sweep: {ex.Message}");
        }

        // The path-based sweep also catches processes that were stopped manually, because a manual
        // stop only drops the pid entry.
        LogReaped(
            _processManager.KillOrphansByPath(knownExecutables),
            "it runs one of our executables");

        ct.ThrowIfCancellationRequested();

        // Load settings
        _settings = _configStore.LoadSettings();

        // Start backup timer
        _backupTimer = new Timer(async _ => await BackupTickAsync(), null,
            TimeSpan.FromMinutes(_settings.Backups.IntervalMinutes),
            TimeSpan.FromMinutes(_settings.Backups.IntervalMinutes));

        // Start log cleanup timer (check every hour)
        _logCleanupTimer = new Timer(_ => CleanupLogs(), null,
            TimeSpan.FromHours(1),
            TimeSpan.FromHours(1));
    }

    private void LogReaped(IReadOnlyList<ReapedProcess> reaped, string reason)
    {
        // A null list from the process manager is treated as empty.
        foreach (var entry in reaped ?? Array.Empty<ReapedProcess>())
        {
            _logger.Warning("App",
                $"Startup cleanup ended {entry.Describe()}: {reason}, left running by the previous session.");
        }
    }

    private void StartStatisticsLoad(CancellationToken startupToken)
    {
        if (_statisticsService is null)
            return;

        try
        {
            _statisticsService.Initialize();
            _statisticsService.ApplySettings(_settings.Statistics);
            _statisticsLoadCts = CancellationTokenSource.CreateLinkedTokenSource(startupToken);
            var loadToken = _statisticsLoadCts.Token;
            // CancellationToken.None is passed so Task.Run never skips the delegate because of an
            // early cancel; the linked loadToken inside decides instead, letting ShutdownAsync and
            // Dispose stop it through _statisticsLoadCts.
            _statisticsLoadTask = Task.Run(
                () => LoadStatisticsHistoryAsync(loadToken),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A completed task stands in so StatisticsLoadTask and ShutdownAsync have something to
            // await even when setup threw.
            _statisticsLoadTask = Task.CompletedTask;
            _logger.Error("App", "Failed to initialize statistics; startup will continue", ex);
        }
    }

    private async Task LoadStatisticsHistoryAsync(CancellationToken ct)
    {
        if (_statisticsService is null)
            return;

        var stopwatch = Stopwatch.StartNew();

        try
        {
            await _statisticsService.LoadFromDiskAsync(ct).ConfigureAwait(false);
            _logger.Info("Statistics",
                $"History loaded in {stopwatch.ElapsedMilliseconds} ms; startup was not blocked");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.Debug("Statistics", "History loading cancelled during shutdown");
        }
        catch (Exception ex)
        {
            _logger.Error("App", "Failed to load stats history", ex);
        }
    }

    /// <summary>
    /// Gracefully shuts down the application.
    /// Cancels backups, cleans up resources.
    /// </summary>
    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        _logger.Info("App", "Shutting down...");
        _backupTimer?.Dispose();
        _logCleanupTimer?.Dispose();

        _statisticsLoadCts?.Cancel();
        if (_statisticsLoadTask is not null)
        {
            try
            {
                // A load that ignores its token no longer holds up shutdown beyond two seconds; on
                // timeout it is left running and only a warning is logged. An
                // OperationCanceledException is swallowed only when the caller's own token fired,
                // so any other cancellation still propagates.
                await _statisticsLoadTask.WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.Warning("Statistics", "History loader did not stop within 2 seconds");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        // Don't kill processes - modules manage their own lifecycle
        // Processes are killed on next startup via pids.json
    }

    /// <summary>
    /// Enables or disables Windows autostart for LantaNix.
    /// Uses platform autostart service to configure system startup.
    /// </summary>
    /// <param name="enable">True to enable autostart, false to disable.</param>
    public void ToggleAutostart(bool enable)
    {
        try
        {
            // With no process path an empty string is passed; what the autostart service does with
            // it depends on its implementation.
            var exePath = Environment.ProcessPath ?? "";
            if (enable)
                _autostart.Enable(exePath, "LantaNix Transcoder");
            else
                _autostart.Disable("LantaNix Transcoder");
        }
        catch (Exception ex)
        {
            _logger.Error("App", "Failed to toggle autostart", ex);
        }
    }

    private async Task BackupTickAsync()
    {
        try
        {
            // Wrapped in try/catch because the timer callback is effectively async void, and an
            // exception escaping it would not be observed.
            await _backupService.PerformBackupAsync(default);
        }
        catch (Exception ex)
        {
            _logger.Error("App", "Backup failed", ex);
        }
    }

    private void CleanupLogs()
    {
        try
        {
            if (!Directory.Exists(LogsDirectory)) return;

            // Remove old logs beyond retention period
            const int retentionDays = 30;
            // The size cap is applied after the age cutoff. For example, files of 600, 500 and 300
            // MB total 1.4 GB; deleting the oldest 600 MB leaves 800 MB.
            const long maxTotalBytes = 1024L * 1024 * 1024; // 1 GB

            var files = Directory.GetFiles(LogsDirectory, "*.log")
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.CreationTimeUtc)
                .ToList();

            // Delete logs older than retention period
            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
            foreach (var file in files.Where(f => f.CreationTimeUtc < cutoff))
            {
                // A delete that fails is ignored; the file stays in the list, so its size still
                // counts toward the cap below.
                try { file.Delete(); } catch { }
            }

            // Refresh list after age-based cleanup
            files = files.Where(f => f.Exists).OrderBy(f => f.CreationTimeUtc).ToList();

            // Check total size, keep at least the newest (current) log file
            var totalSize = files.Sum(f => f.Length);
            // The newest file is always kept, even when it alone is over the cap.
            while (totalSize > maxTotalBytes && files.Count > 1)
            {
                var oldest = files[0];
                totalSize -= oldest.Length;
                // The size is subtracted even when the delete fails, so a locked file cannot keep
                // this loop running.
                try { oldest.Delete(); } catch { }
                files.RemoveAt(0);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("App", "Log cleanup failed", ex);
        }
    }

    private void EnsureBundledFfmpeg()
    {
        var ffmpegDir = Path.Combine(RootPath, "ffmpeg");
        var ffmpegExe = Path.Combine(ffmpegDir, "ffmpeg.exe");

        // If ffmpeg.exe is already present nothing is copied, even when other files are missing
        // from the folder.
        if (File.Exists(ffmpegExe)) return;

        // Check if ffmpeg exists in the install directory (next to the exe)
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath);
        if (exeDir is null) return;

        var sourcePaths = new[]
        {
            Path.Combine(exeDir, "assets", "ffmpeg"),
            Path.Combine(exeDir, "ffmpeg")
        };

        string? sourceDir = null;
        foreach (var path in sourcePaths)
        {
            // The first folder that holds ffmpeg.exe wins, with assets/ffmpeg checked first, and
            // only that folder is copied.
            if (File.Exists(Path.Combine(path, "ffmpeg.exe")))
            {
                sourceDir = path;
                break;
            }
        }

        if (sourceDir is null) return;

        try
        {
            Directory.CreateDirectory(ffmpegDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                var destFile = Path.Combine(ffmpegDir, Path.GetFileName(file));
                // Existing files are never overwritten, so a user-replaced binary survives. Only
                // top-level files are copied; subfolders are not.
                if (!File.Exists(destFile))
                    File.Copy(file, destFile);
            }
            _logger.Info("App", $"Bundled FFmpeg copied from {sourceDir} to {ffmpegDir}");
        }
        catch (Exception ex)
        {
            _logger.Warning("App", $"Failed to copy bundled FFmpeg: {ex.Message}");
        }
    }

    /// <summary>
    /// Collects ProcessingAppPath from every stored module so KillOrphansByPath
    /// can also reclaim externally-managed children (e.g. srs.exe, MediaMTX) that
    /// have no entry in pids.json: an older/modified instance, or a ghost of the
    /// module currently being restored, keeps running and makes its creator fail
    /// with its unavoidable "already running" branch.
    /// </summary>
    private IEnumerable<string> CollectModuleExecutables()
    {
        // Paths are de-duplicated ignoring case, matching Windows file names; the lazy iterator
        // means LoadModules only runs when the caller enumerates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var modules = _configStore.LoadModules();
        foreach (var snap in modules)
        {
            var appPath = ExtractProcessingAppPath(snap);
            if (!string.IsNullOrWhiteSpace(appPath) && seen.Add(appPath))
                yield return appPath;
        }
    }

    private static string? ExtractProcessingAppPath(ModuleSnapshot snap)
    {
        // The top-level Data value takes precedence over extraConfig inside ModuleConfig. Both
        // names are matched case-insensitively, and only string values count.
        var extra = GetJsonStringCaseInsensitive(snap.Data, "processingAppPath");
        if (!string.IsNullOrWhiteSpace(extra)) return extra;

        if (snap.ModuleConfig is { ValueKind: JsonValueKind.Object } cfg &&
            cfg.TryGetProperty("extraConfig", out var inner) &&
            inner.ValueKind == JsonValueKind.Object)
        {
            return GetJsonStringCaseInsensitive(inner, "ProcessingAppPath");
        }
        return null;
    }

    private static string? GetJsonStringCaseInsensitive(JsonElement? el, string name)
    {
        if (el is not { ValueKind: JsonValueKind.Object } e) return null;
        foreach (var prop in e.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase) &&
                prop.Value.ValueKind == JsonValueKind.String)
                return prop.Value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Disposes all resources used by this service.
    /// </summary>
    public void Dispose()
    {
        _backupTimer?.Dispose();
        _logCleanupTimer?.Dispose();
        // Cancel can throw if the source is already disposed; it is cancelled before disposal so a
        // running loader sees the signal.
        try { _statisticsLoadCts?.Cancel(); }
        catch { /* best effort */ }
        _statisticsLoadCts?.Dispose();
        _initializationLock.Dispose();
    }
}
