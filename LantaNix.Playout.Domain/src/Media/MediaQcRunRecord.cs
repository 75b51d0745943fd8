/*
 * Immutable record of one quality-check run on a revision, carrying its verdict and issues;
 * Loudness defaults to null when not given.
 */
namespace LantaNix.Playout.Domain.Media;

public sealed record MediaQcRunRecord(
    string Id,
    string RevisionId,
    string RuleSetVersion,
    MediaQcVerdict Verdict,
    string DecodeCoverageJson,
    string RuntimeSha256,
    DateTimeOffset CheckedAt,
    string CheckedBy,
    IReadOnlyList<MediaQcIssueRecord> Issues,
    MediaLoudnessRecord? Loudness = null);
