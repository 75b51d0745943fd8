/*
 * Holds the running version and formats it for display through a localised pattern.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

/// <summary>The About window: the running version.</summary>
public partial class AboutViewModel : ObservableObject
{
    /// <summary>
    /// VersionDisplay is derived from this field, so a change announces both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VersionDisplay))]
    private string _version = "";

    public string VersionDisplay => string.Format(Localization.Get("aboutVersionFormat", "Version {0}"), Version);
}
