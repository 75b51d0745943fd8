/*
 * Holds the media view state as generated observable properties. The properties cover the sort and
 * search inputs, presence flags for each media collection, storage host identity and the open
 * state of the import, picker and watch-folder panels.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Null means no sort option is chosen.
    /// </summary>
    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedMediaSort { get; set; }

    [ObservableProperty]
    public partial string MediaSearchText { get; set; }

    /// <summary>
    /// The Has* flags are stored values, not computed ones, so they change only when assigned.
    /// </summary>
    [ObservableProperty]
    public partial bool HasMediaItems { get; set; }

    [ObservableProperty]
    public partial bool HasMediaIngestJobs { get; set; }

    [ObservableProperty]
    public partial bool HasMediaWatchFolders { get; set; }

    [ObservableProperty]
    public partial bool HasMediaQcJobs { get; set; }

    [ObservableProperty]
    public partial bool HasMediaStorages { get; set; }

    [ObservableProperty]
    public partial string MediaStorageHostIdentity { get; set; }

    /// <summary>
    /// Each Is*Open flag is independent, and nothing here stops several from being true at once.
    /// </summary>
    [ObservableProperty]
    public partial bool IsMediaImportOpen { get; set; }

    [ObservableProperty]
    public partial bool IsMediaPickerOpen { get; set; }

    [ObservableProperty]
    public partial bool IsMediaWatchFolderManagerOpen { get; set; }

    [ObservableProperty]
    public partial bool IsMediaWatchFolderEditorOpen { get; set; }
}
