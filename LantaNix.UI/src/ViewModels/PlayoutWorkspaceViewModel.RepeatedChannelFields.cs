/*
 * Holds the workspace's bindable state as backing fields. The CommunityToolkit source generator
 * turns each [ObservableProperty] field into a public property that raises change notifications,
 * so views and the other parts of this partial class use that property rather than the field.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Generated property names drop the underscore and capitalise the first letter, so
    /// _isChannelPairOpen becomes IsChannelPairOpen. Setting a property to its current value raises
    /// no notification.
    /// </summary>
    [ObservableProperty]
    private bool _isChannelPairOpen;

    [ObservableProperty]
    private bool _isChannelPairTransferConfirmationOpen;

    [ObservableProperty]
    private string _channelPairName = string.Empty;

    [ObservableProperty]
    private string _channelPairStatus = string.Empty;

    /// <summary>
    /// This is nullable, so no initial owner is selected until one is assigned. The generator also
    /// emits partial OnSelectedChannelPairInitialOwnerChanged hooks that other parts of the class
    /// can implement.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption? _selectedChannelPairInitialOwner;

    [ObservableProperty]
    private bool _isMonitoring;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isHostConnected;

    [ObservableProperty]
    private bool _isHostReady;

    [ObservableProperty]
    private bool _isOverviewDataStale;

    [ObservableProperty]
    private bool _hasProblem;

    [ObservableProperty]
    private bool _hasChannels;

    [ObservableProperty]
    private bool _hasVisibleChannels;

    [ObservableProperty]
    private string? _configurationBlockCode;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private PlayoutNamedOption? _selectedChannelFilter;

    [ObservableProperty]
    private string _channelCountText = string.Empty;

    [ObservableProperty]
    private bool _isWorkspaceActive;

    [ObservableProperty]
    private bool _canConfigure;

    [ObservableProperty]
    private bool _isChannelSetupOpen;

    [ObservableProperty]
    private bool _isGroupSetupOpen;

    [ObservableProperty]
    private string _newChannelName = string.Empty;

    /// <summary>
    /// A null TimeSpan means no broadcast day start value is set.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _newChannelBroadcastDayStart;

    [ObservableProperty]
    private PlayoutFormatOption? _selectedFormatOption;

    [ObservableProperty]
    private PlayoutGroupOption? _selectedGroupOption;

    [ObservableProperty]
    private PlayoutTimeZoneOption? _selectedTimeZoneOption;

    [ObservableProperty]
    private PlayoutChannelItemViewModel? _selectedChannel;

    [ObservableProperty]
    private PlayoutGroupOption? _selectedPlacementGroupOption;

    [ObservableProperty]
    private bool _isChannelPlacementOpen;

    [ObservableProperty]
    private string _editedChannelName = string.Empty;

    [ObservableProperty]
    private TimeSpan? _editedChannelBroadcastDayStart;

    [ObservableProperty]
    private PlayoutFormatOption? _selectedEditedFormatOption;

    [ObservableProperty]
    private PlayoutTimeZoneOption? _selectedEditedTimeZoneOption;

    /// <summary>
    /// Text fields such as this one start as empty strings rather than null.
    /// </summary>
    [ObservableProperty]
    private string _editedDefaultSlateRevisionId = string.Empty;
}
