/*
 * Part of PlayoutWorkspaceViewModel that holds backing fields for view state: media deletion, the
 * operations monitor (alerts, loudness, now-playing progress, readiness, preview image, audio
 * levels) and the cue and moving previews. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises PropertyChanging and
 * PropertyChanged when it is set. Extra attributes pass a change on to dependent computed
 * properties or to a command's CanExecute.
 */
namespace LantaNix.UI.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Configuration;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using LantaNix.Playout.Legacy;
using LantaNix.UI.ViewModels.CommandCenter;
using LantaNix.UI.ViewModels.MediaLibrary;
using LibVLCSharp.Shared;
using System;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each change also raises CanExecuteChanged on ConfirmDeleteMediaSelectionCommand, so bound
    /// controls re-check whether confirming the deletion is allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDeleteMediaSelectionCommand))]
    private bool _hasMediaDeleteRefusals;
    [ObservableProperty] private bool _operationsIncludeResolvedAlerts;
    [ObservableProperty] private bool _hasOperationsAlerts;
    [ObservableProperty] private bool _hasOperationsLoudnessTarget;
    /// <summary>
    /// Setting the URL also notifies HasMovingPreview; without this, bindings to that computed
    /// property would not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMovingPreview))]
    private string? _movingPreviewUrl;
    /// <summary>
    /// The toggle caption is derived from this flag, so its change notification is raised together
    /// with this one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MovingPreviewToggleText))]
    private bool _isMovingPreviewPlaying;
    [ObservableProperty] private string _operationsLoudnessTargetText;
    [ObservableProperty] private bool _hasOperationsOutputs;
    [ObservableProperty] private bool _hasOperationsAsRun;
    [ObservableProperty] private bool _hasOperationsOutages;
    [ObservableProperty] private string _operationsAlertCountText;
    [ObservableProperty] private string _operationsAlertsTone;
    [ObservableProperty] private string _operationsNowCountdownText;
    [ObservableProperty] private string _operationsNowPositionText;
    [ObservableProperty] private double _operationsNowProgress;
    [ObservableProperty] private string _operationsNowTone;
    [ObservableProperty] private string _operationsReadinessText;
    [ObservableProperty] private string _operationsReadinessTone;
    [ObservableProperty] private string? _operationsPreviewImagePath;
    [ObservableProperty] private string? _operationsPreviewCapturedAt;
    [ObservableProperty] private string _operationsPreviewConfidenceText;
    /// <summary>
    /// Both this flag and HasOperationsAudio notify HasOperationsMonitor, so the monitor's
    /// visibility updates when either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationsMonitor))]
    private bool _hasOperationsPreview;
    [ObservableProperty] private string? _cuePreviewImagePath;
    [ObservableProperty] private string? _cuePreviewCapturedAt;
    [ObservableProperty] private bool _hasCuePreview;
    [ObservableProperty] private string _cuePreviewStateText;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationsMonitor))]
    private bool _hasOperationsAudio;
    /// <summary>
    /// Generated setters compare with the default equality comparer, so assigning an unchanged
    /// level raises no notification.
    /// </summary>
    [ObservableProperty] private double _operationsAudioLeftLevel;
    [ObservableProperty] private double _operationsAudioRightLevel;
    [ObservableProperty] private double _operationsAudioLeftPeak;
    [ObservableProperty] private double _operationsAudioRightPeak;
    [ObservableProperty] private string _operationsAudioLeftText;
}
