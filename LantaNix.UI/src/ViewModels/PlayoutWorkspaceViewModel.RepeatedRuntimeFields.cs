/*
 * Holds the observable view state of the playout workspace, such as dialog and confirmation flags,
 * comment text, air clock text and channel runtime details. For each private field marked
 * ObservableProperty, the CommunityToolkit source generator emits a public property whose setter
 * raises PropertyChanged only when the value actually changes. No logic lives in this part of the
 * class: the fields only carry state for data binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private string _hostShutdownStatusText = "正在结束本次播出会话。";

    /// <summary>
    /// A change here also raises PropertyChanged for IsTransportInert, so bindings to that derived
    /// property update together with this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransportInert))]
    private bool _isMonitorMode;

    /// <summary>
    /// Every change raises notifications for all three density flags, so at most one setter call
    /// keeps the flags in step. The starting value is Normal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompactDensity))]
    [NotifyPropertyChangedFor(nameof(IsNormalDensity))]
    [NotifyPropertyChangedFor(nameof(IsLargeDensity))]
    private PlayoutTextDensity _textDensity = PlayoutTextDensity.Normal;

    [ObservableProperty]
    private bool _isAsRunNoteOpen;

    [ObservableProperty]
    private PlayoutAsRunItemViewModel? _selectedAsRunItem;

    [ObservableProperty]
    private string _asRunNoteComment = string.Empty;

    [ObservableProperty]
    private bool _isKeyboardMapOpen;

    /// <summary>
    /// Null means no runtime snapshot is held. Views bound to the generated property see null until
    /// one is assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelRuntimeDto? _channelRuntime;

    [ObservableProperty]
    private bool _isChannelStartConfirmationOpen;

    [ObservableProperty]
    private bool _isChannelStartInProgress;

    [ObservableProperty]
    private bool _isCancellingChannelStart;

    [ObservableProperty]
    private bool _isChannelStopConfirmationOpen;

    [ObservableProperty]
    private bool _isTakeNextConfirmationOpen;

    [ObservableProperty]
    private string _takeNextComment = string.Empty;

    [ObservableProperty]
    private bool _isSkipConfirmationOpen;

    [ObservableProperty]
    private string _airClockTimeText = string.Empty;

    [ObservableProperty]
    private string _airClockZoneText = string.Empty;

    [ObservableProperty]
    private string _airClockBroadcastDateText = string.Empty;

    [ObservableProperty]
    private string _airClockCountdownText = string.Empty;

    [ObservableProperty]
    private string _airClockCountdownTargetText = string.Empty;

    [ObservableProperty]
    private bool _hasAirClockCountdown;

    [ObservableProperty]
    private bool _isAirClockCountdownImminent;

    [ObservableProperty]
    private string _skipComment = string.Empty;

    [ObservableProperty]
    private bool _channelPreflightCanStart;

    [ObservableProperty]
    private bool _startWithSlateUntilPublished;

    [ObservableProperty]
    private string _channelRuntimeDetailText = string.Empty;

    /// <summary>
    /// Unlike the other runtime text fields, this one is nullable, yet it starts as an empty string
    /// rather than null.
    /// </summary>
    [ObservableProperty]
    private string? _channelRuntimeErrorCode = string.Empty;

    [ObservableProperty]
    private string _channelRuntimeFramesText = string.Empty;

    [ObservableProperty]
    private string _channelRuntimeFallbackText = string.Empty;

    [ObservableProperty]
    private string _channelRuntimeOutputsText = string.Empty;

    [ObservableProperty]
    private bool _isChannelRestartConfirmationOpen;

    [ObservableProperty]
    private bool _isDiagnosticsOpen;
}
