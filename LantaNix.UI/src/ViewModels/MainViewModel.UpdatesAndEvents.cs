/*
 * Keeps the main window's update, license, banner, hub, scheduling and log state in step with the
 * services behind it. An update check runs through CheckForUpdates, which sets the manual flag and
 * the checking state and then calls CheckForUpdatesAsync; ApplyUpdateCheck later copies the
 * service's result into bound properties and clears both flags. An install runs through
 * InstallUpdate, which asks StopForUpdateAsync to confirm, download and pause running modules and
 * the RTMP server, saving a resume list. LoadModules reads that list on the next start. Process,
 * log and banner events can arrive on any thread, so their handlers post their work to the UI
 * thread before touching bound state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.UI.Services;
using LantaNix.Core.Services;
using Avalonia.Threading;
using LantaNix.Modules.Sdk;
using LantaNix.Modules.BuiltIn.Transcoder.Templates;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Re-runs the license-dependent parts of the UI: module blocking, the banner, and Playout
    /// access. CanAccessPlayout and WorkspaceDestinationText are raised by hand so that bindings
    /// re-read them after the license state changes.
    /// </summary>
    private void ApplyLicenseState()
    {
        // License gate runtime enforcement: toggles IsLicenseBlocked in place (config on
        // disk untouched). Idempotent — safe to re-run on every license change and on load.
        Items.EnforceLicenseRestrictions();
        // The banner depends on both the advertising service and sign-in state, so it goes through
        // ShouldShowBanner like every other write site.
        IsBannerVisible = ShouldShowBanner(_advertisingService.IsVisible, _authService.IsAuthenticated);
        OnPropertyChanged(nameof(CanAccessPlayout));
        OnPropertyChanged(nameof(WorkspaceDestinationText));
        // Without Playout access, a Playout view that is on screen falls back to the Transcoder
        // workspace. The monitoring stop is not awaited, so this method returns before it
        // finishes.
        if (!CanAccessPlayout)
        {
            if (CurrentWorkspace == WorkspaceMode.Playout)
                CurrentWorkspace = WorkspaceMode.Transcoder;
            _ = Playout.StopMonitoringAsync();
        }
        else
        {
            // StartMonitoring is called on every run that grants access, including repeated
            // license changes.
            Playout.StartMonitoring();
        }
    }

    /// <summary>Formats a localized pattern, falling back to a safe default when
    /// translation placeholders become incompatible after PO-file maintenance.</summary>
    private static string FormatOrFallback(string format, string fallback, params object[] values)
    {
        // Only FormatException switches to the fallback. For example, "{0} of {2}" with two values
        // throws, so the fallback is formatted with the same values. If the fallback also
        // mismatches, its exception propagates to the caller.
        try { return string.Format(format, values); }
        catch (FormatException) { return string.Format(fallback, values); }
    }
    /// <summary>
    /// Forwards to Playout without touching any other state.
    /// </summary>
    public Task DetachPlayoutAsync() => Playout.StopMonitoringAsync();

    /// <summary>Reloads pattern highlighting settings at runtime.</summary>
    public void RefreshOutputPatterns()
    {
        // Settings are read from the store on each call, so edits saved elsewhere take effect here
        // without a restart.
        var settings = _configStore.LoadSettings();
        IsOutputHighlightEnabled = settings.Logs.EnableOutputHighlighting;

        // Merge defaults with custom patterns
        var errors = new List<string>(Core.Abstractions.Constants.DefaultErrorPatterns);
        foreach (var p in settings.ErrorPatterns)
            if (!string.IsNullOrWhiteSpace(p) && !errors.Contains(p, StringComparer.OrdinalIgnoreCase))
                errors.Add(p);
        MergedErrorPatterns = errors;

        // Warning patterns follow the same merge rule, but they come from the Logs section,
        // whereas error patterns come from the top level of the settings.
        var warnings = new List<string>(Core.Abstractions.Constants.DefaultWarningPatterns);
        foreach (var p in settings.Logs.WarningPatterns)
            if (!string.IsNullOrWhiteSpace(p) && !warnings.Contains(p, StringComparer.OrdinalIgnoreCase))
                warnings.Add(p);
        MergedWarningPatterns = warnings;

        // Push to process output logger
        ProcessOutput.IsOutputHighlightEnabled = IsOutputHighlightEnabled;
        ProcessOutput.MergedErrorPatterns = MergedErrorPatterns;
        ProcessOutput.MergedWarningPatterns = MergedWarningPatterns;
    }

    /// <summary>
    /// Without an update service there is nothing to check. A thrown exception is logged and
    /// swallowed, so CheckForUpdates always completes normally.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_updateService is null) return;
        try { await _updateService.CheckForUpdateAsync(); }
        catch (Exception ex) { _loggerService.Error("MainViewModel", "Failed to check for updates", ex); }
    }

    /// <summary>
    /// Copies the update service's latest result into the bound update properties, the badge and
    /// the status text. It also decides whether to flash the badge, send a webhook or open the
    /// update window.
    /// </summary>
    private void ApplyUpdateCheck()
    {
        if (_updateService is null) return;
        var version = _updateService.AvailableVersion;
        var available = _updateService.Available;
        IsUpdateAvailable = version is not null;
        UpdateVersion = version;
        UpdateNotes = available?.Notes ?? string.Empty;
        // The size is shown in mebibytes with at most one decimal. For example, 5,767,168 bytes
        // gives 5.5 and 15,728,640 bytes gives 15. A missing or zero size gives an empty string.
        UpdateSizeText = available is not null && available.SizeBytes > 0
            ? string.Format(Localization.Get("updateSize", "Download: {0:0.#} MB"),
                            available.SizeBytes / (1024.0 * 1024.0))
            : string.Empty;
        IsUpdateImportant = available?.IsImportant == true;
        UpdateHeadline = version is not null
            ? string.Format(Localization.Get("updateAvailable", "Version {0} is available."), version)
            : string.Empty;
        // A failure reason only matters when no version was found; a found update takes precedence
        // over the last check's error.
        var failure = version is null ? _updateService.LastCheckFailure : null;
        // The status text is chosen in this order: new version, persistent failure, up to date
        // with the time of the last success, up to date without a known time, and finally the
        // failure text with its reason.
        UpdateStatusText = version is not null
            ? UpdateHeadline
            : _updateService.IsChecksFailing
                ? Localization.Get("updateChecksFailing",
                                   "No connection to the update server for over a week.")
                : failure is null
                    ? _updateService.LastSuccessfulCheckUtc is { } ok
                        ? string.Format(Localization.Get("updateUpToDateChecked",
                              "You have the latest version · checked {0:g}"), ok.ToLocalTime())
                        : Localization.Get("updateUpToDate", "This is the current version.")
                    : CheckFailedText(failure, _updateService.LastSuccessfulCheckUtc);
        // Read before the manual flag is consumed below: a manual check that finds
        // nothing new flashes a brief ✓ / ✕ on the badge, so it does not look as
        // if no check happened at all.
        var manual = _manualUpdateCheck;
        // Clearing the flag here means the next automatic check neither flashes the badge nor
        // forces the window open. The checking pulse also ends now, when the result has actually
        // been applied.
        _manualUpdateCheck = false;
        IsUpdateChecking = false;
        // The flash is only for manual checks that found nothing. When checks are persistently
        // failing, the badge already shows "!" and needs no flash.
        if (manual && version is null && !_updateService.IsChecksFailing)
            ShowBadgeBriefly(failure is null
                ? "✓ " + Localization.Get("updateUpToDateShort", "up to date")
                : "✕ " + Localization.Get("updateCheckFailedShort", "no connection"));
        // The badge is rebuilt after the status text and the checking flag change, because its
        // text and tooltip are derived from them.
        RefreshUpdateBadge();

        // New version noticed for the first time: one webhook per version, not per
        // check (re-checks find the same banner until a new version appears).
        if (version is not null && version != _notifiedUpdateVersion)
        {
            // The version is remembered before the send, so repeated checks for the same version
            // never notify twice. The send is not awaited, and it is skipped when there is no
            // webhook service.
            _notifiedUpdateVersion = version;
            _webhookService?.SendNotificationAsync("update_available",
                new { version },
                "notifyUpdateAvailable", version);
        }

        // Manual checks always open the window; automatic checks only when the
        // update asks to prompt.
        if (available is not null && (manual || available.ShouldPrompt))
            ShowUpdateWindow();
    }

    /// <summary>
    /// Rebuilds the badge from the service state. Text priority is: available update, persistent
    /// failure "!", a running check, the brief verdict, and finally the idle icon. The badge is
    /// visible whenever an update service exists.
    /// </summary>
    private void RefreshUpdateBadge()
    {
        var available = _updateService?.Available;
        // A found update outranks the persisted failure verdict.
        var failing = available is null && _updateService?.IsChecksFailing == true;
        IsUpdateBadgeVisible = _updateService is not null;
        IsUpdateBadgeImportant = available?.IsImportant == true;
        // The badge is muted when there is nothing to install or when the user skipped this
        // version, so only an unskipped update draws attention.
        IsUpdateBadgeMuted = available is null || available.IsSkipped;
        UpdateBadgeText = available is not null
            ? "⬆ " + available.Version
            : failing
                ? "!"
                : IsUpdateChecking
                    ? "⟳ …"
                    : _briefBadgeText ?? "⟳";
        // Except when an update is available, the tooltip always ends with the click-to-check
        // hint, placed on a line after the status text when there is one.
        var verdict = Localization.Get("updateClickToCheck", "Click to check now.");
        UpdateBadgeToolTip = available is not null
            ? UpdateHeadline
            : string.IsNullOrEmpty(UpdateStatusText)
                ? verdict
                : UpdateStatusText + "\n" + verdict;
    }

    /// <summary>Show a verdict on the badge itself for four seconds.</summary>
    private void ShowBadgeBriefly(string text)
    {
        // The text is stored before the timer starts, so the RefreshUpdateBadge below already
        // shows it. The tick clears it and rebuilds the badge again.
        _briefBadgeText = text;
        // The timer is created once and reused. It is a DispatcherTimer, so the tick runs on the
        // UI thread and can change bound properties.
        if (_briefBadgeTimer is null)
        {
            _briefBadgeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _briefBadgeTimer.Tick += (_, _) =>
            {
                _briefBadgeTimer.Stop();
                _briefBadgeText = null;
                RefreshUpdateBadge();
            };
        }
        // Stopping before starting restarts the interval, so a second call within four seconds
        // keeps the newer text for a full four seconds.
        _briefBadgeTimer.Stop();
        _briefBadgeTimer.Start();
        RefreshUpdateBadge();
    }

    /// <summary>Dialog body for a failed check: the reason plus, when one is
    /// known, when the server was last reachable. Internal for testability.</summary>
    internal static string CheckFailedText(string reason, DateTimeOffset? lastSuccessUtc)
    {
        // The reason is trimmed so trailing whitespace or newlines from an exception message do
        // not push the last-success line further down.
        var text = string.Format(Localization.Get("updateCheckFailed",
            "Could not reach the update server: {0}"), reason.Trim());
        // With no known last success, the text is the single reason line.
        return lastSuccessUtc is { } ok
            ? text + "\n" + string.Format(Localization.Get("updateLastSuccessfulCheck",
                  "Last successful check: {0:g}"), ok.ToLocalTime())
            : text;
    }

    [RelayCommand]
    private async Task UpdateBadgeClick()
    {
        // The badge opens the window when an update is known; otherwise it starts a manual check.
        if (IsUpdateAvailable) ShowUpdateWindow();
        else await CheckForUpdates();
    }

    [RelayCommand]
    private void ShowUpdateWindow()
    {
        // The prompt is reported to the service before the event fires; subscribers to
        // UpdatePromptRequested are the ones that actually open a window.
        if (!IsUpdateAvailable) return;
        _updateService?.ReportPromptShown();
        UpdatePromptRequested?.Invoke();
    }

    [RelayCommand]
    private void RemindUpdateLater() => _updateService?.RemindLater();

    [RelayCommand]
    private void SkipUpdateVersion()
    {
        if (IsUpdateImportant) return; // important updates cannot be skipped
        // The badge is rebuilt so that the skipped state shows as muted straight away.
        _updateService?.SkipAvailableVersion();
        RefreshUpdateBadge();
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Guards against overlapping checks. Further clicks are ignored until ApplyUpdateCheck
        // clears IsUpdateChecking.
        if (IsUpdateChecking) return;
        // The manual flag is set before the await so that ApplyUpdateCheck sees it and opens the
        // window or flashes a verdict.
        _manualUpdateCheck = true;
        IsUpdateChecking = true;
        UpdateStatusText = Localization.Get("updateChecking", "Checking for updates…");
        RefreshUpdateBadge();
        await CheckForUpdatesAsync();
        // IsUpdateChecking resets in ApplyUpdateCheck, so the badge's pulse and the
        // window's reassurance both end when the check actually does.
    }

    [RelayCommand]
    private async Task InstallUpdate()
    {
        // Runs the whole install: confirm and stop, download and hand off, then restore what was
        // stopped unless the installer took over.
        if (_updateService is null) return;
        var stopped = await StopForUpdateAsync();
        if (stopped is null) return;   // user cancelled
        // A failed download returns before anything is stopped or saved, so there is nothing to
        // restore. Only the message changes, posted to the UI thread.
        if (stopped.DownloadFailed)
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsUpdateDownloading = false;
                UpdateStatusText = UpdateActionText = Localization.Get("updateDownloadFailed",
                    "The update could not be downloaded. Check the connection and try again.");
            });
            return;
        }
        // A successful handoff returns InstallerLaunched: the process is already
        // exiting, so do not start anything — a restarted copy reading the resume
        // list would bring the just-stopped modules straight back. Any other
        // outcome restores what was stopped.
        var outcome = await _updateService.DownloadAndInstallAsync();
        if (outcome != UpdateInstallOutcome.InstallerLaunched)
        {
            // The resume list is discarded because the modules are restarted right here; otherwise
            // the next launch would start them a second time.
            if (stopped.Modules.Count > 0) UpdateResumeList.Discard(UpdateDataPath);
            // The RTMP server is restarted through its command on the UI thread, the same way it
            // was stopped.
            if (stopped.Rtmp) Dispatcher.UIThread.Post(() => RtmpVm.StartCommand.Execute(null));
            foreach (var m in stopped.Modules)
            {
                // Restarts are not awaited, so this method moves straight on to posting the status
                // text.
                _ = StartModuleInternalAsync(m);
            }
        }

        Dispatcher.UIThread.Post(() =>
        {
            IsUpdateDownloading = false;
            // Only NotReady marks the update as queued. Every other outcome clears that flag.
            IsUpdateQueued = outcome == UpdateInstallOutcome.NotReady;
            var status = outcome switch
            {
                UpdateInstallOutcome.InstallerLaunched =>
                    _updateService.LastBlockingCode == "update.exit_failed"
                        ? Localization.Get("updateCloseToFinish",
                            "Close the application to continue the prepared update.")
                        : Localization.Get("updateHandedOff",
                            "Closing the application to install the update…"),
                UpdateInstallOutcome.NotReady =>
                    _updateService.LastBlockingCode == "update.rtmp_running"
                        ? Localization.Get("updateRtmpRunning",
                            "Stop the RTMP server, then try updating again. Incoming streams will be interrupted when you stop it.")
                    : Localization.Get("updateQueued",
                        "The update is deferred. Check the channels, modules and connection to the broadcast server, then try again."),
                UpdateInstallOutcome.Applying => Localization.Get("updateApplying", "Applying the update…"),
                UpdateInstallOutcome.Failed => Localization.Get("updateFailed", "The update could not be installed."),
                _ => Localization.Get("updateUpToDate", "This is the current version.")
            };
            UpdateStatusText = UpdateActionText = status;
        });
    }

    /// <summary>Asks the UI for the restart confirmation before anything stops;
    /// settable so tests can drive the decision without a window.</summary>
    public Func<string, Task<bool>>? ConfirmUpdateStop { get; set; }

    /// <summary>Data directory for the resume list — defaults to the platform
    /// data root; settable for tests.</summary>
    internal string UpdateDataPath
    {
        // A value set through the setter wins. Otherwise the default depends on the platform: a
        // fixed folder on Windows, or a folder under the user profile elsewhere.
        get => _updateDataPath ?? (OperatingSystem.IsWindows()
            ? @"C:\Transcoder"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lantanix"));
        set => _updateDataPath = value;
    }

    /// <summary>Cooperative stop for apply: running modules and the RTMP server
    /// pause, pre-agreed by the user. Returns null when the user cancels and what
    /// was stopped otherwise.</summary>
    private async Task<UpdateStops?> StopForUpdateAsync()
    {
        // The empty result means nothing was stopped, and it is distinct from null, which means
        // the user cancelled. Callers continue with an empty result and stop on null.
        var nothing = new UpdateStops(System.Array.Empty<ModuleModel>(), false, false);
        // Without an update service or a confirmation callback, nothing is paused and the install
        // goes ahead as is.
        if (_updateService is null || ConfirmUpdateStop is null) return nothing;
        if (Playout.IsAnyChannelOnAir) return nothing; // pauses until it is off air
        // The RTMP server needs stopping only when its own readiness check reports it as running.
        var rtmp = RtmpVm.EvaluateUpdateReadiness().BlockingCode == "update.rtmp_running";
        // A module counts as running if a process is tracked for it or its status is active,
        // starting or restarting. Groups are excluded because they have no process of their own.
        var running = Items.Modules
            .Where(m => !m.IsGroup &&
                        (_runningModules.ContainsKey(m.Id) || m.Status is "active" or "starting" or "restarting"))
            .ToList();
        if (running.Count == 0 && !rtmp) return nothing;
        // The prompt wording depends on what will stop: modules and RTMP, modules only, or RTMP
        // only. The module count is filled into the message.
        var message = running.Count > 0 && rtmp
            ? string.Format(Localization.Get("updateStopModulesAndRtmpConfirm",
                "{0} module(s) and the RTMP server will stop for about a minute while the update installs, then start again. Incoming streams will be interrupted. Continue?"),
                running.Count)
            : running.Count > 0
                ? string.Format(Localization.Get("updateStopModulesConfirm",
                    "{0} module(s) will stop for about a minute while the update installs, then start again. Continue?"),
                    running.Count)
                : Localization.Get("updateStopRtmpConfirm",
                    "The RTMP server will stop for about a minute while the update installs, then start again. Incoming streams will be interrupted. Continue?");
        // A declined prompt returns null before anything is downloaded or stopped.
        if (!await ConfirmUpdateStop(message)) return null;
        Dispatcher.UIThread.Post(() =>
            UpdateStatusText = UpdateActionText = Localization.Get("updateDownloading",
                "Downloading the update…"));
        // The download happens before anything stops, so a failed download leaves every module and
        // the server running. The with-expression returns a copy of the empty result with only the
        // failure flag set.
        if (!await _updateService.DownloadAsync()) return nothing with { DownloadFailed = true };
        if (running.Count > 0)
        {
            // The resume list is written before any module stops. If the write fails, nothing is
            // stopped, so no module is left down without a record to bring it back.
            try { UpdateResumeList.Save(UpdateDataPath, running.Select(m => m.Id), DateTimeOffset.UtcNow); }
            catch (Exception ex)
            {
                _loggerService.Error("Update", "Could not save the modules to resume after the update", ex);
                return nothing;
            }
            _loggerService.Info("Update", $"Stopping {running.Count} module(s) for the update; they start again afterwards.");
            // Concurrent, not sequential, so the stop timeouts of the modules do
            // not add up.
            await Task.WhenAll(running.Select(StopModuleInternalAsync));
        }
        if (rtmp)
        {
            _loggerService.Info("Update", "Stopping the RTMP server for the update; it starts again afterwards.");
            // The RTMP command changes bound state, so drive it on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() => RtmpVm.StopCommand.Execute(null));
        }
        // Records what was actually stopped, so that InstallUpdate can restart exactly these
        // modules and the server.
        return new UpdateStops(running, rtmp, false);
    }

    /// <summary>Verdict for the updater: the local state first, then the Playout
    /// channels when their readiness is required.</summary>
    private async Task<MaintenanceVerdict> EvaluateMaintenanceAsync(CancellationToken cancellationToken)
    {
        // Checks the local state first and asks the Playout channels only when that passes and
        // channel readiness is required.
        cancellationToken.ThrowIfCancellationRequested();
        var local = EvaluateLocalMaintenanceState();
        if (!local.CanApply || !_requiresPlayoutUpdateReadiness) return local;

        var channelAdapter = await Playout.EvaluateUpdateReadinessAsync(cancellationToken);
        // When the channels agree, the local state is evaluated a second time, because modules or
        // the RTMP server may have changed during the await.
        return channelAdapter.CanApply ? EvaluateLocalMaintenanceState() : channelAdapter;
    }

    private MaintenanceVerdict EvaluateLocalMaintenanceState()
    {
        // The shutdown flag, the reservation and both module collections are read under
        // _moduleAdmissionGate, so they are seen together.
        lock (_moduleAdmissionGate)
        {
            if (_moduleShutdownStarted || _updateReservation is not null)
                return new MaintenanceVerdict(false, "update.blocked",
                    "Application shutdown is in progress.");

            var rtmpVerdict = RtmpVm.EvaluateUpdateReadiness();
            if (!rtmpVerdict.CanApply) return rtmpVerdict;

            // Running and pending modules are merged and counted once each. For example, running
            // {a,b} and pending {b,c} give 3; if Items reports 4 running, Math.Max passes 4.
            var admitted = _runningModules.Keys.Concat(_moduleStartsPending).Distinct().Count();
            return EvaluateKnownMaintenanceState(Playout, Math.Max(Items.RunningModuleCount, admitted));
        }
    }

    /// <summary>Deterministic source-order decision for tests and UI.</summary>
    internal static MaintenanceVerdict EvaluateKnownMaintenanceState(
        PlayoutWorkspaceViewModel playout,
        int running)
    {
        // A channel on air outranks running modules. For example, with nothing on air and running
        // = 2, the verdict is "update.modules_running" with the text "2 module(s) are running."
        if (playout.IsAnyChannelOnAir)
            return new MaintenanceVerdict(false, "update.channel_on_air", "A Playout channel is on air.");
        return running <= 0
            ? MaintenanceVerdict.Allowed
            : new MaintenanceVerdict(false, "update.modules_running", $"{running} module(s) are running.");
    }

    /// <summary>
    /// Loads the modules and puts them in order before any starts: license blocking, desired-state
    /// seeds, counters, autostart, then resume after an update.
    /// </summary>
    public void LoadModules()
    {
        Items.LoadFromConfig();
        // Each module is registered for template control observation as soon as it is loaded,
        // before any of them starts.
        foreach (var module in Items.Modules)
            TranscoderTemplateApplication.ObserveControls(module);

        // FIRST: license gates are in force before ANY module can start — the
        // autostart and resume-after-update passes below see the blocked flags.
        var demoted = Items.EnforceLicenseRestrictions();
        if (demoted > 0)
            _loggerService.Warning("App",
                $"License not active: {demoted} module(s) blocked from starting (free-tier limits). " +
                $"Config left untouched; modules unblock after activation.");
        // The seeds are built after license enforcement, so each carries the blocked flag the
        // start passes below also see.
        _desiredStates.Restore(Items.Modules.Select(module =>
            new ModuleIntentSeed(module.Id, module.IsGroup, module.IsLicenseBlocked, module.IsAutostart)));
        UpdateActiveCount();
        _processOutputLogger?.Initialize();

        // Restart counters start at zero on every load.
        foreach (var module in Items.Modules) module.RestartCounter = 0;

        _loggerService.Info("App", $"LantaNix Transcoder v{Version} started. Modules: {Items.ModuleCount}");

        // Auto-start modules marked as autostart (skips groups and license-blocked).
        var autoStartCount = 0;
        // Starts are fire-and-forget, and the count only tracks how many were requested, not how
        // many succeeded.
        foreach (var module in Items.Modules)
        {
            // Groups are filtered here by the type string "group", while the resume pass below
            // uses IsGroup.
            if (module.IsAutostart && module.Type != "group" && !module.IsLicenseBlocked)
            {
                _ = StartModuleInternalAsync(module);
                autoStartCount++;
            }
        }
        if (autoStartCount > 0)
            _loggerService.Info("App", $"Auto-starting {autoStartCount} module(s)...");

        // Resume what an update stopped — a non-autostart module would otherwise stay
        // down until the user restarts it. Time-bounded, so a stale list does not
        // start modules long after the update.
        var resumed = 0;
        foreach (var id in UpdateResumeList.Take(UpdateDataPath, DateTimeOffset.UtcNow))
        {
            var module = Items.Modules.FirstOrDefault(m => m.Id == id);
            // Autostart modules are skipped because the pass above already started them, and a
            // second start would duplicate it. Unknown IDs are also ignored.
            if (module is null || module.IsGroup || module.IsLicenseBlocked || module.IsAutostart) continue;
            _ = StartModuleInternalAsync(module);
            resumed++;
        }
        if (resumed > 0)
            _loggerService.Info("Update", $"Resuming {resumed} module(s) stopped for the update.");

        // Resets the selection and view modes so that no stale module stays selected after the
        // reload.
        IsDetailPanelOpen = false;
        IsMatrixMode = false;
        SelectedModule = null;
    }

    /// <summary>
    /// Returns without doing anything when the hub is disabled or has no URL. Otherwise it shows a
    /// connecting status and subscribes to connection changes, which update the status on the UI
    /// thread.
    /// </summary>
    public void ConnectHub()
    {
        try
        {
            var settings = _configStore.LoadSettings();
            if (!settings.Hub.Enabled || string.IsNullOrWhiteSpace(settings.Hub.Url)) return;

            HubStatus = string.Format(Localization.Get("hubStatusConnecting", "Connecting to {0}..."), settings.Hub.Url);
            _loggerService.Info("Hub", "Connecting to Hub at " + settings.Hub.Url);

            _eventBus.Subscribe<HubConnectionChangedEvent>(evt =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    IsHubConnected = evt.IsConnected;
                    HubStatus = evt.IsConnected
                        ? Localization.Get("hubStatusConnected", "Connected")
                        : Localization.Get("hubStatusDisconnected", "Disconnected");
                });
            });
        }
        catch (Exception ex)
        {
            // Any exception while reading settings or subscribing turns into an error status and a
            // log entry instead of propagating.
            HubStatus = Localization.Get("hubStatusConnectionError", "Connection error");
            _loggerService.Error("Hub", $"Hub connection failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Called repeatedly to check the restart schedule. Only enabled, non-group modules whose
    /// status is active are considered.
    /// </summary>
    private void CheckScheduledRestarts()
    {
        try
        {
            foreach (var module in Items.Modules)
            {
                if (!module.ScheduledRestartEnabled || module.IsGroup || module.Status != "active")
                    continue;

                // Establish a fixed reference before the first interval so a restart
                // triggered later does not move subsequent boundaries.
                if (module.ScheduledRestartEveryValue > 0 && string.IsNullOrWhiteSpace(module.LastScheduledRestartUtc))
                {
                    // On the first pass the module only gets its reference time and is not
                    // restarted, so the first interval is measured from here.
                    module.LastScheduledRestartUtc = DateTime.UtcNow.ToString("o");
                    continue;
                }

                // ScheduledRestartService decides whether a restart is due, from the schedule
                // fields and the last restart time.
                if (ScheduledRestartService.IsTimeToRestart(
                    module.ScheduledRestartEnabled,
                    module.ScheduledRestartDaysOfWeek,
                    module.ScheduledRestartDaysOfMonth,
                    module.ScheduledRestartAt,
                    module.LastScheduledRestartUtc,
                    module.ScheduledRestartEveryValue,
                    module.ScheduledRestartEveryUnit))
                {
                    // The time is stamped before the restart begins, so the next pass sees the new
                    // reference and does not trigger again for the same slot.
                    module.LastScheduledRestartUtc = DateTime.UtcNow.ToString("o");
                    _loggerService.Info(module.Name, "Scheduled restart triggered");
                    // Stop and start are chained without being awaited. ContinueWith runs the
                    // start however the stop ended.
                    _ = StopModuleInternalAsync(module).ContinueWith(_ => StartModuleInternalAsync(module));
                }
            }
        }
        catch (Exception ex)
        {
            // The try wraps the whole loop, so an exception on one module ends this pass for the
            // modules after it.
            _loggerService.Error("MainViewModel", $"Failed to check scheduled restarts: {ex.Message}");
        }
    }

    private void OnModulesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Adding or removing modules changes the active count and the destination text, so both
        // are refreshed.
        UpdateActiveCount();
        OnPropertyChanged(nameof(WorkspaceDestinationText));
    }

    private void OnLogMessage(LogMessageEvent evt)
    {
        // Log events may come from any thread. The entry is built on the UI thread and timestamped
        // in local time when the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            Logs.AddLog(new LogEntry { Timestamp = DateTime.Now, Source = evt.Source, Level = evt.Level, Message = evt.Message });
        });
    }

    private void OnProcessError(ProcessErrorEvent evt)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The module's display name is used when the module can be found; otherwise the raw
            // module ID appears in the log.
            var moduleName = Items.Modules.FirstOrDefault(m => m.Id == evt.ModuleId)?.Name ?? evt.ModuleId;
            _loggerService.Warning(moduleName, $"Process error: {evt.Reason}");
        });
    }

    private void OnProcessStarted(ProcessStartedEvent evt)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var module = Items.Modules.FirstOrDefault(m => m.Id == evt.ModuleId);
            if (module is not null)
            {
                _loggerService.Info(module.Name, $"Module started (PID: {evt.Pid})");
                // The desired state settles to Running only for known modules, but the active
                // count is refreshed either way.
                _desiredStates.Settle(module.Id, ModuleDesiredState.Running);
            }
            UpdateActiveCount();
        });
    }

    private void OnProcessStopped(ProcessStoppedEvent evt)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var module = Items.Modules.FirstOrDefault(m => m.Id == evt.ModuleId);
            if (module is not null)
            {
                // A readable description of the exit code is used when one exists; otherwise the
                // numeric code is logged.
                var translatedExit = ProcessExitCodeTranslator.Describe(evt.ExitCode);
                var exitText = translatedExit is not null
                    ? "Module stopped — " + translatedExit
                    : $"Module stopped (exit code: {evt.ExitCode})";
                _loggerService.Info(module.Name, exitText);
            }
            UpdateActiveCount();
        });
    }

    private void OnBannerChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The image, link and visibility are read from the service together on the UI thread,
            // so the banner is never shown with half-updated values.
            BannerImageUrl = _advertisingService.CurrentImageUrl;
            BannerHref = _advertisingService.CurrentHref;
            IsBannerVisible = ShouldShowBanner(_advertisingService.IsVisible, _authService.IsAuthenticated);
        });
    }

    /// <summary>
    /// The banner is partner advertising; it has no place in a paid workspace.
    /// Derived at every write site so the banner cannot transiently flash
    /// regardless of which event fires first.
    /// </summary>
    internal static bool ShouldShowBanner(bool bannerAvailable, bool licensed) =>
        bannerAvailable && !licensed;
}
