/*
 * Records one immutable snapshot of system resource use at a point in time, with percentages
 * stored as bytes and network and disk rates as floats.
 */
using System;

namespace LantaNix.Core.Abstractions.Models;

/// <summary>
/// Sistem kaynak kullanım verileri örneği.
/// </summary>
public sealed record ResourceSample
{
    public DateTime Timestamp { get; init; }
    public byte CpuPercent { get; init; }
    public byte GpuPercent { get; init; }
    public byte RamPercent { get; init; }
    public float NetworkDownMbps { get; init; }
    public float NetworkUpMbps { get; init; }
    public short GpuTemperature { get; init; }
    public float DiskReadMBps { get; init; }
    public float DiskWriteMBps { get; init; }
}
