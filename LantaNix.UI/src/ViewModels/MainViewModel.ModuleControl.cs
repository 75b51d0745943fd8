/*
 * Runs module lifecycle and the detail view for the main window. RefreshMetrics posts work to the
 * UI thread that copies live module state onto models, appends the selected module's new output
 * lines to a filtered detail list, and rolls child statuses into group rows. Every 60th call it
 * also checks scheduled restarts, and on every second such cycle it starts a phantom-process sweep
 * on a worker. Starts and stops share _runningModules, which maps a module id to its live
 * instance, and a _moduleAdmissionGate lock over pending starts and the shutdown and update flags.
 * _moduleStopsInFlight makes a start wait for a pending stop of the same id. Backup restore parks
 * autosave, stops every module, swaps the configuration and reloads from disk, while
 * StopAllAndWaitAsync closes admission for good.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels;

public partial class MainViewModel : ObservableObject {

    /// <summary>
    /// Only the posted lambda runs on the UI thread. The counter logic below runs at once on the
    /// caller's thread, so restart checks and sweeps are not ordered after this refresh's UI work.
    /// </summary>
    private void RefreshMetrics() {
        Dispatcher.UIThread.Post(() => {
            foreach (var module in _runningModules.Values) {
                // A failing SyncToModel is logged at debug level and does not stop the remaining
                // modules from syncing.
                try { module.SyncToModel(); }
                catch (Exception ex) { _loggerService.Debug("App", $"SyncToModel for '{module.Model.Name}' failed: {ex.Message}"); }
            }

            // Metrics exist only while the selected module has a live instance; otherwise the else
            // branch clears them.
            if (SelectedModule != null && _runningModules.TryGetValue(SelectedModule.Id, out var sel)) {
                SelectedModuleMetrics = sel.GetCurrentMetrics();

                try {
                    var currentOutput = SelectedModule.ProcessOutput;
                    int currentCount = currentOutput.Count;

                    string currentSearch = DetailSearchText;
                    bool hasSearch = !string.IsNullOrEmpty(currentSearch);

                    // Full rebuild if buffer shrank
                    if (currentCount < _lastSyncedOutputCount) {
                        // Rebuild case: if the count drops to 40 while 150 were synced, both lists
                        // are emptied and copying restarts from index 0.
                        _allDetailOutput.Clear();
                        SelectedModuleOutput.Clear();
                        _lastSyncedOutputCount = 0;
                    }

                    // Add only new lines
                    for (int i = _lastSyncedOutputCount; i < currentCount; i++) {
                        var line = currentOutput[i];
                        _allDetailOutput.Add(line);
                        // The search is a case-insensitive substring test, and an empty search
                        // lets every line through. Unfiltered lines still go to _allDetailOutput
                        // so the filter can be reapplied later.
                        if (!hasSearch || line.Line.Contains(currentSearch, StringComparison.OrdinalIgnoreCase)) {
                            SelectedModuleOutput.Add(line);
                        }
                    }

                    // The sync index advances only after the whole loop succeeds. If one of the
                    // exceptions below is swallowed, it keeps its earlier value.
                    _lastSyncedOutputCount = currentCount;

                    // Trim to display cap
                    while (_allDetailOutput.Count > 200) _allDetailOutput.RemoveAt(0);
                    while (SelectedModuleOutput.Count > 200) SelectedModuleOutput.RemoveAt(0);
                }
                catch (ArgumentOutOfRangeException) { }
                catch (InvalidOperationException) { }
                catch (NullReferenceException) { }
            } else {
                SelectedModuleMetrics = null;
            }

            // Roll child statuses up to their group rows so a group reads as
            // "running" when it has children even though nothing runs in the
            // group itself.
            foreach (var group in Items.Modules.Where(m => m.IsGroup)) {
                // The group row's status is recomputed from its current children on every refresh.
                var children = Items.GetGroupChildren(group.Id);
                LantaNix.Modules.BuiltIn.Group.GroupModule.AggregateGroupStatus(group, children);
            }

            // Keep the active-module count current.
            UpdateActiveCount();
        });

        // With one call per tick, restarts are checked on calls 60, 120 and so on. Sweeps run on
        // calls 120, 240 and so on, because _phantomSweepCounter only advances inside the 60-call
        // branch.
        _monitoringCounter++;
        if (_monitoringCounter >= 60) {
            _monitoringCounter = 0;
            CheckScheduledRestarts();

            // Every second monitoring cycle, check every known process ID for zombie / orphan state.
            _phantomSweepCounter++;
            if (_phantomSweepCounter >= 2) {
                _phantomSweepCounter = 0;
                // The process scan is not O(1); run the sweep off the UI thread.
                SweepPhantomProcesses();
            }
        }
    }

    /// <summary>
    /// Runs the zombie / orphan-running scan over the owned process ids on a worker.
    /// Single-flight: a new sample is skipped while one is already running.
    /// </summary>
    private void SweepPhantomProcesses() {
        // With no sweeper configured the sweep is a no-op.
        if (_phantomSweeper == null) return;
        // No sweep starts once shutdown has begun or while an update reservation is held, because
        // both are read under the same gate that admission uses.
        lock (_moduleAdmissionGate) {
            if (_moduleShutdownStarted || _updateReservation != null) return;
        }
        // Interlocked.Exchange returns the previous flag, so only the caller that flips it from 0
        // to 1 starts a sweep. Concurrent callers return immediately.
        if (Interlocked.Exchange(ref _phantomSweepRunning, 1) != 0) return;
        Task.Run(() => {
            try {
                // Process ids are snapshotted from the live instances at sweep time, and ids equal
                // to 0 are left out.
                var knownPids = _runningModules.Values.Select(m => m.ProcessId).Where(pid => pid != 0).ToArray();
                _phantomSweeper.Sweep(knownPids, DateTime.UtcNow);
            } catch (Exception ex) {
                _loggerService.Error("PhantomProcess", "Phantom-process sweep failed", ex);
            } finally {
                // The flag is reset in finally, so a failed sweep does not block all later sweeps.
                Volatile.Write(ref _phantomSweepRunning, 0);
            }
        });
    }

    /// <summary>
    /// An auto-save failure is logged and swallowed, so the caller never sees an exception.
    /// </summary>
    private void AutoSaveModules() {
        try {
            Items.SaveToConfig();
        } catch (Exception ex) {
            _loggerService.Error("MainViewModel", $"Auto-save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Raised (on the UI thread) when a module action needs a paid feature the active
    /// licence doesn't include; the token identifies the locked surface ("module_type"
    /// / "module_limit") so the shell can open the paywall with the right tier preselected.
    /// </summary>
    public event Action<string>? PaywallRequested;

    private void RaisePaywall(string feature) {
        // The handler is copied once, so the posted call uses the subscribers present at raise
        // time. Nothing is posted when there are none.
        var handler = PaywallRequested;
        if (handler == null) return;
        Dispatcher.UIThread.Post(() => handler(feature));
    }

    /// <summary>
    /// Shell-supplied confirmation prompt for restoring a backup; returns true when
    /// the user confirms. Unset (headless/tests) means restore proceeds unconfirmed.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmRestore { get; set; }

    /// <summary>
    /// Restores a backup archive: confirm, stop all modules, swap the configuration,
    /// then reload everything — configuration, licence, settings — from disk.
    /// </summary>
    public async Task RestoreBackupAsync(BackupInfo info) {
        if (_backupService == null) return;
        // A second call made while a restore is running returns at once without waiting for the
        // first. The flag is cleared in finally even if the restore throws.
        if (Interlocked.Exchange(ref _restoreInProgress, 1) == 1) return; // re-entrancy guard
        try {
            await RestoreBackupCoreAsync(info);
        } finally {
            Interlocked.Exchange(ref _restoreInProgress, 0);
        }
    }

    private async Task RestoreBackupCoreAsync(BackupInfo info) {
        if (_backupService == null) return;

        if (ConfirmRestore != null) {
            // The prompt shows the backup's DisplayName, while the log and the service call use
            // info.Name.
            var message = string.Format(Localization.Get("confirmRestoreBackup",
                "Restore backup from {0}? Current configuration will be replaced (a pre-restore copy is kept)."), info.DisplayName);
            if (!await ConfirmRestore(message)) return;
        }

        _loggerService.Info("Backup", $"Restoring backup '{info.Name}'...");

        // Park the periodic save for the whole restore — a tick landing between the
        // config-file swap and the reload below would write the DISCARDED in-memory
        // modules back. The finally re-arms it even if the
        // restore faults, so an error can't leave autosave parked forever.
        _autoSaveTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        try {
            // Groups are skipped because they have no instance of their own. The ToList snapshot
            // keeps enumeration valid if stopping changes the collection, and the stops are
            // awaited one after another.
            await Dispatcher.UIThread.InvokeAsync(async () => {
                foreach (var module in Items.Modules.Where(m => !m.IsGroup).ToList())
                    await StopModuleInternalAsync(module);
            });

            // On false the UI only shows an error. The already stopped modules stay in memory and
            // nothing is reloaded.
            bool ok = await _backupService.RestoreBackupAsync(info.Name);

            await Dispatcher.UIThread.InvokeAsync(() => {
                if (!ok) {
                    SettingsVm.SaveStatus = Localization.Get("settingsStatusRestoreError", "Restore failed — see logs");
                    return;
                }
                // The licence is reloaded first so that EnforceLicenseRestrictions, after
                // LoadFromConfig, checks the restored modules against the restored licence.
                // Clearing Modules first keeps old and restored entries from mixing.
                _authService.Reload();                 // licence from the restored DB
                Items.Modules.Clear();
                Items.LoadFromConfig();                // modules/groups from the restored JSON
                Items.EnforceLicenseRestrictions();    // shed modules beyond the licensed limit
                SettingsVm.LoadSettings();             // settings + localization from the restored DB
                RefreshOutputPatterns();
                UpdateActiveCount();
                SettingsVm.SaveStatus = Localization.Get("settingsStatusRestoreDone", "Backup restored");
            });

            if (ok) {
                _loggerService.Info("Backup", $"Backup '{info.Name}' restored; {Items.ModuleCount} module(s) loaded");
            }
        } finally {
            // Autosave is re-armed with a 5000 ms due time and period whether the restore
            // succeeded, failed or threw.
            _autoSaveTimer?.Change(5000, 5000);
        }
    }

    /// <summary>
    /// Re-filters only the retained unfiltered buffer, which holds at most 200 lines, so lines
    /// trimmed earlier are not recovered.
    /// </summary>
    private void RebuildFilteredDetailOutput() {
        SelectedModuleOutput.Clear();
        var search = DetailSearchText;
        foreach (var line in _allDetailOutput) {
            if (!string.IsNullOrEmpty(search)
                && !line.Line.Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;
            SelectedModuleOutput.Add(line);
        }
    }

    /// <summary>
    /// The argument is an index into SelectedModuleOutput, the filtered list.
    /// </summary>
    public event Action<int>? ScrollToNextErrorRequested;

    [RelayCommand]
    private void ScrollToNextError() {
        // With no merged error patterns configured, the command does nothing.
        if (MergedErrorPatterns.Count == 0)
            return;

        // The scan always starts at index 0. It reports the first line containing any pattern,
        // compared case-insensitively, and raises nothing when no line matches.
        for (int i = 0; i < SelectedModuleOutput.Count; i++) {
            var line = SelectedModuleOutput[i].Line;
            foreach (var pattern in MergedErrorPatterns) {
                if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase)) {
                    ScrollToNextErrorRequested?.Invoke(i);
                    return;
                }
            }
        }
    }

    [RelayCommand]
    private void SwitchToProcessOutput() {
        IsProcessOutputMode = true;
        IsLogsPanelOpen = true;
        // The module list is refreshed each time the process-output view opens, so it reflects the
        // current Items.Modules.
        ProcessOutput.RefreshAvailableModules(Items.Modules);
    }

    [RelayCommand]
    private void SwitchToAppLogs() {
        IsProcessOutputMode = false;
    }

    [RelayCommand]
    private void ShowModuleOutput(ModuleModel module) {
        IsProcessOutputMode = true;
        IsLogsPanelOpen = true;
        ProcessOutput.RefreshAvailableModules(Items.Modules);
        // The available modules are refreshed before SelectModule, so the requested module is in
        // the list being selected from.
        ProcessOutput.SelectModule(module.Id, module.Name);
    }

    [RelayCommand]
    private void ToggleLogsPanel() {
        IsLogsPanelOpen = !IsLogsPanelOpen;
    }

    [RelayCommand]
    private void CloseDetailPanel() {
        IsDetailPanelOpen = false;
        IsMatrixMode = false;
        SelectedModule = null;
        SelectedModuleMetrics = null;
        // The sync index is reset together with both buffers, so the next selection copies output
        // from the start.
        _allDetailOutput.Clear();
        SelectedModuleOutput.Clear();
        _lastSyncedOutputCount = 0;
        if (PlayerVm.IsPlaying) PlayerVm.StopCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleMatrixPanel() {
        // Acts as a toggle: while the matrix view is showing it closes the panel, and otherwise it
        // opens the matrix with no module selected.
        if (IsDetailPanelOpen && IsMatrixMode) {
            CloseDetailPanelCommand.Execute(null);
        } else {
            IsMatrixMode = true;
            IsDetailPanelOpen = true;
            SelectedModule = null;
        }
    }

    [RelayCommand]
    private void SelectModule(ModuleModel module) {
        // Clicking the module already shown in the detail view closes the panel instead of
        // reselecting it.
        if (SelectedModule == module && IsDetailPanelOpen && !IsMatrixMode) {
            CloseDetailPanelCommand.Execute(null);
        } else {
            // Stop player when switching modules
            if (PlayerVm.IsPlaying) PlayerVm.StopCommand.Execute(null);
            SelectedModule = module;
            _allDetailOutput.Clear();
            SelectedModuleOutput.Clear();
            // The next RefreshMetrics then copies the new module's entire current output from
            // index 0.
            _lastSyncedOutputCount = 0;
            IsMatrixMode = false;
            IsDetailPanelOpen = true;
            if (_runningModules.TryGetValue(module.Id, out var runner)) {
                SelectedModuleMetrics = runner.GetCurrentMetrics();
            } else {
                SelectedModuleMetrics = null;
            }
            // Chart loading runs in the background and is not awaited, so its exceptions are not
            // observed here.
            _ = ModuleCharts.LoadAsync(module.Id);
        }
    }

    [RelayCommand]
    private async Task StartAll() {
        foreach (var module in Items.Modules.ToList()) {
            // Only modules whose status is exactly "stopped" are started, one at a time, so any
            // other status is left alone.
            if (module.Status == "stopped" && module.Type != "group")
                await StartModuleInternalAsync(module);
        }
        RefreshAutostartReminder();
        _loggerService.Info("App", "All modules started");
    }

    [RelayCommand]
    private async Task StopAll() {
        foreach (var module in Items.Modules.ToList()) {
            // Every non-group module whose status differs from "stopped" is stopped, in list
            // order.
            if (module.Status != "stopped" && module.Type != "group")
                await StopModuleInternalAsync(module);
        }
        _loggerService.Info("App", "All modules stopped");
    }

    /// <summary>
    /// Best-effort graceful stop of every running module, bounded by <paramref name="timeoutMs"/>;
    /// modules still running afterwards are disposed. Each module's StopAsync is wrapped so a
    /// single failure cannot stall the others. Repeated calls return the same task.
    /// </summary>
    public Task StopAllAndWaitAsync(int timeoutMs = 5000) {
        // A negative timeout throws before any state changes. Zero is allowed and forces disposal
        // almost at once.
        ArgumentOutOfRangeException.ThrowIfNegative(timeoutMs);
        TaskCompletionSource completion;
        IModule[] owned;
        lock (_moduleAdmissionGate) {
            // Repeated calls return the first call's task, and their timeoutMs is ignored.
            if (_moduleShutdownTask != null) return _moduleShutdownTask;
            // Once set, StartModuleInternalAsync and SweepPhantomProcesses refuse to proceed. The
            // snapshot is taken under the same lock, so no admitted start can add an instance
            // after it.
            _moduleShutdownStarted = true; // no module Start/Install may race the snapshot
            owned = _runningModules.Values.ToArray();
            // RunContinuationsAsynchronously keeps awaiters' continuations from running inline
            // inside TrySetResult on the shutdown path.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _moduleShutdownTask = completion.Task;
        }
        // The work runs unawaited. Any failure reaches callers through completion, not through
        // this method.
        _ = CompleteModuleShutdownAsync(owned, timeoutMs, completion);
        return completion.Task;
    }

    private async Task CompleteModuleShutdownAsync(
        IModule[] owned,
        int timeoutMs,
        TaskCompletionSource completion
    ) {
        try {
            // All stops begin together. SafeStopAsync swallows exceptions, so a failing module
            // cannot fault Task.WhenAll.
            var stops = owned.Select(SafeStopAsync).ToArray();
            try {
                // WaitAsync does not cancel the stops. If 5000 ms pass, unfinished stops keep
                // running while disposal below proceeds.
                await Task.WhenAll(stops).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            } catch (TimeoutException) {
                _loggerService.Warning("App", $"StopAllAndWaitAsync exceeded {timeoutMs}ms — forcing dispose on the rest");
            } finally {
                // Every snapshotted instance is disposed and marked "stopped", whether or not its
                // stop finished. Its map entry is removed only if it still maps to that same
                // instance.
                foreach (var module in owned) {
                    try {
                        if (module is IDisposable disposable) disposable.Dispose();
                    } catch (Exception ex) {
                        _loggerService.Warning(module.Model.Name, $"Dispose on shutdown failed: {ex.Message}");
                    }
                    RemoveOwnedModule(module.Model.Id, module);
                    module.Model.Status = "stopped";
                }
                UpdateActiveCount();
            }
            completion.TrySetResult();
        } catch (Exception ex) {
            completion.TrySetException(ex);
        }
    }

    /// <summary>
    /// Removes through ICollection&lt;KeyValuePair&gt;, which on a concurrent dictionary removes
    /// only when both key and value match. A newer instance stored under the same id is therefore
    /// kept. Returns true only when this call removed the entry.
    /// </summary>
    private bool RemoveOwnedModule(string id, IModule instance) {
        var owned = new KeyValuePair<string, IModule>(id, instance);
        return ((ICollection<KeyValuePair<string, IModule>>)_runningModules).Remove(owned);
    }

    private async Task SafeStopAsync(IModule module) {
        try {
            await module.StopAsync();
        } catch (Exception ex) {
            _loggerService.Warning(module.Model.Name, $"StopAsync threw on shutdown: {ex.Message}");
        }
    }

    // ============================
    // MODULE COMMANDS
    // ============================

    [RelayCommand]
    private async Task StartModule(ModuleModel module) {
        await StartModuleInternalAsync(module);
        RefreshAutostartReminder();
    }

    [RelayCommand]
    private async Task StopModule(ModuleModel module) {
        // The status is captured before stopping, so the reminder knows whether the module was
        // actually running.
        bool wasRunning = module.Status != "stopped";
        await StopModuleInternalAsync(module);
        RemindAutostart(module, wasRunning);
    }

    [RelayCommand]
    private async Task RestartModule(ModuleModel module) {
        await StopModuleInternalAsync(module);
        // A fixed 500 ms pause separates the stop from the start.
        await Task.Delay(500);
        await StartModuleInternalAsync(module);
    }

    [RelayCommand]
    private async Task StartGroup(ModuleModel group) {
        // Children start one after another. Each start does its own licence and admission checks,
        // and a failure is logged inside it.
        foreach (var child in Items.GetGroupChildren(group.Id))
            await StartModuleInternalAsync(child);
        RefreshAutostartReminder();
    }

    [RelayCommand]
    private async Task StopGroup(ModuleModel group) {
        foreach (var child in Items.GetGroupChildren(group.Id)) {
            // The reminder decision is made for each child from that child's status before its
            // stop.
            bool wasRunning = child.Status != "stopped";
            await StopModuleInternalAsync(child);
            RemindAutostart(child, wasRunning);
        }
    }

    [RelayCommand]
    private async Task RemoveModule(ModuleModel module) {
        if (_runningModules.TryGetValue(module.Id, out var running)) {
            try {
                // A failed stop is logged, but disposal and removal still happen, so the module is
                // dropped either way.
                await running.StopAsync();
            } catch (Exception ex) {
                _loggerService.Error(module.Name, $"Stop during removal failed", ex);
            }
            if (running is IDisposable disposable) disposable.Dispose();
            RemoveOwnedModule(module.Id, running);
        }
        Items.Modules.Remove(module);
        // The count is kept in step by hand after removing the model.
        Items.ModuleCount = Items.Modules.Count;
        UpdateActiveCount();
        _loggerService.Info("App", $"Module removed: {module.Name}");
        if (SelectedModule == module) CloseDetailPanelCommand.Execute(null);
    }

    [RelayCommand]
    private void AddLocalErrorPattern() {
        SelectedModule?.AddLocalErrorPattern();
    }

    private async Task StartModuleInternalAsync(ModuleModel module) {
        // A start waits up to 15 seconds for a stop of the same id still in flight. After a
        // timeout it proceeds anyway.
        if (_moduleStopsInFlight.TryGetValue(module.Id, out var previousStop)) {
            try { await previousStop.WaitAsync(TimeSpan.FromSeconds(15)); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) {
                // Never wait indefinitely on a hung stop.
            }
        }
        lock (_moduleAdmissionGate) {
            // This early check avoids licence prompts for starts that would be refused. The same
            // conditions are checked again under the lock at admission.
            if (_moduleShutdownStarted || _updateReservation != null ||
                _moduleStartsPending.Contains(module.Id)) return;
        }
        // A module already active, starting or restarting is left as is.
        if (module.Status is "active" or "starting" or "restarting") return;
        if (module.Type == "group") return;

        // Subscription gates: module type and free-tier module count.
        if (!_authService.IsModuleTypeAllowed(module.Type)) {
            _loggerService.Warning(module.Name, $"Cannot start: module type '{module.Type}' requires activation");
            RaisePaywall("module_type");
            return;
        }
        if (module.IsLicenseBlocked) {
            _loggerService.Warning(module.Name, "Cannot start: module exceeds free-tier limits, activation required");
            RaisePaywall("module_limit");
            return;
        }

        IModule? moduleInstance = null;
        bool admitted = false;
        try {
            lock (_moduleAdmissionGate) {
                if (_moduleShutdownStarted || _updateReservation != null ||
                    _moduleStartsPending.Contains(module.Id) ||
                    module.Status is "active" or "starting" or "restarting") return;
                // The pending entry blocks a second concurrent start of the same id. admitted
                // makes sure finally removes only a reservation this call added.
                _moduleStartsPending.Add(module.Id);
                admitted = true;
                // Each accepted start is recorded with a fresh command id and the current UTC
                // time.
                _desiredStates.CommandAccepted(
                    module.Id,
                    Services.ModuleCommandKind.Start,
                    Guid.NewGuid().ToString("N"),
                    DateTimeOffset.UtcNow);
                module.RestartCounter = 0;
                module.ClearProcessOutput();

                // Dispose any existing module instance before replacing it (port safety)
                if (_runningModules.TryRemove(module.Id, out var oldInstance)) {
                    // Errors while disposing the old instance are ignored so the new start can
                    // continue.
                    try { if (oldInstance is IDisposable oldDisposable) oldDisposable.Dispose(); }
                    catch { }
                }

                // A transcoder with an incomplete template is rejected; otherwise its
                // pending controls are committed before the start.
                if (module.Type == "transcoder") {
                    // A transcoder with a named template and missing fields throws. The catch
                    // below logs it and finally releases the reservation.
                    if (module.GetConfig("__transcoderTemplate.name").Length > 0
                        && LantaNix.Modules.BuiltIn.Transcoder.Templates
                            .TranscoderTemplateApplication.MissingFields(module.ExtraConfig).Count > 0)
                        throw new LantaNix.Modules.BuiltIn.Transcoder.Templates
                            .TranscoderTemplateException("incomplete-module");
                    LantaNix.Modules.BuiltIn.Transcoder.Templates
                        .TranscoderTemplateApplication.CommitPendingControlsBeforeStart(module);
                }

                moduleInstance = _moduleRegistry.CreateModule(module.Type, module);
                if (_moduleShutdownStarted || _updateReservation != null) {
                    if (moduleInstance is IDisposable candidateDisposable)
                        candidateDisposable.Dispose();
                    // Returning inside the try still runs finally, but it skips UpdateActiveCount
                    // at the end.
                    return; // finally removes the admission reservation
                }
                // The instance is registered before StartAsync, so a stop issued during startup
                // can find it.
                _runningModules[module.Id] = moduleInstance;
            }
            // StartAsync runs outside the lock, so other modules can be admitted meanwhile.
            await moduleInstance.StartAsync();
            // A stop that set the status to "stopped" during StartAsync makes the start clean up
            // its own instance, and only if that instance is still mapped. The desired state is
            // settled to Running only when the status ends up "active".
            if (module.Status == "stopped" && RemoveOwnedModule(module.Id, moduleInstance)) {
                // Start aborted: never leave an orphan child.
                if (moduleInstance is IDisposable startAbortDisposable) startAbortDisposable.Dispose();
            } else if (module.Status == "active") {
                _desiredStates.Settle(module.Id, Services.ModuleDesiredState.Running);
            }
        }
        catch (Exception ex) {
            // Teardown only happens if the failed instance is still the mapped one, so a
            // replacement started meanwhile is kept.
            if (moduleInstance != null && RemoveOwnedModule(module.Id, moduleInstance)) {
                try { if (moduleInstance is IDisposable tearDown) tearDown.Dispose(); }
                catch { }
            }
            _loggerService.Error(module.Name, $"Failed to start: {ex.Message}", ex);
        }
        finally {
            if (admitted) { lock (_moduleAdmissionGate) _moduleStartsPending.Remove(module.Id); }
        }
        // Reached after normal completion or a logged failure. The early returns above skip it.
        UpdateActiveCount();
    }

    private async Task StopModuleInternalAsync(ModuleModel module) {
        var stop = StopModuleCoreAsync(module);
        // The stop is registered so a following start waits for it. StopModuleCoreAsync has
        // already begun running by this point.
        _moduleStopsInFlight[module.Id] = stop;
        try { await stop; }
        finally { _moduleStopsInFlight.TryRemove(new KeyValuePair<string, Task>(module.Id, stop)); }
    }

    private async Task StopModuleCoreAsync(ModuleModel module) {
        // The stop command is recorded before the attempt, whatever its outcome.
        _desiredStates.CommandAccepted(
            module.Id,
            Services.ModuleCommandKind.Stop,
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow);
        try {
            if (_runningModules.TryGetValue(module.Id, out var running)) {
                // If StopAsync throws, disposal and removal are skipped and the instance stays
                // mapped. The steps after the catch still run.
                await running.StopAsync();
                if (running is IDisposable disposable) disposable.Dispose();
                RemoveOwnedModule(module.Id, running);
            } else {
                // With no live instance the model is just marked stopped.
                module.Status = "stopped";
            }
        }
        catch (Exception ex) {
            _loggerService.Error(module.Name, $"Failed to stop: {ex.Message}", ex);
        }
        module.RestartCounter = 0;
        module.ClearProcessOutput();
        // The desired state settles to Stopped even when the stop failed.
        _desiredStates.Settle(module.Id, Services.ModuleDesiredState.Stopped);
        if (SelectedModule == module) {
            // _lastSyncedOutputCount is not reset here. Once the cleared ProcessOutput count falls
            // below it, RefreshMetrics takes its rebuild path.
            _allDetailOutput.Clear();
            SelectedModuleOutput.Clear();
        }
        UpdateActiveCount();
    }

    // ============================
    // GROUP OPERATIONS
    // ============================

    public IModule? GetRunningModule(string moduleId) {
        // Returns null when the id has no live instance.
        _runningModules.TryGetValue(moduleId, out var runner);
        return runner;
    }

    public void UpdateActiveCount() {
        ActiveModuleCount = Items.RunningModuleCount;
        // Every module, groups included, is passed with its licence flag, status and recorded
        // desired state. The reducer receives the current UTC time and the "transcoder" type.
        TranscoderHealth = Services.TranscoderWorkspaceHealthReducer.Reduce(
            Items.Modules.Select(module => new Services.ModuleHealthInput(
                module.Id,
                module.IsGroup,
                module.IsLicenseBlocked,
                module.Status,
                _desiredStates.Get(module.Id))),
            DateTimeOffset.UtcNow,
            "transcoder");
    }

    public string TranscoderHealthDetailText {
        get {
            // Evaluated against the current time on every read. With 3 configured and 1 error it
            // yields "Configured: 3 · Problems: 1", because only nonzero extra counts are listed.
            var health = TranscoderHealth.AsOfNow(DateTimeOffset.UtcNow);
            var parts = new System.Collections.Generic.List<string> {
                string.Format(Localization.Get("workspaceHealthConfigured", "Configured: {0}"), health.ConfiguredCount)
            };
            if (health.IntentionallyStoppedCount > 0)
                parts.Add(string.Format(Localization.Get("workspaceHealthStopped", "Stopped on purpose: {0}"), health.IntentionallyStoppedCount));
            if (health.BlockedCount > 0)
                parts.Add(string.Format(Localization.Get("workspaceHealthBlocked", "Blocked by licence: {0}"), health.BlockedCount));
            if (health.TransitionCount > 0)
                parts.Add(string.Format(Localization.Get("workspaceHealthTransition", "In transition: {0}"), health.TransitionCount));
            if (health.ErrorCount > 0)
                parts.Add(string.Format(Localization.Get("workspaceHealthErrors", "Problems: {0}"), health.ErrorCount));
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// An unknown id, or an id that is not a group, does nothing. Children are started without
    /// awaiting, so their starts overlap and this returns before any finishes.
    /// </summary>
    public void StartGroup(string groupId) {
        var group = Items.Modules.FirstOrDefault(m => m.Id == groupId && m.IsGroup);
        if (group == null) return;

        foreach (var child in Items.GetGroupChildren(groupId)) {
            if (child.Status == "stopped")
                _ = StartModuleInternalAsync(child);
        }
    }

    public void StopGroup(string groupId) {
        var group = Items.Modules.FirstOrDefault(m => m.Id == groupId && m.IsGroup);
        if (group == null) return;
        foreach (var child in Items.GetGroupChildren(groupId)) {
            // Each non-stopped child's stop runs unawaited, so the stops overlap and finish after
            // this method returns.
            if (child.Status != "stopped")
                _ = StopModuleInternalAsync(child);
        }
    }

    public void SetClientName(string name) {
        try {
            // Loads the whole settings object, changes only Hub.Name and saves it all back. A
            // failure is logged and nothing is rethrown.
            var settings = _configStore.LoadSettings();
            settings.Hub.Name = name;
            _configStore.SaveSettings(settings);
        } catch (Exception ex) {
            _loggerService.Error("MainViewModel", $"Failed to set client name: {ex.Message}");
        }
    }
}
