namespace LantaNix.UI.ViewModels;

#pragma warning disable MA0004

/// <summary>Format preset variant with a curated localized display name.</summary>
public sealed record PlayoutFormatOption(
    string Id, string Name, string? ResourceKey = null, bool LocalizePreset = false) :
    PlayoutLocalizedChoice
{
    /// <summary>
    /// Name is overridden below, so the constructor's Name is kept here as the text shown when no
    /// translation exists. It is only reached when LocalizePreset is false or no preset in
    /// PlayoutFormatPresets.All has this Id.
    /// </summary>
    private readonly string _fallback = Name;

    /// <inheritdoc />
    public override string Name =>
        LocalizePreset
            ? LantaNix.Playout.Contracts.Host.PlayoutFormatPresets.All.FirstOrDefault(preset => preset.Id == Id) is { } preset
                ? PlayoutWorkspaceViewModel.DescribeFormat(preset)
                : Localization.Get(ResourceKey ?? "", _fallback)
            : Localization.Get(ResourceKey ?? "", _fallback);

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>Time zone picker item with a localized display name.</summary>
public sealed record PlayoutTimeZoneOption(
    string Id, string Name, string? ResourceKey = null) :
    PlayoutLocalizedChoice
{
    /// <summary>
    /// Keeps the constructor's Name, because the overridden Name property reads the translation on
    /// every access and needs this as its fallback.
    /// </summary>
    private readonly string _fallback = Name;

    /// <inheritdoc />
    public override string Name => Localization.Get(ResourceKey ?? "", _fallback);

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>Named UI choice with optional trailing localized suffix copy.</summary>
public sealed record PlayoutNamedOption(
    string Id, string Name,
    string? ResourceKey = null, string? SuffixResourceKey = null) :
    PlayoutLocalizedChoice
{
    /// <summary>
    /// Holds the constructor's Name as the fallback for the main label only; a suffix without a
    /// translation falls back to empty text, so it adds nothing.
    /// </summary>
    private readonly string _fallback = Name;

    /// <inheritdoc />
    public override string Name =>
        Localization.Get(ResourceKey ?? "", _fallback) +
        Localization.Get(SuffixResourceKey ?? "", "");

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>One channel group with the channels beneath it.</summary>
public sealed record PlayoutChannelGroupItemViewModel(
    string Id,
    string Name,
    string ColorHex,
    int SortOrder,
    long Revision,
    bool CanEdit,
    bool CanMoveEarlier,
    bool CanMoveLater,
    string SummaryText,
    bool HasProblem,
    IReadOnlyList<PlayoutChannelItemViewModel> Channels);
