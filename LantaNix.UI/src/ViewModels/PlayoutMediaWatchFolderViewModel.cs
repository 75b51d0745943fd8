/*
 * Wraps a watch folder DTO as an immutable display record, copying its fields one for one.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutMediaWatchFolderViewModel(
    string Id,
    string Name,
    string CanonicalPath,
    bool IncludeSubfolders,
    long StabilityWindowMilliseconds,
    bool Enabled,
    long Revision)
{
    /// <summary>
    /// The status label and tone are both derived from Enabled: an enabled folder shows the tone
    /// "Healthy" and a disabled one "Muted".
    /// </summary>
    public string StatusText => Enabled
        ? Localization.Get("playoutMediaWatchEnabled", "Enabled")
        : Localization.Get("playoutMediaWatchDisabled", "Disabled");

    public string StatusTone => Enabled ? "Healthy" : "Muted";

    public static PlayoutMediaWatchFolderViewModel FromDto(PlayoutMediaWatchFolderDto folder) =>
        new(folder.Id, folder.Name, folder.CanonicalPath, folder.IncludeSubfolders,
            folder.StabilityWindowMilliseconds, folder.Enabled, folder.Revision);
}
