/*
 * Holds the bindable state for the media library part of the playout workspace: open flags for the
 * asset editor and the relink and delete confirmations, the editor's text, rating and rights
 * fields, the watch-folder form, and paging flags for media loading. Each field carries
 * ObservableProperty, so the CommunityToolkit source generator emits a public property that raises
 * change notifications, and the rest of the partial class and its bindings use those properties
 * rather than the fields.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using LantaNix.UI.Abstractions;
using LantaNix.UI.MediaPlayback;
using LantaNix.UI.Rundown;
using LantaNix.UI.Services;
using ContractTransitionStartMode = LantaNix.Playout.Contracts.TransitionStartMode;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _isMediaWatchFolderDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _isMediaAssetEditorOpen;

    [ObservableProperty]
    private bool _isMediaRelinkConfirmationOpen;

    [ObservableProperty]
    private string _mediaRelinkPath = string.Empty;

    [ObservableProperty]
    private PlayoutMediaItemViewModel? _selectedMediaAsset;

    [ObservableProperty]
    private PlayoutMediaQcModeOption? _selectedMediaQcMode;

    [ObservableProperty]
    private string _mediaAssetTitle = string.Empty;

    [ObservableProperty]
    private string _mediaAssetExternalId = string.Empty;

    [ObservableProperty]
    private string _mediaAssetCategory = string.Empty;

    [ObservableProperty]
    private string _mediaAssetTags = string.Empty;

    [ObservableProperty]
    private string _mediaAssetDescription = string.Empty;

    [ObservableProperty]
    private bool _mediaAssetDoNotAir;

    [ObservableProperty]
    private PlayoutNamedOption? _selectedMediaAssetAgeRating;

    /// <summary>
    /// Rights start is stored as a flag plus separate nullable date and time parts, and rights end
    /// uses the same layout. These are independent values, so a date can stay set while its flag is
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _mediaAssetHasRightsStart;

    [ObservableProperty]
    private DateTimeOffset? _mediaAssetRightsStartDate;

    [ObservableProperty]
    private TimeSpan? _mediaAssetRightsStartTime;

    [ObservableProperty]
    private bool _mediaAssetHasRightsEnd;

    [ObservableProperty]
    private DateTimeOffset? _mediaAssetRightsEndDate;

    [ObservableProperty]
    private TimeSpan? _mediaAssetRightsEndTime;

    [ObservableProperty]
    private PlayoutMediaItemViewModel? _selectedMediaPickerItem;

    [ObservableProperty]
    private PlayoutMediaWatchFolderViewModel? _selectedMediaWatchFolder;

    [ObservableProperty]
    private string _mediaWatchFolderName = string.Empty;

    [ObservableProperty]
    private string _mediaWatchFolderPath = string.Empty;

    /// <summary>
    /// Include subfolders and enabled both start true, so a fresh watch-folder form begins with
    /// both switched on. Stability seconds starts null.
    /// </summary>
    [ObservableProperty]
    private bool _mediaWatchFolderIncludeSubfolders = true;

    [ObservableProperty]
    private decimal? _mediaWatchFolderStabilitySeconds;

    [ObservableProperty]
    private bool _mediaWatchFolderEnabled = true;

    [ObservableProperty]
    private bool _isMediaLibraryLoading;

    [ObservableProperty]
    private bool _hasMoreMedia;

    [ObservableProperty]
    private bool _isLoadingMoreMedia;

    /// <summary>
    /// Each change of the count makes the generated setter raise CanExecuteChanged on
    /// ConfirmDeleteMediaSelectionCommand, so bound controls check again whether delete can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDeleteMediaSelectionCommand))]
    private int _selectedMediaCount;

    [ObservableProperty]
    private bool _isMediaDeleteConfirmationOpen;

    [ObservableProperty]
    private string _mediaDeleteMessage = string.Empty;
}
