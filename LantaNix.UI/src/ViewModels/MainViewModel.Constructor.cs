/*
 * Sets up the main view model in a fixed order: services are stored, the shared module bookkeeping
 * is created, field defaults are set, and each page's view model is built. The playout workspace
 * receives load and save callbacks that point back into this class. Window settings are read next,
 * then bus and service events are subscribed before modules load and the hub connects; the two
 * timers start last. The partial also defines the commands that move and duplicate groups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>The status a running module reports.</summary>
    public const string StatusRunning = "active";

    /// <summary>A group's modules and where they move: another group, or the top level when Target is null.</summary>
    public sealed record GroupMove(ModuleModel Group, ModuleModel? Target);

    /// <summary>
    /// Builds the page view models, wires the services' events to this view model's handlers,
    /// starts the metrics and auto-save timers, then loads the module list (which autostarts
    /// what is marked so) and connects the hub status.
    /// </summary>
    public MainViewModel(
        IAppService appService,
        IModuleRegistry moduleRegistry,
        IConfigurationStore configStore,
        IEventBus eventBus,
        ILoggerService loggerService,
        IAuthService authService,
        AdvertisingService advertisingService,
        IStatisticsService statisticsService,
        IBackupService backupService,
        IUpdateService updateService,
        IProcessOutputLogger processOutputLogger,
        IFileDialogService fileDialogService,
        IWebhookService webhookService,
        RtmpService? rtmpService = null,
        IPublicIpService? publicIpService = null,
        IPlayoutHostLauncher? playoutHostLauncher = null)
    {
        _appService = appService;
        _moduleRegistry = moduleRegistry;
        _configStore = configStore;
        _eventBus = eventBus;
        _loggerService = loggerService;
        _authService = authService;
        _advertisingService = advertisingService;
        _statisticsService = statisticsService;
        _backupService = backupService;
        _updateService = updateService;
        _processOutputLogger = processOutputLogger;
        _fileDialogService = fileDialogService;
        _webhookService = webhookService;

        // This bookkeeping is created before any subscription or LoadModules call, so handlers
        // that fire during start-up find it in place.
        _runningModules = new ConcurrentDictionary<string, IModule>();
        _moduleAdmissionGate = new object();
        _moduleStartsPending = new HashSet<string>();
        _moduleStopsInFlight = new ConcurrentDictionary<string, Task>();
        _allDetailOutput = new List<ProcessOutputLine>();
        _desiredStates = new ModuleDesiredStateTracker();
        _phantomSweeper = new PhantomProcessSweeper(loggerService);
        // Computed once here: a playout platform whose licence allows playout access.
        _requiresPlayoutUpdateReadiness = IsPlayoutPlatform && authService.GetPlayoutAccess().IsAllowed;

        // Starting values go straight into the fields, so no property setter or change handler
        // runs for them.
        _version = appService.Version;
        _hubStatus = Localization.Get("hubStatusDisconnected", "Disconnected");
        _selectedModuleOutput = new ObservableCollection<ProcessOutputLine>();
        _detailSearchText = string.Empty;
        _isOutputHighlightEnabled = true;
        _mergedErrorPatterns = [];
        _mergedWarningPatterns = [];
        _availableNumaNodes = [];
        _updateStatusText = "";
        _updateVersion = "";
        _updateNotes = "";
        _updateSizeText = "";
        _updateActionText = Localization.Get("updateInstall", "Install update");
        _updateHeadline = Localization.Get("updateHeadline", "More current LantaNix is available");
        _updateBadgeText = "";
        _updateBadgeToolTip = "";
        _groupNoticeText = "";

        _items = new ItemsViewModel(moduleRegistry, authService, configStore);
        _logs = new LogsViewModel(eventBus);
        _settingsVm = new SettingsViewModel(configStore, backupService, webhookService, authService, loggerService);
        _authVm = new AuthViewModel(authService);
        _monitoring = new MonitoringViewModel(publicIpService);
        // Without an RTMP service the page is built with its parameterless constructor.
        _rtmpVm = rtmpService is null ? new RTMPViewModel() : new RTMPViewModel(rtmpService);
        _playerVm = new PlayerViewModel();
        _playerVm.SetConfigStore(configStore);
        _playerVm.SetLogger(loggerService);
        _playerVm.FfmpegPath = appService.FfmpegPath;
        _processOutput = new ProcessOutputViewModel(processOutputLogger, eventBus);
        _moduleCharts = new ModuleChartsViewModel(statisticsService, loggerService);
        // Each load and save argument is a method of this class, so the workspace stores its
        // layout, panels, presets and modes through the main view model. Access is passed as a
        // method group, so the licence is asked again on each call instead of being fixed here.
        _playout = new PlayoutWorkspaceViewModel(
            launcher: playoutHostLauncher,
            logger: loggerService,
            accessProvider: authService.GetPlayoutAccess,
            loadOperatorLayout: LoadPlayoutOperatorLayout,
            saveOperatorLayout: SavePlayoutOperatorLayout,
            loadSchedulePanels: LoadPlayoutSchedulePanels,
            saveSchedulePanels: SavePlayoutSchedulePanels,
            fileDialog: fileDialogService,
            loadBrandingPresets: LoadPlayoutBrandingPresets,
            saveBrandingPresets: SavePlayoutBrandingPresets,
            loadScheduleImportProfiles: LoadPlayoutScheduleImportProfiles,
            saveScheduleImportProfiles: SavePlayoutScheduleImportProfiles,
            loadMonitorMode: LoadPlayoutMonitorMode,
            saveMonitorMode: SavePlayoutMonitorMode,
            loadTextDensity: LoadPlayoutTextDensity,
            saveTextDensity: SavePlayoutTextDensity,
            clientLogDirectory: ResolveApplicationLogDirectory,
            loadOverviewMode: LoadPlayoutOverviewMode,
            saveOverviewMode: SavePlayoutOverviewMode);
        // Playout property changes reach the destination-status handler.
        _playout.PropertyChanged += OnDestinationStatusPropertyChanged;

        try
        {
            // A failed settings read is logged and construction carries on with the field
            // defaults.
            var settings = configStore.LoadSettings();
            _isTermsNoticeVisible = ShouldShowTermsNotice(settings.TermsAcknowledgedVersion);
            // The flag is true only while the stored value is applied through the property, and
            // the catch clears it too so a failed read never leaves it set.
            _loadingCompactModuleList = true;
            IsCompactModuleList = settings.WindowState.CompactModuleList;
            _loadingCompactModuleList = false;
        }
        catch (Exception ex)
        {
            _loadingCompactModuleList = false;
            loggerService.Error("App", "Failed to read the window settings", ex);
        }

        // Subscriptions come before LoadModules, so process events from modules it autostarts
        // reach the handlers.
        _eventBus.Subscribe<LogMessageEvent>(OnLogMessage);
        _eventBus.Subscribe<ProcessErrorEvent>(OnProcessError);
        _eventBus.Subscribe<ProcessStartedEvent>(OnProcessStarted);
        _eventBus.Subscribe<ProcessStoppedEvent>(OnProcessStopped);
        Items.Modules.CollectionChanged += OnModulesCollectionChanged;
        _authService.IsAuthenticatedChanged += OnLicenseStateChanged;
        _advertisingService.BannerChanged += OnBannerChanged;
        SettingsVm.BackupRestoreRequested += OnBackupRestoreRequested;
        _updateService.Checked += OnUpdateCheckCompleted;
        _updateService.DownloadProgress += OnUpdateDownloadProgress;
        // The update service is given two callbacks into this class, one for the maintenance gate
        // and one for preparing the handoff.
        _updateService.MaintenanceGate = EvaluateMaintenanceAsync;
        _updateService.PrepareHandoff = AdmitUpdateMaintenanceAsync;
        // The statistics service pulls running-module metrics through this callback instead of
        // receiving pushes.
        _statisticsService.SetModuleSource(SnapshotRunningModuleMetrics);

        RefreshOutputPatterns();
        // Called directly so the banner that exists before any BannerChanged event is shown.
        OnBannerChanged();
        LoadModules();
        // Licence state is applied after the module list has loaded.
        ApplyLicenseState();
        ConnectHub();

        // Both System.Threading timers fire on pool threads: metrics every second from one second
        // in, auto-save every minute from one minute in. They start last so no tick runs against a
        // half-built view model.
        _metricsTimer = new System.Threading.Timer(OnMetricsTimerTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        _autoSaveTimer = new System.Threading.Timer(OnAutoSaveTimerTick, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// A null Target in the move sends the group's modules to the top level.
    /// </summary>
    [RelayCommand]
    private void MoveGroup(GroupMove move) => MoveGroupModules(move.Group, move.Target);

    /// <summary>
    /// Created on first read and reused afterwards.
    /// </summary>
    private RelayCommand<ModuleModel>? _duplicateGroupCommand;

    /// <summary>Duplicates a group with copies of its modules (the notice tells the outcome).</summary>
    public IRelayCommand<ModuleModel> DuplicateGroupCommand => _duplicateGroupCommand ??= new RelayCommand<ModuleModel>(group =>
    {
        // A null parameter does nothing.
        if (group != null) DuplicateGroup(group);
    });
}
