/*
 * Main window view model: it holds the core services, the state of every main panel, the update
 * and banner state, and the workspace selection between Transcoder and Playout.
 * `_moduleAdmissionGate` guards module admission, the update reservation and the shutdown flag.
 * The `RtmpVm` and `Playout` setters check that state under the same lock, so neither owner can be
 * swapped once an update is reserved or shutdown has begun. Playout window preferences are stored
 * in the settings' `WindowState`. Each save loads the settings, changes one field and saves them
 * all; each load falls back to a fixed default when reading fails. A stopped module with Autostart
 * on is collected into a reminder list that drives a notice the user can act on or dismiss.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IAppService _appService;
    private readonly IModuleRegistry _moduleRegistry;
    private readonly IConfigurationStore _configStore;
    private readonly IEventBus _eventBus;
    private readonly ILoggerService _loggerService;
    private readonly IAuthService _authService;
    private readonly AdvertisingService _advertisingService;
    private readonly IStatisticsService _statisticsService;
    private readonly IBackupService _backupService;
    private readonly IUpdateService _updateService;
    private readonly IProcessOutputLogger _processOutputLogger;
    private readonly IFileDialogService _fileDialogService;
    private readonly IWebhookService _webhookService;
    /// <summary>
    /// Running modules keyed by string, in a concurrent map so it can be read and changed from more
    /// than one thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, IModule> _runningModules;
    /// <summary>
    /// Lock object shared by the `RtmpVm` and `Playout` setters when they check
    /// `_updateReservation` and `_moduleShutdownStarted`.
    /// </summary>
    private readonly object _moduleAdmissionGate;
    /// <summary>
    /// A plain `HashSet`, so it is not thread-safe by itself; it sits beside the admission gate.
    /// </summary>
    private readonly HashSet<string> _moduleStartsPending;
    /// <summary>
    /// Once set, the `RtmpVm` and `Playout` setters refuse any replacement.
    /// </summary>
    private bool _moduleShutdownStarted;
    /// <summary>
    /// Non-null while an update is reserved; the ownership setters throw while it is set.
    /// </summary>
    private LocalUpdateReservation? _updateReservation;
    private Task? _moduleShutdownTask;

    [ObservableProperty]
    private ItemsViewModel _items;

    [ObservableProperty]
    private LogsViewModel _logs;

    [ObservableProperty]
    private SettingsViewModel _settingsVm;

    [ObservableProperty]
    private AuthViewModel _authVm;

    [ObservableProperty]
    private MonitoringViewModel _monitoring;

    /// <summary>
    /// Backing field for `RtmpVm` without `[ObservableProperty]`, because its setter must check the
    /// admission gate before it raises the change.
    /// </summary>
    private RTMPViewModel _rtmpVm;

    [ObservableProperty]
    private PlayerViewModel _playerVm;

    /// <summary>
    /// Backing field for `Playout`, written only through its guarded setter for the same reason as
    /// `_rtmpVm`.
    /// </summary>
    private PlayoutWorkspaceViewModel _playout;

    [ObservableProperty]
    private WorkspaceMode _currentWorkspace;

    [ObservableProperty]
    private bool _isDetailPanelOpen;

    [ObservableProperty]
    private bool _isMatrixMode;

    [ObservableProperty]
    private bool _isLogsPanelOpen;

    [ObservableProperty]
    private bool _isCompactModuleList;

    private bool _loadingCompactModuleList;

    [ObservableProperty]
    private bool _isProcessOutputMode;

    [ObservableProperty]
    private ProcessOutputViewModel _processOutput;

    [ObservableProperty]
    private string _hubStatus;

    [ObservableProperty]
    private bool _isHubConnected;

    [ObservableProperty]
    private string _version;

    [ObservableProperty]
    private ModuleModel? _selectedModule;

    [ObservableProperty]
    private int _activeModuleCount;

    [ObservableProperty]
    private ModuleMetrics? _selectedModuleMetrics;

    [ObservableProperty]
    private ModuleChartsViewModel _moduleCharts;

    [ObservableProperty]
    private bool _isChartsTabActive;

    [ObservableProperty]
    private ObservableCollection<ProcessOutputLine> _selectedModuleOutput;

    [ObservableProperty]
    private bool _isDetailWrapEnabled;

    [ObservableProperty]
    private string _detailSearchText;

    [ObservableProperty]
    private bool _isOutputHighlightEnabled;

    [ObservableProperty]
    private IReadOnlyList<string> _mergedErrorPatterns;

    [ObservableProperty]
    private IReadOnlyList<string> _mergedWarningPatterns;

    [ObservableProperty]
    private string? _bannerImageUrl;

    [ObservableProperty]
    private string? _bannerHref;

    [ObservableProperty]
    private bool _isBannerVisible;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _isUpdateQueued;

    [ObservableProperty]
    private string _updateStatusText;

    [ObservableProperty]
    private string _updateVersion;

    [ObservableProperty]
    private string _updateNotes;

    [ObservableProperty]
    private string _updateSizeText;

    [ObservableProperty]
    private int _updateDownloadPercent;

    [ObservableProperty]
    private bool _isUpdateDownloading;

    [ObservableProperty]
    private string _updateActionText;

    [ObservableProperty]
    private string _updateHeadline;

    [ObservableProperty]
    private bool _isUpdateImportant;

    [ObservableProperty]
    private IReadOnlyList<uint> _availableNumaNodes;

    /// <summary>
    /// Readonly flag, fixed once the object is built.
    /// </summary>
    private readonly bool _requiresPlayoutUpdateReadiness;
    private System.Threading.Timer? _metricsTimer;
    private System.Threading.Timer? _autoSaveTimer;
    private bool _manualUpdateCheck;
    private string? _notifiedUpdateVersion;

    [ObservableProperty]
    private bool _isUpdateChecking;

    [ObservableProperty]
    private bool _isUpdateBadgeVisible;

    [ObservableProperty]
    private bool _isUpdateBadgeImportant;

    [ObservableProperty]
    private bool _isUpdateBadgeMuted;

    [ObservableProperty]
    private string _updateBadgeText;

    [ObservableProperty]
    private string _updateBadgeToolTip;

    private string? _updateDataPath;
    private int _monitoringCounter;
    private int _phantomSweepCounter;
    /// <summary>
    /// An int rather than a bool, which suits a flag switched with `Interlocked` so only one sweep
    /// runs at a time.
    /// </summary>
    private int _phantomSweepRunning;
    private readonly PhantomProcessSweeper _phantomSweeper;
    private int _lastSyncedOutputCount;
    /// <summary>
    /// An int used as an in-progress flag, like `_phantomSweepRunning`.
    /// </summary>
    private int _restoreInProgress;
    private readonly List<ProcessOutputLine> _allDetailOutput;
    /// <summary>
    /// In-flight stop tasks keyed by string, held concurrently beside `_runningModules`.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _moduleStopsInFlight;
    private readonly ModuleDesiredStateTracker _desiredStates;
    /// <summary>
    /// The changes from the last address replacement, kept so they can be undone; null when there
    /// is nothing to undo.
    /// </summary>
    private IReadOnlyList<AddressReplacement.Change>? _lastReplacementUndo;
    private bool _lastReplacementRestarted;

    [ObservableProperty]
    private string _groupNoticeText;

    [ObservableProperty]
    private bool _isGroupNoticeVisible;

    /// <summary>
    /// The action and the group the group notice refers to; they are read together with
    /// `GroupNoticeText`.
    /// </summary>
    private GroupNoticeAction _groupNoticeAction;
    private ModuleModel? _groupNoticeGroup;

    public RTMPViewModel RtmpVm
    {
        get => _rtmpVm;
        // A null value throws before the lock is taken. Setting the same instance again returns
        // early with no change event. Replacing the instance while an update is reserved or
        // shutdown has started throws `InvalidOperationException`.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_moduleAdmissionGate)
            {
                if (ReferenceEquals(_rtmpVm, value))
                    return;
                if (_updateReservation is not null || _moduleShutdownStarted)
                    throw new InvalidOperationException("Cannot replace RTMP ownership during update or shutdown.");

                _rtmpVm = value;
            }

            // Raised outside the lock, so handlers that run on the change cannot deadlock on
            // `_moduleAdmissionGate`.
            OnPropertyChanged();
        }
    }

    public PlayoutWorkspaceViewModel Playout
    {
        get => _playout;
        // Same rules as the `RtmpVm` setter: null throws, the same instance is a no-op, and
        // replacement is refused during an update or shutdown.
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (_moduleAdmissionGate)
            {
                if (ReferenceEquals(_playout, value))
                    return;
                if (_updateReservation is not null || _moduleShutdownStarted)
                    throw new InvalidOperationException("Cannot replace Playout ownership during update or shutdown.");

                _playout = value;
            }

            // Raised after the lock is released, as in `RtmpVm`.
            OnPropertyChanged();
        }
    }

    public bool IsTranscoderWorkspace => CurrentWorkspace == WorkspaceMode.Transcoder;
    public bool IsPlayoutWorkspace => CurrentWorkspace == WorkspaceMode.Playout;

    /// <summary>
    /// True only on Windows and when the auth service grants Playout access. `ToggleWorkspace`
    /// passes it to the selection policy.
    /// </summary>
    public bool CanAccessPlayout => IsPlayoutPlatform && _authService.GetPlayoutAccess().IsAllowed;

    // Playout is offered only on Windows.
    public static bool IsPlayoutPlatform => OperatingSystem.IsWindows();

    // Playout access is allowed by the backend, but this platform cannot offer the
    // workspace: show the informational notice instead.
    public bool IsPlayoutWindowsOnlyNotice =>
        !IsPlayoutPlatform && _authService.GetPlayoutAccess().IsAllowed;

    [ObservableProperty]
    private WorkspaceHealthSnapshot _transcoderHealth = WorkspaceHealthSnapshot.Unknown();

    public string WorkspaceDestinationText
    {
        // Playout uses the workspace's own destination text. Transcoder shows fixed texts for the
        // Empty, Stopped, Stale and Unknown states. Error and Transition show a count. Any other
        // state shows active over expected, for example 3 of 5 modules gives "Transcoder · 3/5".
        get
        {
            if (CurrentWorkspace == WorkspaceMode.Playout)
                return FormatOrFallback(Localization.Get("playoutDestinationFormat", "Playout · {0}"), "Playout · {0}", Playout.DestinationStatusText);

            // Health is aged against the current UTC time on every read, so an old snapshot can
            // show as Stale without a new one arriving.
            var health = TranscoderHealth.AsOfNow(DateTimeOffset.UtcNow);
            var format = Localization.Get("transcoderDestinationFormat", "Transcoder · {0}/{1}");
            return health.State switch
            {
                WorkspaceOperationalState.Empty => Localization.Get("transcoderDestinationEmpty", "Transcoder · Empty"),
                WorkspaceOperationalState.Stopped => Localization.Get("transcoderDestinationStopped", "Transcoder · Stopped"),
                WorkspaceOperationalState.Stale => Localization.Get("transcoderDestinationStale", "Transcoder · Status is old"),
                WorkspaceOperationalState.Unknown => Localization.Get("transcoderDestinationUnknown", "Transcoder · Status unknown"),
                WorkspaceOperationalState.Error => string.Format(Localization.Get("transcoderDestinationErrors", "Transcoder · Problems: {0}"), health.ErrorCount),
                WorkspaceOperationalState.Transition => string.Format(Localization.Get("transcoderDestinationTransition", "Transcoder · In transition: {0}"), health.TransitionCount),
                _ => FormatOrFallback(format, "Transcoder · {0}/{1}", health.ActiveCount, health.ExpectedCount)
            };
        }
    }

    [ObservableProperty]
    private bool _isTermsNoticeVisible;

    /// <summary>
    /// Hides the notice before saving, so it stays hidden for this session even when the save
    /// fails; the failure is only logged.
    /// </summary>
    [RelayCommand]
    private void AcknowledgeTerms()
    {
        IsTermsNoticeVisible = false;
        try
        {
            var settings = _configStore.LoadSettings();
            // This version string must equal the one in `ShouldShowTermsNotice`, or the notice
            // will show again at the next launch.
            settings.TermsAcknowledgedVersion = "2026-11-01";
            settings.TermsAcknowledgedAtUtc = DateTime.UtcNow;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex) { _loggerService.Error("App", "Failed to save the licence terms acknowledgement", ex); }
    }

    // The notice is shown until the current terms version has been acknowledged.
    internal static bool ShouldShowTermsNotice(string? acknowledgedVersion)
    {
        // Exact ordinal match; a null or different stored version means the notice is shown.
        return !string.Equals(acknowledgedVersion, "2026-11-01", StringComparison.Ordinal);
    }

    [ObservableProperty]
    private string _autostartReminderText = string.Empty;

    [ObservableProperty]
    private bool _isAutostartReminderVisible;

    // The stopped modules whose Autostart is on, so the next launch will start them
    // again. The notice lists their names.
    private readonly List<ModuleModel> _autostartReminder = new();

    // A running module went out while its Autostart is on: remember it so the
    // notice can say so.
    private void RemindAutostart(ModuleModel module, bool wasRunning)
    {
        // Only a module that was running, has Autostart on, is not a group and is not already
        // listed is added, so the list holds no duplicates.
        if (!wasRunning || !module.IsAutostart || module.IsGroup || _autostartReminder.Contains(module))
            return;

        _autostartReminder.Add(module);
        RefreshAutostartReminder();
    }

    // Keep only those that are still stopped with Autostart on and still present
    // (one starting again, or removed, leaves the list on its own).
    private void RefreshAutostartReminder()
    {
        // Prunes entries that had Autostart turned off, are no longer exactly "stopped" or were
        // removed from `Items.Modules`; the notice is visible only while entries remain.
        _autostartReminder.RemoveAll(m =>
            !m.IsAutostart || m.Status != "stopped" || !Items.Modules.Contains(m));

        IsAutostartReminderVisible = _autostartReminder.Count > 0;
        AutostartReminderText = FormatAutostartReminder(
            _autostartReminder.Select(m => m.Name).ToList());
    }

    /// <summary>
    /// No names gives an empty text, one name gives the quoted single form, and more names are
    /// joined with ", ", for example "A, B".
    /// </summary>
    internal static string FormatAutostartReminder(IReadOnlyList<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => string.Format(Localization.Get("autostartReminderOne",
            "\"{0}\" will start again the next time the program starts: its Autostart is on."), names[0]),
        _ => string.Format(Localization.Get("autostartReminderMany",
            "These modules will start again the next time the program starts, their Autostart is on: {0}."), string.Join(", ", names))
    };

    [RelayCommand]
    private void TurnOffAutostartForStopped()
    {
        // Refreshes first so only modules still stopped with Autostart on are switched off.
        // Dismissing afterwards clears the list and hides the notice.
        RefreshAutostartReminder();
        foreach (var module in _autostartReminder)
        {
            module.IsAutostart = false;
            _loggerService.Info(module.Name, "Autostart turned off from the reminder after a manual stop");
        }
        DismissAutostartReminder();
    }

    [RelayCommand]
    private void DismissAutostartReminder()
    {
        // Clearing before the refresh leaves the list empty, so the notice hides and its text
        // becomes empty.
        _autostartReminder.Clear();
        RefreshAutostartReminder();
    }

    public event Action? UpdatePromptRequested;

    [RelayCommand]
    private void ToggleWorkspace()
    {
        // The toggle policy receives `CanAccessPlayout`, so it can refuse Playout where access is
        // missing.
        CurrentWorkspace = WorkspaceSelectionPolicy.Toggle(CurrentWorkspace, CanAccessPlayout);
    }

    // The operator layout preference, kept with the other window state.
    private string LoadPlayoutOperatorLayout()
    {
        // Defaults to "Plan" when the settings cannot be read.
        try { return _configStore.LoadSettings().WindowState.PlayoutOperatorLayout; }
        catch { return "Plan"; }
    }

    private PlayoutSchedulePanelState LoadPlayoutSchedulePanels()
    {
        try
        {
            var ws = _configStore.LoadSettings().WindowState;
            // Maps the stored flags and widths into a panel state. If reading fails, both panels
            // are open with widths 240 and 280.
            return new PlayoutSchedulePanelState(ws.PlayoutScheduleLibraryOpen, ws.PlayoutSchedulePreviewOpen,
                ws.PlayoutScheduleLibraryWidth, ws.PlayoutSchedulePreviewWidth);
        }
        catch { return new PlayoutSchedulePanelState(true, true, 240, 280); }
    }

    private string LoadPlayoutBrandingPresets()
    {
        // "[]" and "{}" are the fallbacks when reading fails: an empty JSON array for presets and
        // an empty JSON object for import profiles.
        try { return _configStore.LoadSettings().WindowState.PlayoutBrandingPresets; }
        catch { return "[]"; }
    }

    private string LoadPlayoutScheduleImportProfiles()
    {
        try { return _configStore.LoadSettings().WindowState.PlayoutScheduleImportProfiles; }
        catch { return "{}"; }
    }

    private void SavePlayoutScheduleImportProfiles(string profilesJson)
    {
        try
        {
            // Loads the current settings before changing one field, so the save keeps whatever
            // else is stored. A failure is only logged as a warning.
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutScheduleImportProfiles = profilesJson;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Warning("Playout", "Failed to persist the schedule import profile: " + ex.Message);
        }
    }

    private void SavePlayoutBrandingPresets(string presetsJson)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutBrandingPresets = presetsJson;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Warning("Playout", "Failed to persist the branding presets: " + ex.Message);
        }
    }

    private void SavePlayoutSchedulePanels(PlayoutSchedulePanelState panels)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            // All four panel values are written in one load-and-save, so open flags and widths are
            // stored together.
            settings.WindowState.PlayoutScheduleLibraryOpen = panels.LibraryOpen;
            settings.WindowState.PlayoutSchedulePreviewOpen = panels.PreviewOpen;
            settings.WindowState.PlayoutScheduleLibraryWidth = panels.LibraryWidth;
            settings.WindowState.PlayoutSchedulePreviewWidth = panels.PreviewWidth;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex) { _loggerService.Warning("Playout", "Failed to persist the schedule panels: " + ex.Message); }
    }

    // The text density preference, kept with the other window state.
    private string LoadPlayoutTextDensity()
    {
        // Falls back to "Normal" density, "List" overview mode or monitor mode off when the
        // settings cannot be read.
        try { return _configStore.LoadSettings().WindowState.PlayoutTextDensity; }
        catch { return "Normal"; }
    }

    // How the channels are shown. Remembered, like the rest.
    private string LoadPlayoutOverviewMode()
    {
        try { return _configStore.LoadSettings().WindowState.PlayoutOverviewMode; }
        catch { return "List"; }
    }

    private void SavePlayoutOverviewMode(string mode)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutOverviewMode = mode;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex) { _loggerService.Warning("Playout", "Failed to persist the overview mode: " + ex.Message); }
    }

    // The application log folder from the settings, or the default one when none is set.
    private string ResolveApplicationLogDirectory()
    {
        // This default is used when the configured path is blank or whitespace, or when the
        // settings fail to load. On Windows it is C:\Transcoder\logs; elsewhere it is a logs
        // folder under ".lantanix" in the user profile.
        var fallback = Path.Combine(OperatingSystem.IsWindows()
            ? @"C:\Transcoder"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix"), "logs");
        try
        {
            // A configured path is returned as is. Only a null, empty or whitespace value, or a
            // failed load, gives the platform fallback.
            var configured = _configStore.LoadSettings().Logs.Path;
            return string.IsNullOrWhiteSpace(configured) ? fallback : configured;
        }
        catch { return fallback; }
    }

    private void SavePlayoutTextDensity(string density)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutTextDensity = density;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex) { _loggerService.Warning("Playout", "Failed to persist the text density: " + ex.Message); }
    }

    // The monitor mode preference, remembered like every other preference.
    private bool LoadPlayoutMonitorMode()
    {
        try { return _configStore.LoadSettings().WindowState.PlayoutMonitorMode; }
        catch { return false; }
    }

    private void SavePlayoutMonitorMode(bool monitorMode)
    {
        try
        {
            // Same load, change one field and save pattern as the other Playout preferences;
            // errors are logged and not thrown.
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutMonitorMode = monitorMode;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex) { _loggerService.Warning("Playout", "Failed to persist the monitor mode: " + ex.Message); }
    }

    private void SavePlayoutOperatorLayout(string layout)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            settings.WindowState.PlayoutOperatorLayout = layout;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Warning("Playout", "Failed to persist the operator layout: " + ex.Message);
        }
    }

    /// <summary>
    /// Text and timer for a short-lived badge; the dispatcher timer runs on the UI thread.
    /// </summary>
    private string? _briefBadgeText;

    private DispatcherTimer? _briefBadgeTimer;
}
