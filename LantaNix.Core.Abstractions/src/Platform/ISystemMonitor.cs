using System.Collections.Generic;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Platform;

/// <summary>
/// Real-time system resource sampling. All values are normalised:
///  - <see cref="GetCpuUsageAsync"/> : 0–100 %
///  - <see cref="GetGpuUsageAsync"/> : 0–100 %
///  - <see cref="GetRamUsageAsync"/> : 0–100 %
///  - <see cref="GetNetworkThroughputAsync"/> : (Mbps in, Mbps up)
///  - <see cref="GetDiskInfoAsync"/> : one entry per logical drive
///  - <see cref="GetGpuTemperatureAsync"/> : 0 (unknown) or Celsius
///  - <see cref="GetDiskThroughputAsync"/> : (MB/s read, MB/s write)
/// </summary>
public interface ISystemMonitor
{
    /// <summary>
    /// Percentages fit in a byte, so the value is always between 0 and 100.
    /// </summary>
    Task<byte>  GetCpuUsageAsync();
    Task<byte>  GetGpuUsageAsync();
    Task<byte>  GetRamUsageAsync();
    /// <summary>
    /// The tuple is ordered inbound first, then upload, both in Mbps.
    /// </summary>
    Task<(float inMbps, float upMbps)> GetNetworkThroughputAsync();
    Task<IReadOnlyList<DiskInfo>> GetDiskInfoAsync();

    /// <summary>
    /// Returns the GPU core temperature in Celsius.
    /// Returns 0 when the value is unavailable.
    /// </summary>
    Task<short> GetGpuTemperatureAsync();

    /// <summary>
    /// Returns aggregate disk throughput in MB/s.
    /// </summary>
    Task<(float readMBps, float writeMBps)> GetDiskThroughputAsync();
}
