namespace LantaNix.Core.Services;

/// <summary>
/// Outcome of a <see cref="MediaProbeService"/> check: Summary describes what was found (such as
/// "1280x720 h264 + aac" or "12 KB"), Error the reason when nothing was.
/// </summary>
public sealed record ProbeResult(bool Ok, string Summary, string Error);
