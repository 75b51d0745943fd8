/*
 * Immutable value pairing a device's display name with its device path.
 */
namespace LantaNix.Core.Abstractions.Models;

public sealed record DeviceInfo(string Name, string DevicePath);
