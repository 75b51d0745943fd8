/*
 * Immutable record placing one media revision at a storage path, with first and last sighting
 * times, an optional superseded time and last observed availability.
 */
namespace LantaNix.Playout.Domain.Media;

public sealed record MediaLocationRecord(
    string Id,
    string RevisionId,
    string StorageId,
    string RelativePath,
    string CanonicalPath,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset? SupersededAt,
    MediaAvailabilityState Availability,
    DateTimeOffset AvailabilityObservedAt,
    string? AvailabilityErrorCode);
