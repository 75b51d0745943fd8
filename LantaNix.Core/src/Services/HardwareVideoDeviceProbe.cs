/*
 * Lists the hardware video devices that an FFmpeg executable can open for a given encoder backend.
 * It launches FFmpeg as a child process with a tiny synthetic input and judges each device by the
 * exit code or the stderr text. Results go into a JSON cache file, keyed by normalized backend and
 * tied to the FFmpeg version line. DiscoverAsync normalizes the backend, reads the version, then
 * checks or resets the cache under a lock. It runs the platform-specific discovery and stores and
 * saves the result unless the call was cancelled or a probe timed out. Every child run goes
 * through RunAsync, which applies an 8-second limit and reports timeouts through an async-local
 * flag set per discovery call.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Services;

/// <summary>
/// Enumerate the *actual* devices that the shipped FFmpeg exposes for each hardware video
/// encoder, so the UI offers a concrete list (GPU 0, GPU 1, render node …) instead of making
/// drivers choice silently. Results are cached per backend and bound to the FFmpeg version.
/// </summary>
public sealed partial class HardwareVideoDeviceProbe
{
    private readonly string _cachePath;
    private readonly ILoggerService? _logger;
    /// <summary>
    /// Set on the first EnsureLoaded call even if reading the file fails, so the file is read at
    /// most once per instance.
    /// </summary>
    private bool _loaded;
    private readonly object _sync = new();
    /// <summary>
    /// Guarded by _sync and replaced wholesale when the schema or FFmpeg version no longer matches.
    /// </summary>
    private CacheFile _cache = new() { Schema = CacheSchema };
    // Set per discovery call so probes can report a timeout back to the caller's flow.
    private static readonly AsyncLocal<StrongBox<bool>?> ProbeTimedOut = new();

    /// <summary>
    /// A loaded file with any other schema makes GetCached return null and makes DiscoverAsync
    /// start a fresh cache.
    /// </summary>
    private const string CacheSchema = "devices-v2";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public HardwareVideoDeviceProbe(string dataPath, ILoggerService? logger = null)
    {
        _cachePath = Path.Combine(dataPath, "hardware-video-devices.json");
        _logger = logger;
    }

    /// <summary>
    /// Only reads the cache and never runs FFmpeg; returns a copy so callers cannot change the
    /// stored list, or null if this backend was never stored.
    /// </summary>
    public IReadOnlyList<HardwareVideoDevice>? GetCached(string backend)
    {
        var key = NormalizeBackend(backend);
        lock (_sync)
        {
            EnsureLoaded();
            if (!string.Equals(_cache.Schema, CacheSchema, StringComparison.Ordinal))
                return null;
            return _cache.Results.TryGetValue(key, out var devices) ? devices.ToArray() : null;
        }
    }

    public async Task<IReadOnlyList<HardwareVideoDevice>> DiscoverAsync(string ffmpegPath, string backend,
        bool force = false, CancellationToken ct = default)
    {
        var key = NormalizeBackend(backend);
        // Returns an empty list for unknown backends or a missing executable without touching the
        // cache.
        if (key == "software" || string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            return Array.Empty<HardwareVideoDevice>();

        // Read outside the lock because it starts a process and awaits it.
        var version = await ReadVersionAsync(ffmpegPath, ct);
        lock (_sync)
        {
            EnsureLoaded();
            // A version change discards the results for every backend, not only this one; force
            // only skips a cache hit.
            if (!string.Equals(_cache.Schema, CacheSchema, StringComparison.Ordinal) ||
                !string.Equals(_cache.FfmpegVersion, version, StringComparison.Ordinal))
                _cache = new CacheFile { Schema = CacheSchema, FfmpegVersion = version };
            else if (!force && _cache.Results.TryGetValue(key, out var cached))
                return cached.ToArray();
        }

        // The box is a shared reference, so when RunAsync sets its Value deeper in this async
        // flow, the change is visible here after the awaits.
        var timedOut = new StrongBox<bool>();
        ProbeTimedOut.Value = timedOut;
        // On Windows, AMF and QSV reuse the D3D11 adapter list filtered by name, so an adapter
        // named "AMD Radeon ..." is kept for amf. On Linux, QSV keeps VAAPI nodes whose label
        // contains "intel", such as "Intel GPU". Any other OS and backend pair yields an empty
        // list.
        IReadOnlyList<HardwareVideoDevice> found = key switch
        {
            "nvenc" => await DiscoverNvencAsync(ffmpegPath, ct),
            "d3d11va" when OperatingSystem.IsWindows() => Rebackend(await DiscoverD3d11Async(ffmpegPath, ct), key),
            "amf" when OperatingSystem.IsWindows() => FilterD3d11(await DiscoverD3d11Async(ffmpegPath, ct), key, "amd", "radeon"),
            "qsv" when OperatingSystem.IsWindows() => FilterD3d11(await DiscoverD3d11Async(ffmpegPath, ct), key, "intel"),
            "qsv" when OperatingSystem.IsLinux() => FilterByName(await DiscoverVaapiAsync(ffmpegPath, ct), key, "intel"),
            "vaapi" when OperatingSystem.IsLinux() => await DiscoverVaapiAsync(ffmpegPath, ct),
            _ => Array.Empty<HardwareVideoDevice>()
        };

        // A cancelled or timed-out discovery may be incomplete, so it is returned but not cached.
        if (ct.IsCancellationRequested || timedOut.Value) return found;
        // Save is called after the lock is released and takes its own reference to the cache under
        // the lock.
        lock (_sync) _cache.Results[key] = found.ToList();
        Save();
        _logger?.Info(nameof(HardwareVideoDeviceProbe), $"Discovered {found.Count} {key} video device(s)");
        return found;
    }

    // Probes each D3D11 adapter index and reads the "Using device ..." line for its name,
    // so the index can be used with `-init_hw_device d3d11va=ec_probe:<index>`.
    private static async Task<IReadOnlyList<HardwareVideoDevice>> DiscoverD3d11Async(string ffmpegPath, CancellationToken ct)
    {
        var result = new List<HardwareVideoDevice>();
        // Tries adapter indexes 0 to 7; a failing index is skipped rather than ending the loop, so
        // the results can have gaps such as 0 and 2.
        for (var index = 0; index < 8 && !ct.IsCancellationRequested; index++)
        {
            var probe = await RunAsync(ffmpegPath,
                ["-hide_banner", "-loglevel", "verbose", "-init_hw_device", $"d3d11va=ec_probe:{index}",
                 "-f", "lavfi", "-i", "nullsrc=s=16x16:r=1", "-frames:v", "1", "-f", "null", "-"], ct);
            // The verbose log level is what makes FFmpeg print the "Using device" line on stderr.
            var name = ParseD3d11DeviceName(probe.StandardError);
            // Basic Render Driver is the software fallback, not a real video GPU.
            if (probe.ExitCode == 0 && !string.IsNullOrWhiteSpace(name) &&
                !name.Contains("Microsoft Basic Render", StringComparison.OrdinalIgnoreCase))
                result.Add(new HardwareVideoDevice("d3d11", index.ToString(CultureInfo.InvariantCulture), name));
        }
        return result;
    }

    /// <summary>
    /// Keeps devices whose display name contains any marker (case-insensitive) and relabels them
    /// with the caller's backend, keeping the adapter index as selector.
    /// </summary>
    private static IReadOnlyList<HardwareVideoDevice> FilterD3d11(
        IReadOnlyList<HardwareVideoDevice> devices, string backend, params string[] vendorMarkers)
        => devices
            .Where(d => vendorMarkers.Any(marker => d.DisplayName.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Select(d => new HardwareVideoDevice(backend, d.Selector, d.DisplayName))
            .ToArray();

    private static IReadOnlyList<HardwareVideoDevice> FilterByName(
        IReadOnlyList<HardwareVideoDevice> devices, string backend, params string[] markers)
        => devices
            .Where(d => markers.Any(marker => d.DisplayName.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Select(d => new HardwareVideoDevice(backend, d.Selector, d.DisplayName))
            .ToArray();

    /// <summary>
    /// Relabels the "d3d11" entries from DiscoverD3d11Async with the normalized key "d3d11va".
    /// </summary>
    private static IReadOnlyList<HardwareVideoDevice> Rebackend(IReadOnlyList<HardwareVideoDevice> devices, string backend)
        => devices.Select(d => new HardwareVideoDevice(backend, d.Selector, d.DisplayName)).ToArray();

    private static async Task<IReadOnlyList<HardwareVideoDevice>> DiscoverNvencAsync(string ffmpegPath, CancellationToken ct)
    {
        // `-gpu list` prints one "GPU #0 - <name>" line per device.
        var result = await RunAsync(ffmpegPath,
            ["-hide_banner", "-loglevel", "verbose", "-f", "lavfi", "-i", "nullsrc=s=16x16:r=1", "-frames:v", "1",
             "-c:v", "h264_nvenc", "-gpu", "list", "-f", "null", "-"], ct);
        // Devices come only from parsing stderr; the exit code is not checked.
        return ParseNvencDevices(result.StandardError);
    }

    private static async Task<IReadOnlyList<HardwareVideoDevice>> DiscoverVaapiAsync(string ffmpegPath, CancellationToken ct)
    {
        // Probes DRM render nodes; hosts without this directory report no VAAPI devices.
        var dri = "/dev/dri";
        if (!Directory.Exists(dri)) return Array.Empty<HardwareVideoDevice>();

        var result = new List<HardwareVideoDevice>();
        // Ordinal sorting gives a stable order, so renderD128 comes before renderD129; the full
        // node path becomes the selector.
        foreach (var node in Directory.GetFiles(dri, "renderD*").OrderBy(p => p, StringComparer.Ordinal))
        {
            // Only the exit code decides whether the node is usable, so the log level is kept at
            // error.
            var probe = await RunAsync(ffmpegPath,
                ["-hide_banner", "-loglevel", "error", "-init_hw_device", $"vaapi=ec_probe:{node}",
                 "-f", "lavfi", "-i", "nullsrc=s=16x16:r=1", "-frames:v", "1", "-f", "null", "-"], ct);
            if (probe.ExitCode == 0)
                result.Add(new HardwareVideoDevice("vaapi", node, ReadLinuxDrmDisplayName(node)));
        }
        return result;
    }

    private static string ReadLinuxDrmDisplayName(string renderNode)
    {
        // If sysfs cannot be read, the label falls back to the bare node name, such as
        // "renderD128".
        var name = Path.GetFileName(renderNode);
        try
        {
            var deviceDir = Path.Combine("/sys/class/drm", name, "device");
            // The sysfs vendor file holds a hex PCI ID that LinuxVendorName maps to a vendor
            // label.
            var vendor = LinuxVendorName(File.ReadAllText(Path.Combine(deviceDir, "vendor")).Trim());
            var driver = "";
            var driverDir = new DirectoryInfo(Path.Combine(deviceDir, "driver"));
            // The driver label is the final name of the driver symlink target; if it cannot be
            // resolved, the label omits it.
            try { driver = driverDir.ResolveLinkTarget(false)?.Name ?? ""; }
            catch { /* driver may be unresolvable */ }
            return string.IsNullOrWhiteSpace(driver) ? vendor + " GPU" : vendor + " GPU (" + driver + ")";
        }
        catch { return name; }
    }

    /// <summary>
    /// Trimmed and lowercased first, so "0x10DE" also maps to NVIDIA; unknown IDs give "DRM".
    /// </summary>
    internal static string LinuxVendorName(string vendorId) => (vendorId ?? "").Trim().ToLowerInvariant() switch
    {
        "0x8086" => "Intel",
        "0x1002" or "0x1022" => "AMD",
        "0x10de" => "NVIDIA",
        _ => "DRM"
    };

    // "[AVHWDeviceContext @ 0x..] Using device 0 (Intel(R) UHD Graphics) (..)."
    internal static string? ParseD3d11DeviceName(string text)
    {
        // Null text is treated as empty, so the result is null rather than an exception.
        var m = D3d11DeviceLine().Match(text ?? "");
        return m.Success ? m.Groups["name"].Value.Trim() : null;
    }

    // "[NVENC @ 0x..] GPU #0 - NVIDIA GeForce RTX 2060 [7.5]".
    internal static IReadOnlyList<HardwareVideoDevice> ParseNvencDevices(string text)
    {
        var result = new List<HardwareVideoDevice>();
        foreach (Match m in NvencDeviceLine().Matches(text ?? ""))
        {
            var selector = m.Groups["index"].Value;
            var name = m.Groups["name"].Value.Trim().TrimEnd(']');
            // Keeps the first entry for each GPU index if FFmpeg prints the same index twice.
            if (!result.Any(d => d.Selector == selector))
                result.Add(new HardwareVideoDevice("nvenc", selector, name));
        }
        return result;
    }

    /// <summary>
    /// "cuda" is an alias for nvenc and "d3d11" for d3d11va; null or unknown values map to
    /// "software", which DiscoverAsync answers with an empty list.
    /// </summary>
    internal static string NormalizeBackend(string? backend) => (backend ?? "").Trim().ToLowerInvariant() switch
    {
        "cuda" or "nvenc" => "nvenc",
        "d3d11" or "d3d11va" => "d3d11va",
        "qsv" => "qsv",
        "amf" => "amf",
        "vaapi" => "vaapi",
        _ => "software"
    };

    /// <summary>
    /// Does not throw; start failures, timeouts and exceptions come back as exit code -1 with a
    /// message in StandardError.
    /// </summary>
    private static async Task<ProcessResult> RunAsync(string executable, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = executable,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument separately, so the caller never has to quote
            // values such as a render-node path.
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            if (process == null) return new ProcessResult(-1, "", "Process did not start");

            // Both streams are drained before waiting so a full pipe buffer cannot stall the
            // child.
            var stderr = process.StandardError.ReadToEndAsync(ct);
            var stdout = process.StandardOutput.ReadToEndAsync(ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout token is linked to the caller's token, so caller cancellation also lands
            // in the catch below and sets the timed-out flag.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                // Reaches the box created by the DiscoverAsync call in this async flow; outside
                // such a call, for example during ReadVersionAsync, nothing is flagged.
                if (ProbeTimedOut.Value is { } flag) flag.Value = true;
                return new ProcessResult(-1, "", "Probe timed out");
            }
            var exit = process.ExitCode;
            var output = await stdout;
            var error = await stderr;
            return new ProcessResult(exit, output, error);
        }
        catch (Exception ex) { return new ProcessResult(-1, "", ex.Message); }
    }

    private static async Task<string> ReadVersionAsync(string ffmpegPath, CancellationToken ct)
    {
        var probe = await RunAsync(ffmpegPath, ["-hide_banner", "-version"], ct);
        // The first non-empty stdout line of "-version" becomes the cache's version key.
        var firstLine = probe.StandardOutput.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        // If FFmpeg printed nothing, the key is built from the file's UTC write-time ticks and its
        // size, so replacing the binary still invalidates the cache.
        return firstLine.Length > 0
            ? firstLine.Trim()
            : $"{File.GetLastWriteTimeUtc(ffmpegPath).Ticks}:{new FileInfo(ffmpegPath).Length}";
    }

    private void EnsureLoaded()
    {
        // Callers hold _sync.
        if (_loaded) return;
        _loaded = true;
        try
        {
            // Unreadable or invalid JSON, or a null deserialization result, leaves an empty cache
            // with the current schema.
            if (File.Exists(_cachePath))
                _cache = JsonSerializer.Deserialize<CacheFile>(File.ReadAllText(_cachePath)) ?? new CacheFile { Schema = CacheSchema };
        }
        catch
        {
            _cache = new CacheFile { Schema = CacheSchema };
        }
    }

    private void Save()
    {
        try
        {
            CacheFile snapshot;
            // Only the reference is taken under the lock; serialization and the file write happen
            // outside it.
            lock (_sync) snapshot = _cache;
            var parent = Path.GetDirectoryName(_cachePath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(snapshot, JsonOptions));
        }
        catch (Exception ex) { _logger?.Debug(nameof(HardwareVideoDeviceProbe), "Cannot persist device cache: " + ex.Message); }
    }

    [GeneratedRegex(@"Using device\s+[^\r\n(]*\((?<name>[^\r\n]+)\)\.?", RegexOptions.IgnoreCase)]
    private static partial Regex D3d11DeviceLine();
    /// <summary>
    /// Captures the digits after "GPU #" as the index and the rest of the line up to a ']' as the
    /// name, with '-' or ':' as the separator.
    /// </summary>
    [GeneratedRegex(@"GPU\s*#(?<index>\d+)\s*[-:]\s*(?<name>[^\r\n\]]+)", RegexOptions.IgnoreCase)]
    private static partial Regex NvencDeviceLine();

    /// <summary>
    /// The shape persisted to hardware-video-devices.json: schema tag, FFmpeg version key, and
    /// device lists per normalized backend.
    /// </summary>
    private sealed class CacheFile
    {
        public string Schema { get; set; } = "";
        public string FfmpegVersion { get; set; } = "";
        public Dictionary<string, List<HardwareVideoDevice>> Results { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
}
