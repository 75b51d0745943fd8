using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI;

/// <summary>
/// Avalonia implementation of the localization service. It forwards to the
/// <see cref="Localization"/> snapshot so code paths that inject
/// <see cref="ILocalizer"/> behave the same as the XAML
/// <c>{DynamicResource}</c> lookups.
/// </summary>
public sealed class AvaloniaLocalizer : ILocalizer
{
    /// <summary>
    /// Returns the fallback, not the key, when the key is empty or missing from the current
    /// snapshot.
    /// </summary>
    public string Get(string key, string fallback = "") => Localization.Get(key, fallback);
}
