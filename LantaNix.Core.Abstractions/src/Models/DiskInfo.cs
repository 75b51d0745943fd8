/*
 * Immutable record of one drive's name, total bytes and free bytes.
 */
namespace LantaNix.Core.Abstractions.Models;

public sealed record DiskInfo(string DriveName, long TotalBytes, long FreeBytes);
