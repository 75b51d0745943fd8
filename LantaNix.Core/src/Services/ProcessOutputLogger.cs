/*
 * Saves process output lines for each module into daily log files, and reads those files back when
 * a query comes in. Events from the event bus are only queued into a bounded channel. One
 * background loop drains the channel and appends each line through a cached StreamWriter keyed by
 * module and UTC date. Every two seconds a timer flushes those writers, closes the ones for
 * earlier days and saves the module id-to-name map to modules.json. An hourly timer deletes old
 * files. Initialize must run before anything is logged.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>
/// Logger wyjścia procesów modułów.
/// Zapisuje w czasie rzeczywistym surowe wiersze otrzymane przez
/// <see cref="IEventBus"/> jako zdarzenia <see cref="ProcessOutputLineEvent"/> do
/// plików <c>&lt;moduł&gt;/&lt;moduł&gt;_YYYY-MM-DD.log</c>.
///
/// Format wiersza: <c>[HH:mm:ss.fff] &lt;surowa linia&gt;</c> w czasie UTC.
/// Zgodny z <see cref="Abstractions.Models.ProcessOutputEntry"/>.
/// </summary>
public sealed class ProcessOutputLogger : IProcessOutputLogger, IDisposable
{
    private readonly string _baseDir;
    private readonly IEventBus _eventBus;
    private readonly ILoggerService _logger;
    private readonly IConfigurationStore? _configStore;
    private readonly string _defaultLogsPath;

    /// <summary>
    /// Open writers keyed as "&lt;moduleId&gt;_&lt;yyyy-MM-dd&gt;". Each writer is also its own
    /// lock, because the writer loop and the flush timer use it from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, StreamWriter> _writers = new();
    private Channel<ProcessOutputLineEvent>? _channel;
    private Task? _writerTask;
    private Timer? _flushTimer;
    private Timer? _cleanupTimer;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Latest display name seen for each module id. It is seeded from modules.json and saved by
    /// FlushAll whenever _moduleNamesDirty is set.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _moduleNames = new();
    private volatile bool _moduleNamesDirty;
    private volatile bool _disposed;

    public ProcessOutputLogger(
        string baseDir,
        IEventBus eventBus,
        ILoggerService logger,
        IConfigurationStore? configStore = null,
        string? defaultLogsPath = null)
    {
        _baseDir = baseDir;
        _eventBus = eventBus;
        _logger = logger;
        _configStore = configStore;
        _defaultLogsPath = defaultLogsPath ?? "";
    }

    public void Initialize()
    {
        Directory.CreateDirectory(_baseDir);
        LoadModuleNames();

        _cts = new CancellationTokenSource();
        // Holds up to 10000 pending lines. When it is full, DropOldest discards the oldest queued
        // line, so publishers never block. SingleReader matches the one WriterLoopAsync consumer.
        _channel = Channel.CreateBounded<ProcessOutputLineEvent>(new BoundedChannelOptions(10000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });

        // The subscription comes after the channel is created. OnOutputLine only enqueues, which
        // keeps file I/O off the publisher's thread.
        _eventBus.Subscribe<ProcessOutputLineEvent>(OnOutputLine);

        _writerTask = Task.Run(() => WriterLoopAsync(_cts.Token));
        _flushTimer = new Timer(_ => FlushAll(), null, 2000, 2000);
        // The first cleanup runs five minutes after start, then every hour.
        _cleanupTimer = new Timer(_ => CleanupOldFiles(), null, TimeSpan.FromMinutes(5), TimeSpan.FromHours(1));
    }

    private void OnOutputLine(ProcessOutputLineEvent evt)
    {
        // TryWrite never waits, because with DropOldest it makes room instead of failing. After
        // Dispose completes the writer, TryWrite returns false and the line is dropped.
        _channel?.Writer.TryWrite(evt);
    }

    private async Task WriterLoopAsync(CancellationToken ct)
    {
        try
        {
            // A failed line is logged and skipped, so one bad write does not stop the loop.
            // Cancellation from Dispose ends the loop quietly.
            await foreach (var evt in _channel!.Reader.ReadAllAsync(ct))
            {
                try { WriteLineToFile(evt); }
                catch (Exception ex) { _logger.Warning("ProcessOutputLogger", $"Write error: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.Error("ProcessOutputLogger", $"Writer loop error: {ex.Message}"); }
    }

    private void WriteLineToFile(ProcessOutputLineEvent evt)
    {
        var dateStr = evt.TimestampUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The file is chosen by the event's UTC date, not the current date. A line stamped just
        // before midnight UTC but processed after midnight still goes into the earlier day's file.
        var cacheKey = $"{evt.ModuleId}_{dateStr}";

        var writer = _writers.GetOrAdd(cacheKey, _ =>
        {
            var subDir = Path.Combine(_baseDir, evt.ModuleId);
            Directory.CreateDirectory(subDir);
            var path = Path.Combine(subDir, $"{evt.ModuleId}_{dateStr}.log");
            // Append mode reopens an existing day file without truncating it. FileShare.Read lets
            // QueryAsync read the file while it is held open. AutoFlush is off because FlushAll
            // flushes every two seconds.
            return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096)) { AutoFlush = false };
        });

        var timeStr = evt.TimestampUtc.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
        lock (writer) writer.WriteLine($"[{timeStr}] {evt.Line}");

        // The name map is marked dirty only when a module is new or renamed, so modules.json is
        // rewritten only when something changed.
        if (!_moduleNames.TryGetValue(evt.ModuleId, out var existing) || existing != evt.ModuleName)
        {
            _moduleNames[evt.ModuleId] = evt.ModuleName;
            _moduleNamesDirty = true;
        }
    }

    private void FlushAll()
    {
        // Each flush runs under that writer's lock, so it cannot interleave with a WriteLine in
        // progress. Failures are ignored so the timer keeps running.
        foreach (var kv in _writers)
        {
            try { lock (kv.Value) kv.Value.Flush(); } catch { }
        }

        var todayUtc = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var kv in _writers)
        {
            // Keys end with their date, so any writer not for today's UTC date is removed and
            // closed. A late line for that date reopens the file in append mode.
            if (!kv.Key.EndsWith(todayUtc) && _writers.TryRemove(kv.Key, out var w))
            {
                try { lock (w) { w.Flush(); w.Dispose(); } } catch { }
            }
        }

        if (_moduleNamesDirty)
        {
            // The flag is cleared before serializing. A name change made in the meantime sets it
            // again and is saved on the next tick.
            _moduleNamesDirty = false;
            try
            {
                var json = JsonSerializer.Serialize(
                    _moduleNames.ToDictionary(kv => kv.Key, kv => kv.Value),
                    new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(Path.Combine(_baseDir, "modules.json"), json);
            }
            catch { }
        }
    }

    private void CleanupOldFiles()
    {
        try
        {
            // Age is judged by the file's last write time, not the date in its name, so a file
            // still being appended keeps a fresh timestamp.
            var cutoffUtc = DateTime.UtcNow.AddDays(-30);
            foreach (var moduleDir in Directory.EnumerateDirectories(_baseDir))
            {
                foreach (var file in Directory.EnumerateFiles(moduleDir, "*.log"))
                {
                    try { if (File.GetLastWriteTimeUtc(file) < cutoffUtc) File.Delete(file); }
                    catch { }
                }

                // Module folders left empty by the deletions are removed too.
                try { if (!Directory.EnumerateFileSystemEntries(moduleDir).Any()) Directory.Delete(moduleDir); }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("ProcessOutputLogger", $"Cleanup error: {ex.Message}");
        }
    }

    public async Task<List<ProcessOutputEntry>> QueryAsync(ProcessOutputQuery query, CancellationToken ct = default)
    {
        var results = new List<ProcessOutputEntry>();
        // Copies the name map so concurrent updates cannot change it during the query. Unknown ids
        // fall back to the id itself.
        var moduleNames = new Dictionary<string, string>(_moduleNames);

        IEnumerable<string> dirs;
        if (!string.IsNullOrEmpty(query.ModuleId))
        {
            var dir = Path.Combine(_baseDir, query.ModuleId!);
            dirs = Directory.Exists(dir) ? [dir] : [];
        }
        else
        {
            dirs = Directory.Exists(_baseDir) ? Directory.EnumerateDirectories(_baseDir) : [];
        }

        // Without bounds, the query covers the last seven days up to now.
        var dateFrom = query.From ?? DateTime.UtcNow.AddDays(-7);
        var dateTo = query.To ?? DateTime.UtcNow;

        foreach (var dir in dirs)
        {
            ct.ThrowIfCancellationRequested();
            var moduleId = Path.GetFileName(dir);
            var moduleName = moduleNames.GetValueOrDefault(moduleId, moduleId);

            // Within one module folder the names differ only by their yyyy-MM-dd suffix, so
            // sorting by name reads the oldest day first.
            foreach (var file in Directory.EnumerateFiles(dir, "*.log").OrderBy(f => f))
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileNameWithoutExtension(file);
                // The date is taken after the last underscore, so module ids that contain
                // underscores still parse. Files without a valid date are skipped.
                var lastUnderscore = name.LastIndexOf('_');
                if (lastUnderscore < 0) continue;
                var dateStr = name[(lastUnderscore + 1)..];
                if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var fileDate))
                    continue;
                // This whole-day check skips files outside the range without opening them. Exact
                // timestamps are checked per line below.
                if (fileDate.Date < dateFrom.Date || fileDate.Date > dateTo.Date) continue;

                await foreach (var rawLine in ReadLinesAsync(file, ct))
                {
                    // Returns as soon as MaxLines entries are collected, counted across all files.
                    // A MaxLines of zero or less yields an empty list.
                    if (results.Count >= query.MaxLines) return results;
                    var entry = ParseLine(rawLine, fileDate, moduleId, moduleName);
                    if (entry is null) continue;
                    if (entry.TimestampUtc < dateFrom || entry.TimestampUtc > dateTo) continue;
                    if (string.IsNullOrEmpty(query.SearchText) ||
                        entry.Line.Contains(query.SearchText, StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(entry);
                    }
                }
            }
        }

        return results;
    }

    private static ProcessOutputEntry? ParseLine(string rawLine, DateTime fileDate, string moduleId, string moduleName)
    {
        // Expects '[' at index 0, a 12-character time at 1..12 and ']' at 13, as written by
        // WriteLineToFile. For "[08:15:02.347] ok", the time parses to 08:15:02.347 and the text
        // starts at index 15, giving "ok". Lines in any other shape return null.
        if (rawLine.Length < 14 || rawLine[0] != '[' || rawLine[13] != ']') return null;
        var timeStr = rawLine.Substring(1, 12);
        if (!TimeSpan.TryParseExact(timeStr, "hh\\:mm\\:ss\\.fff", CultureInfo.InvariantCulture, out var ts)) return null;
        // The date comes from the file name and the time from the line, which together rebuild the
        // UTC timestamp.
        return new ProcessOutputEntry
        {
            TimestampUtc = fileDate.Date + ts,
            ModuleId = moduleId,
            ModuleName = moduleName,
            Line = rawLine.Length > 15 ? rawLine[15..] : ""
        };
    }

    private static async IAsyncEnumerable<string> ReadLinesAsync(string path, [EnumeratorCancellation] CancellationToken ct)
    {
        // FileShare.ReadWrite allows reading a file the logger still holds open for appending.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs);
        while (!ct.IsCancellationRequested)
        {
            var line = await sr.ReadLineAsync(ct);
            if (line is null) break;
            yield return line;
        }
    }

    /// <summary>
    /// Returns a copy of every id and name seen so far, including those loaded from modules.json.
    /// </summary>
    public IReadOnlyList<(string ModuleId, string ModuleName)> GetKnownModules() =>
        _moduleNames.Select(kv => (kv.Key, kv.Value)).ToList();

    private void LoadModuleNames()
    {
        try
        {
            var path = Path.Combine(_baseDir, "modules.json");
            // A missing, empty or malformed file leaves the map as it is. Errors are ignored so
            // Initialize continues.
            if (!File.Exists(path)) return;
            var json = File.ReadAllText(path);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict is null) return;
            foreach (var kv in dict)
                _moduleNames[kv.Key] = kv.Value;
        }
        catch { }
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (_disposed) return;
        _disposed = true;

        // First the loop and the channel are stopped, and the timers are disposed so they stop
        // firing. Then there is a wait of up to two seconds for the loop. A final FlushAll flushes
        // and saves the names before every remaining writer is closed.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _channel?.Writer.TryComplete();
        _flushTimer?.Dispose();
        _cleanupTimer?.Dispose();
        try { _writerTask?.Wait(2000); } catch { }
        FlushAll();
        foreach (var kv in _writers)
        {
            try { lock (kv.Value) kv.Value.Dispose(); } catch { }
        }
        _writers.Clear();
        try { _cts?.Dispose(); } catch { }
    }
}
