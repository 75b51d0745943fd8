/*
 * Collects system resource samples and per-module metric samples on three timers, keeps them in
 * memory under one lock, and writes the current UTC day's samples to JSON files in a "stat" folder
 * under the data path. SampleTick appends resource samples. ModuleSampleTick pulls metrics from a
 * caller-supplied source when settings and authorization both allow it. OnProcessStopped appends a
 * zero sample for the stopped module. DumpToDiskAsync, LoadFromDiskAsync and
 * LoadModuleHistoryAsync all run under one single-slot semaphore, keep one sample per timestamp,
 * and drop data older than the retention window. Initialize must run before any sampling happens,
 * and Dispose stops the timers.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>
/// The dump and load paths take _sync while holding _dumpLock, and never take them in the opposite
/// order; the tick methods and getters take only _sync.
/// </summary>
public sealed class StatisticsService : IStatisticsService, IDisposable
{
    private readonly ISystemMonitor _systemMonitor;
    private readonly IEventBus _eventBus;
    private readonly ILoggerService _logger;
    private readonly string _statsDir;
    private readonly object _sync = new();
    /// <summary>
    /// Single slot, so file reads and writes never overlap; timed dumps skip when it is busy, while
    /// loads wait for it.
    /// </summary>
    private readonly SemaphoreSlim _dumpLock = new(1, 1);
    private readonly List<ResourceSample> _resourceSamples = new();
    private readonly Dictionary<string, ModuleMetrics> _moduleMetrics = new();
    private readonly Dictionary<string, List<ModuleMetricsSample>> _moduleHistory = new();
    /// <summary>
    /// Module ids that gained samples since the last module dump; DumpModuleHistoryAsync writes
    /// only these and then empties the set.
    /// </summary>
    private readonly HashSet<string> _dirtyModules = new(); // 只写脏模块
    private Timer? _sampleTimer;
    private Timer? _dumpTimer;
    private Timer? _moduleSampleTimer;
    /// <summary>
    /// 0 or 1, swapped atomically so Initialize does its work once.
    /// </summary>
    private int _initialized;
    /// <summary>
    /// ApplySettings can replace this 72-hour default, with a floor of one hour.
    /// </summary>
    private TimeSpan _retention = TimeSpan.FromHours(72);
    private bool _moduleMetricsEnabled = true;
    private DateTime _lastDump = DateTime.UtcNow;
    /// <summary>
    /// While this is null, module sampling does nothing.
    /// </summary>
    private Func<IEnumerable<(string Id, ModuleMetrics Metrics)>>? _moduleSource;
    private readonly IAuthService? _authService;
    /// <summary>
    /// The settings half of the module gate; ReapplyModuleMetricsGate combines it with
    /// authorization.
    /// </summary>
    private bool _moduleMetricsWantedBySettings = true;

    public StatisticsService(string dataPath,
        ISystemMonitor systemMonitor,
        IEventBus eventBus,
        ILoggerService logger,
        IAuthService? authService = null)
    {
        _systemMonitor = systemMonitor;
        _eventBus = eventBus;
        _logger = logger;
        _authService = authService;
        _statsDir = Path.Combine(dataPath, "stat");
        if (_authService is not null)
        {
            // Recomputes the gate whenever authentication changes; Dispose removes this handler.
            _authService.IsAuthenticatedChanged += ReapplyModuleMetricsGate;
        }
    }

    /// <summary>
    /// 计算“模块统计采样/落盘”的总开关：设置开启，且无鉴权服务或授权允许 statistics。
    /// 鉴权状态变化时按当前态重算。
    /// </summary>
    private void ReapplyModuleMetricsGate()
    {
        // With no auth service the gate follows settings alone; with one, the gate is false
        // whenever "statistics" is not allowed, even if settings enable it.
        _moduleMetricsEnabled =
            _moduleMetricsWantedBySettings &&
            (_authService is null || _authService.IsFeatureAllowed("statistics"));
    }

    /// <summary>当前“模块统计”采样是否实际开启（受设置与授权双重控制）。</summary>
    public bool ModuleMetricsCollectionActive => _moduleMetricsEnabled;

    public void Initialize()
    {
        // A second call returns here, so timers and the event subscription are not created twice.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        if (!Directory.Exists(_statsDir)) Directory.CreateDirectory(_statsDir);

        _sampleTimer = new Timer(_ => SampleTick(), null, 1000, 1000);
        // ObjectDisposedException is swallowed because a tick can still fire after Dispose has
        // released the semaphore; DumpToDiskAsync logs every other failure itself.
        _dumpTimer = new Timer(async _ =>
        {
            try { await DumpToDiskAsync(); }
            catch (ObjectDisposedException) { }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        _moduleSampleTimer = new Timer(_ => ModuleSampleTick(), null, 5000, 5000);

        _eventBus.Subscribe<ProcessStoppedEvent>(OnProcessStopped);
    }

    private void OnProcessStopped(ProcessStoppedEvent evt)
    {
        // The zero sample is added even when the module gate is off or the module had no history,
        // and the module is marked dirty so the next dump writes it.
        var zeroSample = new ModuleMetricsSample
        {
            Timestamp = DateTime.UtcNow,
            Fps = 0, Bitrate = 0, Drop = 0, Speed = 0
        };
        lock (_sync)
        {
            if (!_moduleHistory.TryGetValue(evt.ModuleId, out var list))
            {
                list = new List<ModuleMetricsSample>();
                _moduleHistory[evt.ModuleId] = list;
            }
            list.Add(zeroSample);
            _dirtyModules.Add(evt.ModuleId);
        }
    }

    public void SetSamplingInterval(double seconds)
    {
        // For example, 0.05 s gives 50 ms, which is raised to 100 ms; 2.5 s gives 2500 ms. Before
        // Initialize there is no timer, so nothing changes.
        var ms = Math.Max(100, (int)(seconds * 1000));
        _sampleTimer?.Change(ms, ms);
    }

    public void ApplySettings(StatisticsSettings settings)
    {
        _moduleMetricsWantedBySettings = settings.ModuleMetricsEnabled;
        ReapplyModuleMetricsGate();
        // A value of 0 or below still keeps one hour.
        _retention = TimeSpan.FromHours(Math.Max(1, settings.RetentionHours));
        // The system interval has a 500 ms floor; for example, a setting of 0 seconds samples
        // every 500 ms.
        var intervalMs = Math.Max(500, settings.SystemSamplingIntervalSeconds * 1000);
        _sampleTimer?.Change(intervalMs, intervalMs);
        // The module interval has a 1000 ms floor.
        var moduleIntervalMs = Math.Max(1000, settings.ModuleSamplingIntervalSeconds * 1000);
        _moduleSampleTimer?.Change(moduleIntervalMs, moduleIntervalMs);
    }

    public void SetModuleSource(Func<IEnumerable<(string ModuleId, ModuleMetrics Metrics)>>? source)
    {
        // The source is invoked outside the lock on each module tick, so a replacement takes
        // effect at the next tick.
        _moduleSource = source;
    }

    public void Rescan()
    {
    }

    public async Task LoadFromDiskAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_statsDir)) return;

        // 重载可能与定时 DumpToDiskAsync 竞争同一磁盘文件，
        // 必须先拿 _dumpLock 再读盘（流式读取期间仍持锁）。
        await _dumpLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cutoff is computed once, so file skipping, file filtering and the memory merge
            // all use the same line.
            var cutoff = DateTime.UtcNow - _retention;
            // Expired day files are deleted before the scan.
            CleanupOldResourceFiles(cutoff);

            // Streaming scan + UTC cutoff/dedup. JSON files are read one sample at a time with
            // IAsyncEnumerable so large files cannot exhaust memory, and samples sharing
            // a timestamp are kept only once.
            var loaded = new Dictionary<DateTime, ResourceSample>();
            var total = 0;
            // Files are read in name order, which for the stats_yyyyMMdd naming is date order.
            foreach (var file in Directory.GetFiles(_statsDir, "stats_*.json").OrderBy(f => f))
            {
                ct.ThrowIfCancellationRequested();
                // One UTC file per date; an entirely expired day can be skipped.
                if (TryParseSystemStatsDate(file, out var dayStart) && IsWholeDayOutsideRetention(dayStart, cutoff)) continue;
                // The total counts every retained sample, including repeated timestamps, so the
                // difference with unique keys gives the duplicate count.
                total += await LoadResourceFileAsync(file, cutoff, loaded, ct).ConfigureAwait(false);
            }

            // Unique samples from disk only, taken before the memory merge.
            var accepted = loaded.Count;
            lock (_sync)
            {
                // On a shared timestamp the in-memory sample replaces the one read from disk.
                foreach (var s in _resourceSamples.Where(s => s.Timestamp > cutoff))
                    loaded[s.Timestamp] = s;
                _resourceSamples.Clear();
                _resourceSamples.AddRange(loaded.Values.OrderBy(s => s.Timestamp));
            }
            // For example, 10 retained samples with 2 repeated timestamps give 8 unique and 2
            // discarded. The logged count also includes memory-only samples.
            var discarded = Math.Max(0, total - accepted);
            _logger.Info("Statistics", $"Loaded {loaded.Count} unique system sample(s); discarded {discarded} duplicate(s)");
        }
        finally
        {
            _dumpLock.Release();
        }
    }

    private async Task<int> LoadResourceFileAsync(string file,
        DateTime cutoff,
        Dictionary<DateTime, ResourceSample> loaded,
        CancellationToken ct)
    {
        try
        {
            // Peeks at the first character to tell a JSON array apart from the older layout.
            var first = await ReadFirstNonWhitespaceCharAsync(file, ct).ConfigureAwait(false);
            // An empty or whitespace-only file contributes nothing.
            if (first is null) return 0;
            if (first is not '[')
            {
                // Any file not starting with '[' is treated as the legacy layout and moved aside,
                // contributing no samples.
                ArchiveLegacyStatsFile(file);
                return 0;
            }

            var accepted = 0;
            await using var stream = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            await foreach (var s in JsonSerializer.DeserializeAsyncEnumerable<ResourceSample>(stream, cancellationToken: ct).ConfigureAwait(false))
            {
                if (s is null || s.Timestamp <= cutoff) continue;
                accepted++;
                loaded[s.Timestamp] = s; // last duplicate wins; memory is proportional to unique retained seconds
            }
            return accepted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Warning("Statistics", $"Skipping malformed stats file {Path.GetFileName(file)}: {ex.Message}");
            return 0;
        }
    }

    private void ArchiveLegacyStatsFile(string file)
    {
        try
        {
            // The backup name no longer ends in ".json", so later scans for stats_*.json skip it.
            var backup = file + ".v2.bak";
            if (!File.Exists(backup))
            {
                // Only the first legacy copy is kept; once a backup exists, later legacy files are
                // deleted.
                File.Move(file, backup);
                _logger.Info("Statistics", $"Archived legacy v2 stats file: {Path.GetFileName(file)}");
            }
            else File.Delete(file);
        }
        catch (Exception ex)
        {
            _logger.Warning("Statistics", $"Failed to archive v2 stats {Path.GetFileName(file)}: {ex.Message}");
        }
    }

    private static async Task<char?> ReadFirstNonWhitespaceCharAsync(string file, CancellationToken ct)
    {
        await using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
        var buffer = new char[1];
        while (await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false) > 0)
        {
            var ch = buffer[0];
            // U+FEFF is also skipped in case a byte-order mark reaches the decoded text.
            if (!char.IsWhiteSpace(ch) && ch != '\uFEFF') return ch;
        }
        return null;
    }

    public async Task DumpToDiskAsync(CancellationToken ct = default)
    {
        // A zero timeout means a dump that finds a load or another dump running is skipped, not
        // queued; the next timer tick tries again.
        if (!await _dumpLock.WaitAsync(0, ct).ConfigureAwait(false)) return;

        try
        {
            var now = DateTime.UtcNow;
            // Day boundaries come from DateTime.UtcNow, so files split at UTC midnight.
            var dayStart = now.Date;
            var dayEnd = dayStart.AddDays(1);

            // 统一按 UTC 日归集。
            List<ResourceSample> todaySamples;
            lock (_sync)
            {
                var cutoff = now - _retention;
                // Expired samples are pruned from memory here; SampleTick never prunes.
                _resourceSamples.RemoveAll(s => s.Timestamp < cutoff);
                // One sample per timestamp, the last one added, sorted by time.
                todaySamples = _resourceSamples
                    .Where(s => s.Timestamp >= dayStart && s.Timestamp < dayEnd)
                    .GroupBy(s => s.Timestamp)
                    .Select(g => g.Last())
                    .OrderBy(s => s.Timestamp)
                    .ToList();
            }

            // With no samples for today, today's file is left untouched.
            if (todaySamples.Count > 0)
            {
                // The file is rewritten wholesale from memory, so today's earlier disk samples
                // survive a restart only if LoadFromDiskAsync merged them back first.
                var dateKey = now.ToString("yyyyMMdd");
                var file = $"stats_{dateKey}.json";
                var path = Path.Combine(_statsDir, file);
                var json = JsonSerializer.Serialize(todaySamples, new JsonSerializerOptions { WriteIndented = false });
                // 写临时文件再原子替换，避免半截文件。
                // 偶发文件锁/瞬断重试；最终失败由外层 catch 记日志，不阻塞采集。
                await WriteWithRetryAsync(path, json, ct).ConfigureAwait(false);
            }

            // 落模块历史
            await DumpModuleHistoryAsync(ct);

            // 按保留期清理，采样与模块采样用同一截止线，磁盘占用可预测。
            var retentionCutoff = now - _retention;
            CleanupOldResourceFiles(retentionCutoff);
            CleanupOldModuleFiles(retentionCutoff);

            _lastDump = now;
        }
        catch (Exception ex)
        {
            // Any failure, including one from the final write attempt, is logged here, and the
            // semaphore is still released in finally.
            _logger.Error("Statistics", "Failed to dump stats", ex);
        }
        finally
        {
            _dumpLock.Release();
        }
    }

    /// <summary>原子写：先写同目录 .tmp 再 Move 覆盖，失败最多重试 2 次（共 3 次，避免意外锁/瞬断丢样本）。</summary>
    internal static async Task WriteWithRetryAsync(string path, string content, CancellationToken ct)
    {
        // Waits 100 ms after the first failure and 300 ms after the second.
        int[] backoffMs = [100, 300];
        var tmp = path + ".tmp";
        // Three attempts in all; the filter lets the third IOException or
        // UnauthorizedAccessException reach the caller.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The temp file sits beside the target, so the move is a rename within one
                // directory.
                await File.WriteAllTextAsync(tmp, content, ct).ConfigureAwait(false);
                File.Move(tmp, path, overwrite: true);
                break;
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 2)
            {
                // A leftover temp file is removed before the retry; failures to delete it are
                // ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                // Cancellation during the delay ends the retries with an exception.
                await Task.Delay(backoffMs[attempt], ct).ConfigureAwait(false);
            }
        }
    }

    public IReadOnlyList<ResourceSample> GetResourceSamples()
    {
        // Returns a copy made under the lock, so callers can enumerate it while ticks keep adding
        // samples.
        lock (_sync) return [.. _resourceSamples];
    }

    public ModuleMetrics? GetModuleMetrics(string moduleId)
    {
        // The last metrics stored by ModuleSampleTick; idle ticks do not update it, and unknown
        // ids give null.
        lock (_sync) return _moduleMetrics.GetValueOrDefault(moduleId);
    }

    public IReadOnlyList<ModuleMetricsSample> GetModuleHistory(string moduleId)
    {
        // A copy for known modules, an empty list otherwise.
        lock (_sync) return _moduleHistory.TryGetValue(moduleId, out var h) ? [.. h] : [];
    }

    public async Task<IReadOnlyList<ModuleMetricsSample>> LoadModuleHistoryAsync(string moduleId, CancellationToken ct = default)
    {
        if (!Directory.Exists(_statsDir)) return Array.Empty<ModuleMetricsSample>();

        // Unlike the timed dump, this waits for the lock instead of giving up.
        await _dumpLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var retentionCutoff = DateTime.UtcNow - _retention;
            // 读历史前先回收过期模块采样文件，保证过期数据不会重新塞回缓存。
            CleanupOldModuleFiles(retentionCutoff);

            var loaded = new Dictionary<DateTime, ModuleMetricsSample>();
            // The glob can match other ids that share this prefix; IsFileOfModule filters those
            // out.
            var pattern = $"module_{moduleId}_*.json";
            foreach (var file in Directory.GetFiles(_statsDir, pattern).Where(f => IsFileOfModule(f, moduleId)).OrderBy(f => f))
            {
                // 整日都在保留期外的文件直接跳过；
                // 截止线内同一时刻的样本只保留一份。
                if (TryParseModuleStatsDate(file, out var dayStart) && IsWholeDayOutsideRetention(dayStart, retentionCutoff)) continue;

                try
                {
                    await using var stream = new FileStream(
                        file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await foreach (var s in JsonSerializer.DeserializeAsyncEnumerable<ModuleMetricsSample>(stream, cancellationToken: ct).ConfigureAwait(false))
                    {
                        // Samples at or before the cutoff are dropped; a later file overwrites an
                        // earlier one on a shared timestamp.
                        if (s is null || s.Timestamp <= retentionCutoff) continue;
                        loaded[s.Timestamp] = s;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // An unreadable file is skipped, keeping the samples already read from it and
                    // continuing with the rest.
                    _logger.Warning("Statistics", $"Failed to read module stats {Path.GetFileName(file)}: {ex.Message}");
                }
            }

            lock (_sync)
            {
                if (_moduleHistory.TryGetValue(moduleId, out var inMemory))
                {
                    // In-memory samples replace disk samples on a shared timestamp.
                    foreach (var s in inMemory.Where(s => s.Timestamp > retentionCutoff)) loaded[s.Timestamp] = s;
                }
            }

            // The merged result goes only to the caller; _moduleHistory is left unchanged.
            return loaded.Values.OrderBy(s => s.Timestamp).ToList();
        }
        finally
        {
            _dumpLock.Release();
        }
    }

    /// <summary>
    /// The timer does not wait for this async void callback, so slow monitor calls can let ticks
    /// overlap. The bare catch stops any failure from escaping the callback. The timestamp is taken
    /// after all six reads finish.
    /// </summary>
    private async void SampleTick()
    {
        try
        {
            var cpu = await _systemMonitor.GetCpuUsageAsync();
            var gpu = await _systemMonitor.GetGpuUsageAsync();
            var ram = await _systemMonitor.GetRamUsageAsync();
            var (down, up) = await _systemMonitor.GetNetworkThroughputAsync();
            var gpuTemp = await _systemMonitor.GetGpuTemperatureAsync();
            var (diskRead, diskWrite) = await _systemMonitor.GetDiskThroughputAsync();

            var sample = new ResourceSample
            {
                Timestamp = DateTime.UtcNow,
                CpuPercent = cpu,
                GpuPercent = gpu,
                RamPercent = ram,
                NetworkDownMbps = down,
                NetworkUpMbps = up,
                GpuTemperature = gpuTemp,
                DiskReadMBps = diskRead,
                DiskWriteMBps = diskWrite
            };

            lock (_sync) _resourceSamples.Add(sample);
        }
        catch {}
    }

    private void ModuleSampleTick()
    {
        try
        {
            // The gate is checked on each tick, so a change in settings or authorization applies
            // at the next tick.
            if (!_moduleMetricsEnabled) return;
            // Reads the field once, so a concurrent SetModuleSource cannot change it between the
            // null check and the call.
            var source = _moduleSource; if (source is null) return;
            var now = DateTime.UtcNow;
            var cutoff = now - _retention;

            foreach (var (id, metrics) in source())
            {
                // Idle modules are skipped when fps, bitrate and speed are all zero or below, even
                // if drops are nonzero.
                if (metrics.Fps <= 0 && metrics.Bitrate <= 0 && metrics.Speed <= 0) continue;

                // Every module sampled in one tick shares the same timestamp.
                var sample = new ModuleMetricsSample
                {
                    Timestamp = now,
                    Fps = metrics.Fps,
                    Bitrate = metrics.Bitrate,
                    Drop = metrics.Drop,
                    Speed = metrics.Speed
                };

                lock (_sync)
                {
                    if (!_moduleHistory.TryGetValue(id, out var list))
                    {
                        list = new List<ModuleMetricsSample>();
                        _moduleHistory[id] = list;
                    }
                    list.Add(sample);
                    _dirtyModules.Add(id); // 标记脏模块
                    // 内存里也只保留保留期内的样本，长期开启不至于无界增长。
                    if (list.Count % 100 == 0) list.RemoveAll(s => s.Timestamp < cutoff);
                    _moduleMetrics[id] = metrics;
                }
            }
        }
        catch {}
    }

    private async Task DumpModuleHistoryAsync(CancellationToken ct = default)
    {
        Dictionary<string, List<ModuleMetricsSample>> snapshot;
        var now = DateTime.UtcNow;
        var dayStart = now.Date;
        var dayEnd = dayStart.AddDays(1);

        lock (_sync)
        {
            // With nothing dirty, the dump does no file I/O for modules.
            if (_dirtyModules.Count == 0) return;
            snapshot = new Dictionary<string, List<ModuleMetricsSample>>();
            var cutoff = now - _retention;
            foreach (var moduleId in _dirtyModules)
            {
                if (_moduleHistory.TryGetValue(moduleId, out var list))
                {
                    list.RemoveAll(s => s.Timestamp < cutoff);
                    // 按 UTC 日归集
                    snapshot[moduleId] = list
                        .Where(s => s.Timestamp >= dayStart && s.Timestamp < dayEnd)
                        .GroupBy(s => s.Timestamp)
                        .Select(g => g.Last())
                        .OrderBy(s => s.Timestamp)
                        .ToList();
                }
            }
            // The set is cleared before writing, so a module whose write fails is retried only
            // after it gains a new sample. Its samples remain in memory and go out with the next
            // full-day snapshot.
            _dirtyModules.Clear();
        }

        var dateKey = now.ToString("yyyyMMdd");

        foreach (var (moduleId, list) in snapshot)
        {
            // A dirty module with no samples for today, such as one with only older samples,
            // writes nothing.
            if (list.Count == 0) continue;
            try
            {
                var file = $"module_{moduleId}_{dateKey}.json";
                var path = Path.Combine(_statsDir, file);
                // Samples already in today's file, e.g. from before a restart, are kept, and memory
                // wins on a shared timestamp. A file that does not parse is replaced.
                var onDisk = new List<ModuleMetricsSample>();
                try
                {
                    if (File.Exists(path))
                        onDisk = JsonSerializer.Deserialize<List<ModuleMetricsSample>>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)) ?? onDisk;
                }
                catch (JsonException ex) { _logger.Warning("Statistics", $"Failed to read module stats {file}: {ex.Message}"); }
                // Disk samples come first and memory second, so Last keeps the in-memory sample on
                // a shared timestamp.
                var merged = onDisk.Concat(list).GroupBy(s => s.Timestamp).Select(g => g.Last()).OrderBy(s => s.Timestamp).ToList();
                var json = JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = false });
                // 原子写 + 重试（与系统资源统计一致）
                await WriteWithRetryAsync(path, json, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning("Statistics", $"Failed to dump module stats for {moduleId}: {ex.Message}");
            }
        }
    }

    private static bool IsFileOfModule(string file, string moduleId)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var last = name.LastIndexOf('_');
        // For example, module_cam_2_<date> gives "module_cam_2", which does not equal
        // "module_cam", so module "cam" does not claim module "cam_2"'s files.
        return last >= 0 && string.Equals(name[..last], $"module_{moduleId}", StringComparison.Ordinal);
    }

    private void CleanupOldResourceFiles(DateTime cutoff)
    {
        try
        {
            if (!Directory.Exists(_statsDir)) return;
            foreach (var file in Directory.GetFiles(_statsDir, "stats_*.json"))
            {
                // Parse the UTC date encoded in the filename (stats_yyyyMMdd.json), NOT file mtime,
                // so a file is removed once its whole day lies outside the retention period.
                if (!TryParseSystemStatsDate(file, out var fileDate)) continue;
                if (!IsWholeDayOutsideRetention(fileDate, cutoff)) continue;

                // One undeletable file is logged and the loop continues with the others.
                try { File.Delete(file); }
                catch (Exception ex) { _logger.Warning("Statistics", $"Failed to delete expired stats file {Path.GetFileName(file)}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Statistics", $"Failed to clean expired system statistics: {ex.Message}");
        }
    }

    private void CleanupOldModuleFiles(DateTime cutoff)
    {
        try
        {
            if (!Directory.Exists(_statsDir)) return;
            foreach (var file in Directory.GetFiles(_statsDir, "module_*_*.json"))
            {
                // Same rationale as CleanupOldResourceFiles: use the filename date, not mtime.
                // Naming: module_{moduleId}_{yyyyMMdd}.json
                if (!TryParseModuleStatsDate(file, out var fileDate)) continue;
                if (!IsWholeDayOutsideRetention(fileDate, cutoff)) continue;

                try { File.Delete(file); }
                catch (Exception ex) { _logger.Warning("Statistics", $"Failed to delete expired module stats {Path.GetFileName(file)}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Statistics", $"Failed to clean expired module statistics: {ex.Message}");
        }
    }

    internal static bool TryParseSystemStatsDate(string file, out DateTime date)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        // The prefix check ignores case; 6 is the length of "stats_".
        var raw = name.StartsWith("stats_", StringComparison.OrdinalIgnoreCase)
            ? name[6..] : "";
        return DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);
    }

    internal static bool TryParseModuleStatsDate(string file, out DateTime date)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var last = name.LastIndexOf('_');
        // A name with no underscore gives an empty string, which fails to parse.
        var raw = last >= 0 ? name[(last + 1)..] : "";
        return DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);
    }

    private static bool IsWholeDayOutsideRetention(DateTime fileDate, DateTime cutoff)
        => fileDate.Date.AddDays(1) <= cutoff;

    public void Dispose()
    {
        if (_authService is not null)
        {
            _authService.IsAuthenticatedChanged -= ReapplyModuleMetricsGate;
        }
        // Timer disposal does not wait for running callbacks; a dump that then reaches the
        // disposed semaphore ends in the ObjectDisposedException caught in Initialize.
        _sampleTimer?.Dispose();
        _dumpTimer?.Dispose();
        _moduleSampleTimer?.Dispose();
        _dumpLock.Dispose();
    }
}
