/*
 * Decides whether an FFmpeg hardware decoder actually decodes on this machine and remembers each
 * verdict in a JSON file under the data path. ProbeAsync reads the FFmpeg identity and checks the
 * in-memory cache. On a miss or a forced run it encodes a tiny H.264 clip into a fresh temporary
 * folder, decodes one frame with -hwaccel, then records and saves the outcome. GetCached answers
 * from the same cache without running anything. The cache is shared state guarded by _sync, loaded
 * lazily on first use and replaced whole when the FFmpeg identity changes; every FFmpeg run goes
 * through RunAsync with an argument list and a 15-second limit.
 */
using System.Diagnostics;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>Result of actually trying, rather than merely listing, a hardware decoder.</summary>
public sealed record HardwareDecodeProbeResult(string Method, bool Available, string Error = "");

/// <summary>
/// Determines whether an FFmpeg hardware decoder works on this machine. A listed
/// method can still be unusable because the device/driver/codec is absent, so
/// a one-frame H.264 sample is decoded with <c>-hwaccel</c>.
/// </summary>
public sealed class HardwareDecodeProbe
{
    /// <summary>
    /// Shape of the persisted JSON: the FFmpeg identity the results were measured with, plus one
    /// verdict per cache key.
    /// </summary>
    private sealed class CacheFile
    {
        public string FfmpegVersion { get; set; } = "";
        /// <summary>
        /// Keys ignore case, so "CUDA|0" and "cuda|0" share one entry; EnsureLoaded rebuilds this
        /// comparer after deserialising because the serializer would not keep it.
        /// </summary>
        public Dictionary<string, CachedResult> Results { get; set; }
            = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class CachedResult
    {
        public bool Available { get; set; }
        public string Error { get; set; } = "";
    }

    private readonly string _cachePath;
    private readonly ILoggerService? _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Set once the first load has been attempted, successful or not, so a missing or unreadable
    /// file is not read again on every call.
    /// </summary>
    private bool _loaded;
    private CacheFile _cache = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Tried in this order by CreateSampleAsync; the first encoder that yields a non-empty sample
    /// file is used.
    /// </summary>
    private static readonly string[] SampleEncoders = ["libx264", "libopenh264", "h264"];

    public HardwareDecodeProbe(string dataPath, ILoggerService? logger = null)
    {
        _cachePath = Path.Combine(dataPath, "hardware-decoders.json");
        _logger = logger;
    }

    /// <summary>Returns the cached verdict for this method/device without decoding.</summary>
    public HardwareDecodeProbeResult? GetCached(string method, string? device = null)
    {
        // Reads whatever the loaded cache holds; the FFmpeg identity is compared only in
        // ProbeAsync, not here.
        string key = CacheKey(method, device);
        lock (_sync)
        {
            EnsureLoaded();
            return _cache.Results.TryGetValue(key, out var cached)
                ? new HardwareDecodeProbeResult(method, cached.Available, cached.Error)
                : null;
        }
    }

    /// <summary>
    /// Decodes one synthetic H.264 frame using the requested hardware device.
    /// A changed FFmpeg executable clears previous verdicts because driver and
    /// codec support can differ between builds with the same option spelling.
    /// </summary>
    public async Task<HardwareDecodeProbeResult> ProbeAsync(
        string ffmpegPath,
        string method,
        string? device = null,
        bool force = false,
        CancellationToken ct = default)
    {
        // Normalised the same way CacheKey normalises, so " Cuda " and "cuda" hit one entry and
        // the returned Method is lower-case.
        method = (method ?? "").Trim().ToLowerInvariant();
        device = (device ?? "").Trim();
        // "none" asks for no hardware decoding, so it is reported available without starting
        // FFmpeg.
        if (method == "none")
            return new HardwareDecodeProbeResult(method, true);
        // IsSafeToken returns true for an empty string, hence the separate length check; any
        // character other than letters, digits, '-' and '_' is rejected before it can reach the
        // command line.
        if (!IsSafeToken(method) || method.Length == 0)
            return new HardwareDecodeProbeResult(method, false, "Invalid hardware-decoder name");
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            return new HardwareDecodeProbeResult(method, false, "FFmpeg path is empty");

        // An empty identity means the -version run did not exit with code 0, which also covers a
        // path that is not a runnable program.
        var version = await ReadVersionAsync(ffmpegPath, ct);
        if (version.Length == 0)
            return new HardwareDecodeProbeResult(method, false, "FFmpeg could not be started");
        string key = CacheKey(method, device);

        // A different identity discards every stored verdict in memory, and that reset reaches
        // disk only when this probe gets to Save. force skips only this lookup and keeps the other
        // entries.
        lock (_sync)
        {
            EnsureLoaded();
            if (!string.Equals(_cache.FfmpegVersion, version, StringComparison.Ordinal))
                _cache = new CacheFile { FfmpegVersion = version };
            else if (!force && _cache.Results.TryGetValue(key, out var cached))
                return new HardwareDecodeProbeResult(method, cached.Available, cached.Error);
        }

        // A unique folder per call lets concurrent probes write their sample files without
        // colliding; the finally block deletes it.
        string tempDir = Path.Combine(Path.GetTempPath(),
            "lantanix-hwprobe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            string sample = Path.Combine(tempDir, "sample.mp4");
            var sampleResult = await CreateSampleAsync(ffmpegPath, sample, ct);
            HardwareDecodeProbeResult result = sampleResult.Ok
                ? await TryDecodeAsync(ffmpegPath, sample, method, device, ct)
                : new HardwareDecodeProbeResult(method, false, sampleResult.Error);
            // A cancelled run is returned without being cached, saved or logged, so an interrupted
            // probe never becomes a stored "unavailable" verdict.
            if (ct.IsCancellationRequested)
                return result;

            lock (_sync)
                _cache.Results[key] = new CachedResult
                {
                    Available = result.Available,
                    Error = result.Error,
                };
            // Called outside the lock: Save copies the cache under _sync itself and writes the
            // file afterwards, so disk I/O never holds the lock.
            Save();
            _logger?.Info("HardwareDecodeProbe",
                "Hardware decoder " + method + (device.Length == 0 ? "" : " on " + device) + ": " +
                (result.Available ? "available" : "unavailable (" + result.Error + ")"));
            return result;
        }
        catch (Exception ex)
        {
            // A failure that escapes here is returned as unavailable and is not written to the
            // cache.
            _logger?.Debug("HardwareDecodeProbe", "Probe failed to run: " + ex.Message);
            return new HardwareDecodeProbeResult(method, false, ex.Message);
        }
        finally
        {
            try { Directory.Delete(tempDir, true); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Encodes two 64x64 frames of the lavfi test pattern with each encoder in turn; if none
    /// succeeds, the summary of the last failure is returned.
    /// </summary>
    private static async Task<(bool Ok, string Error)> CreateSampleAsync(
        string ffmpegPath, string outputPath, CancellationToken ct)
    {
        string lastError = "This FFmpeg build cannot create the H.264 probe sample";
        foreach (string encoder in SampleEncoders)
        {
            var (exitCode, _, stderr) = await RunAsync(ffmpegPath,
                ["-hide_banner", "-loglevel", "error", "-y",
                 "-f", "lavfi", "-i", "testsrc2=size=64x64:rate=5", "-frames:v", "2",
                 "-c:v", encoder, "-pix_fmt", "yuv420p", outputPath],
                ct);
            // Exit code 0 alone is not accepted; the output file must also exist and be non-empty.
            if (exitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0)
                return (true, "");
            // The previous message is the fallback, so an attempt that fails with empty stderr
            // keeps the earlier, more specific error.
            lastError = SummarizeError(stderr, lastError);
        }
        return (false, lastError);
    }

    /// <summary>
    /// Decodes only the first video stream of the sample, stops after one frame and discards it
    /// through the null muxer; exit code 0 is taken as the decoder being available.
    /// </summary>
    private static async Task<HardwareDecodeProbeResult> TryDecodeAsync(
        string ffmpegPath,
        string samplePath,
        string method,
        string device,
        CancellationToken ct)
    {
        var args = new List<string>
        {
            "-hide_banner", "-loglevel", "error",
            "-hwaccel", method,
        };
        // -hwaccel_device is passed only when a device was given, so FFmpeg chooses its own device
        // otherwise.
        if (device.Length > 0)
        {
            args.Add("-hwaccel_device");
            args.Add(device);
        }
        args.AddRange(["-i", samplePath, "-map", "0:v:0", "-frames:v", "1", "-f", "null", "-"]);

        var (exit, _, stderr) = await RunAsync(ffmpegPath, args, ct);
        return exit == 0
            ? new HardwareDecodeProbeResult(method, true)
            : new HardwareDecodeProbeResult(method, false,
                SummarizeError(stderr, "Hardware decoder could not initialise"));
    }

    /// <summary>Arguments are never concatenated into a shell string.</summary>
    internal static ProcessStartInfo BuildStartInfo(string ffmpegPath,
        IEnumerable<string> arguments)
    {
        // Each element goes into ArgumentList and is quoted on its own, so a temp path containing
        // spaces stays a single argument.
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string arg in arguments) startInfo.ArgumentList.Add(arg);
        return startInfo;
    }

    /// <summary>
    /// Never throws: a failed start, a timeout, cancellation or any exception comes back as exit
    /// code -1 with the message in StdErr.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunAsync(
        string ffmpegPath, IEnumerable<string> arguments, CancellationToken ct)
    {
        try
        {
            using var process = Process.Start(BuildStartInfo(ffmpegPath, arguments));
            if (process == null) return (-1, "", "FFmpeg could not be started");

            // Start both redirects before awaiting so a verbose driver error
            // cannot deadlock on a full stderr pipe.
            var stderrTask = process.StandardError.ReadToEndAsync();
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source fires on the caller's token or after 15 seconds, whichever comes
            // first.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch { /* best effort */ }
                // The caller's token decides the message: if it is not cancelled, the linked
                // source can only have fired because of the 15-second limit.
                return (-1, "", ct.IsCancellationRequested ? "Probe cancelled" : "FFmpeg probe timed out");
            }
            // After exit both pipes reach end of stream, so this waits only for the
            // already-running reads to finish.
            await Task.WhenAll(stderrTask, stdoutTask);
            return (process.ExitCode, await stdoutTask, await stderrTask);
        }
        catch (Exception ex)
        {
            return (-1, "", ex.Message);
        }
    }

    private static async Task<string> ReadVersionAsync(string ffmpegPath, CancellationToken ct)
    {
        var (exitCode, stdout, _) = await RunAsync(ffmpegPath, ["-hide_banner", "-version"], ct);
        if (exitCode != 0) return "";
        // If -version printed no lines, the path itself is used as the identity. Example: first
        // line L for a 1000-byte executable becomes "L|1000|<write-time ticks>".
        string firstLine = stdout.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim() ?? ffmpegPath;
        // The same ffmpeg version string can be built from different sources, so
        // the executable's size and mtime are folded into the cache key -
        // replacing the binary invalidates the verdicts.
        try
        {
            var info = new FileInfo(ffmpegPath);
            if (info.Exists)
                firstLine += $"|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            // Best-effort: an unreadable file keeps the old version-only key.
        }
        return firstLine;
    }

    /// <summary>
    /// Example: method " CUDA " with a null device gives "cuda|"; with device " 0 " it gives
    /// "cuda|0".
    /// </summary>
    private static string CacheKey(string method, string? device) =>
        method.Trim().ToLowerInvariant() + "|" + (device ?? "").Trim();

    /// <summary>Only short identifier-like method names are passed as arguments.</summary>
    private static bool IsSafeToken(string value) =>
        value.All(static c => char.IsLetterOrDigit(c) || c is '-' or '_');

    internal static string SummarizeError(string text, string fallback)
    {
        string[] lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(static s => s.Trim())
            .Where(static s => s.Length > 0)
            .ToArray();
        // Skips FFmpeg's generic trailing lines for the last specific one. Example: lines "Device
        // creation failed" then "Conversion failed!" yield "Device creation failed". If every line
        // is generic the last line is used, and with no lines the fallback.
        string best = lines.LastOrDefault(static s =>
                !s.StartsWith("Error opening output file", StringComparison.OrdinalIgnoreCase) &&
                !s.Equals("Conversion failed!", StringComparison.OrdinalIgnoreCase))
            ?? lines.LastOrDefault()
            ?? fallback;
        // Capped at 300 characters so a verbose driver message stays usable as a short error.
        return best.Length <= 300 ? best : best[..300];
    }

    // ---- persistence --------------------------------------------------

    private void EnsureLoaded()
    {
        // Both callers hold _sync here; _loaded is set before reading so a failing load is not
        // retried.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(_cachePath)) return;
            // A file containing JSON null deserialises to null and becomes an empty cache.
            var loaded = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath))
                         ?? new CacheFile();
            // Tolerate files with a null Results (corrupt/hand-edited), else
            // the dictionary copy below would throw on every probe call.
            loaded.Results = new Dictionary<string, CachedResult>(
                loaded.Results ?? new Dictionary<string, CachedResult>(),
                StringComparer.OrdinalIgnoreCase);
            _cache = loaded;
        }
        catch
        {
            // Unreadable or malformed JSON starts an empty cache, and the next Save overwrites the
            // file.
            _cache = new CacheFile();
        }
    }

    private void Save()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            CacheFile snapshot;
            // A deep copy is taken under the lock so the serializer never walks the dictionary
            // while another probe writes to it.
            lock (_sync)
            {
                snapshot = new CacheFile
                {
                    FfmpegVersion = _cache.FfmpegVersion,
                    Results = _cache.Results.ToDictionary(
                        static pair => pair.Key,
                        static pair => new CachedResult
                        {
                            Available = pair.Value.Available,
                            Error = pair.Value.Error,
                        },
                        StringComparer.OrdinalIgnoreCase),
                };
            }
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(snapshot, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger?.Debug("HardwareDecodeProbe", "Cannot persist decoder cache: " + ex.Message);
        }
    }
}
