/*
 * Reacts to property changes, timer ticks and service events for the main view model. Workspace
 * choice and module-list density are saved with a load, modify and save of the settings, and a
 * failed save is logged as a warning instead of thrown. Several handlers only raise
 * WorkspaceDestinationText again, because that text depends on values that change elsewhere. Event
 * callbacks that may arrive off the UI thread queue their work with Dispatcher.UIThread.Post.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Main view model with tabs view.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The comparer ignores case, so "ProcessName" and "processname" count as the same entry.
    /// </summary>
    private static readonly HashSet<string> _commonFields =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "type", "data",
        "processName", "name",
        "isRestart", "isAutostart", "enableBackup", "isSelectedBackupConfig",
        "enableBackoffDelay", "checkMinFPS", "checkSpeed", "checkFreezes",
        "processStartDelay", "processExistCheckStartDelay",
        "errorCheckStartDelay", "freezesCheckStartDelay",
        "maxNumberOfErrors", "minFPS", "maxNumberOfMinFps",
        "minSpeed", "maxNumberOfMinSpeed", "maxNumberOfFreezes",
        "maxNumberOfRestarts", "healthWarmupSeconds",
        "backupSoftware", "backupConfig", "failoverAfterRestarts", "autoReturnToPrimary",
        "priority", "selectedNuma",
        "networkTimeout", "previewUrl",
        "enableDiscontinuityCheck",
        // Stream analysis (black frames, silence, freeze and volume detection tuning)
        "enableStreamAnalysis",
        "analysisStartDelay", "analysisCheckBlackFrames", "maxBlackFrameViolations", "blackFrameDuration",
        "analysisCheckSilence", "maxSilenceViolations", "silenceDuration", "silenceNoiseThreshold",
        "analysisCheckFreeze", "maxFreezeViolations",
        "analysisCheckVolume", "maxVolumeViolations", "minVolumeLUFS", "analysisRestartOnProblems",
        "enableScte35Detection",
        // Per-module error pattern overrides
        "useGlobalErrorPatterns", "localErrorPatterns",
        // Scheduled restart ("every X minutes" / weekly) — universal for all modules.
        "scheduledRestartEnabled", "scheduledRestartEveryValue", "scheduledRestartEveryUnit",
        "scheduledRestartDaysOfWeek", "scheduledRestartDaysOfMonth",
        "scheduledRestartAt", "lastScheduledRestartUtc",
        "app", "config", "inputStream", "recordFolder", "archiveDeepDays",
        "streamType", "interfaceAddress", "latency",
    };

    [ObservableProperty] private string _groupNoticeActionText = string.Empty;
    [ObservableProperty] private bool _hasGroupNoticeAction;

    /// <summary>
    /// Runs after CurrentWorkspace is set. The callback handed to WorkspaceSelectionPolicy.Activate
    /// raises the three workspace-dependent property names.
    /// </summary>
    partial void OnCurrentWorkspaceChanged(WorkspaceMode value)
    {
        WorkspaceSelectionPolicy.Activate(value, Playout, () =>
        {
            OnPropertyChanged("IsTranscoderWorkspace");
            OnPropertyChanged("IsPlayoutWorkspace");
            OnPropertyChanged("WorkspaceDestinationText");
        });
        // Saving happens after activation, so a save failure still leaves the new workspace active
        // in the UI.
        try
        {
            var settings = _configStore.LoadSettings();
            settings.WindowState.LastWorkspace = value.ToString();
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Warning("Workspace", "Failed to persist workspace selection: " + ex.Message);
        }
    }

    partial void OnIsCompactModuleListChanged(bool value)
    {
        // While _loadingCompactModuleList is set, the change is not written back to settings.
        if (_loadingCompactModuleList)
            return;
        try
        {
            var settings = _configStore.LoadSettings();
            // Returns early when the stored value already matches, so no redundant save is made.
            if (settings.WindowState.CompactModuleList == value)
                return;
            settings.WindowState.CompactModuleList = value;
            _configStore.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            _loggerService.Warning("App", "Failed to persist the module list density: " + ex.Message);
        }
    }

    /// <summary>
    /// WorkspaceDestinationText is derived from the module count, so it is raised by hand.
    /// </summary>
    partial void OnActiveModuleCountChanged(int value) => OnPropertyChanged("WorkspaceDestinationText");

    partial void OnDetailSearchTextChanged(string value) => RebuildFilteredDetailOutput();

    partial void OnTranscoderHealthChanged(WorkspaceHealthSnapshot value) => OnPropertyChanged("WorkspaceDestinationText");

    /// <summary>
    /// Unpacks the verdict and handoff tuple from PrepareUpdateHandoffAsync into one admission
    /// record.
    /// </summary>
    private async Task<UpdateMaintenanceAdmission> AdmitUpdateMaintenanceAsync(CancellationToken ct)
    {
        var (verdict, handoff) = await PrepareUpdateHandoffAsync(ct);
        return new UpdateMaintenanceAdmission(verdict, handoff);
    }

    private void OnDestinationStatusPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a change to DestinationStatusText affects WorkspaceDestinationText; other property
        // names are ignored.
        if (args.PropertyName == "DestinationStatusText")
            OnPropertyChanged("WorkspaceDestinationText");
    }

    /// <summary>
    /// Select is deferred, so each module's metrics are read when the caller enumerates the result,
    /// not when this method is called.
    /// </summary>
    private IEnumerable<(string, ModuleMetrics)> SnapshotRunningModuleMetrics() =>
        _runningModules.Select(kv => (kv.Key, kv.Value.GetCurrentMetrics()));

    /// <summary>
    /// The state argument is ignored, and RefreshMetrics runs on the calling thread without being
    /// posted.
    /// </summary>
    private void OnMetricsTimerTick(object? state) => RefreshMetrics();

    private void OnAutoSaveTimerTick(object? state) => AutoSaveModules();
    /// <summary>
    /// Post queues ApplyLicenseState on the UI thread and returns at once, so the caller does not
    /// wait for it.
    /// </summary>
    private void OnLicenseStateChanged() => Dispatcher.UIThread.Post(ApplyLicenseState);

    /// <summary>
    /// Runs a backup restore in the background and logs a failure instead of letting it
    /// escape the fire-and-forget task.
    /// </summary>
    private void OnBackupRestoreRequested(BackupInfo info)
    {
        // The task is not awaited, so the try/catch is the only place a restore exception is
        // observed.
        Task.Run(async () =>
        {
            try
            {
                await RestoreBackupAsync(info);
            }
            catch (Exception ex)
            {
                _loggerService.Error("Backup", "Restore failed", ex);
            }
        });
    }

    private void OnUpdateCheckCompleted(object? sender, System.EventArgs? e) =>
        Dispatcher.UIThread.Post(ApplyUpdateCheck);

    /// <summary>
    /// Each progress report is queued separately on the UI thread, so the values are applied in
    /// posting order.
    /// </summary>
    private void OnUpdateDownloadProgress(int percent)
    {
        Dispatcher.UIThread.Post(() =>
        {
            UpdateDownloadPercent = percent;
            // For example, 42 keeps the download flag true, while 100 or more clears it.
            IsUpdateDownloading = percent < 100;
            // The status and action texts receive the same formatted string, such as the percent
            // 42 placed into the localized pattern.
            UpdateStatusText = UpdateActionText =
                string.Format(Localization.Get("updateDownloadingPercent", "Downloading the update… {0}%"), percent);
        });
    }

    /// <summary>
    /// What has to be stopped before an update is installed: the running modules, and
    /// whether the RTMP relay is live.
    /// </summary>
    private sealed partial record UpdateStops(
        IReadOnlyList<LantaNix.Modules.Sdk.ModuleModel> Modules,
        bool Rtmp,
        bool DownloadFailed = false);
}
