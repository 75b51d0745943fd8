using System.Diagnostics;
using System.Text.Json;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>
/// Capability probe for ffmpeg encoders used for hardware transcoding.
///
/// Hardware encoders are DISCOVERED, not assumed: "this ffmpeg binary advertises the encoder"
/// is not a reliable signal — an Intel iGPU without an exposed render node, a GPU driver that
/// rejects the session, or a container without the device all fail at the first real encode
/// while ffmpeg was happily listing the encoder. The only trustworthy test is opening an encode
/// session, which is what this does: a 64×64 null-sink encode of a single synthetic frame.
///
/// Results cache in /data/encoders.json keyed by the ffmpeg version string (so a binary swap
/// re-probes), and are refreshed on demand from Settings → Encoders. The probe is bounded
/// (short timeout) and failure-tolerant: a hung or missing device reads as "not usable".
/// </summary>
public sealed class EncoderProbe
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private sealed class CacheFile
    {
        public string FfmpegVersion { get; set; } = "";
        public Dictionary<string, bool> Results { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private readonly string _cachePath;
    private readonly ILoggerService? _logger;
    private readonly object _sync = new();
    private bool _loaded;
    private CacheFile _cache = new();

    public EncoderProbe(string dataPath, ILoggerService? logger = null)
    {
        _cachePath = Path.Combine(dataPath, "encoders.json");
        _logger = logger;
    }

    /// <summary>Cached result only — no process spawn. Null when the encoder was never probed.</summary>
    public bool? GetCached(string encoder)
    {
        lock (_sync)
        {
            EnsureLoaded();
            // Lookup ignores case only for a newly made cache; a cache read from disk uses the
            // default comparer, because the deserializer builds its own dictionary.
            return _cache.Results.TryGetValue(encoder, out var usable) ? usable : null;
        }
    }

    /// <summary>
    /// Probe the given encoders against the ffmpeg binary at <paramref name="ffmpegPath"/>.
    /// Encoders already cached for this exact ffmpeg version are not re-probed unless
    /// <paramref name="force"/> is set. Returns an empty result when the binary is missing.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool>> ProbeAsync(
        string ffmpegPath, IReadOnlyList<string> encoders, bool force = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
        {
            return new Dictionary<string, bool>();
        }
        // If the version cannot be read it comes back as "", and all such unreadable binaries
        // share one cache entry.
        var version = await ReadVersionAsync(ffmpegPath, ct);
        if (ct.IsCancellationRequested)
        {
            return new Dictionary<string, bool>();
        }

        List<string> pending;
        lock (_sync)
        {
            EnsureLoaded();
            if (force || !string.Equals(_cache.FfmpegVersion, version, StringComparison.Ordinal))
            {
                // A version change or force throws away every cached result, not only the results
                // for the encoders asked for now.
                _cache = new CacheFile { FfmpegVersion = version };
            }
            // The list is taken under the lock, but the probes run outside it, so two callers at
            // once may probe the same encoder and the last write wins.
            pending = encoders.Where(e => !_cache.Results.ContainsKey(e)).ToList();
        }

        foreach (var encoder in pending)
        {
            if (ct.IsCancellationRequested)
            {
                // On cancel the loop stops early, but the results found so far are still saved,
                // and encoders not probed stay uncached.
                break;
            }
            var usable = await TryEncodeAsync(ffmpegPath, encoder, ct);
            if (ct.IsCancellationRequested)
            {
                break;
            }
            lock (_sync)
            {
                _cache.Results[encoder] = usable;
            }
        }
        if (pending.Count > 0)
        {
            Save();
            lock (_sync)
            {
                var usable = _cache.Results.Count(r => r.Value);
                _logger?.Info("EncoderProbe", $"Probed {pending.Count} encoder(s); {usable}/{_cache.Results.Count} usable on this machine");
            }
        }
        lock (_sync)
        {
            return new Dictionary<string, bool>(_cache.Results, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One encode session: a single frame of an animated gradient is NOT needed (a static
    /// null-source frame proves the encoder opens a session), fed to the encoder and discarded.
    /// exit code 0 ⇒ usable.
    /// </summary>
    private async Task<bool> TryEncodeAsync(string ffmpegPath, string encoder, CancellationToken ct)
    {
        try
        {
            // VAAPI needs a concrete render node (the first renderD* under /dev/dri)
            // and frames uploaded to the device.
            string? vaapiDevice = null;
            if (encoder.EndsWith("_vaapi", StringComparison.OrdinalIgnoreCase))
            {
                // The sort uses ordinal order, so the first device found is the same on every run,
                // e.g. renderD128 before renderD129.
                vaapiDevice = Directory.Exists("/dev/dri")
                    ? Directory.GetFiles("/dev/dri", "renderD*").OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault()
                    : null;
                if (vaapiDevice == null)
                {
                    return false;   // no render node => no VAAPI without declared device
                }
            }

            var argList = BuildProbeArguments(encoder, vaapiDevice);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in argList)
            {
                psi.ArgumentList.Add(a);
            }

            using var process = Process.Start(psi);
            if (process == null)
            {
                return false;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15-second limit covers only the wait for exit; a caller cancel and a timeout
            // both kill the process and return false.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { /* gone */ }
                return false;
            }
            // stdout and stderr are redirected but never read; with -loglevel error the output is
            // small enough that it does not block the process before exit.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger?.Debug("EncoderProbe", $"Probe of {encoder} failed to run: {ex.Message}");
            return false;
        }
    }

    internal static IReadOnlyList<string> BuildProbeArguments(string encoder, string? vaapiDevice = null)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error" };
        if (encoder.EndsWith("_vaapi", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(vaapiDevice))
        {
            args.AddRange(new[] { "-vaapi_device", vaapiDevice });
        }
        // The input is a 64×64 synthetic source at 10 fps, and "-t 0.1" limits it to one frame, so
        // each probe is a single short encode.
        args.AddRange(new[] { "-f", "lavfi", "-i", "nullsrc=s=64x64:r=10" });
        if (encoder.EndsWith("_vaapi", StringComparison.OrdinalIgnoreCase))
        {
            // VAAPI encoders need frames in device memory, so they are converted to nv12 and
            // uploaded to the device with the -vaapi_device set above.
            args.AddRange(new[] { "-vf", "format=nv12,hwupload" });
        }
        args.AddRange(new[] { "-t", "0.1", "-c:v", encoder, "-f", "null", "-" });
        return args;
    }

    private static async Task<string> ReadVersionAsync(string ffmpegPath, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = "-hide_banner -version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process == null)
            {
                return "";
            }
            // Only the first stdout line is kept as the version key.
            var first = await process.StandardOutput.ReadLineAsync(ct);
            await process.WaitForExitAsync(ct);
            return (first ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // _loaded is set before the read, so a corrupt or unreadable file is tried only once and
        // then replaced by an empty cache.
        _loaded = true;
        try
        {
            if (File.Exists(_cachePath))
            {
                _cache = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath)) ?? new CacheFile();
            }
        }
        catch
        {
            _cache = new CacheFile();
        }
    }

    private void Save()
    {
        try
        {
            CacheFile snapshot;
            lock (_sync)
            {
                // This is only a reference to the live object: the lock is released before
                // serialization, so a write running at the same moment may or may not be saved.
                snapshot = _cache;
            }
            var dir = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(snapshot, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger?.Debug("EncoderProbe", $"Cannot persist encoder cache: {ex.Message}");
        }
    }
}
