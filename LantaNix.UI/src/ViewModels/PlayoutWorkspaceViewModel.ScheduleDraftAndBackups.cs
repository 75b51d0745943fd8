/*
 * Partial view-model code for the playout workspace that saves schedule drafts to the host,
 * rebuilds the channel-group lists, warns about fonts without Cyrillic glyphs, and runs host
 * maintenance commands (support bundle, database backup and restore). A draft save goes through
 * _client, then merges the returned draft into _scheduleSnapshot, records undo history and clears
 * the pending protected-edit fields. Each maintenance command sets a busy flag in try and clears
 * it in finally, and skips the work when the client is not connected. Failures are logged and
 * shown as a status sentence instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, System.IAsyncDisposable
{
    /// <summary>
    /// Sends the draft with the revision the caller expects, then re-checks isCurrent after each
    /// await so a save that was overtaken by newer work is discarded instead of applied.
    /// </summary>
    private async Task SaveScheduleDraftAsync(
        (string, string) saveContext,
        long expectedRevision,
        PlayoutRundownVersionDto updated,
        string? unlockToken,
        bool record,
        PlayoutRundownVersionDto? before,
        Action? confirmed,
        Action<PlayoutRundownVersionDto>? accepted,
        Func<bool> isCurrent,
        Action discard)
    {
        SavePlayoutScheduleDraftResponse response;
        try
        {
            response = await _client.SaveScheduleDraftAsync(new SavePlayoutScheduleDraftRequest(
                saveContext.Item1,
                saveContext.Item2,
                expectedRevision,
                updated,
                unlockToken));
        }
        catch (Exception) when (!isCurrent())
        {
            // Failures are swallowed only when the save is no longer current; a failure for a
            // current save propagates to the caller.
            discard();
            return;
        }

        // confirmed runs once the host has answered, before the staleness check, so it fires even
        // for a save that is then discarded.
        confirmed?.Invoke();
        if (!isCurrent())
        {
            discard();
            return;
        }

        // Without a loaded snapshot nothing is merged, and history, the accepted callback and the
        // pending protected-edit fields are left untouched.
        if (_scheduleSnapshot is null) return;

        // Swaps in the returned draft by Id; if no version has that Id the list is unchanged, but
        // the validation and UpdatedAt are still replaced.
        var versions = _scheduleSnapshot.Versions
            .Select(item => item.Id == response.Draft.Id ? response.Draft : item)
            .ToArray();
        ApplyScheduleSnapshot(_scheduleSnapshot with
        {
            Versions = versions,
            DraftValidation = response.Validation,
            UpdatedAt = DateTimeOffset.UtcNow
        });
        // History goes from the caller's before state to the draft as the host returned it, not to
        // the requested update.
        if (record) _scheduleHistory.Record(before, response.Draft);
        accepted?.Invoke(response.Draft);
        // Clearing the pending protected-edit state here means it survives a failed or discarded
        // save.
        _pendingProtectedEdit = null;
        _pendingProtectedEditAccepted = null;
        _pendingProtectedContext = null;
        UpdateHistoryAvailability();
        _lastDraftSavedAt = DateTimeOffset.UtcNow;
    }

    private void ApplyChannelGroups(IReadOnlyList<PlayoutChannelGroupItemViewModel> groups, PlayoutWorkspaceSnapshot snapshot)
    {
        ChannelGroups.Clear();
        foreach (var group in groups)
        {
            ChannelGroups.Add(group);
        }

        // HasChannels counts every channel in the snapshot, while HasVisibleChannels counts only
        // the groups passed in, so the two can differ.
        HasChannels = snapshot.Channels.Length != 0;
        HasVisibleChannels = groups.Count > 0;
        CanConfigure = snapshot.CanConfigure;
        ConfigurationBlockCode = snapshot.ConfigurationBlockCode;
        ChannelCountText = FormatCount(snapshot.Channels.Length, snapshot.MaximumChannels);

        // Both selections are read before GroupOptions is cleared, so RestoreGroupSelection can
        // map them back onto the rebuilt options.
        var selectedGroup = SelectedGroupOption;
        var selectedPlacementGroup = SelectedPlacementGroupOption;
        GroupOptions.Clear();
        // The Ungrouped entry with a null id is always first; the rest sort by SortOrder, then by
        // name ignoring case, so SortOrder 1 "beta" and 1 "Alpha" list Alpha first.
        GroupOptions.Add(new PlayoutGroupOption(null, "Ungrouped", true, "playoutUngrouped"));
        foreach (var group in snapshot.Groups
                     .OrderBy(group => group.SortOrder)
                     .ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            GroupOptions.Add(new PlayoutGroupOption(group.Id, group.Name, true, null));
        }

        SelectedGroupOption = RestoreGroupSelection(selectedGroup, IsChannelSetupOpen);
        SelectedPlacementGroupOption = RestoreGroupSelection(selectedPlacementGroup, IsChannelPlacementOpen);
    }

    private async Task CheckGraphicsFontCyrillicAsync(string value)
    {
        try
        {
            var response = await _client.ListSystemFontsAsync(new ListSystemFontsRequest(value));
            // The result is null when no listed family matches or support is unknown, and only an
            // explicit false produces the warning.
            bool? cyrillic = response.Fonts
                .FirstOrDefault(font => string.Equals(font.Family, value, StringComparison.OrdinalIgnoreCase))
                ?.SupportsCyrillic;
            SetOnUi(() =>
            {
                // The answer is dropped if the user picked another font while the request was
                // running, so a late reply cannot label the wrong font.
                if (!string.Equals(SelectedGraphicsFontFamily, value, StringComparison.Ordinal)) return;
                GraphicsFontCyrillicText = cyrillic == false
                    ? Localization.Get("playoutGraphicsFontNoCyrillic", "This font drew nothing for Cyrillic letters. Captions in Russian or Ukrainian will be blank.")
                    : string.Empty;
            });
        }
        catch (Exception ex)
        {
            // On failure the previous warning text is left as it was.
            _logger?.Error("Playout", "The Cyrillic check failed", ex);
        }
    }

    [RelayCommand]
    private async Task CollectSupportBundleAsync()
    {
        // The busy flag guards against a second collection starting while one is in progress.
        if (_client is not { IsConnected: true } || _fileDialog is null || IsSupportBundleBusy) return;
        IsSupportBundleBusy = true;
        SetSupportBundleStatus(Localization.Get("playoutSupportBundleWorking", "Collecting…"), false);
        try
        {
            // Invariant culture keeps digits in the timestamp ASCII, for example
            // lantanix-playout-support-2024-03-05_14-07-09.zip.
            var fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"lantanix-playout-support-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
            var path = await _fileDialog.SaveFileAsync(
                Localization.Get("playoutSupportBundleTitle", "Save the diagnostic package"),
                fileName,
                "ZIP",
                "*.zip");
            // A cancelled save dialog clears the working message; the finally block still resets
            // the busy flag.
            if (path is null)
            {
                SetSupportBundleStatus(string.Empty, false);
                return;
            }

            // The active channel id is null when no channel is active.
            var response = await _client.CollectSupportBundleAsync(new CollectPlayoutSupportBundleRequest(
                path,
                ActiveChannel?.Id,
                200,
                SafeClientLogDirectory(),
                LantaNix.Core.Abstractions.Constants.AppVersion));
            var status = string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutSupportBundleReady", "Package saved: {0} ({1}), {2} file(s), {3} as-run row(s)."),
                Path.GetFileName(response.Path),
                FormatBytes(response.SizeBytes),
                response.Entries.Length,
                response.AsRunRows);
            // Items the host could not include are appended to the same status line, separated by
            // semicolons.
            if (response.Skipped.Length != 0)
            {
                status = status + " " + string.Format(
                    CultureInfo.CurrentCulture,
                    Localization.Get("playoutSupportBundleSkipped", "Not included: {0}."),
                    string.Join("; ", response.Skipped));
            }

            SetSupportBundleStatus(status, false);
            _logger?.Info("Playout", string.Create(
                CultureInfo.InvariantCulture,
                $"Support bundle written to {response.Path} ({response.SizeBytes:N0} bytes); database integrity: {response.DatabaseIntegrity}."));
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Collecting the support bundle failed", ex);
            // Host command errors are described from their code and host message; any other
            // exception gets the generic sentence.
            SetSupportBundleStatus(
                ex is PlayoutHostCommandException command
                    ? PlayoutHostCodes.Describe(command.Code, command.HostMessage)
                    : Localization.Get("playoutSupportBundleFailed", "The diagnostic package could not be collected."),
                true);
        }
        finally
        {
            IsSupportBundleBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateDatabaseBackupAsync()
    {
        if (_client is not { IsConnected: true } || _fileDialog is null || IsMaintenanceBusy) return;
        IsMaintenanceBusy = true;
        // NotifyMaintenanceChanged follows each change of IsMaintenanceBusy here so dependent
        // state is re-evaluated.
        NotifyMaintenanceChanged();
        try
        {
            var fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"playout-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.db");
            var path = await _fileDialog.SaveFileAsync(
                Localization.Get("playoutBackupCreateTitle", "Save a copy of the Playout database"),
                fileName,
                "SQLite",
                "*.db");
            // Cancelling leaves the status unchanged, unlike the support bundle command; finally
            // still clears the busy flag.
            if (path is null) return;

            var response = await _client.CreateDatabaseBackupAsync(new CreatePlayoutBackupRequest(path, false));
            // The returned path becomes the selected backup, so a restore can target the copy just
            // made.
            SelectedBackupPath = response.Path;
            SetMaintenanceStatus(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Localization.Get("playoutBackupCreated", "Copy saved: {0} ({1})"),
                    Path.GetFileName(response.Path),
                    FormatBytes(response.SizeBytes)),
                false);
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Creating a database backup failed", ex);
            SetMaintenanceStatus(MaintenanceFailure(ex), true);
        }
        finally
        {
            IsMaintenanceBusy = false;
            NotifyMaintenanceChanged();
        }
    }

    /// <summary>Replaces the host's database with the chosen copy; a refused copy is answered as a sentence.</summary>
    [RelayCommand]
    private async Task RestoreDatabaseBackupAsync()
    {
        if (_client is not { IsConnected: true } || !CanActOnSelectedBackup) return;
        IsMaintenanceBusy = true;
        try
        {
            var response = await _client.RestoreDatabaseBackupAsync(new RestorePlayoutBackupRequest(SelectedBackupPath!));
            // A refusal is not an exception: Restored false turns the rejection code into text,
            // with a missing code passed as an empty string.
            SetMaintenanceStatus(response.Restored
                ? string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutBackupRestored", "Restored: {0} channel(s)"), response.ChannelCount)
                : string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutMaintenanceFailed", "Not done: {0}"), RejectionText(response.RejectionCode ?? string.Empty)),
                !response.Restored);
            // The workspace is refreshed after both restored and refused answers; a failed refresh
            // is reported through the catch below.
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Restoring a database backup failed", ex);
            SetMaintenanceStatus(MaintenanceFailure(ex), true);
        }
        finally
        {
            // The busy flag is cleared here whether the restore succeeded, was refused or threw.
            IsMaintenanceBusy = false;
        }
    }
}
