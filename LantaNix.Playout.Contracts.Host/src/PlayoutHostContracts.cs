namespace LantaNix.Playout.Contracts.Host;

/// <summary>Patches one asset's metadata.</summary>
public sealed record UpdatePlayoutMediaAssetRequest(
    string AssetId,
    string? Title,
    string? ExternalId,
    string? Category,
    string[]? Tags,
    string? Description,
    bool DoNotAir,
    DateTimeOffset? RightsStart,
    DateTimeOffset? RightsEnd,
    long ExpectedRevision,
    string? AgeRating = null);

/// <summary>One media stream row.</summary>
public sealed record PlayoutMediaStreamDto(
    int Index,
    string Kind,
    string? CodecName,
    string? CodecLongName,
    string? Profile,
    int? Level,
    long? BitRate,
    long? DurationMilliseconds,
    long? FrameCount,
    string? Language,
    bool IsDefault,
    bool IsForced,
    int? Width,
    int? Height,
    string? AverageFrameRate,
    string? RealFrameRate,
    string? TimeBase,
    string? ScanMode,
    string? PixelFormat,
    string? ColorRange,
    string? ColorSpace,
    string? ColorTransfer,
    string? ColorPrimaries,
    int? SampleRate,
    int? Channels,
    string? ChannelLayout);
