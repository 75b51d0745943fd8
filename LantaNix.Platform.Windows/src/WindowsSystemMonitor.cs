using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;

namespace LantaNix.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsSystemMonitor : ISystemMonitor, IDisposable
{
    /// <summary>
    /// All metrics are cached for _cacheDuration, so polling faster than every 3 s returns the same
    /// value without touching the counters.
    /// </summary>
    private PerformanceCounter? _cpuCounter;
    private byte _cachedCpu;
    private DateTime _cpuCacheTime = DateTime.MinValue;

    private byte _cachedRam;
    private DateTime _ramCacheTime = DateTime.MinValue;

    private List<PerformanceCounter>? _gpuCounters;
    private bool _gpuCountersInitialized;
    private byte _cachedGpu;
    private DateTime _gpuCacheTime = DateTime.MinValue;

    // GPU temperature cache — a failed probe (-1) is cached for the same duration as a success.
    private short _cachedGpuTemp = -1;
    private DateTime _gpuTempCacheTime = DateTime.MinValue;

    private (float RxMbps, float TxMbps) _cachedNet;
    private DateTime _netCacheTime = DateTime.MinValue;
    private long _lastBytesReceived;
    private long _lastBytesSent;
    private DateTime _lastNetSampleTime = DateTime.MinValue;

    private PerformanceCounter? _diskReadCounter;
    private PerformanceCounter? _diskWriteCounter;
    private bool _diskCountersInitialized;
    private (float ReadMBs, float WriteMBs) _cachedDiskIo;
    private DateTime _diskIoCacheTime = DateTime.MinValue;

    private readonly TimeSpan _cacheDuration = TimeSpan.FromSeconds(3);

    public WindowsSystemMonitor()
    {
        // Initialize CPU counter
        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // Rate counters return 0 on their first NextValue, so a priming sample is taken now to
            // make the first real read meaningful.
            _cpuCounter.NextValue();
        }
        catch { }

        // Disk counters are cheap: create the "_Total" counter handles and take a first
        // sample eagerly.
        InitDiskCounters();

        // GPU counters are not created on the calling thread: InitGpuCounters enumerates the
        // whole "GPU Engine" perf category and creates a counter per 3D-engine instance, which
        // can be slow, so it runs once as a background task.
        _ = Task.Run(InitGpuCounters);
    }

    public Task<byte> GetCpuUsageAsync()
    {
        if ((DateTime.UtcNow - _cpuCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedCpu);

        try
        {
            if (_cpuCounter != null)
                _cachedCpu = (byte)Math.Clamp(_cpuCounter.NextValue(), 0, 100);
        }
        catch { }

        _cpuCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedCpu);
    }

    private void InitGpuCounters()
    {
        if (_gpuCountersInitialized) return;
        // The flag is set before the work begins, so a failed enumeration leaves an empty list,
        // which reports 0 % until later polls add instances.
        _gpuCountersInitialized = true;

        try
        {
            var counters = new List<PerformanceCounter>();
            var category = new PerformanceCounterCategory("GPU Engine");
            // Only the actual 3D/Graphics engine instances report real shader load
            // (video decode, copy and compute engines show near-zero), so GPU usage is
            // the max of those 3D samples.
            var instanceNames = category.GetInstanceNames()
                .Where(n => n.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) >= 0
                         || n.IndexOf("engtype_Graphics", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();

            foreach (var instance in instanceNames)
            {
                var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance);
                // Primed for the same reason as the CPU counter: the first sample is always 0.
                counter.NextValue();
                counters.Add(counter);
            }

            _gpuCounters = counters;
        }
        catch
        {
            _gpuCounters = new();
        }
    }

    private void AddNewGpuCounters()
    {
        try
        {
            var known = new HashSet<string>(_gpuCounters!.Select(c => c.InstanceName));
            foreach (var instance in new PerformanceCounterCategory("GPU Engine").GetInstanceNames())
            {
                if (known.Contains(instance)) continue;
                if (instance.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0
                    && instance.IndexOf("engtype_Graphics", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance);
                counter.NextValue();
                _gpuCounters.Add(counter);
            }
        }
        catch { }
    }

    public Task<byte> GetGpuUsageAsync()
    {
        if ((DateTime.UtcNow - _gpuCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedGpu);

        if (_gpuCounters != null)
            AddNewGpuCounters();

        // Until the background init assigns _gpuCounters, this reads null and reports 0 without
        // caching a real value.
        if (_gpuCounters == null || _gpuCounters.Count == 0)
        {
            // Counters were never started (or none exist on this host).
            _gpuCacheTime = DateTime.UtcNow;
            return Task.FromResult<byte>(0);
        }

        try
        {
            float max = 0;
            // The loop runs backward so RemoveAt on a stale counter does not shift indices that
            // have not been visited yet.
            for (int i = _gpuCounters.Count - 1; i >= 0; i--)
            {
                try
                {
                    var v = _gpuCounters[i].NextValue();
                    if (v > max) max = v;
                }
                catch
                {
                    // Counter instance went stale (e.g. the engine power-gated) — drop it
                    // instead of re-throwing every poll.
                    _gpuCounters[i].Dispose();
                    _gpuCounters.RemoveAt(i);
                }
            }
            _cachedGpu = (byte)Math.Clamp(max, 0, 100);
        }
        catch
        {
            _cachedGpu = 0;
        }

        _gpuCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedGpu);
    }

    /// <summary>
    /// Reads the GPU temperature via nvidia-smi (NVIDIA) first, then falls back to the
    /// Windows thermal zone sensors (MSAcpi_ThermalZoneTemperature in "root\WMI").
    /// Returns -1 when neither source is available.
    /// </summary>
    public Task<short> GetGpuTemperatureAsync()
    {
        if ((DateTime.UtcNow - _gpuTempCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedGpuTemp);

        // The value is reset before probing, so a run where both sources fail caches -1 rather
        // than the previous reading.
        _cachedGpuTemp = -1;

        // 1. Try NVIDIA-specific: nvidia-smi gpu temperature
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("nvidia-smi", "--query-gpu=temperature.gpu --format=csv,noheader,nounits");
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc != null)
            {
                // Read stdout BEFORE waiting for exit — the reverse order deadlocks as
                // soon as nvidia-smi's output exceeds the pipe buffer.
                var readTask = proc.StandardOutput.ReadLineAsync();
                var output = readTask.Wait(2000) ? (readTask.Result ?? "") : "";
                // The read and the exit wait are each bounded at 2 s, and a hung nvidia-smi is
                // killed, so it cannot block the caller indefinitely.
                if (!proc.WaitForExit(2000))
                {
                    try { proc.Kill(); } catch { }
                }
                // Only the first line is read, so on hosts with several GPUs this reports the
                // first GPU.
                if (short.TryParse(output.Trim(), out var temp) && temp > 0)
                {
                    _cachedGpuTemp = temp;
                    _gpuTempCacheTime = DateTime.UtcNow;
                    return Task.FromResult(_cachedGpuTemp);
                }
            }
        }
        catch { }

        // 2. Try Thermal Zone WMI
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "root\\WMI",
                "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            foreach (System.Management.ManagementObject obj in searcher.Get())
            {
                // The WMI value is in tenths of a kelvin: 3132 / 10 − 273.15 ≈ 40 °C. The 0–150
                // range rejects bogus sensor values.
                var temp = (short)(Convert.ToDouble(obj["CurrentTemperature"]) / 10.0 - 273.15);
                // ACPI thermal zones are usually board or CPU sensors, so this fallback gives a
                // system temperature rather than a GPU-specific one.
                if (temp > 0 && temp < 150)
                {
                    _cachedGpuTemp = temp;
                    break;
                }
            }
        }
        catch { }

        _gpuTempCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedGpuTemp);
    }

    public Task<byte> GetRamUsageAsync()
    {
        if ((DateTime.UtcNow - _ramCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedRam);

        try
        {
            var info = System.GC.GetGCMemoryInfo();
            // TotalAvailableMemoryBytes can reflect a container or job memory limit rather than
            // physical RAM, so usage is relative to that figure.
            long totalMB = info.TotalAvailableMemoryBytes / (1024 * 1024);
            // A new counter is created on each refresh; "Available MBytes" is an instantaneous
            // value, so it needs no priming.
            using var availCounter = new PerformanceCounter("Memory", "Available MBytes");
            float availMB = availCounter.NextValue();
            _cachedRam = totalMB > 0
                ? (byte)Math.Clamp((1.0 - (availMB / totalMB)) * 100, 0, 100)
                : (byte)0;
        }
        catch
        {
            _cachedRam = 0;
        }

        _ramCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedRam);
    }

    public Task<(float inMbps, float upMbps)> GetNetworkThroughputAsync()
    {
        if ((DateTime.UtcNow - _netCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedNet);

        try
        {
            long totalReceived = 0;
            long totalSent = 0;

            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    var stats = nic.GetIPStatistics();
                    totalReceived += stats.BytesReceived;
                    totalSent += stats.BytesSent;
                }
            }

            var sampleTime = DateTime.UtcNow;
            var elapsedSeconds = (sampleTime - _lastNetSampleTime).TotalSeconds;
            // Rates are only computed once a previous total exists and at least 0.5 s have passed.
            // Example: 12,500,000 bytes received over 2 s gives 50 Mbps.
            if (elapsedSeconds > 0.5 && _lastBytesReceived > 0)
            {
                float rxMbps = (float)(((totalReceived - _lastBytesReceived) * 8.0 / elapsedSeconds) / 1_000_000.0);
                float txMbps = (float)(((totalSent - _lastBytesSent) * 8.0 / elapsedSeconds) / 1_000_000.0);
                // Totals can drop when an interface goes down or its counters reset; clamping at 0
                // hides the negative delta for that one sample.
                _cachedNet = (Math.Max(0, rxMbps), Math.Max(0, txMbps));
            }

            _lastBytesReceived = totalReceived;
            _lastBytesSent = totalSent;
            _lastNetSampleTime = sampleTime;
        }
        catch { }

        _netCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedNet);
    }

    private void InitDiskCounters()
    {
        if (_diskCountersInitialized) return;
        _diskCountersInitialized = true;
        try
        {
            _diskReadCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
            _diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
            _diskReadCounter.NextValue();
            _diskWriteCounter.NextValue();
        }
        catch { }
    }

    /// <summary>
    /// Physical disk read/write throughput in MB/s (bytes ÷ 1024²), taken from the
    /// PhysicalDisk "_Total" byte-rate counters.
    /// </summary>
    public Task<(float readMBps, float writeMBps)> GetDiskThroughputAsync()
    {
        if ((DateTime.UtcNow - _diskIoCacheTime) < _cacheDuration)
            return Task.FromResult(_cachedDiskIo);

        try
        {
            if (_diskReadCounter != null && _diskWriteCounter != null)
            {
                float readBytes = _diskReadCounter.NextValue();
                float writeBytes = _diskWriteCounter.NextValue();
                // With 1024² as the divisor, 10,485,760 bytes/s shows as 10 MB/s.
                _cachedDiskIo = (readBytes / (1024f * 1024f), writeBytes / (1024f * 1024f)); // bytes/s -> MB/s
            }
        }
        catch { _cachedDiskIo = (0, 0); }

        _diskIoCacheTime = DateTime.UtcNow;
        return Task.FromResult(_cachedDiskIo);
    }

    /// Local fixed volumes — one Storage-panel gauge each. Name is the drive root
    /// ("C:\"); total/free in bytes. Removable media and network shares are not
    /// fixed, so they never become gauges.
    public Task<IReadOnlyList<DiskInfo>> GetDiskInfoAsync()
    {
        var volumes = new List<DiskInfo>();
        try
        {
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                // IsReady is checked first because TotalSize throws for drives that are not ready,
                // such as an empty card reader.
                if (drive.IsReady && drive.DriveType == System.IO.DriveType.Fixed)
                    volumes.Add(new DiskInfo(drive.Name, drive.TotalSize, drive.AvailableFreeSpace));
            }
        }
        catch { }
        return Task.FromResult<IReadOnlyList<DiskInfo>>(volumes);
    }

    public void Dispose()
    {
        _cpuCounter?.Dispose();
        _diskReadCounter?.Dispose();
        _diskWriteCounter?.Dispose();
        // Dispose can run while the background GPU initialization is still assigning its list, in
        // which case those counters are not disposed here.
        if (_gpuCounters != null)
            foreach (var c in _gpuCounters) c.Dispose();
    }
}
