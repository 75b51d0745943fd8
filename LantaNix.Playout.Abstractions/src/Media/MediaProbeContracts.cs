using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>
/// Describes a bounded deterministic technical inspection of one local media file.
/// </summary>
/// <param name="SourcePath">Validated local absolute file path.</param>
/// <param name="Timeout">Maximum wall-clock duration for the inspection.</param>
/// <param name="CountFrames">Whether the implementation may perform an expensive exact frame count.</param>
/// <param name="MaximumJsonBytes">Maximum normalized metadata JSON size accepted from the inspector.</param>
public sealed record MediaProbeRequest(
    string SourcePath,
    TimeSpan Timeout,
    bool CountFrames = false,
    long MaximumJsonBytes = 8 * 1024 * 1024);

/// <summary>
/// Returns normalized technical metadata or a stable recoverable inspection failure.
/// </summary>
/// <param name="Succeeded">Whether inspection completed and validation succeeded.</param>
/// <param name="Metadata">Normalized deterministic metadata when inspection succeeded.</param>
/// <param name="FailureKind">Stable recoverable failure category when inspection failed.</param>
/// <param name="ErrorCode">Stable sanitized implementation code.</param>
/// <param name="ErrorMessage">Bounded sanitized operator message.</param>
/// <param name="Elapsed">Measured inspection duration.</param>
public sealed record MediaProbeResult(
    bool Succeeded,
    MediaTechnicalMetadata? Metadata,
    MediaProbeFailureKind FailureKind,
    string? ErrorCode,
    string? ErrorMessage,
    TimeSpan Elapsed)
{
    /// <summary>Creates a successful result.</summary>
    public static MediaProbeResult Success(MediaTechnicalMetadata metadata, TimeSpan elapsed) =>
        new(true, metadata, MediaProbeFailureKind.None, null, null, elapsed);

    /// <summary>Creates a failed result.</summary>
    public static MediaProbeResult Failure(MediaProbeFailureKind kind, string code, string message, TimeSpan elapsed) =>
        new(false, null, kind, code, message, elapsed);
}

/// <summary>
/// Represents the bounded outcome of one safe local seek and decode test.
/// </summary>
/// <param name="Offset">Normalized seek offset inside the audited output stream.</param>
/// <param name="RequestedDuration">Bounded duration requested for the decode test.</param>
/// <param name="Succeeded">Whether frames were decoded inside the requested bound.</param>
/// <param name="ErrorCode">Stable sanitized implementation code when the test failed.</param>
/// <param name="ErrorMessage">Bounded sanitized operator message when the test failed.</param>
/// <param name="Elapsed">Measured decode duration.</param>
public sealed record MediaDecodeSample(
    TimeSpan Offset,
    TimeSpan RequestedDuration,
    bool Succeeded,
    string? ErrorCode,
    string? ErrorMessage,
    TimeSpan Elapsed);
