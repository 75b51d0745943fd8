using System;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Host 侧媒体目录快照。
/// </summary>
public sealed record PlayoutMediaCatalogDto(
    [property: JsonPropertyName("Items")]
    PlayoutMediaItemDto[] Items,
    [property: JsonPropertyName("ScannedAt")]
    DateTimeOffset ScannedAt,
    [property: JsonPropertyName("RootIdentity")]
    string? RootIdentity = null,
    [property: JsonPropertyName("SnapshotVersion")]
    long SnapshotVersion = 0,
    [property: JsonPropertyName("TotalMatchingCount")]
    int TotalMatchingCount = 0,
    [property: JsonPropertyName("IsTruncated")]
    bool IsTruncated = false,
    [property: JsonPropertyName("QcDistribution")]
    PlayoutMediaQcDistributionDto? QcDistribution = null);

/// <summary>
/// Host 侧单个媒体素材的路径与运行面元数据。
/// </summary>
public sealed record PlayoutMediaItemDto(
    [property: JsonPropertyName("AssetId")]
    string AssetId,
    [property: JsonPropertyName("Title")]
    string Title,
    [property: JsonPropertyName("ExternalId")]
    string ExternalId,
    [property: JsonPropertyName("Kind")]
    string Kind,
    [property: JsonPropertyName("Category")]
    string Category,
    [property: JsonPropertyName("Tags")]
    string[] Tags,
    [property: JsonPropertyName("Description")]
    string Description,
    [property: JsonPropertyName("DoNotAir")]
    bool DoNotAir,
    [property: JsonPropertyName("RightsStart")]
    DateTimeOffset? RightsStart,
    [property: JsonPropertyName("RightsEnd")]
    DateTimeOffset? RightsEnd,
    [property: JsonPropertyName("RevisionId")]
    string? RevisionId,
    [property: JsonPropertyName("FileSize")]
    long? FileSize,
    [property: JsonPropertyName("DurationMilliseconds")]
    long? DurationMilliseconds,
    [property: JsonPropertyName("Width")]
    int? Width,
    [property: JsonPropertyName("Height")]
    int? Height,
    [property: JsonPropertyName("FrameRate")]
    string? FrameRate,
    [property: JsonPropertyName("AudioStreamCount")]
    int AudioStreamCount,
    [property: JsonPropertyName("QcVerdict")]
    string QcVerdict,
    [property: JsonPropertyName("QcIssues")]
    PlayoutMediaQcIssueDto[] QcIssues,
    [property: JsonPropertyName("IsApprovedForAir")]
    bool IsApprovedForAir,
    [property: JsonPropertyName("Availability")]
    string Availability,
    [property: JsonPropertyName("CanonicalPath")]
    string? CanonicalPath,
    [property: JsonPropertyName("ThumbnailPath")]
    string? ThumbnailPath,
    [property: JsonPropertyName("FullSha256")]
    string? FullSha256,
    [property: JsonPropertyName("Revision")]
    long Revision,
    [property: JsonPropertyName("FormatName")]
    string? FormatName = null,
    [property: JsonPropertyName("BitRate")]
    long? BitRate = null,
    [property: JsonPropertyName("Streams")]
    PlayoutMediaStreamDto[]? Streams = null,
    [property: JsonPropertyName("QcCoverage")]
    string? QcCoverage = null,
    [property: JsonPropertyName("QcCheckedAt")]
    DateTimeOffset? QcCheckedAt = null,
    [property: JsonPropertyName("IntegratedLufs")]
    double? IntegratedLufs = null,
    [property: JsonPropertyName("TruePeakDbtp")]
    double? TruePeakDbtp = null,
    [property: JsonPropertyName("LoudnessRangeLu")]
    double? LoudnessRangeLu = null,
    [property: JsonPropertyName("AgeRating")]
    string AgeRating = "Unrated");
