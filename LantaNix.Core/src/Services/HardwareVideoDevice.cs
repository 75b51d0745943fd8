namespace LantaNix.Core.Services;

/// <summary>
/// One video input device exposed by a specific FFmpeg build.
/// </summary>
public sealed record HardwareVideoDevice(string Backend, string Selector, string DisplayName);
