namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Library header of one media asset; the file behind it is described by its current
/// <see cref="MediaAssetRevisionRecord"/>.
/// </summary>
public sealed record MediaAssetRecord(
    string Id,
    string Title,
    string? ExternalId,
    MediaAssetKind Kind,
    string? Category,
    IReadOnlyList<string> Tags,
    string? Description,
    bool DoNotAir,
    DateTimeOffset? RightsStart,
    DateTimeOffset? RightsEnd,
    string? CurrentRevisionId,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    long Revision,
    MediaAgeRating AgeRating = MediaAgeRating.Unrated);
