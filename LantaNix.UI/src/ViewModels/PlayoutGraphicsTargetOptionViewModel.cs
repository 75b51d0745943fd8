namespace LantaNix.UI.ViewModels;

/// <summary>
/// Selectable graphics target with a stable identifier and a localized display name.
/// </summary>
public sealed record PlayoutGraphicsTargetOptionViewModel(
    string Id,
    string Name,
    string? ResourceKey = null) : PlayoutLocalizedChoice
{
    /// <summary>
    /// The constructor value is kept as the fallback because the overridden Name always reads it
    /// through the localization lookup.
    /// </summary>
    private readonly string? _fallback = Name;
    /// <summary>
    /// With no ResourceKey the lookup uses an empty key, so the fallback name is expected to be
    /// shown.
    /// </summary>
    public override string Name => Localization.Get(ResourceKey ?? "", _fallback);
    public override string ToString() => Name;
}
