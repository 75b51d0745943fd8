namespace LantaNix.Playout.Application.Media;

using LantaNix.Playout.Abstractions.Media;

/// <summary>One removal candidate that cannot be removed because a current use depends on it.</summary>
public sealed record MediaInUse(
    string AssetId,
    string Title,
    IReadOnlyList<DateOnly> BroadcastDates,
    IReadOnlyList<string>? ChannelNames = null);
