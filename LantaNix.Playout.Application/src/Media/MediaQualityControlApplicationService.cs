using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Media;

/// <summary>How much of a file a quality-control run decodes.</summary>
public enum MediaQualityControlMode
{
    /// <summary>A few bounded samples, quick enough to run inside one request.</summary>
    Sampled,

    /// <summary>Every frame with loudness measurement; only the background queue runs it.</summary>
    Full
}

/// <summary>
/// Runs quality control on the current revision of a library asset: decodes it with the verified
/// runtime, judges the result with <see cref="MediaQcEvaluator"/>, and stores the run together with
/// the on-air approval it earns.
/// </summary>
public sealed class MediaQualityControlApplicationService
{
    /// <summary>Version of the rules in <see cref="MediaQcEvaluator"/>, stored with each run.</summary>
    public const string RuleSetVersion = "media-qc-rules-1";

    public static readonly TimeSpan SampleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Longest time a full decode may go without progress.</summary>
    public static readonly TimeSpan FullDecodeInactivityTimeout = TimeSpan.FromMinutes(5);

    private readonly IMediaLibraryRepository _repository;
    private readonly IMediaSampleDecoder _sampleDecoder;
    private readonly IMediaFullDecoder _fullDecoder;
    private readonly string _runtimeSha256;

    /// <param name="runtimeSha256">SHA-256 of the verified runtime manifest that decodes the files.</param>
    public MediaQualityControlApplicationService(
        IMediaLibraryRepository repository,
        IMediaSampleDecoder sampleDecoder,
        IMediaFullDecoder fullDecoder,
        string runtimeSha256)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _sampleDecoder = sampleDecoder ?? throw new ArgumentNullException(nameof(sampleDecoder));
        _fullDecoder = fullDecoder ?? throw new ArgumentNullException(nameof(fullDecoder));
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeSha256);
        if (runtimeSha256.Length != 64)
            throw new ArgumentException("The runtime checksum must be a SHA-256 hex digest.", nameof(runtimeSha256));
        _runtimeSha256 = runtimeSha256;
    }

    /// <summary>Checks the asset's current revision and returns the entry as stored afterwards.</summary>
    public async Task<MediaLibraryEntry> RunAsync(
        string assetId,
        MediaQualityControlMode mode,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        var entry = await RequireCheckableAsync(assetId, null, cancellationToken).ConfigureAwait(false);
        var decode = await DecodeAsync(entry, mode, null, cancellationToken).ConfigureAwait(false);
        await RecordAsync(entry, mode, decode, actor, commandId, cancellationToken).ConfigureAwait(false);
        return await _repository.GetMediaAsync(entry.Asset.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
    }

    /// <summary>
    /// Loads an asset that has a file to decode. When a revision is named, it must still be the
    /// asset's current one, so a queued check never judges content that was replaced meanwhile.
    /// </summary>
    internal async Task<MediaLibraryEntry> RequireCheckableAsync(
        string assetId,
        string? revisionId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(assetId);
        var entry = await _repository.GetMediaAsync(assetId.Trim(), cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Media item '{assetId}' no longer exists.");
        if (entry.Revision is null || entry.Location is null)
            throw new KeyNotFoundException($"Media item '{assetId}' has no current file location.");
        if (revisionId is not null && !string.Equals(entry.Revision.Id, revisionId, StringComparison.Ordinal))
            throw new KeyNotFoundException($"Media revision '{revisionId}' is no longer current for '{assetId}'.");
        return entry;
    }

    internal Task<MediaSampleDecodeResult> DecodeAsync(
        MediaLibraryEntry entry,
        MediaQualityControlMode mode,
        Func<int, CancellationToken, Task>? progress,
        CancellationToken cancellationToken)
    {
        var path = entry.Location.CanonicalPath;
        var duration = entry.Revision.TechnicalMetadata.Duration;
        return mode switch
        {
            MediaQualityControlMode.Sampled => _sampleDecoder.DecodeAsync(path, duration, SampleTimeout, cancellationToken),
            MediaQualityControlMode.Full => _fullDecoder.DecodeFullAsync(
                path, duration, FullDecodeInactivityTimeout, cancellationToken, progress, measureLoudness: true),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }

    /// <summary>
    /// Judges a finished decode and stores the run. A verdict without blockers approves the
    /// revision for air; a blocking verdict withdraws any earlier approval.
    /// </summary>
    internal async Task<MediaQcEvaluation> RecordAsync(
        MediaLibraryEntry entry,
        MediaQualityControlMode mode,
        MediaSampleDecodeResult decode,
        string actor,
        string commandId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(commandId);
        var evaluation = MediaQcEvaluator.Evaluate(entry.Revision.TechnicalMetadata, decode);
        var coverage = JsonSerializer.Serialize(new
        {
            coverage = mode.ToString(),
            samples = decode.Samples.Count,
            failed = decode.Samples.Count(sample => !sample.Succeeded)
        });
        var run = new MediaQcRunRecord(
            $"media-qc-run-{Guid.NewGuid():N}",
            entry.Revision.Id,
            RuleSetVersion,
            evaluation.Verdict,
            coverage,
            _runtimeSha256,
            decode.CheckedAt,
            actor.Trim(),
            evaluation.Issues,
            decode.Loudness is { } loudness
                ? new MediaLoudnessRecord(loudness.IntegratedLufs, loudness.TruePeakDbtp, loudness.LoudnessRangeLu)
                : null);
        await _repository.SaveMediaQcRunAsync(
            entry.Revision.Id,
            run,
            evaluation.Verdict != MediaQcVerdict.Blocking,
            new OperatorAuditWrite(
                actor.Trim(),
                "media.qc.run",
                entry.Asset.Id,
                commandId.Trim(),
                "Succeeded",
                JsonSerializer.Serialize(new
                {
                    Mode = mode.ToString(),
                    Verdict = evaluation.Verdict.ToString(),
                    RevisionId = entry.Revision.Id
                })),
            cancellationToken).ConfigureAwait(false);
        return evaluation;
    }
}
