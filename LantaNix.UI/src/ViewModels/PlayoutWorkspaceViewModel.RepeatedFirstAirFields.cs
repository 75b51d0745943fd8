/*
 * Holds the observable editing state of the playout workspace: setup error details, the demo
 * content confirmation, progress and result, and the first-air draft with its source and
 * destination endpoints, format, slate options and run status. The CommunityToolkit source
 * generator turns each annotated field into a bindable property that raises change notifications.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Domain.Flat;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// SDK から独立した playout 契約を UI の編集状態として保持する。
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Time, details and code of a setup error, each kept as its own bindable property.
    /// </summary>
    [ObservableProperty]
    private string _setupErrorTimeText;

    [ObservableProperty]
    private string _setupErrorDetails;

    [ObservableProperty]
    private string _setupErrorCode;

    /// <summary>
    /// Demo content flow state: whether the confirmation is open, progress while generating, and a
    /// result that is flagged as an error or not.
    /// </summary>
    [ObservableProperty]
    private bool _isDemoContentConfirmationOpen;

    [ObservableProperty]
    private string _demoContentMessage;

    [ObservableProperty]
    private string _demoContentResultText;

    [ObservableProperty]
    private bool _hasDemoContentResult;

    [ObservableProperty]
    private bool _isDemoContentResultError;

    [ObservableProperty]
    private bool _isDemoContentGenerating;

    [ObservableProperty]
    private string _demoContentProgressText;

    [ObservableProperty]
    private bool _isFirstAirOpen;

    [ObservableProperty]
    private string _firstAirChannelName;

    [ObservableProperty]
    private string _firstAirSourceUrl;

    [ObservableProperty]
    private string _firstAirDestinationUrl;

    /// <summary>
    /// SRT mode, latency and passphrase are kept separately for the source side and the destination
    /// side.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _firstAirSourceSrtMode;

    [ObservableProperty]
    private PlayoutNamedOption _firstAirDestinationSrtMode;

    [ObservableProperty]
    private int _firstAirSourceSrtLatency;

    [ObservableProperty]
    private int _firstAirDestinationSrtLatency;

    [ObservableProperty]
    private string _firstAirSourcePassphrase;

    [ObservableProperty]
    private string _firstAirDestinationPassphrase;

    [ObservableProperty]
    private PlayoutFormatOption _firstAirFormat;

    [ObservableProperty]
    private string _firstAirStatusText;

    [ObservableProperty]
    private bool _isFirstAirStatusError;

    [ObservableProperty]
    private bool _isFirstAirRunning;

    [ObservableProperty]
    private bool _hasFirstAirResult;

    [ObservableProperty]
    private bool _firstAirGeneratesSlate;

    [ObservableProperty]
    private string _firstAirSlateRevisionId;

    /// <summary>
    /// Changing the created channel id re-raises four derived properties, so bindings such as the
    /// run, open and edit availability re-evaluate together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirstAirCreationAttempt))]
    [NotifyPropertyChangedFor(nameof(CanRunFirstAir))]
    [NotifyPropertyChangedFor(nameof(CanOpenFirstAirCreatedChannel))]
    [NotifyPropertyChangedFor(nameof(CanEditFirstAirDraft))]
    private string _firstAirCreatedChannelId;

    /// <summary>
    /// Raises the same derived properties as the created channel id, except
    /// CanOpenFirstAirCreatedChannel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirstAirCreationAttempt))]
    [NotifyPropertyChangedFor(nameof(CanRunFirstAir))]
    [NotifyPropertyChangedFor(nameof(CanEditFirstAirDraft))]
    private bool _firstAirCreationUnconfirmed;

    [ObservableProperty]
    private bool _isFirstAirNewChannelConfirmationVisible;
}
