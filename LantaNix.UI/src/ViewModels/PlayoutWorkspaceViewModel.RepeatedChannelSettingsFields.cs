/*
 * Holds the bindable state of the playout workspace: edit buffers for channel settings, the state
 * of the channel-group editor and its delete confirmation, setup error flags, and host, runtime
 * and database status texts. Each partial property gets its backing storage and setter from the
 * CommunityToolkit source generator. The setter raises PropertyChanged only when the new value
 * differs from the stored one, so assigning the same value twice notifies bindings once.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    public partial string EditedFallbackRevisionId { get; set; }

    [ObservableProperty]
    public partial string EditedFillerRevisionId { get; set; }

    [ObservableProperty]
    public partial decimal? EditedPreparationWindowSeconds { get; set; }

    /// <summary>
    /// The selected options stay null until one is picked, and bindings see null as "nothing
    /// selected".
    /// </summary>
    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedEditedRecoveryPolicy { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedEditedAutoStartPolicy { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedEditedAudioNormalisation { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedEditedMovingPreview { get; set; }

    [ObservableProperty]
    public partial bool EditedRequireAgeRating { get; set; }

    /// <summary>
    /// Changing the folder also raises PropertyChanged for ControlRecordingCostText, so any binding
    /// to that derived text is re-read without a separate notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ControlRecordingCostText))]
    public partial string EditedControlRecordingFolder { get; set; }

    [ObservableProperty]
    public partial decimal? EditedControlRecordingRetentionDays { get; set; }

    [ObservableProperty]
    public partial bool IsChannelDeleteConfirmationOpen { get; set; }

    [ObservableProperty]
    public partial string NewGroupName { get; set; }

    [ObservableProperty]
    public partial Color NewGroupColor { get; set; }

    [ObservableProperty]
    public partial PlayoutChannelGroupItemViewModel? SelectedGroup { get; set; }

    [ObservableProperty]
    public partial bool IsGroupEditorOpen { get; set; }

    [ObservableProperty]
    public partial string EditedGroupName { get; set; }

    [ObservableProperty]
    public partial Color EditedGroupColor { get; set; }

    [ObservableProperty]
    public partial bool IsGroupDeleteConfirmationOpen { get; set; }

    [ObservableProperty]
    public partial bool HasSetupError { get; set; }

    [ObservableProperty]
    public partial string SetupErrorText { get; set; }

    [ObservableProperty]
    public partial string DestinationStatusText { get; set; }

    [ObservableProperty]
    public partial string HostStatusText { get; set; }

    [ObservableProperty]
    public partial string HostStatusDetails { get; set; }

    [ObservableProperty]
    public partial string RuntimeStatusText { get; set; }

    [ObservableProperty]
    public partial string DatabaseStatusText { get; set; }

    [ObservableProperty]
    public partial string HostVersionText { get; set; }

    [ObservableProperty]
    public partial string RuntimeVersionText { get; set; }

    [ObservableProperty]
    public partial string DatabaseSchemaText { get; set; }

    [ObservableProperty]
    public partial string HostLogDirectoryText { get; set; }

    [ObservableProperty]
    public partial string LastUpdatedText { get; set; }

    /// <summary>
    /// Nullable, so the absence of an error code is a distinct state rather than a placeholder
    /// string.
    /// </summary>
    [ObservableProperty]
    public partial string? LastErrorCode { get; set; }

    [ObservableProperty]
    public partial WorkspaceHealthSnapshot DestinationHealth { get; set; }

    [ObservableProperty]
    public partial string SetupErrorScope { get; set; }
}
