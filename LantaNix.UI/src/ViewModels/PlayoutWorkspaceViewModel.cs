/*
 * Holds the state of the playout workspace view model, grouped by area: channel pairing, host
 * connection and health, channel setup and groups, demo content, the first-air wizard, graphics
 * and branding, live inputs, media, operations monitoring, outputs, redundancy, export and
 * metrics, maintenance, channel runtime and air clock, schedule editing, import, rules and
 * templates, and the web monitor. Most fields carry [ObservableProperty], so the CommunityToolkit
 * generator emits a public property for each that raises change notices, and
 * [NotifyPropertyChangedFor] passes a change on to the derived properties that read it. Fields
 * without the attribute are working state that bindings cannot observe. The host client and the
 * last workspace snapshot are also read by the update-readiness checks.
 */
namespace LantaNix.UI.ViewModels;

using System.Collections.Immutable;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.UI.Controls;
using LantaNix.UI.Services;
using LantaNix.UI.Services.ScheduleImport;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Media;
using InputsDomain = LantaNix.Playout.Domain.Inputs;
using Avalonia.Controls;

/// <summary>Playout host lifecycle, health, new-channel setup, and channel directory.</summary>
public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Upper limit for category text length. It is internal so other code in this assembly can
    /// apply the same limit.
    /// </summary>
    internal const int MaximumCategoryLength = 80;
    /// <summary>
    /// Starts as an empty list, not null, so readers can enumerate it before any host categories
    /// have been loaded.
    /// </summary>
    private IReadOnlyList<string> _hostCategories = [];

    /// <summary>
    /// The generator turns this field into IsChannelPairOpen by dropping the underscore and
    /// upper-casing the first letter. Its setter compares against the current value first, so
    /// assigning false while the value is already false raises no notice.
    /// </summary>
    [ObservableProperty]
    private bool _isChannelPairOpen;

    [ObservableProperty]
    private bool _isChannelPairTransferConfirmationOpen;

    /// <summary>
    /// Default name offered for a new channel pair. It is a fixed English literal rather than a
    /// Localization lookup, so it does not follow the UI language.
    /// </summary>
    [ObservableProperty]
    private string _channelPairName = "Studio A";

    /// <summary>
    /// Initial status line, also a fixed English literal. It describes the unlinked state, and the
    /// plain pairing fields below start in the matching empty state, all null, zero or false.
    /// </summary>
    [ObservableProperty]
    private string _channelPairStatus = "FirstAir is not linked to a Playout channel group.";

    /// <summary>
    /// Nullable, unlike most Selected… fields that start as null!, so bindings and code may see
    /// null here, meaning no initial owner has been picked.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption? _selectedChannelPairInitialOwner;

    /// <summary>
    /// The pairing fields from here down to the busy version carry no [ObservableProperty].
    /// Changing them raises no notice, so any bound value that depends on them has to be refreshed
    /// explicitly.
    /// </summary>
    private string? _channelPairId;
    private long _channelPairGeneration;
    private PlayoutChannelPairOwnership? _channelPair;
    /// <summary>
    /// The binding attempt, transfer attempt and transfer result all start null. A null value means
    /// nothing of that kind is on record.
    /// </summary>
    private BindPlayoutChannelPairRequest? _channelPairBindingAttempt;
    private PlayoutOwnershipTransferRequest? _channelPairTransferAttempt;
    private PlayoutOwnershipTransferCommandStatus? _channelPairTransferResult;
    /// <summary>
    /// Both pairing flags start false by default, and assigning them notifies nobody.
    /// </summary>
    private bool _channelPairTransferSent;
    private bool _channelPairAmbiguous;
    private long _channelPairBusyVersion;
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and ignore the user's culture. Two
    /// keys that differ only by case are two separate entries.
    /// </summary>
    private readonly Dictionary<string, PlayoutOwnershipTransferRequest> _uncertainChannelPairTransfers = new(StringComparer.Ordinal);

    /// <summary>
    /// The launcher, logger and file dialog are readonly, so only an initializer or a constructor
    /// can set them. Each then stays the same object for the life of the view model.
    /// </summary>
    private readonly IPlayoutHostLauncher _launcher;
    private readonly ILoggerService _logger;
    private readonly IFileDialogService _fileDialog;
    /// <summary>
    /// A semaphore with one slot lets only one caller hold it at a time. Unlike a lock statement,
    /// it can be awaited across async calls.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// A plain object used only as a lock target. It is kept apart from the refresh semaphore, so
    /// holding one does not block the other.
    /// </summary>
    private readonly object _lifetimeLock = new();
    /// <summary>
    /// The monitor cancellation source and task are nullable and start null. Any code that reads
    /// them must handle the null state, which is the state before a monitor loop has been created.
    /// </summary>
    private CancellationTokenSource? _monitorCancellation;
    private Task? _monitorTask;
    /// <summary>
    /// EvaluateUpdateReadinessAsync reads this field through the pattern `_client is not {
    /// IsConnected: true } client`. A null field, or a client whose IsConnected is false, returns
    /// the unavailable verdict without asking the host. The matched local is then used for
    /// GetWorkspaceAsync, so reassigning this field during the awaited call does not change which
    /// client answers.
    /// </summary>
    private PlayoutHostClient? _client;
    /// <summary>
    /// Nullable text that starts null and raises no notice when it changes.
    /// </summary>
    private string? _lastLoggedState;
    /// <summary>
    /// IsAnyChannelOnAir reads this snapshot. When it is null, the ?. gives null, and null == true
    /// is false, so a missing snapshot counts as no channel on air. A single channel whose State is
    /// Arming, OnAir, Degraded, Recovering or Stopping is enough to make the result true.
    /// </summary>
    private PlayoutWorkspaceSnapshot? _lastWorkspaceSnapshot;
    /// <summary>
    /// An immutable map with ordinal string keys. Each update builds a new instance and swaps the
    /// reference. Code still holding the previous instance keeps seeing the values as they were,
    /// and never sees a half-applied change.
    /// </summary>
    private ImmutableDictionary<string, string> _maintenanceChannelStates =
        ImmutableDictionary<string, string>.Empty.WithComparers(StringComparer.Ordinal);

    /// <summary>
    /// IsMonitoring, IsBusy and the host flags below all start false. The page therefore opens as
    /// idle, disconnected and not ready until values are assigned.
    /// </summary>
    [ObservableProperty]
    private bool _isMonitoring;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isHostConnected;

    [ObservableProperty]
    private bool _isHostReady;

    /// <summary>
    /// Starts false, so overview data is not flagged stale before anything has been received.
    /// </summary>
    [ObservableProperty]
    private bool _isOverviewDataStale;

    [ObservableProperty]
    private bool _hasProblem;

    [ObservableProperty]
    private bool _hasChannels;

    [ObservableProperty]
    private bool _hasVisibleChannels;

    /// <summary>
    /// Nullable, so null means no configuration block code is held. An empty string would be a
    /// separate value to bindings.
    /// </summary>
    [ObservableProperty]
    private string? _configurationBlockCode;

    /// <summary>
    /// Starts empty rather than null, so code that filters on it can call string members without a
    /// null check.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// The null-forgiving initializer only silences the nullable warning. The field really is null
    /// until something assigns it, so it must be set before any binding or code reads it.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedChannelFilter = null!;

    /// <summary>
    /// An English literal that matches zero channels and the initial HasChannels value of false.
    /// </summary>
    [ObservableProperty]
    private string _channelCountText = "0 channels";

    [ObservableProperty]
    private bool _isWorkspaceActive;

    [ObservableProperty]
    private bool _canConfigure;

    [ObservableProperty]
    private bool _isChannelSetupOpen;

    [ObservableProperty]
    private bool _isGroupSetupOpen;

    /// <summary>
    /// Default name for a new channel. EditedChannelName below starts with the same literal.
    /// </summary>
    [ObservableProperty]
    private string _newChannelName = "Main";

    /// <summary>
    /// Nullable so a cleared time picker can hold null. It starts at zero, which is the very start
    /// of the day.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _newChannelBroadcastDayStart = TimeSpan.Zero;

    /// <summary>
    /// The same null! rule as SelectedChannelFilter applies here. These three picks must be given
    /// an option before a bound control or a command reads them.
    /// </summary>
    [ObservableProperty]
    private PlayoutFormatOption _selectedFormatOption = null!;

    [ObservableProperty]
    private PlayoutGroupOption _selectedGroupOption = null!;

    [ObservableProperty]
    private PlayoutTimeZoneOption _selectedTimeZoneOption = null!;

    /// <summary>
    /// Nullable, because having no selected channel is a valid state. The option pickers, by
    /// contrast, are declared as always holding a value.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelItemViewModel? _selectedChannel;

    /// <summary>
    /// Placement group pick. Like the other null! selections, it is null until it is assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutGroupOption _selectedPlacementGroupOption = null!;

    [ObservableProperty]
    private bool _isChannelPlacementOpen;

    [ObservableProperty]
    private string _editedChannelName = "Main";

    /// <summary>
    /// Starts at zero, the same as the new-channel picker above, and null stands for a cleared
    /// picker.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _editedChannelBroadcastDayStart = TimeSpan.Zero;

    [ObservableProperty]
    private PlayoutFormatOption _selectedEditedFormatOption = null!;

    [ObservableProperty]
    private PlayoutTimeZoneOption _selectedEditedTimeZoneOption = null!;

    /// <summary>
    /// The three revision ids start as empty strings, not null. Bindings therefore see "" when no
    /// revision has been entered.
    /// </summary>
    [ObservableProperty]
    private string _editedDefaultSlateRevisionId = string.Empty;

    [ObservableProperty]
    private string _editedFallbackRevisionId = string.Empty;

    [ObservableProperty]
    private string _editedFillerRevisionId = string.Empty;

    /// <summary>
    /// Uses decimal? to fit a numeric input that can be left empty. It starts at 30 seconds, and
    /// null means the box was cleared.
    /// </summary>
    [ObservableProperty]
    private decimal? _editedPreparationWindowSeconds = 30;

    /// <summary>
    /// The recovery, auto-start, audio-normalisation and moving-preview picks are
    /// PlayoutNamedOption values declared with null!, so they hold null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedEditedRecoveryPolicy = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedEditedAutoStartPolicy = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedEditedAudioNormalisation = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedEditedMovingPreview = null!;

    /// <summary>
    /// Starts false, so the age-rating requirement is off in a fresh editor.
    /// </summary>
    [ObservableProperty]
    private bool _editedRequireAgeRating;

    /// <summary>
    /// Each change to the folder also raises a change notice for ControlRecordingCostText, so the
    /// cost text shown next to it updates too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ControlRecordingCostText))]
    private string _editedControlRecordingFolder = string.Empty;

    /// <summary>
    /// Has no default, in contrast to the 30-second preparation window above, so a fresh editor
    /// shows an empty retention box.
    /// </summary>
    [ObservableProperty]
    private decimal? _editedControlRecordingRetentionDays;

    [ObservableProperty]
    private bool _isChannelDeleteConfirmationOpen;

    /// <summary>
    /// Default name offered for a new group, as an English literal.
    /// </summary>
    [ObservableProperty]
    private string _newGroupName = "Output Group";

    /// <summary>
    /// Default colour offered for a new group. The user can change it before the group is created.
    /// </summary>
    [ObservableProperty]
    private Avalonia.Media.Color _newGroupColor = Avalonia.Media.Color.FromRgb(79, 148, 213);

    /// <summary>
    /// Nullable, because having no group selected is a valid state.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelGroupItemViewModel? _selectedGroup;

    [ObservableProperty]
    private bool _isGroupEditorOpen;

    [ObservableProperty]
    private string _editedGroupName = string.Empty;

    /// <summary>
    /// Has no initializer, so it holds default(Color), with every byte, alpha included, at zero.
    /// Unlike FromRgb, which sets alpha to 255, that value is fully transparent.
    /// </summary>
    [ObservableProperty]
    private Avalonia.Media.Color _editedGroupColor;

    [ObservableProperty]
    private bool _isGroupDeleteConfirmationOpen;

    /// <summary>
    /// HasSetupError and SetupErrorText are separate observable fields, and nothing here ties them
    /// together, so each has to be set on its own.
    /// </summary>
    [ObservableProperty]
    private bool _hasSetupError;

    [ObservableProperty]
    private string? _setupErrorText;

    /// <summary>
    /// The destination and host status texts below are nullable. A null value means no text is
    /// held, which differs from an empty string.
    /// </summary>
    [ObservableProperty]
    private string? _destinationStatusText;

    [ObservableProperty]
    private string? _hostStatusText;

    [ObservableProperty]
    private string? _hostStatusDetails;

    [ObservableProperty]
    private string? _runtimeStatusText;

    [ObservableProperty]
    private string? _databaseStatusText;

    [ObservableProperty]
    private string? _hostVersionText;

    /// <summary>
    /// The version and schema texts start null until values arrive.
    /// </summary>
    [ObservableProperty]
    private string? _runtimeVersionText;

    [ObservableProperty]
    private string? _databaseSchemaText;

    [ObservableProperty]
    private string? _hostLogDirectoryText;

    [ObservableProperty]
    private string? _lastUpdatedText;

    /// <summary>
    /// Non-nullable and empty at the start, unlike the nullable status texts above. An empty string
    /// is what stands for no error code.
    /// </summary>
    [ObservableProperty]
    private string _lastErrorCode = string.Empty;

    /// <summary>
    /// The access provider and the persistence callbacks are readonly delegates fixed at
    /// construction. Saving a layout, schedule panels, branding presets or import profiles goes
    /// through them, so a different storage target needs a new view model.
    /// </summary>
    private readonly Func<PlayoutAccess> _accessProvider;
    private readonly Action<string> _saveOperatorLayout;
    private readonly Action<PlayoutSchedulePanelState> _saveSchedulePanels;
    /// <summary>
    /// The load functions return string and the save actions take string, so presets and import
    /// profiles cross this boundary as plain text.
    /// </summary>
    private readonly Func<string> _loadBrandingPresets;
    private readonly Action<string> _saveBrandingPresets;
    private readonly Func<string> _loadScheduleImportProfiles;
    private readonly Action<string> _saveScheduleImportProfiles;
    /// <summary>
    /// Returns a nullable string, so callers must allow for there being no client log directory.
    /// </summary>
    private readonly Func<string?> _clientLogDirectory;
    /// <summary>
    /// Countdown view models keyed ordinally. Keys that differ only by case are separate entries.
    /// </summary>
    private readonly Dictionary<string, PlayoutChannelCountdownViewModel> _overviewCountdowns = new(StringComparer.Ordinal);
    /// <summary>
    /// A set, so adding the same channel key twice keeps a single entry. Ordinal comparison makes
    /// membership case-sensitive.
    /// </summary>
    private readonly HashSet<string> _staleOverviewChannels = new(StringComparer.Ordinal);
    /// <summary>
    /// Nullable, and null before any host snapshot is held.
    /// </summary>
    private PlayoutHostSnapshot? _lastHostSnapshot;

    /// <summary>
    /// Starts healthy, so no destination problem is shown before the first real health result
    /// arrives.
    /// </summary>
    [ObservableProperty]
    private WorkspaceHealthSnapshot _destinationHealth = IdleDestinationHealth();

    /// <summary>Control-panel failure scope for the near-<c>PageToolbar</c> setup banner.</summary>
    public const string PageErrorScope = "page";

    /// <summary>
    /// The scope, time text and details are nullable strings. PageErrorScope above is the constant
    /// for the page scope, so comparing against it avoids spelling that literal twice.
    /// </summary>
    [ObservableProperty]
    private string? _setupErrorScope;

    [ObservableProperty]
    private string? _setupErrorTimeText;

    [ObservableProperty]
    private string? _setupErrorDetails;

    /// <summary>
    /// Plain fields, so the time stamp and the generation counter change without raising notices.
    /// </summary>
    private DateTimeOffset? _setupErrorAt;
    private long _setupErrorGeneration;

    /// <summary>
    /// Nullable error code. Null means no setup error code is held.
    /// </summary>
    [ObservableProperty]
    private string? _setupErrorCode;

    /// <summary>
    /// The demo content dialog, message and result flags all start closed, null or false.
    /// </summary>
    [ObservableProperty]
    private bool _isDemoContentConfirmationOpen;

    [ObservableProperty]
    private string? _demoContentMessage;

    [ObservableProperty]
    private string? _demoContentResultText;

    [ObservableProperty]
    private bool _hasDemoContentResult;

    [ObservableProperty]
    private bool _isDemoContentResultError;

    /// <summary>
    /// Starts false, in line with the zero-seconds progress text below.
    /// </summary>
    [ObservableProperty]
    private bool _isDemoContentGenerating;

    /// <summary>
    /// Initial progress text for the demo content run, matching a count of zero seconds prepared.
    /// </summary>
    [ObservableProperty]
    private string _demoContentProgressText = "Preparing 0 seconds…";

    /// <summary>
    /// Nullable and plain, so it raises no notice when it changes.
    /// </summary>
    private string? _lastOpenedDialogFlag;

    [ObservableProperty]
    private bool _isFirstAirOpen;

    /// <summary>
    /// The default channel name comes from LocalFirstAirDefaults, so this wizard and any other
    /// reader of that constant offer the same name.
    /// </summary>
    [ObservableProperty]
    private string _firstAirChannelName = LocalFirstAirDefaults.RecommendedChannelName;

    [ObservableProperty]
    private string _firstAirSourceUrl = string.Empty;

    [ObservableProperty]
    private string _firstAirDestinationUrl = string.Empty;

    /// <summary>
    /// The source and destination SRT mode picks are null! and hold null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _firstAirSourceSrtMode = null!;

    [ObservableProperty]
    private PlayoutNamedOption _firstAirDestinationSrtMode = null!;

    /// <summary>
    /// Both latencies start from the same constant. They are int, not int? or decimal?, so they
    /// cannot hold an empty value the way the decimal? inputs can.
    /// </summary>
    [ObservableProperty]
    private int _firstAirSourceSrtLatency = LocalFirstAirDefaults.SrtLatencyMilliseconds;

    [ObservableProperty]
    private int _firstAirDestinationSrtLatency = LocalFirstAirDefaults.SrtLatencyMilliseconds;

    /// <summary>
    /// The passphrases start empty, not null.
    /// </summary>
    [ObservableProperty]
    private string _firstAirSourcePassphrase = string.Empty;

    [ObservableProperty]
    private string _firstAirDestinationPassphrase = string.Empty;

    /// <summary>
    /// The format pick is null! and holds null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutFormatOption _firstAirFormat = null!;

    [ObservableProperty]
    private string? _firstAirStatusText;

    /// <summary>
    /// The first-air status, running and result flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _isFirstAirStatusError;

    [ObservableProperty]
    private bool _isFirstAirRunning;

    [ObservableProperty]
    private bool _hasFirstAirResult;

    /// <summary>
    /// Starts false, and the slate revision id below starts null.
    /// </summary>
    [ObservableProperty]
    private bool _firstAirGeneratesSlate;

    [ObservableProperty]
    private string? _firstAirSlateRevisionId;

    /// <summary>
    /// Setting this raises change notices for four dependent properties. Any new property that
    /// reads this field must be added to this list, or its binding will go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirstAirCreationAttempt))]
    [NotifyPropertyChangedFor(nameof(CanRunFirstAir))]
    [NotifyPropertyChangedFor(nameof(CanOpenFirstAirCreatedChannel))]
    [NotifyPropertyChangedFor(nameof(CanEditFirstAirDraft))]
    private string? _firstAirCreatedChannelId = string.Empty;

    /// <summary>
    /// Also feeds HasFirstAirCreationAttempt, CanRunFirstAir and CanEditFirstAirDraft, so all three
    /// are refreshed whenever this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFirstAirCreationAttempt))]
    [NotifyPropertyChangedFor(nameof(CanRunFirstAir))]
    [NotifyPropertyChangedFor(nameof(CanEditFirstAirDraft))]
    private bool _firstAirCreationUnconfirmed;

    /// <summary>
    /// Starts false, so the new-channel confirmation is hidden at first.
    /// </summary>
    [ObservableProperty]
    private bool _isFirstAirNewChannelConfirmationVisible;

    /// <summary>
    /// The client and host instance id used for a first-air creation are kept apart from _client.
    /// Reassigning the main client does not replace the reference held here.
    /// </summary>
    private PlayoutHostClient? _firstAirCreationClient;
    private string? _firstAirCreationHostInstanceId;

    /// <summary>
    /// The graphics flags start false and the selected layer starts null.
    /// </summary>
    [ObservableProperty]
    private bool _hasGraphicsLayers;

    [ObservableProperty]
    private bool _isGraphicsEditorOpen;

    [ObservableProperty]
    private PlayoutGraphicsLayerItemViewModel? _selectedGraphicsLayer;

    /// <summary>
    /// ScheduleOption is a record, so the generated setter's equality check uses record value
    /// equality. Assigning an equal but separate instance raises no change notice.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedGraphicsKind = null!;

    [ObservableProperty]
    private ScheduleOption _selectedGraphicsAnchor = null!;

    /// <summary>
    /// Parent event id starts empty, not null.
    /// </summary>
    [ObservableProperty]
    private string _graphicsParentEventId = string.Empty;

    /// <summary>
    /// Numeric graphics inputs are decimal?, so null means an empty box, which is distinct from
    /// zero.
    /// </summary>
    [ObservableProperty]
    private decimal? _graphicsLayerNumber;

    [ObservableProperty]
    private string _graphicsText = string.Empty;

    [ObservableProperty]
    private string _graphicsClockFormat = string.Empty;

    [ObservableProperty]
    private string _graphicsMediaRevisionId = string.Empty;

    [ObservableProperty]
    private decimal? _graphicsSizePercent;

    [ObservableProperty]
    private decimal? _graphicsOpacityPercent;

    [ObservableProperty]
    private decimal? _graphicsSpeed;

    [ObservableProperty]
    private bool _graphicsAtBottom;

    [ObservableProperty]
    private decimal? _graphicsAgeRatingSeconds;

    /// <summary>
    /// Age rating pick, declared with null!, the same as the other ScheduleOption picks.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedGraphicsAgeRating = null!;

    /// <summary>
    /// Graphics layers start enabled and shown for the whole time, since both defaults are true.
    /// </summary>
    [ObservableProperty]
    private bool _graphicsEnabled = true;

    [ObservableProperty]
    private bool _graphicsWholeTime = true;

    /// <summary>
    /// The foreground starts opaque white and the background opaque black, because FromRgb sets
    /// alpha to 255. GraphicsHasBackground starts false alongside them.
    /// </summary>
    [ObservableProperty]
    private Avalonia.Media.Color _graphicsForegroundColor = Avalonia.Media.Color.FromRgb(255, 255, 255);

    [ObservableProperty]
    private Avalonia.Media.Color _graphicsBackgroundColor = Avalonia.Media.Color.FromRgb(0, 0, 0);

    [ObservableProperty]
    private bool _graphicsHasBackground;

    /// <summary>
    /// These int? fields start null, so an empty box is distinct from zero. For example, a fade of
    /// 0 frames and no fade value at all are two different states.
    /// </summary>
    [ObservableProperty]
    private int? _graphicsRepeats;

    [ObservableProperty]
    private int? _graphicsCrawlFontSizePercent;

    [ObservableProperty]
    private int? _graphicsMarginX;

    [ObservableProperty]
    private int? _graphicsMarginY;

    /// <summary>
    /// Starts false by default.
    /// </summary>
    [ObservableProperty]
    private bool _graphicsFailParent;

    [ObservableProperty]
    private int? _graphicsFadeInFrames;

    [ObservableProperty]
    private int? _graphicsFadeOutFrames;

    /// <summary>
    /// Nullable, so no font family picked is represented by null.
    /// </summary>
    [ObservableProperty]
    private string? _selectedGraphicsFontFamily;

    /// <summary>
    /// Sample text for the font starts empty.
    /// </summary>
    [ObservableProperty]
    private string _graphicsFontCyrillicText = string.Empty;

    /// <summary>
    /// The target pick is null! and holds null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutGraphicsTargetOptionViewModel _selectedGraphicsTarget = null!;

    /// <summary>
    /// The window bounds are kept as text and start empty.
    /// </summary>
    [ObservableProperty]
    private string _graphicsWindowFrom = string.Empty;

    [ObservableProperty]
    private string _graphicsWindowTo = string.Empty;

    [ObservableProperty]
    private bool _isGraphicsDeleteConfirmationOpen;

    /// <summary>
    /// Crawl source pick, a ScheduleOption declared with null!.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedGraphicsCrawlSource = null!;

    [ObservableProperty]
    private string _graphicsCrawlSourceLocation = string.Empty;

    /// <summary>
    /// The crawl refresh, headline count and separator start null. The field feed settings below
    /// start empty or null.
    /// </summary>
    [ObservableProperty]
    private int? _graphicsCrawlRefreshSeconds;

    [ObservableProperty]
    private int? _graphicsCrawlHeadlineCount;

    [ObservableProperty]
    private string? _graphicsCrawlSeparator;

    [ObservableProperty]
    private string _graphicsFieldFeedLocation = string.Empty;

    [ObservableProperty]
    private int? _graphicsFieldFeedRefreshSeconds;

    [ObservableProperty]
    private string _graphicsFieldFeedPaths = string.Empty;

    /// <summary>
    /// Nullable, so no branding layer selected is represented by null.
    /// </summary>
    [ObservableProperty]
    private string? _selectedBrandingLayerId;

    /// <summary>
    /// Plain fields with no notices: the last graphics version, the last runtime, and the branding
    /// preview generation and channel id.
    /// </summary>
    private PlayoutRundownVersionDto? _lastGraphicsVersion;

    [ObservableProperty]
    private string? _soloGraphicsLayerId;

    private PlayoutChannelRuntimeDto? _lastGraphicsRuntime;
    private long _brandingPreviewGeneration;
    private string? _brandingPreviewChannelId;

    /// <summary>
    /// The precise preview path and token start as empty strings.
    /// </summary>
    [ObservableProperty]
    private string _brandingPrecisePreviewPath = string.Empty;

    [ObservableProperty]
    private string _brandingPrecisePreviewToken = string.Empty;

    /// <summary>
    /// The preset selection is nullable, the new preset name starts empty, and the delete
    /// confirmation starts closed.
    /// </summary>
    [ObservableProperty]
    private PlayoutBrandingPresetViewModel? _selectedBrandingPreset;

    [ObservableProperty]
    private string _newBrandingPresetName = string.Empty;

    [ObservableProperty]
    private bool _isBrandingPresetDeleteConfirmationOpen;

    /// <summary>
    /// The authentication pick is null! and the credential texts start empty.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputAuthentication = null!;

    [ObservableProperty]
    private string _liveInputAuthenticationUsername = string.Empty;

    [ObservableProperty]
    private string _liveInputAuthenticationValue = string.Empty;

    [ObservableProperty]
    private string _liveInputAuthenticationParameterName = string.Empty;

    [ObservableProperty]
    private string _liveInputAuthenticationCookiePath = string.Empty;

    /// <summary>
    /// Both authentication flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _liveInputAuthenticationEmptyValue;

    [ObservableProperty]
    private bool _liveInputRemoveAuthentication;

    /// <summary>
    /// A plain flag that starts false and raises no notice.
    /// </summary>
    private bool _rebuildingLiveAuthentication;

    /// <summary>
    /// Both certificate flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _supportsLiveInputCertificateAuthorities;

    [ObservableProperty]
    private bool _isReadingLiveInputCertificateAuthorities;

    /// <summary>
    /// The certificate draft starts as null (leave unchanged), so an editor that never touches
    /// certificates does not ask for a change to them.
    /// </summary>
    private InputsDomain.LiveInputCertificateAuthorities? _liveInputCertificateDraft;

    /// <summary>
    /// The remove flag starts false, the selection cancellation source starts null, and the
    /// generation and host epoch are int values that start at zero.
    /// </summary>
    private bool _removeLiveInputCertificateAuthorities;
    private CancellationTokenSource? _liveInputCertificateSelectionCancellation;
    private int _liveInputCertificateSelectionGeneration;
    private int _liveInputCertificateHostEpoch;
    /// <summary>
    /// Nullable channel id, null at the start.
    /// </summary>
    private string? _liveInputCertificateChannelId;
    /// <summary>
    /// Ordinal, case-sensitive set of protocol names. The field is not readonly, so the whole set
    /// can be replaced rather than only edited in place.
    /// </summary>
    private HashSet<string> _liveInputCertificateProtocols = new(StringComparer.Ordinal);

    /// <summary>
    /// The live input flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasLiveInputs;

    [ObservableProperty]
    private bool _isLiveInputEditorOpen;

    [ObservableProperty]
    private bool _isLiveInputDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _liveInputSaveOutcomeUnknown;

    /// <summary>
    /// SelectedLiveInput and SelectedScheduleLiveInput are separate fields, so picking an input for
    /// the schedule does not move the editor's selection.
    /// </summary>
    [ObservableProperty]
    private PlayoutLiveInputViewModel? _selectedLiveInput;

    [ObservableProperty]
    private PlayoutLiveInputViewModel? _selectedScheduleLiveInput;

    /// <summary>
    /// Name starts empty. Enabled starts true and loudness normalisation false.
    /// </summary>
    [ObservableProperty]
    private string _liveInputName = string.Empty;

    [ObservableProperty]
    private bool _liveInputEnabled = true;

    [ObservableProperty]
    private bool _liveInputNormaliseLoudness;

    /// <summary>
    /// Protocol and audio-mode picks are null! and hold null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputProtocol = null!;

    [ObservableProperty]
    private string _liveInputSourceUri = string.Empty;

    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputAudioMode = null!;

    /// <summary>
    /// The timeouts and preroll are decimal?, so they start null, meaning empty boxes.
    /// </summary>
    [ObservableProperty]
    private decimal? _liveInputConnectTimeoutMilliseconds;

    [ObservableProperty]
    private decimal? _liveInputLossTimeoutMilliseconds;

    [ObservableProperty]
    private decimal? _liveInputPrerollMilliseconds;

    /// <summary>
    /// The return-policy and SRT mode picks are null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputReturnPolicy = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputSrtMode = null!;

    /// <summary>
    /// SRT latency starts null and the stream id starts empty.
    /// </summary>
    [ObservableProperty]
    private decimal? _liveInputSrtLatencyMilliseconds;

    [ObservableProperty]
    private string _liveInputSrtStreamId = string.Empty;

    [ObservableProperty]
    private PlayoutNamedOption _selectedLiveInputRtspTransport = null!;

    /// <summary>
    /// The passphrase text, the stored-passphrase flag and the remove flag form a trio. The text
    /// starts empty and both flags false.
    /// </summary>
    [ObservableProperty]
    private string _liveInputPassphrase = string.Empty;

    [ObservableProperty]
    private bool _liveInputHasStoredPassphrase;

    [ObservableProperty]
    private bool _liveInputRemovePassphrase;

    /// <summary>
    /// Nullable, so null means no input id is held.
    /// </summary>
    [ObservableProperty]
    private string? _probingLiveInputId;

    /// <summary>
    /// Nullable, null until a probe result is held.
    /// </summary>
    [ObservableProperty]
    private PlayoutLiveInputProbeViewModel? _lastLiveInputProbe;

    /// <summary>
    /// These are plain fields. The pending save starts null, and the generation and reconcile
    /// values are int values that start at zero.
    /// </summary>
    private PendingLiveInputSave? _pendingLiveInputSave;
    private int _liveInputEditorGeneration;
    private int _liveInputReconcileRunning;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _liveInputSaveConfirmedNeedsReview;

    /// <summary>
    /// The caption keys are plain nullable strings, so changing them raises no notice.
    /// </summary>
    private string? _hostStatusCaptionKey;
    private string? _destinationStatusCaptionKey;
    private string? _hostDetailsCaptionKey;
    /// <summary>
    /// Media items keyed ordinally by revision, so keys are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, PlayoutMediaItemViewModel> _knownMediaByRevision = new(StringComparer.Ordinal);
    /// <summary>
    /// Nullable and null at the start.
    /// </summary>
    private CancellationTokenSource? _mediaSearchCancellation;

    /// <summary>
    /// The channel view opens on Operations. FixSection in PlayoutChannelRuntimeIssueItemViewModel
    /// returns Schedule, Media, LiveInputs or Outputs, values of this same enum, so a fix target
    /// has the type this property takes.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelSection _activeChannelSection = PlayoutChannelSection.Operations;

    /// <summary>
    /// Sort pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedMediaSort = null!;

    [ObservableProperty]
    private string _mediaSearchText = string.Empty;

    /// <summary>
    /// The media collection flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasMediaItems;

    [ObservableProperty]
    private bool _hasMediaIngestJobs;

    [ObservableProperty]
    private bool _hasMediaWatchFolders;

    [ObservableProperty]
    private bool _hasMediaQcJobs;

    [ObservableProperty]
    private bool _hasMediaStorages;

    /// <summary>
    /// Nullable, null until a host identity is held.
    /// </summary>
    [ObservableProperty]
    private string? _mediaStorageHostIdentity;

    /// <summary>
    /// The media dialogs all start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isMediaImportOpen;

    [ObservableProperty]
    private bool _isMediaPickerOpen;

    [ObservableProperty]
    private bool _isMediaWatchFolderManagerOpen;

    [ObservableProperty]
    private bool _isMediaWatchFolderEditorOpen;

    [ObservableProperty]
    private bool _isMediaWatchFolderDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _isMediaAssetEditorOpen;

    [ObservableProperty]
    private bool _isMediaRelinkConfirmationOpen;

    /// <summary>
    /// Relink path starts empty.
    /// </summary>
    [ObservableProperty]
    private string _mediaRelinkPath = string.Empty;

    /// <summary>
    /// Both the asset selection and the QC mode pick are nullable.
    /// </summary>
    [ObservableProperty]
    private PlayoutMediaItemViewModel? _selectedMediaAsset;

    [ObservableProperty]
    private PlayoutMediaQcModeOption? _selectedMediaQcMode;

    /// <summary>
    /// The asset editor texts start empty.
    /// </summary>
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

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _mediaAssetDoNotAir;

    /// <summary>
    /// Age rating pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedMediaAssetAgeRating = null!;

    /// <summary>
    /// The rights start and end are each split into a flag, a date and a time of day. The flags
    /// start false and the dates and times null.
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

    /// <summary>
    /// The picker item and watch-folder selection are nullable.
    /// </summary>
    [ObservableProperty]
    private PlayoutMediaItemViewModel? _selectedMediaPickerItem;

    [ObservableProperty]
    private PlayoutMediaWatchFolderViewModel? _selectedMediaWatchFolder;

    /// <summary>
    /// The watch-folder name and path start empty. Stability seconds is decimal? and starts null.
    /// </summary>
    [ObservableProperty]
    private string _mediaWatchFolderName = string.Empty;

    [ObservableProperty]
    private string _mediaWatchFolderPath = string.Empty;

    /// <summary>
    /// Both watch-folder flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _mediaWatchFolderIncludeSubfolders;

    [ObservableProperty]
    private decimal? _mediaWatchFolderStabilitySeconds;

    [ObservableProperty]
    private bool _mediaWatchFolderEnabled;
    /// <summary>
    /// Enum fields with no initializer, so each holds its enum's zero value until assigned.
    /// </summary>
    private PlayoutMediaPickerTarget _mediaPickerTarget;
    private PlayoutMediaPickerOwner _mediaPickerOwner;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isMediaLibraryLoading;
    /// <summary>
    /// A plain flag that starts false.
    /// </summary>
    private bool _graphicsEditorWasOpen;

    /// <summary>
    /// Number of media items requested per page. It is internal so other code in the assembly uses
    /// the same page size.
    /// </summary>
    internal const int MediaPageSize = 100;
    /// <summary>
    /// Nullable cursor, null at the start. HasMoreMedia below also starts false.
    /// </summary>
    private string? _mediaNextCursor;

    [ObservableProperty]
    private bool _hasMoreMedia;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingMoreMedia;

    /// <summary>
    /// A change in the selected count makes ConfirmDeleteMediaSelectionCommand re-check whether it
    /// can run. The delete button's enabled state follows the selection without any manual refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDeleteMediaSelectionCommand))]
    private int _selectedMediaCount;

    /// <summary>
    /// The confirmation starts closed and the message starts empty.
    /// </summary>
    [ObservableProperty]
    private bool _isMediaDeleteConfirmationOpen;

    [ObservableProperty]
    private string _mediaDeleteMessage = string.Empty;

    /// <summary>
    /// Refusals also affect whether the bulk delete can be confirmed, so this flag re-checks the
    /// same command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmDeleteMediaSelectionCommand))]
    private bool _hasMediaDeleteRefusals;

    /// <summary>
    /// Fixed prefix text. It is internal so the code that writes the prefix and the code that tests
    /// for it share one constant.
    /// </summary>
    internal const string UnresolvedSourcePrefix = "unresolved:";
    /// <summary>
    /// The last overview snapshot and the last as-run entries are plain nullable fields without
    /// notices.
    /// </summary>
    private PlayoutOperationsOverviewSnapshot? _lastOperationsOverviewSnapshot;
    private IReadOnlyList<PlayoutAsRunEntryDto>? _lastAsRunEntries;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _operationsIncludeResolvedAlerts;

    /// <summary>
    /// The operations flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasOperationsAlerts;

    [ObservableProperty]
    private bool _hasOperationsLoudnessTarget;

    /// <summary>
    /// Changing the URL refreshes HasMovingPreview, so its binding follows the URL.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMovingPreview))]
    private string? _movingPreviewUrl;

    /// <summary>
    /// Changing the playing flag refreshes MovingPreviewToggleText, so the toggle label follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MovingPreviewToggleText))]
    private bool _isMovingPreviewPlaying;

    /// <summary>
    /// Starts as an English literal with a dash placeholder.
    /// </summary>
    [ObservableProperty]
    private string _operationsLoudnessTargetText = "Loudness target —";

    /// <summary>
    /// The outputs, as-run and outages flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasOperationsOutputs;

    [ObservableProperty]
    private bool _hasOperationsAsRun;

    [ObservableProperty]
    private bool _hasOperationsOutages;

    /// <summary>
    /// The count text starts as "0", matching HasOperationsAlerts starting false.
    /// </summary>
    [ObservableProperty]
    private string _operationsAlertCountText = "0";

    /// <summary>
    /// Nullable tone, null at the start.
    /// </summary>
    [ObservableProperty]
    private string? _operationsAlertsTone;

    [ObservableProperty]
    private string? _operationsNowCountdownText;

    [ObservableProperty]
    private string? _operationsNowPositionText;

    /// <summary>
    /// A double that starts at 0.0.
    /// </summary>
    [ObservableProperty]
    private double _operationsNowProgress;

    [ObservableProperty]
    private string? _operationsNowTone;

    /// <summary>
    /// The readiness and preview texts are nullable and start null.
    /// </summary>
    [ObservableProperty]
    private string? _operationsReadinessText;

    [ObservableProperty]
    private string? _operationsReadinessTone;

    [ObservableProperty]
    private string? _operationsPreviewImagePath;

    [ObservableProperty]
    private string? _operationsPreviewCapturedAt;

    [ObservableProperty]
    private string? _operationsPreviewConfidenceText;

    /// <summary>
    /// HasOperationsPreview and HasOperationsAudio both notify HasOperationsMonitor, so the monitor
    /// flag is refreshed when either of them changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationsMonitor))]
    private bool _hasOperationsPreview;

    /// <summary>
    /// The cue preview fields start null or false.
    /// </summary>
    [ObservableProperty]
    private string? _cuePreviewImagePath;

    [ObservableProperty]
    private string? _cuePreviewCapturedAt;

    [ObservableProperty]
    private bool _hasCuePreview;

    [ObservableProperty]
    private string? _cuePreviewStateText;

    /// <summary>
    /// The second of the two fields that feed HasOperationsMonitor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperationsMonitor))]
    private bool _hasOperationsAudio;

    /// <summary>
    /// The audio levels and peaks are double values that start at 0.0.
    /// </summary>
    [ObservableProperty]
    private double _operationsAudioLeftLevel;

    [ObservableProperty]
    private double _operationsAudioRightLevel;

    [ObservableProperty]
    private double _operationsAudioLeftPeak;

    [ObservableProperty]
    private double _operationsAudioRightPeak;

    /// <summary>
    /// The audio texts and tone are nullable and start null.
    /// </summary>
    [ObservableProperty]
    private string? _operationsAudioLeftText;

    [ObservableProperty]
    private string? _operationsAudioRightText;

    [ObservableProperty]
    private string? _operationsAudioStateText;

    [ObservableProperty]
    private string? _operationsAudioTone;

    /// <summary>
    /// The acknowledgement dialog starts closed, the alert selection is nullable, and the comment
    /// starts empty.
    /// </summary>
    [ObservableProperty]
    private bool _isAlertAcknowledgementOpen;

    [ObservableProperty]
    private PlayoutAlertItemViewModel? _selectedOperationsAlert;

    [ObservableProperty]
    private string _alertAcknowledgementComment = string.Empty;

    /// <summary>
    /// Both texts are nullable.
    /// </summary>
    [ObservableProperty]
    private string? _operationsOutputsEmptyText;

    [ObservableProperty]
    private string? _operationsPreviewNatureText;

    /// <summary>
    /// The starting position base is taken at construction time, with no second value. It stays as
    /// it is until something replaces it.
    /// </summary>
    private PlayoutPositionBase _operationsPosition = new(0, DateTimeOffset.UtcNow, 0, 0, 25, false);

    /// <summary>
    /// The output variant, encoder and preflight flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasOutputVariants;

    [ObservableProperty]
    private bool _hasAvailableOutputEncoders;

    [ObservableProperty]
    private bool _hasOutputPreflightResult;

    [ObservableProperty]
    private bool _hasOutputPreflightIssues;

    /// <summary>
    /// Starts as true, so starting the output is allowed until a preflight result says otherwise.
    /// </summary>
    [ObservableProperty]
    private bool _canOutputStart = true;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isOutputPreflightRunning;

    /// <summary>
    /// Both the status text and the tone are nullable.
    /// </summary>
    [ObservableProperty]
    private string? _outputPreflightStatusText;

    [ObservableProperty]
    private string? _outputPreflightTone;

    /// <summary>
    /// The output editors and delete confirmations all start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isOutputVariantEditorOpen;

    [ObservableProperty]
    private bool _isOutputVariantDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _isOutputEndpointEditorOpen;

    [ObservableProperty]
    private bool _isOutputEndpointDeleteConfirmationOpen;

    /// <summary>
    /// Both the variant and endpoint selections are nullable.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputVariantViewModel? _selectedOutputVariant;

    [ObservableProperty]
    private PlayoutOutputEndpointViewModel? _selectedOutputEndpoint;

    /// <summary>
    /// The name starts empty and Enabled starts true.
    /// </summary>
    [ObservableProperty]
    private string _outputVariantName = string.Empty;

    [ObservableProperty]
    private bool _outputVariantEnabled = true;

    /// <summary>
    /// The output picks below are null! and hold null until assigned.
    /// </summary>
    [ObservableProperty]
    private PlayoutFormatOption _selectedOutputFormat = null!;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputVideoCodec = null!;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputEncoder = null!;

    /// <summary>
    /// The only nullable output option pick. No encoder device is a valid selection, while codec,
    /// encoder and rate control are declared as always holding a value.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputEncoderDevice;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputRateControl = null!;

    /// <summary>
    /// The bit rates and GOP length are decimal?, so they start null, meaning empty boxes.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputVideoBitRateKbps;

    [ObservableProperty]
    private decimal? _outputMaximumVideoBitRateKbps;

    [ObservableProperty]
    private decimal? _outputGopFrames;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputAudioCodec = null!;

    [ObservableProperty]
    private decimal? _outputAudioBitRateKbps;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputAudioRate = null!;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputAudioLayout = null!;

    /// <summary>
    /// The endpoint name starts empty. Enabled starts true and Required false.
    /// </summary>
    [ObservableProperty]
    private string _outputEndpointName = string.Empty;

    [ObservableProperty]
    private bool _outputEndpointEnabled = true;

    [ObservableProperty]
    private bool _outputEndpointRequired;

    /// <summary>
    /// The protocol pick is null! and the destination starts empty.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputProtocol = null!;

    [ObservableProperty]
    private string _outputDestination = string.Empty;

    /// <summary>
    /// The reconnect delays are decimal? and start null.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputReconnectInitialMilliseconds;

    [ObservableProperty]
    private decimal? _outputReconnectMaximumMilliseconds;

    /// <summary>
    /// The failure-policy and SRT mode picks are null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputFailurePolicy = null!;

    [ObservableProperty]
    private PlayoutOutputOption _selectedOutputSrtMode = null!;

    /// <summary>
    /// SRT latency starts null and the stream id empty.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputSrtLatencyMilliseconds;

    [ObservableProperty]
    private string _outputSrtStreamId = string.Empty;

    /// <summary>
    /// The packet size and MPEG-TS numbers are decimal? and start null. The names start empty.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputUdpPacketSize;

    [ObservableProperty]
    private string _outputMpegTsServiceName = string.Empty;

    [ObservableProperty]
    private string _outputMpegTsProviderName = string.Empty;

    [ObservableProperty]
    private decimal? _outputMpegTsServiceId;

    [ObservableProperty]
    private decimal? _outputMpegTsMuxRateKbps;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _outputScte35Enabled;

    /// <summary>
    /// The folder starts empty and the retention is decimal?, null at the start.
    /// </summary>
    [ObservableProperty]
    private string _outputRecordingFolder = string.Empty;

    [ObservableProperty]
    private decimal? _outputRetentionDays;

    /// <summary>
    /// A plain field, so capabilities are held without change notices.
    /// </summary>
    private PlayoutOutputCapabilitiesSnapshot? _outputCapabilities;

    /// <summary>
    /// A change refreshes IsOverviewTiles. PlayoutOverviewModeOption is a record, so assigning an
    /// equal instance counts as no change and raises neither notice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverviewTiles))]
    private PlayoutOverviewModeOption _selectedOverviewMode = null!;

    /// <summary>
    /// Readonly callback that saves the overview mode as a string.
    /// </summary>
    private readonly Action<string> _saveOverviewMode;

    /// <summary>
    /// The redundancy dialog and both confirmations start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isRedundancyOpen;

    [ObservableProperty]
    private bool _isSwitchoverConfirmationOpen;

    [ObservableProperty]
    private bool _isReturnToPrimaryConfirmationOpen;

    /// <summary>
    /// Role pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedRedundancyRole = null!;

    /// <summary>
    /// Both the listener and replication start disabled.
    /// </summary>
    [ObservableProperty]
    private bool _redundancyListenerEnabled;

    /// <summary>
    /// The default address comes from PlayoutRedundancyListenerOptions, the same source as the port
    /// below.
    /// </summary>
    [ObservableProperty]
    private string _redundancyListenerAddress = PlayoutRedundancyListenerOptions.DefaultAddress;

    /// <summary>
    /// The port is kept as text for the input box. It is formatted with the invariant culture so
    /// the digits do not depend on the user's locale, and it must be parsed back with the same
    /// culture.
    /// </summary>
    [ObservableProperty]
    private string _redundancyListenerPort = PlayoutRedundancyListenerOptions.DefaultPort.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Peer address starts empty.
    /// </summary>
    [ObservableProperty]
    private string _redundancyPeerAddress = string.Empty;

    /// <summary>
    /// The peer port starts with the same default as the listener port and is formatted the same
    /// way.
    /// </summary>
    [ObservableProperty]
    private string _redundancyPeerPort = PlayoutRedundancyListenerOptions.DefaultPort.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty]
    private bool _redundancyReplicationEnabled;

    /// <summary>
    /// The interval is text, not a number, so what the user types is kept even if it is not valid
    /// yet. Its default is five seconds.
    /// </summary>
    [ObservableProperty]
    private string _redundancyIntervalSeconds = "5";

    /// <summary>
    /// The key text, stored-key flag and remove flag have the same three-field shape as the
    /// live-input passphrase. The text starts empty and the flags false.
    /// </summary>
    [ObservableProperty]
    private string _redundancyKey = string.Empty;

    [ObservableProperty]
    private bool _redundancyHasStoredKey;

    [ObservableProperty]
    private bool _redundancyRemoveKey;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _redundancySecretStorageAvailable;

    /// <summary>
    /// The status text starts empty and the error flag false.
    /// </summary>
    [ObservableProperty]
    private string _redundancyStatusText = string.Empty;

    [ObservableProperty]
    private bool _isRedundancyStatusError;

    /// <summary>
    /// The readiness text is nullable and the ready flag starts false.
    /// </summary>
    [ObservableProperty]
    private string? _redundancyReadinessText;

    [ObservableProperty]
    private bool _isRedundancyReady;

    /// <summary>
    /// Each export bound is kept twice, as text and as a DateTime?. The two are separate observable
    /// fields, and nothing here keeps them in step.
    /// </summary>
    [ObservableProperty]
    private string? _exportFromDate;

    [ObservableProperty]
    private string? _exportToDate;

    [ObservableProperty]
    private DateTime? _exportFromDateValue;

    [ObservableProperty]
    private DateTime? _exportToDateValue;

    /// <summary>
    /// Format pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedExportFormat = null!;

    /// <summary>
    /// The advertising-only, exporting and error flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _exportAdvertisingOnly;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private string _exportStatusText = string.Empty;

    [ObservableProperty]
    private bool _isExportStatusError;

    /// <summary>
    /// The metrics texts start empty.
    /// </summary>
    [ObservableProperty]
    private string _metricsTimingText = string.Empty;

    [ObservableProperty]
    private string _metricsLatenessText = string.Empty;

    [ObservableProperty]
    private string _metricsFallbackText = string.Empty;

    [ObservableProperty]
    private string _metricsDeliveryText = string.Empty;

    /// <summary>
    /// Changing the summary refreshes HasExportPreview below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportPreview))]
    private string? _exportSummaryText;

    /// <summary>
    /// Whitespace counts as empty, so null, "" and "   " all give false, while " x " gives true.
    /// </summary>
    public bool HasExportPreview => !string.IsNullOrWhiteSpace(ExportSummaryText);

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _hasOperationsMetrics;

    /// <summary>
    /// The journal flag starts false and its text null.
    /// </summary>
    [ObservableProperty]
    private bool _isJournalDegraded;

    [ObservableProperty]
    private string? _journalDegradedText;

    /// <summary>
    /// The maintenance status text starts empty and its flags false.
    /// </summary>
    [ObservableProperty]
    private string _maintenanceStatusText = string.Empty;

    [ObservableProperty]
    private bool _isMaintenanceStatusError;

    [ObservableProperty]
    private bool _isMaintenanceBusy;

    /// <summary>
    /// Backup path starts empty.
    /// </summary>
    [ObservableProperty]
    private string _selectedBackupPath = string.Empty;

    /// <summary>
    /// The support bundle status starts empty and its flags false.
    /// </summary>
    [ObservableProperty]
    private string _supportBundleStatusText = string.Empty;

    [ObservableProperty]
    private bool _isSupportBundleStatusError;

    [ObservableProperty]
    private bool _isSupportBundleBusy;

    /// <summary>
    /// The confirmation starts closed and the status text empty.
    /// </summary>
    [ObservableProperty]
    private bool _isHostShutdownConfirmationOpen;

    [ObservableProperty]
    private string _hostShutdownStatusText = string.Empty;

    /// <summary>
    /// Nullable runtime DTO, so null means no channel runtime is held.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelRuntimeDto? _channelRuntime;

    /// <summary>
    /// The start confirmation and progress flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _isChannelStartConfirmationOpen;

    [ObservableProperty]
    private bool _isChannelStartInProgress;

    [ObservableProperty]
    private bool _isCancellingChannelStart;

    /// <summary>
    /// A plain nullable field without notices.
    /// </summary>
    private PlayoutChannelStartOperation? _channelStartOperation;

    /// <summary>
    /// The stop, take-next and skip confirmations start closed, and the take-next comment starts
    /// empty.
    /// </summary>
    [ObservableProperty]
    private bool _isChannelStopConfirmationOpen;

    [ObservableProperty]
    private bool _isTakeNextConfirmationOpen;

    [ObservableProperty]
    private string _takeNextComment = string.Empty;

    [ObservableProperty]
    private bool _isSkipConfirmationOpen;

    /// <summary>
    /// The air clock texts start as a dash placeholder.
    /// </summary>
    [ObservableProperty]
    private string _airClockTimeText = "—";

    [ObservableProperty]
    private string _airClockZoneText = "—";

    [ObservableProperty]
    private string _airClockBroadcastDateText = "—";

    [ObservableProperty]
    private string _airClockCountdownText = "—";

    /// <summary>
    /// Starts with an English phrase that matches HasAirClockCountdown being false.
    /// </summary>
    [ObservableProperty]
    private string _airClockCountdownTargetText = "No upcoming hard time";

    [ObservableProperty]
    private bool _hasAirClockCountdown;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isAirClockCountdownImminent;

    /// <summary>
    /// Starts as an empty list, so it can be enumerated before any hard times are held.
    /// </summary>
    private IReadOnlyList<PlayoutHardTime> _scheduleHardTimes = [];

    /// <summary>
    /// Nullable comment, null at the start.
    /// </summary>
    [ObservableProperty]
    private string? _skipComment;

    /// <summary>
    /// Both preflight flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _channelPreflightCanStart;

    [ObservableProperty]
    private bool _startWithSlateUntilPublished;

    /// <summary>
    /// Starts as an English placeholder.
    /// </summary>
    [ObservableProperty]
    private string _channelRuntimeDetailText = "Status health · Last error";

    /// <summary>
    /// Nullable, so null means no runtime error code is held.
    /// </summary>
    [ObservableProperty]
    private string? _channelRuntimeErrorCode;

    /// <summary>
    /// The runtime texts start as English placeholders: a dash for frames, zero seconds of fallback
    /// and zero healthy outputs.
    /// </summary>
    [ObservableProperty]
    private string _channelRuntimeFramesText = "—";

    [ObservableProperty]
    private string _channelRuntimeFallbackText = "0 seconds";

    [ObservableProperty]
    private string _channelRuntimeOutputsText = "0 healthy";

    /// <summary>
    /// The restart confirmation and the diagnostics panel start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isChannelRestartConfirmationOpen;

    [ObservableProperty]
    private bool _isDiagnosticsOpen;

    /// <summary>
    /// A change to monitor mode also raises IsTransportInert, so transport controls re-evaluate
    /// whenever monitor mode is switched.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTransportInert))]
    private bool _isMonitorMode;

    /// <summary>
    /// This field is neither readonly nor nullable, so it must be given a delegate before
    /// monitor-mode changes are saved.
    /// </summary>
    private Action<bool> _saveMonitorMode;

    /// <summary>
    /// Raises all three density flags on every change, so exactly one of IsCompactDensity,
    /// IsNormalDensity and IsLargeDensity can read true. Adding a density value means adding its
    /// flag here too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompactDensity))]
    [NotifyPropertyChangedFor(nameof(IsNormalDensity))]
    [NotifyPropertyChangedFor(nameof(IsLargeDensity))]
    private PlayoutTextDensity _textDensity = PlayoutTextDensity.Normal;

    /// <summary>
    /// Like the monitor-mode saver, this must be assigned before a density change is saved.
    /// </summary>
    private Action<string> _saveTextDensity;

    /// <summary>
    /// The note dialog starts closed, the selection is nullable and the comment is empty.
    /// </summary>
    [ObservableProperty]
    private bool _isAsRunNoteOpen;

    [ObservableProperty]
    private PlayoutAsRunItemViewModel? _selectedAsRunItem;

    [ObservableProperty]
    private string _asRunNoteComment = string.Empty;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isKeyboardMapOpen;

    /// <summary>
    /// The operator layout starts at OnAir.
    /// </summary>
    [ObservableProperty]
    private PlayoutOperatorLayout _operatorLayout = PlayoutOperatorLayout.OnAir;

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PlayoutKeyMapEntry> _keyboardMapEntries = [];

    [ObservableProperty]
    private bool _isRuntimeStale;

    /// <summary>
    /// An English message with no age in it, although PlayoutRuntimeStaleness also reports a
    /// floored age in seconds.
    /// </summary>
    [ObservableProperty]
    private string _runtimeStaleText = "Channel status is no longer updating.";

    /// <summary>
    /// A plain nullable field, null until a schedule snapshot is held.
    /// </summary>
    private PlayoutScheduleSnapshot? _scheduleSnapshot;

    /// <summary>
    /// Nullable, and kept separate from SelectedChannel.
    /// </summary>
    [ObservableProperty]
    private PlayoutChannelItemViewModel? _activeChannel;

    /// <summary>
    /// The date is held both as text and as a DateTime? for the picker.
    /// </summary>
    [ObservableProperty]
    private string _scheduleDateText = string.Empty;

    [ObservableProperty]
    private DateTime? _scheduleDatePickerValue;

    /// <summary>
    /// The schedule state, version and readiness texts are nullable and start null.
    /// </summary>
    [ObservableProperty]
    private string? _scheduleStateText;

    [ObservableProperty]
    private string? _scheduleVersionText;

    [ObservableProperty]
    private string? _scheduleReadinessText;

    [ObservableProperty]
    private string? _scheduleReadinessShortText;

    /// <summary>
    /// Initial text that matches the zero blocking and zero warning counts below.
    /// </summary>
    [ObservableProperty]
    private string _scheduleReadinessCountText = "0 blocking · 0 warnings";

    /// <summary>
    /// The tone starts as "success", consistent with zero blocking and zero warning counts at the
    /// start.
    /// </summary>
    [ObservableProperty]
    private string _scheduleReadinessTone = "success";

    [ObservableProperty]
    private string? _scheduleNowText;

    [ObservableProperty]
    private string? _scheduleNextText;

    /// <summary>
    /// The schedule presence and issue flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasSchedule;

    [ObservableProperty]
    private bool _hasScheduleDraft;

    [ObservableProperty]
    private bool _hasPublishedSchedule;

    [ObservableProperty]
    private bool _hasScheduleBlockingIssues;

    /// <summary>
    /// Both counts start at zero, in line with the initial readiness count text.
    /// </summary>
    [ObservableProperty]
    private int _scheduleBlockingCount;

    [ObservableProperty]
    private int _scheduleWarningCount;

    /// <summary>
    /// Both the draft and the published version are nullable and start null.
    /// </summary>
    [ObservableProperty]
    private PlayoutRundownVersionDto? _currentScheduleDraft;

    [ObservableProperty]
    private PlayoutRundownVersionDto? _currentPublishedSchedule;

    /// <summary>
    /// The horizon and risk flags start false and the risk text null.
    /// </summary>
    [ObservableProperty]
    private bool _hasScheduleHorizons;

    [ObservableProperty]
    private string? _scheduleFirstRiskText;

    [ObservableProperty]
    private bool _hasScheduleFirstRisk;

    /// <summary>
    /// Starts as an empty list, and HasScheduleDaySegments below starts false.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ScheduleDaySegment> _scheduleDaySegments = [];

    [ObservableProperty]
    private bool _hasScheduleDaySegments;

    /// <summary>
    /// Both the event id and the row selection are nullable.
    /// </summary>
    [ObservableProperty]
    private string? _selectedScheduleEventId;

    [ObservableProperty]
    private PlayoutScheduleRowViewModel? _selectedScheduleRow;

    /// <summary>
    /// The block editor and its delete confirmation start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleBlockEditorOpen;

    [ObservableProperty]
    private bool _isScheduleBlockDeleteConfirmationOpen;

    /// <summary>
    /// Nullable selected block.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleBlockItemViewModel? _selectedScheduleBlock;

    /// <summary>
    /// The block name and category start empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleBlockName = string.Empty;

    [ObservableProperty]
    private string _scheduleBlockCategory = string.Empty;

    /// <summary>
    /// A nullable start, so null means no target start.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _scheduleBlockTargetStart;

    /// <summary>
    /// Target duration is held as text and starts empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleBlockTargetDuration = string.Empty;

    /// <summary>
    /// Hard-end policy pick, a ScheduleOption declared with null!.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedBlockHardEndPolicy = null!;

    /// <summary>
    /// The filler policy and trigger name start empty, and the mark flag starts false.
    /// </summary>
    [ObservableProperty]
    private string _scheduleBlockFillerPolicy = string.Empty;

    [ObservableProperty]
    private bool _scheduleBlockWaitsForMark;

    [ObservableProperty]
    private string _scheduleBlockTriggerName = string.Empty;

    /// <summary>
    /// The event editor and its delete confirmation start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleEventEditorOpen;

    [ObservableProperty]
    private bool _isScheduleEventDeleteConfirmationOpen;

    /// <summary>
    /// The event selection and parent block id are nullable.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleEventItemViewModel? _selectedScheduleEvent;

    [ObservableProperty]
    private string? _scheduleEventParentBlockId;

    /// <summary>
    /// Title starts empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleEventTitle = string.Empty;

    /// <summary>
    /// SelectedEventKind, ScheduleEventSourceId, ScheduleEventDuration, SelectedEventMissingPolicy
    /// and IsScheduleEventTrimmed all notify both ScheduleEventDurationWarning and
    /// HasScheduleEventDurationWarning. Any new input to that warning needs the same two
    /// attributes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private ScheduleOption _selectedEventKind = null!;

    /// <summary>
    /// One of the five inputs to the duration warning.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private string? _scheduleEventSourceId;

    /// <summary>
    /// Trigger pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedEventTrigger = null!;

    /// <summary>
    /// Another input to the duration warning. The duration is kept as text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private string _scheduleEventDuration = string.Empty;

    /// <summary>
    /// A plain flag without notices. It is kept apart from the duration text, so the text alone
    /// does not show whether it was edited.
    /// </summary>
    private bool _scheduleEventDurationEdited;

    /// <summary>
    /// The start and manual deadline are nullable times.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _scheduleEventStart;

    [ObservableProperty]
    private TimeSpan? _scheduleEventManualDeadline;

    /// <summary>
    /// The event policy picks below are ScheduleOption values declared with null!.
    /// </summary>
    [ObservableProperty]
    private ScheduleOption _selectedEventOccurrence = null!;

    [ObservableProperty]
    private ScheduleOption _selectedEventOverrunPolicy = null!;

    /// <summary>
    /// The last of the policy inputs to the duration warning.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private ScheduleOption _selectedEventMissingPolicy = null!;

    [ObservableProperty]
    private ScheduleOption _selectedEventManualWaitPolicy = null!;

    [ObservableProperty]
    private ScheduleOption _selectedEventHardUnderrunPolicy = null!;

    [ObservableProperty]
    private ScheduleOption _selectedEventHardOverrunPolicy = null!;

    [ObservableProperty]
    private ScheduleOption _selectedEventJoinPolicy = null!;

    /// <summary>
    /// The tags and notes start empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleEventTags = string.Empty;

    [ObservableProperty]
    private string _scheduleEventNotes = string.Empty;

    /// <summary>
    /// Repeat count is decimal? and starts null.
    /// </summary>
    [ObservableProperty]
    private decimal? _scheduleEventRepeatCount;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isSchedulePublishConfirmationOpen;

    /// <summary>
    /// The external-trigger and undo/redo flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _supportsExternalTriggers;

    [ObservableProperty]
    private bool _canUndoScheduleEdit;

    [ObservableProperty]
    private bool _canRedoScheduleEdit;

    /// <summary>
    /// A readonly reference to one undo stack created with the view model. Its contents can change,
    /// but the stack object is never replaced.
    /// </summary>
    private readonly PlayoutScheduleUndoStack _scheduleHistory = new();
    /// <summary>
    /// A readonly list that is edited in place. SelectedScheduleEventCount is a separate observable
    /// int.
    /// </summary>
    private readonly List<string> _selectedScheduleEventIds = [];
    /// <summary>
    /// The pending edit, its accept callback and its record flag start null or false. Together with
    /// the context tuple below they describe one protected edit.
    /// </summary>
    private PlayoutRundownVersionDto? _pendingProtectedEdit;
    private Action<PlayoutRundownVersionDto>? _pendingProtectedEditAccepted;
    private bool _pendingProtectedEditRecord;
    /// <summary>
    /// Holds the channel, local date, event and version that a protected edit was made against. It
    /// is null when no protected edit is waiting.
    /// </summary>
    private (string ChannelId, string LocalDate, string EventId, long Version)? _pendingProtectedContext;

    /// <summary>
    /// The library and preview panels start closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleLibraryOpen;

    [ObservableProperty]
    private bool _isSchedulePreviewOpen;

    /// <summary>
    /// Both widths are double values that start at 0.0.
    /// </summary>
    [ObservableProperty]
    private double _scheduleLibraryWidth;

    [ObservableProperty]
    private double _schedulePreviewWidth;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleToolbarCompact;

    /// <summary>
    /// Stacking changes which way the channel workspace scrolls, so ChannelWorkspaceVerticalScroll
    /// is refreshed along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChannelWorkspaceVerticalScroll))]
    private bool _isScheduleWorkspaceStacked;

    /// <summary>
    /// The day delete confirmation starts closed and its message empty.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleDayDeleteConfirmationOpen;

    [ObservableProperty]
    private string _scheduleDayDeleteMessage = string.Empty;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isProtectedEditConfirmationOpen;

    /// <summary>
    /// Starts as the text "0".
    /// </summary>
    [ObservableProperty]
    private string _protectedEditEventsText = "0";

    /// <summary>
    /// A readonly list, so the clipboard object stays the same while its entries change.
    /// </summary>
    private readonly List<PlayoutScheduleEventDto> _scheduleClipboard = [];

    /// <summary>
    /// Starts at zero.
    /// </summary>
    [ObservableProperty]
    private int _selectedScheduleEventCount;

    [ObservableProperty]
    private bool _isScheduleBulkDeleteConfirmationOpen;

    /// <summary>
    /// Nullable on-air row.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleEventRowViewModel? _onAirScheduleRow;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleChecksOpen;

    /// <summary>
    /// Besides the duration warning, trimming also refreshes ScheduleEventTrimHint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScheduleEventTrimHint))]
    [NotifyPropertyChangedFor(nameof(ScheduleEventDurationWarning))]
    [NotifyPropertyChangedFor(nameof(HasScheduleEventDurationWarning))]
    private bool _isScheduleEventTrimmed;

    /// <summary>
    /// The trim points are kept as text and start empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleEventTrimIn = string.Empty;

    [ObservableProperty]
    private string _scheduleEventTrimOut = string.Empty;

    /// <summary>
    /// A plain nullable id, null at the start.
    /// </summary>
    private string? _scheduleEventInsertAfterId;

    /// <summary>
    /// The English literal "Saved". IsScheduleSaveStateVisible below starts false, so it starts
    /// hidden.
    /// </summary>
    [ObservableProperty]
    private string _scheduleSaveStateText = "Saved";

    [ObservableProperty]
    private bool _isScheduleSaveStateVisible;

    /// <summary>
    /// Both time stamps are plain nullable fields without notices.
    /// </summary>
    private DateTimeOffset? _lastDraftSavedAt;
    private DateTimeOffset? _scheduleSaveStateShownAt;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleCopyDayOpen;

    /// <summary>
    /// Copy source pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedScheduleCopySource = null!;

    /// <summary>
    /// Nullable date, null until a date is picked.
    /// </summary>
    [ObservableProperty]
    private DateTime? _scheduleCopyPickedDate;

    /// <summary>
    /// Copying blocks, events and decoration all default to on.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleCopyBlocks = true;

    [ObservableProperty]
    private bool _scheduleCopyEvents = true;

    [ObservableProperty]
    private bool _scheduleCopyDecoration = true;

    /// <summary>
    /// The report starts empty with a "success" tone, and HasScheduleCopyReport starts false.
    /// </summary>
    [ObservableProperty]
    private string _scheduleCopyReportText = string.Empty;

    [ObservableProperty]
    private string _scheduleCopyReportTone = "success";

    [ObservableProperty]
    private bool _hasScheduleCopyReport;

    /// <summary>
    /// The observed channel and date are plain nullable strings.
    /// </summary>
    private string? _observedScheduleChannel;
    private string? _observedScheduleDate;
    /// <summary>
    /// Most import rows shown at once in the preview.
    /// </summary>
    private const int ImportPreviewRows = 12;
    /// <summary>
    /// The preview rows start as an empty list and the offset at zero. ImportPreviewRows above caps
    /// how many rows are shown at once at 12.
    /// </summary>
    private IReadOnlyList<ImportedScheduleRow> _importPreviewRows = [];
    private int _importPreviewOffset;
    /// <summary>
    /// The sheet is nullable and the confirm flag starts false.
    /// </summary>
    private ImportedSheet? _importSheet;
    private bool _scheduleImportCanConfirm;

    /// <summary>
    /// Frame-rate pick, declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedImportFrameRate = null!;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleImportOpen;

    /// <summary>
    /// The file name and block name start empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleImportFileName = string.Empty;

    [ObservableProperty]
    private string _scheduleImportBlockName = string.Empty;

    /// <summary>
    /// Default duration is decimal? and starts null.
    /// </summary>
    [ObservableProperty]
    private decimal? _scheduleImportDefaultDurationSeconds;

    /// <summary>
    /// Hard times are on by default for imports.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleImportHardTimes = true;

    /// <summary>
    /// The summary is nullable and its tone starts as "quiet".
    /// </summary>
    [ObservableProperty]
    private string? _scheduleImportSummaryText;

    [ObservableProperty]
    private string _scheduleImportSummaryTone = "quiet";

    /// <summary>
    /// Changing the error text refreshes HasScheduleImportError.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScheduleImportError))]
    private string? _scheduleImportErrorText;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _hasScheduleImportSheet;

    /// <summary>
    /// The column picks below are PlayoutNamedOption values declared with null!.
    /// </summary>
    [ObservableProperty]
    private PlayoutNamedOption _selectedImportStartColumn = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedImportTitleColumn = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedImportMediaColumn = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedImportDurationColumn = null!;

    [ObservableProperty]
    private PlayoutNamedOption _selectedImportExternalIdColumn = null!;

    /// <summary>
    /// A plain flag that starts false.
    /// </summary>
    private bool _suppressImportPreview;

    /// <summary>
    /// The inline edit row id and text are nullable.
    /// </summary>
    [ObservableProperty]
    private string? _inlineEditRowId;

    [ObservableProperty]
    private string? _scheduleInlineEditText;

    /// <summary>
    /// Plain inline-edit fields. The pending save pairs a generation number with the text, and it
    /// is null while no save is pending.
    /// </summary>
    private bool _inlineEditIsDuration;
    private long _inlineEditGeneration;
    private (long Generation, string Text)? _pendingInlineSave;
    /// <summary>
    /// This tuple is a value type that is never assigned here, so its three strings start as null
    /// even though they are declared non-nullable. Check them before use.
    /// </summary>
    private (string ChannelId, string BroadcastDate, string BlankId) _inlineEditContext;
    /// <summary>
    /// The recovery context is nullable and the rebuilding flag starts false.
    /// </summary>
    private string? _inlineEditRecoveryContext;
    private bool _isRebuildingScheduleRows;

    /// <summary>
    /// The quick-add panel starts closed and its search text null.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleQuickAddOpen;

    [ObservableProperty]
    private string? _scheduleQuickAddSearch;

    /// <summary>
    /// Nullable quick-add selection.
    /// </summary>
    [ObservableProperty]
    private PlayoutMediaItemViewModel? _selectedScheduleQuickAddItem;

    /// <summary>
    /// The duration and block name texts start empty, and the added text is null.
    /// </summary>
    [ObservableProperty]
    private string _scheduleQuickAddDurationText = string.Empty;

    [ObservableProperty]
    private string _scheduleQuickAddBlockName = string.Empty;

    [ObservableProperty]
    private string? _scheduleQuickAddAddedText;

    /// <summary>
    /// The rules flags and dialogs start false.
    /// </summary>
    [ObservableProperty]
    private bool _hasScheduleRules;

    [ObservableProperty]
    private bool _isScheduleRuleEditorOpen;

    [ObservableProperty]
    private bool _isScheduleRulePreviewOpen;

    /// <summary>
    /// Nullable rule selection.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleRuleItemViewModel? _selectedScheduleRule;

    /// <summary>
    /// The name starts empty and the kind is declared with null!.
    /// </summary>
    [ObservableProperty]
    private string _scheduleRuleName = string.Empty;

    [ObservableProperty]
    private PlayoutNamedOption _selectedScheduleRuleKind = null!;

    /// <summary>
    /// New rules start enabled.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleRuleEnabled = true;

    /// <summary>
    /// The category and tag are nullable.
    /// </summary>
    [ObservableProperty]
    private string? _scheduleRuleCategory;

    [ObservableProperty]
    private string? _scheduleRuleTag;

    /// <summary>
    /// The start time is nullable and the promise flag starts false.
    /// </summary>
    [ObservableProperty]
    private TimeSpan? _scheduleRuleStartTime;

    [ObservableProperty]
    private bool _scheduleRuleStartIsPromise;

    /// <summary>
    /// The cursor, gap and per-gap limits are decimal? and start null.
    /// </summary>
    [ObservableProperty]
    private decimal? _scheduleRuleCursor;

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleRuleRestartAtEnd;

    [ObservableProperty]
    private decimal? _scheduleRuleMinimumGapSeconds;

    [ObservableProperty]
    private decimal? _scheduleRuleMaximumItemsPerGap;

    /// <summary>
    /// The seven weekday flags all start false, so a new rule has no day selected until one is
    /// ticked.
    /// </summary>
    [ObservableProperty]
    private bool _scheduleRuleMonday;

    [ObservableProperty]
    private bool _scheduleRuleTuesday;

    [ObservableProperty]
    private bool _scheduleRuleWednesday;

    [ObservableProperty]
    private bool _scheduleRuleThursday;

    [ObservableProperty]
    private bool _scheduleRuleFriday;

    [ObservableProperty]
    private bool _scheduleRuleSaturday;

    [ObservableProperty]
    private bool _scheduleRuleSunday;

    /// <summary>
    /// The preview summary starts empty, the empty flag false and the tone "quiet".
    /// </summary>
    [ObservableProperty]
    private string _scheduleRulePreviewSummary = string.Empty;

    [ObservableProperty]
    private bool _isScheduleRulePreviewEmpty;

    [ObservableProperty]
    private string _scheduleRulePreviewTone = "quiet";

    /// <summary>
    /// Starts false.
    /// </summary>
    [ObservableProperty]
    private bool _canApplyScheduleRules;

    /// <summary>
    /// The confirmation starts closed and the message empty.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleRuleDeleteConfirmationOpen;

    [ObservableProperty]
    private string _scheduleRuleDeleteMessage = string.Empty;
    /// <summary>
    /// A plain nullable rule reference, null at the start.
    /// </summary>
    private PlayoutScheduleRuleItemViewModel? _pendingScheduleRuleDelete;

    /// <summary>
    /// A nullable fraction, so null means no current-time position is held.
    /// </summary>
    [ObservableProperty]
    private double? _scheduleNowFraction;

    /// <summary>
    /// Default visible width of the schedule strip, in hours.
    /// </summary>
    [ObservableProperty]
    private int _scheduleStripZoomHours = 4;

    /// <summary>
    /// A double that starts at 0.0.
    /// </summary>
    [ObservableProperty]
    private double _scheduleStripViewStart;

    /// <summary>
    /// The today-grid, week-view and rules-view flags all start false.
    /// </summary>
    [ObservableProperty]
    private bool _isTodayGridOpen;

    [ObservableProperty]
    private bool _hasTodayGrid;

    [ObservableProperty]
    private bool _isScheduleWeekView;

    [ObservableProperty]
    private bool _isScheduleRulesView;

    /// <summary>
    /// Starts empty.
    /// </summary>
    [ObservableProperty]
    private string _scheduleWeekRangeText = string.Empty;

    /// <summary>
    /// The template dialog starts closed and the name empty.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleTemplateOpen;

    [ObservableProperty]
    private string _scheduleTemplateName = string.Empty;

    /// <summary>
    /// Nullable template selection.
    /// </summary>
    [ObservableProperty]
    private PlayoutScheduleTemplateViewModel? _selectedScheduleTemplate;

    /// <summary>
    /// The status starts empty with a "quiet" tone.
    /// </summary>
    [ObservableProperty]
    private string _scheduleTemplateStatusText = string.Empty;

    [ObservableProperty]
    private string _scheduleTemplateStatusTone = "quiet";

    /// <summary>
    /// The confirmation starts closed and the message empty.
    /// </summary>
    [ObservableProperty]
    private bool _isScheduleTemplateDeleteConfirmationOpen;

    [ObservableProperty]
    private string _scheduleTemplateDeleteMessage = string.Empty;
    /// <summary>
    /// A plain nullable template reference.
    /// </summary>
    private PlayoutScheduleTemplateViewModel? _pendingScheduleTemplateDelete;

    /// <summary>
    /// Starts closed.
    /// </summary>
    [ObservableProperty]
    private bool _isDiscardEditsConfirmationOpen;
    /// <summary>
    /// A plain nullable ICommand reference, null at the start.
    /// </summary>
    private ICommand? _pendingDiscardClose;

    /// <summary>
    /// The web monitor starts disabled.
    /// </summary>
    [ObservableProperty]
    private bool _webMonitorEnabled;

    /// <summary>
    /// The address comes from PlayoutWebMonitorOptions, the same source as the port below.
    /// </summary>
    [ObservableProperty]
    private string _webMonitorAddress = PlayoutWebMonitorOptions.DefaultAddress;

    /// <summary>
    /// The port is text formatted with the invariant culture, like the redundancy ports, so it must
    /// be parsed back with the same culture.
    /// </summary>
    [ObservableProperty]
    private string _webMonitorPort = PlayoutWebMonitorOptions.DefaultPort.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The token text, stored-token flag and remove flag have the same three-field shape as the
    /// redundancy key. The text starts empty.
    /// </summary>
    [ObservableProperty]
    private string _webMonitorToken = string.Empty;

    [ObservableProperty]
    private bool _webMonitorHasStoredToken;

    [ObservableProperty]
    private bool _webMonitorRemoveToken;

    /// <summary>
    /// The token requirement and listening flags start false.
    /// </summary>
    [ObservableProperty]
    private bool _webMonitorRequiresToken;

    [ObservableProperty]
    private bool _isWebMonitorListening;

    /// <summary>
    /// Nullable, so no URL text is held at the start.
    /// </summary>
    [ObservableProperty]
    private string? _webMonitorUrlText;

    /// <summary>
    /// The status starts empty.
    /// </summary>
    [ObservableProperty]
    private string _webMonitorStatusText = string.Empty;

    /// <summary>
    /// Starts false, together with the empty status text above.
    /// </summary>
    [ObservableProperty]
    private bool _isWebMonitorStatusError;

}
