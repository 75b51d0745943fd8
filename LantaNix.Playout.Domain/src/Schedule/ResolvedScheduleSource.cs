/*
 * Validates and normalises the result of resolving a schedule source: required strings are trimmed
 * and length-limited, the integrity hash must be a SHA-256 hex digest, and the optional quick hash
 * is normalised.
 */
namespace LantaNix.Playout.Domain.Schedule;

using LantaNix.Playout.Domain.Media;

/// <summary>Immutable resolution result for one requested schedule source.</summary>
public sealed record ResolvedScheduleSource
{
    private readonly string? quickHash;
    private readonly MediaAgeRating ageRating;
    public MediaAgeRating AgeRating => ageRating;
    public string? QuickHash => quickHash;

    /// <summary>The optional, case-insensitive QuickHash is a compatibility input and not an integrity proof; a SHA-256 IntegrityHash remains mandatory.</summary>
    public ResolvedScheduleSource(
        ScheduleSourceReference requestedSource,
        string immutableRevisionId,
        string integrityHash,
        string resolvedUri,
        double? integratedLufs = null,
        double? truePeakDbtp = null,
        string? quickHash = null,
        MediaAgeRating ageRating = MediaAgeRating.Unrated)
    {
        ArgumentNullException.ThrowIfNull(requestedSource);
        RequestedSource = requestedSource;
        ImmutableRevisionId = Required(immutableRevisionId, nameof(immutableRevisionId), 256);
        // Trimmed, then lowercased, and accepted only as exactly 64 hex digits; the 128-character
        // cap in Required is looser, so the length check is what decides.
        var normalizedIntegrity = Required(integrityHash, nameof(integrityHash), 128).ToLowerInvariant();
        if (normalizedIntegrity.Length != 64 || normalizedIntegrity.Any(character => !Uri.IsHexDigit(character)))
            throw new ArgumentException("A resolved source requires a SHA-256 integrity hash.", nameof(integrityHash));
        IntegrityHash = normalizedIntegrity;
        ResolvedUri = Required(resolvedUri, nameof(resolvedUri), 4096);
        IntegratedLufs = integratedLufs;
        TruePeakDbtp = truePeakDbtp;
        // Blank becomes null; otherwise trimmed and uppercased, so hashes that differ only in case
        // are stored identically.
        this.quickHash = string.IsNullOrWhiteSpace(quickHash) ? null : quickHash.Trim().ToUpperInvariant();
        this.ageRating = ageRating;
    }

    public ScheduleSourceReference RequestedSource { get; }
    public string ImmutableRevisionId { get; }
    public string IntegrityHash { get; }
    public string ResolvedUri { get; }
    public double? IntegratedLufs { get; }
    public double? TruePeakDbtp { get; }

    /// <summary>
    /// Blank or null throws ArgumentException and an over-long trimmed value throws
    /// ArgumentOutOfRangeException, both naming the parameter.
    /// </summary>
    private static string Required(string value, string parameter, int maximum)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameter);
        var normalized = value.Trim();
        if (normalized.Length > maximum) throw new ArgumentOutOfRangeException(parameter);
        return normalized;
    }
}
