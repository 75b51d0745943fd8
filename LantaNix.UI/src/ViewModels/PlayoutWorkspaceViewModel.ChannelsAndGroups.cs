/*
 * Keeps a per-channel overview countdown in step with runtime updates from the playout host, runs
 * the monitoring loop's start and stop, and drives the dialogs that create, edit and delete
 * channels and groups. Runtime data enters through MergeRuntimeIntoOverview or
 * RebaseOverviewCountdowns, which rebase one cached countdown per channel and mark channels stale
 * while the host is not ready; TickOverviewCountdowns advances those countdowns between updates.
 * Each save or delete command validates the edited fields, sends one request through the connected
 * host client, then fetches a fresh workspace snapshot and applies it, with IsBusy raised around
 * the call. StartMonitoring and StopMonitoringAsync share _lifetimeLock to swap the cancellation
 * source and monitor task, and stopping also disposes the client and resets the connection flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Av = Avalonia;
using Timeline = Avalonia.Animation;
using LantaNix.Playout.Contracts.Host;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Services;
using ABPlayoutChannelRuntimeDto = LantaNix.Playout.Contracts.Host.PlayoutChannelRuntimeDto;
using ABPlayoutWorkspaceSnapshot = LantaNix.Playout.Contracts.Host.PlayoutWorkspaceSnapshot;
using ABPlayoutChannelSummary = LantaNix.Playout.Contracts.Host.PlayoutChannelSummary;
using ABPlayoutHostClient = LantaNix.Playout.Contracts.Host.PlayoutHostClient;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Records the channel's newest state, rebases its countdown, and rebuilds the overview
    /// snapshot only when the presentation reports that the stored overview disagrees with this
    /// runtime. With no workspace snapshot yet, the merged overview is kept but nothing is
    /// rendered.
    /// </summary>
    internal void MergeRuntimeIntoOverview(ABPlayoutChannelRuntimeDto runtime)
    {
        // The update delegate ignores the old value, so the incoming state always replaces what
        // was stored, whether or not the channel id was already present; ImmutableInterlocked
        // swaps the whole map reference atomically.
        ImmutableInterlocked.AddOrUpdate(
            ref _maintenanceChannelStates,
            runtime.ChannelId,
            runtime.State,
            (_, _) => runtime.State);
        // The countdown is rebased before the agreement check, so timing is refreshed even when
        // the early return skips re-rendering.
        RebaseOverviewCountdown(runtime, DateTimeOffset.UtcNow);
        if (PlayoutWorkspacePresentation.OverviewAgreesWith(_lastOperationsOverviewSnapshot, runtime))
        {
            return;
        }

        _lastOperationsOverviewSnapshot = PlayoutWorkspacePresentation.MergeRuntime(
            _lastOperationsOverviewSnapshot,
            runtime);
        // Read once into a local so rendering and synchronizing both use the same snapshot, even
        // if the field is replaced meanwhile.
        ABPlayoutWorkspaceSnapshot? workspace = _lastWorkspaceSnapshot;
        if (workspace is null)
        {
            return;
        }

        RenderWorkspaceSnapshot(workspace);
        SynchronizeActiveChannel(workspace);
    }

    /// <summary>
    /// Creates a countdown on first request and caches it by channel id, so later calls for that id
    /// return the same instance until RebaseOverviewCountdowns prunes it.
    /// </summary>
    internal PlayoutChannelCountdownViewModel OverviewCountdownFor(string channelId)
    {
        if (!_overviewCountdowns.TryGetValue(channelId, out PlayoutChannelCountdownViewModel? countdown))
        {
            countdown = new PlayoutChannelCountdownViewModel();
            _overviewCountdowns[channelId] = countdown;
        }
        return countdown;
    }

    /// <summary>
    /// Treats the snapshot as the full channel list when the host is ready: countdowns and stale
    /// marks for channels absent from it are dropped before every listed channel is rebased. When
    /// the host is not ready nothing is pruned, and each listed channel is marked stale instead.
    /// </summary>
    internal void RebaseOverviewCountdowns(
        PlayoutOperationsOverviewSnapshot snapshot,
        DateTimeOffset receivedAt)
    {
        if (IsHostReady)
        {
            HashSet<string> present = snapshot.Channels
                .Select(runtime => runtime.ChannelId)
                .ToHashSet(StringComparer.Ordinal);
            // The keys are copied with ToArray first, because removing entries while enumerating
            // the dictionary's live key collection would throw.
            foreach (string id in _overviewCountdowns.Keys.Where(id => !present.Contains(id)).ToArray())
            {
                _overviewCountdowns.Remove(id);
            }

            // Keeps only stale ids that are still present; for example stale {A, B} with present
            // {B, C} leaves {B}.
            _staleOverviewChannels.IntersectWith(present);
        }

        foreach (ABPlayoutChannelRuntimeDto runtime in snapshot.Channels)
        {
            RebaseOverviewCountdown(runtime, receivedAt);
        }

        // Recomputed after the loop because, when the snapshot lists no channels, no per-channel
        // rebase runs, and only this line reflects the set that IntersectWith may have emptied.
        IsOverviewDataStale = _staleOverviewChannels.Count > 0;
    }

    /// <summary>
    /// When the host is not ready the countdown is rebased with no position, the channel is marked
    /// stale and the flag is forced true regardless of other channels.
    /// </summary>
    internal void RebaseOverviewCountdown(
        ABPlayoutChannelRuntimeDto runtime,
        DateTimeOffset receivedAt)
    {
        if (!IsHostReady)
        {
            OverviewCountdownFor(runtime.ChannelId).Rebase(null, receivedAt);
            _staleOverviewChannels.Add(runtime.ChannelId);
            IsOverviewDataStale = true;
            return;
        }

        // A position base is built only for OnAir, Degraded or Recovering channels that report
        // both action frames with end after start; for example start 1000 and exclusive end 1750
        // is a 750-frame window, 30 seconds at 25 fps. Any other case passes null.
        PlayoutPositionBase? position = runtime.State is "OnAir" or "Degraded" or "Recovering"
            && runtime.CurrentActionStartFrame is { } actionStart
            && runtime.CurrentActionEndFrameExclusive is { } actionEnd
            && actionEnd > actionStart
                ? new PlayoutPositionBase(
                    runtime.PlanFrame,
                    receivedAt,
                    actionStart,
                    actionEnd,
                    FramesPerSecondOf(runtime.ChannelId),
                    runtime.IsHeld)
                : null;
        OverviewCountdownFor(runtime.ChannelId).Rebase(position, receivedAt);
        // A successful rebase clears this channel's stale mark, so the flag stays true only while
        // some other channel is still stale.
        _staleOverviewChannels.Remove(runtime.ChannelId);
        IsOverviewDataStale = _staleOverviewChannels.Count > 0;
    }

    /// <summary>
    /// Advances each cached countdown to the given time; while the host is not ready it returns
    /// early and leaves the countdowns as last rebased.
    /// </summary>
    internal void TickOverviewCountdowns(DateTimeOffset now)
    {
        if (!IsHostReady)
        {
            return;
        }

        foreach (PlayoutChannelCountdownViewModel countdown in _overviewCountdowns.Values)
        {
            countdown.Tick(now);
        }
    }

    /// <summary>
    /// Finds the channel in the last workspace snapshot by ordinal id and converts its format
    /// preset; with no snapshot or no matching channel it falls back to 25.
    /// </summary>
    private int FramesPerSecondOf(string channelId)
    {
        ABPlayoutChannelSummary? channel = _lastWorkspaceSnapshot?.Channels.FirstOrDefault(item =>
            string.Equals(item.Id, channelId, StringComparison.Ordinal));
        return channel is null ? 25 : PlayoutWorkspacePresentation.FramesPerSecond(channel.FormatPreset);
    }

    /// <summary>
    /// Does nothing while a monitor task is still running; otherwise it replaces the cancellation
    /// source and starts a new loop with its token. The lock keeps this swap from interleaving with
    /// StopMonitoringAsync detaching the same fields.
    /// </summary>
    public void StartMonitoring()
    {
        lock (_lifetimeLock)
        {
            if (_monitorTask is { IsCompleted: false })
            {
                return;
            }

            // A loop that already finished leaves its source behind, so that source is disposed
            // before being replaced.
            _monitorCancellation?.Dispose();
            _monitorCancellation = new CancellationTokenSource();
            IsMonitoring = true;
            _monitorTask = MonitorLoopAsync(_monitorCancellation.Token);
        }
    }

    /// <summary>
    /// Detaches the source and task under the lock so a later StartMonitoring sees them as absent
    /// and starts fresh; cancelling and awaiting happen outside the lock because a lock body cannot
    /// await. Cancellation of the loop is swallowed, but any other exception from it propagates and
    /// skips the client disposal and state reset below.
    /// </summary>
    public async Task StopMonitoringAsync()
    {
        CancellationTokenSource? cancellation;
        Task? monitorTask;
        lock (_lifetimeLock)
        {
            cancellation = _monitorCancellation;
            monitorTask = _monitorTask;
            _monitorCancellation = null;
            _monitorTask = null;
        }

        cancellation?.Cancel();
        if (monitorTask is not null)
        {
            try
            {
                await monitorTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after the loop has finished, so the loop never uses a disposed source.
        cancellation?.Dispose();

        // Interlocked.Exchange takes the client and clears the field in one step, so two
        // overlapping stops cannot both dispose the same client.
        ABPlayoutHostClient? client = Interlocked.Exchange(ref _client, null);
        if (client is not null)
        {
            await client.DisposeAsync();
        }

        // The bound state is reset in one SetOnUi callback, which also clears any held first-air
        // passphrases.
        SetOnUi(() =>
        {
            IsMonitoring = false;
            IsBusy = false;
            IsHostConnected = false;
            ClearFirstAirPassphrases();
            NotifyReportingAvailability();
        });
    }

    /// <summary>
    /// Disposal is exactly a stop, wrapped as a ValueTask.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopMonitoringAsync());

    /// <summary>
    /// False when no group option is selected; serves as the CanExecute gate for SaveChannel.
    /// </summary>
    public bool IsSetupGroupAvailable => SelectedGroupOption?.IsAvailable == true;

    public bool IsPlacementGroupAvailable => SelectedPlacementGroupOption?.IsAvailable == true;

    /// <summary>
    /// Takes the current monitor token under the lock so a refresh is cancelled along with
    /// monitoring; with no monitor running it uses CancellationToken.None and cannot be cancelled.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        CancellationToken monitorToken;
        lock (_lifetimeLock)
        {
            monitorToken = _monitorCancellation?.Token ?? CancellationToken.None;
        }

        await RefreshCoreAsync(monitorToken);
    }

    /// <summary>
    /// Closes the other setup panels so channel creation is shown alone; ignored when configuring
    /// is not allowed.
    /// </summary>
    [RelayCommand]
    private void BeginChannelSetup()
    {
        if (!CanConfigure)
        {
            return;
        }

        IsGroupSetupOpen = false;
        IsChannelPlacementOpen = false;
        IsGroupEditorOpen = false;
        ClearSetupError();
        IsChannelSetupOpen = true;
    }

    [RelayCommand]
    private void BeginGroupSetup()
    {
        if (!CanConfigure)
        {
            return;
        }

        IsChannelSetupOpen = false;
        IsChannelPlacementOpen = false;
        IsGroupEditorOpen = false;
        ClearSetupError();
        IsGroupSetupOpen = true;
    }

    /// <summary>
    /// Closes the setup, schedule, media, live input, output, runtime and graphics dialogs it
    /// lists, and clears the selected channel and group.
    /// </summary>
    [RelayCommand]
    private void CancelSetup()
    {
        IsChannelSetupOpen = false;
        IsGroupSetupOpen = false;
        IsChannelPlacementOpen = false;
        IsChannelDeleteConfirmationOpen = false;
        IsGroupEditorOpen = false;
        IsGroupDeleteConfirmationOpen = false;
        CloseScheduleDialogs();
        IsMediaImportOpen = false;
        IsMediaPickerOpen = false;
        IsMediaWatchFolderManagerOpen = false;
        IsMediaWatchFolderEditorOpen = false;
        IsMediaWatchFolderDeleteConfirmationOpen = false;
        IsMediaAssetEditorOpen = false;
        IsMediaRelinkConfirmationOpen = false;
        CloseLiveInputDialogs();
        CloseOutputDialogs();
        CloseRuntimeDialogs();
        IsGraphicsDeleteConfirmationOpen = false;
        IsGraphicsEditorOpen = false;
        SelectedChannel = null;
        SelectedGroup = null;
        ClearSetupError();
    }

    /// <summary>
    /// Closes only the first open family of dialogs in this priority order: runtime, media, live
    /// input, output, delete confirmations, graphics editor. For example, with the channel editor
    /// and its delete confirmation open, the first call closes only the confirmation; only when
    /// none of these is open does it fall back to CancelSetup.
    /// </summary>
    [RelayCommand]
    private void CloseDialog()
    {
        if (IsChannelStartConfirmationOpen || IsChannelStopConfirmationOpen ||
            IsTakeNextConfirmationOpen || IsAlertAcknowledgementOpen ||
            IsAsRunNoteOpen || IsDiagnosticsOpen)
        {
            CloseRuntimeDialogs();
            return;
        }

        if (IsMediaImportOpen || IsMediaPickerOpen || IsMediaWatchFolderManagerOpen ||
            IsMediaWatchFolderEditorOpen || IsMediaWatchFolderDeleteConfirmationOpen ||
            IsMediaAssetEditorOpen || IsMediaRelinkConfirmationOpen ||
            IsMediaDeleteConfirmationOpen)
        {
            CloseMediaDialogs();
            return;
        }

        if (IsLiveInputEditorOpen || IsLiveInputDeleteConfirmationOpen)
        {
            CloseLiveInputDialogs();
            return;
        }

        if (IsOutputVariantEditorOpen || IsOutputEndpointEditorOpen ||
            IsOutputVariantDeleteConfirmationOpen ||
            IsOutputEndpointDeleteConfirmationOpen)
        {
            CloseOutputDialogs();
            return;
        }

        if (IsChannelDeleteConfirmationOpen || IsGroupDeleteConfirmationOpen ||
            IsScheduleBlockDeleteConfirmationOpen ||
            IsScheduleEventDeleteConfirmationOpen ||
            IsGraphicsDeleteConfirmationOpen)
        {
            // All delete confirmation flags are cleared together, so whichever one was open is
            // closed without checking which.
            IsChannelDeleteConfirmationOpen = false;
            IsGroupDeleteConfirmationOpen = false;
            IsScheduleBlockDeleteConfirmationOpen = false;
            IsScheduleEventDeleteConfirmationOpen = false;
            IsGraphicsDeleteConfirmationOpen = false;
            ClearSetupError();
            return;
        }

        if (IsGraphicsEditorOpen)
        {
            IsGraphicsEditorOpen = false;
            ClearSetupError();
            return;
        }

        CancelSetup();
    }

    /// <summary>
    /// Validates connection, name, format, time zone and day start in that order and shows only the
    /// first failure. Host command errors go to SetHostError, any other exception shows its
    /// message, and IsBusy is reset in finally.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSetupGroupAvailable))]
    private async Task SaveChannel()
    {
        // Repeats the CanExecute check so a direct call cannot bypass the group gate.
        if (!IsSetupGroupAvailable) { return; }

        if (!CanConfigure ||
            _client is not { IsConnected: true })
        {
            SetSetupError(Localization.Get(
                "playoutSetupConnectionRequired",
                "Connect to Playout first."));
            return;
        }

        if (string.IsNullOrWhiteSpace(NewChannelName))
        {
            SetSetupError(Localization.Get(
                "playoutChannelNameRequired",
                "Enter a channel name."));
            return;
        }

        if (SelectedFormatOption is null)
        {
            SetSetupError(Localization.Get(
                "playoutFormatRequired",
                "Choose a channel format."));
            return;
        }

        if (SelectedTimeZoneOption is null)
        {
            SetSetupError(Localization.Get(
                "playoutTimeZoneRequired",
                "Choose the channel time zone."));
            return;
        }

        if (NewChannelBroadcastDayStart is null)
        {
            SetSetupError(Localization.Get(
                "playoutBroadcastDayStartRequired",
                "Choose when the broadcast day starts."));
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            // The day start is sent without seconds, so 06:30:45 goes out as "06:30".
            await _client.CreateChannelAsync(
                new CreatePlayoutChannelRequest(
                    NewChannelName,
                    SelectedGroupOption?.Id,
                    SelectedTimeZoneOption.Id,
                    FormatClockTime(NewChannelBroadcastDayStart.Value),
                    SelectedFormatOption.Id));
            NewChannelName = string.Empty;
            IsChannelSetupOpen = false;
            // Reloaded with CancellationToken.None, so stopping monitoring does not abandon the
            // refresh after a successful create.
            ABPlayoutWorkspaceSnapshot snapshot =
                await _client.GetWorkspaceAsync(CancellationToken.None);
            ApplyWorkspaceSnapshot(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
        }
        catch (Exception ex)
        {
            SetSetupError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same flow as SaveChannel; the colour is sent as #RRGGBB, so any alpha in the picked colour
    /// is dropped.
    /// </summary>
    [RelayCommand]
    private async Task SaveGroup()
    {
        if (!CanConfigure ||
            _client is not { IsConnected: true })
        {
            SetSetupError(Localization.Get(
                "playoutSetupConnectionRequired",
                "Connect to Playout first."));
            return;
        }

        if (string.IsNullOrWhiteSpace(NewGroupName))
        {
            SetSetupError(Localization.Get(
                "playoutGroupNameRequired",
                "Enter a group name."));
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            await _client.CreateGroupAsync(
                new CreatePlayoutChannelGroupRequest(
                    NewGroupName,
                    ToGroupHex(NewGroupColor)));
            NewGroupName = string.Empty;
            IsGroupSetupOpen = false;
            ABPlayoutWorkspaceSnapshot snapshot =
                await _client.GetWorkspaceAsync(CancellationToken.None);
            ApplyWorkspaceSnapshot(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
        }
        catch (Exception ex)
        {
            SetSetupError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Copies the channel's stored settings into the edit fields and opens the placement editor
    /// alone. Values matching no option fall back to the first group, 06:00, the first format, the
    /// first time zone or null, the last recovery policy, and the first auto-start, audio and
    /// preview options; indexing [0] and [^1] needs those lists to be non-empty.
    /// </summary>
    [RelayCommand]
    private void OpenChannel(PlayoutChannelItemViewModel? channel)
    {
        if (channel is null)
        {
            return;
        }

        SelectedChannel = channel;
        SelectedPlacementGroupOption = GroupOptions.FirstOrDefault(option => option.Id == channel.GroupId) ??
            GroupOptions[0];
        EditedChannelName = channel.Name;
        EditedChannelBroadcastDayStart = ParseClockTime(channel.BroadcastDayStart) ?? TimeSpan.FromHours(6);
        SelectedEditedFormatOption = FormatOptions.FirstOrDefault(option => option.Id == channel.FormatPreset) ??
            FormatOptions[0];
        // FirstOrDefault leaves null when the list is empty, which SaveChannelPlacement then
        // rejects.
        SelectedEditedTimeZoneOption = TimeZoneOptions.FirstOrDefault(option => option.Id == channel.TimeZoneId) ??
            TimeZoneOptions.FirstOrDefault();
        EditedDefaultSlateRevisionId = channel.DefaultSlateAssetRevisionId;
        EditedFallbackRevisionId = channel.FallbackAssetRevisionId;
        EditedFillerRevisionId = channel.FillerAssetRevisionId;
        EditedPreparationWindowSeconds = channel.PreparationWindowSeconds;
        SelectedEditedRecoveryPolicy = RecoveryPolicyOptions.FirstOrDefault(option => option.Id == channel.RecoveryPolicy) ??
            RecoveryPolicyOptions[^1];
        SelectedEditedAutoStartPolicy = AutoStartPolicyOptions.FirstOrDefault(option => option.Id == channel.AutoStartPolicy) ??
            AutoStartPolicyOptions[0];
        SelectedEditedAudioNormalisation = AudioNormalisationOptions.FirstOrDefault(option => option.Id == channel.AudioNormalisation) ??
            AudioNormalisationOptions[0];
        SelectedEditedMovingPreview = MovingPreviewOptions.FirstOrDefault(option => option.Id == channel.MovingPreview) ??
            MovingPreviewOptions[0];
        EditedRequireAgeRating = channel.RequireAgeRating;
        EditedControlRecordingFolder = channel.ControlRecordingFolder ?? string.Empty;
        EditedControlRecordingRetentionDays = channel.ControlRecordingRetentionDays;
        IsChannelSetupOpen = false;
        IsGroupSetupOpen = false;
        IsGroupEditorOpen = false;
        IsChannelDeleteConfirmationOpen = false;
        ClearSetupError();
        IsChannelPlacementOpen = true;
    }

    /// <summary>
    /// Unlike SaveChannel, the field checks run inside try after IsBusy is set, so finally resets
    /// IsBusy even on an early validation return. A missing selected channel reports the same
    /// connection message as a lost connection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsPlacementGroupAvailable))]
    private async Task SaveChannelPlacement()
    {
        if (!IsPlacementGroupAvailable) { return; }

        if (!CanConfigure ||
            _client is not { IsConnected: true } ||
            SelectedChannel is null)
        {
            SetSetupError(Localization.Get(
                "playoutSetupConnectionRequired",
                "Connect to Playout first."));
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            if (string.IsNullOrWhiteSpace(EditedChannelName))
            {
                SetSetupError(Localization.Get(
                    "playoutChannelNameRequired",
                    "Enter a channel name."));
                return;
            }

            if (SelectedEditedFormatOption is null)
            {
                SetSetupError(Localization.Get(
                    "playoutFormatRequired",
                    "Choose a channel format."));
                return;
            }

            if (SelectedEditedTimeZoneOption is null)
            {
                SetSetupError(Localization.Get(
                    "playoutTimeZoneRequired",
                    "Choose the channel time zone."));
                return;
            }

            if (EditedChannelBroadcastDayStart is null)
            {
                SetSetupError(Localization.Get(
                    "playoutBroadcastDayStartRequired",
                    "Choose when the broadcast day starts."));
                return;
            }

            if (!IsSelectedMediaRevision(EditedDefaultSlateRevisionId) ||
                !IsSelectedMediaRevision(EditedFallbackRevisionId) ||
                !IsSelectedMediaRevision(EditedFillerRevisionId))
            {
                SetSetupError(Localization.Get(
                    "playoutChannelSafetyMediaRequired",
                    "Choose an on-air slate, fallback clip and filler clip."));
                return;
            }

            // Accepts 2 to 300 inclusive; null, 1 or 301 is rejected, and the (int) cast below
            // drops any fractional part.
            if (EditedPreparationWindowSeconds is null or < 2 or > 300)
            {
                SetSetupError(Localization.Get(
                    "playoutPreparationWindowInvalid",
                    "Set the preparation window from 2 to 300 seconds."));
                return;
            }

            if (SelectedEditedRecoveryPolicy is null ||
                SelectedEditedAutoStartPolicy is null)
            {
                SetSetupError(Localization.Get(
                    "playoutChannelPolicyRequired",
                    "Choose the recovery and automatic start policies."));
                return;
            }

            // The channel's current revision is sent with the update. Retention defaults to 31
            // when empty and is clamped to 1..3650, so 0 becomes 1 and 5000 becomes 3650; the
            // recording folder is trimmed.
            await _client.UpdateChannelAsync(
                new UpdatePlayoutChannelRequest(
                    SelectedChannel.Id,
                    EditedChannelName,
                    SelectedPlacementGroupOption?.Id,
                    SelectedEditedTimeZoneOption.Id,
                    FormatClockTime(EditedChannelBroadcastDayStart.Value),
                    SelectedEditedFormatOption.Id,
                    SelectedChannel.Revision,
                    EditedDefaultSlateRevisionId,
                    EditedFallbackRevisionId,
                    EditedFillerRevisionId,
                    (int)EditedPreparationWindowSeconds.Value,
                    SelectedEditedRecoveryPolicy.Id,
                    SelectedEditedAutoStartPolicy.Id,
                    SelectedEditedAudioNormalisation?.Id,
                    SelectedEditedMovingPreview?.Id,
                    EditedRequireAgeRating,
                    EditedControlRecordingFolder.Trim(),
                    (int)Math.Clamp(
                        EditedControlRecordingRetentionDays ?? 31,
                        1,
                        3650)));
            IsChannelPlacementOpen = false;
            SelectedChannel = null;
            ABPlayoutWorkspaceSnapshot snapshot =
                await _client.GetWorkspaceAsync(CancellationToken.None);
            ApplyWorkspaceSnapshot(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
        }
        catch (Exception ex)
        {
            SetSetupError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the confirmation only for a stopped channel; otherwise the command does nothing.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteChannel()
    {
        if (SelectedChannel is { IsStopped: true })
        {
            ClearSetupError();
            IsChannelDeleteConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private Task ConfirmDeleteChannel()
        => DeleteSelectedChannelAsync(withDays: false);

    /// <summary>
    /// Offered only while the delete confirmation is open and the last host error code is exactly
    /// "channel.delete.has_schedules", that is, after a plain delete was rejected for that reason.
    /// </summary>
    public bool CanDeleteChannelWithDays =>
        IsChannelDeleteConfirmationOpen &&
        string.Equals(
            SetupErrorCode,
            "channel.delete.has_schedules",
            StringComparison.Ordinal);

    [RelayCommand]
    private Task ConfirmDeleteChannelWithDays()
        => DeleteSelectedChannelAsync(withDays: true);

    /// <summary>
    /// Returns silently when it cannot run. A channel that needs stopping is stopped first, waiting
    /// for outputs, and the workspace is reloaded; with withDays the channel's schedule days are
    /// deleted before the channel itself, which is deleted with its revision.
    /// </summary>
    private async Task DeleteSelectedChannelAsync(bool withDays)
    {
        if (!CanConfigure ||
            _client is not { IsConnected: true } ||
            SelectedChannel is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            if (SelectedChannel.NeedsStopBeforeDelete)
            {
                StopPlayoutChannelResponse stopped =
                    await _client.StopChannelAsync(new StopPlayoutChannelRequest(
                        SelectedChannel.Id,
                        WaitForOutputs: true));
                DeletedChannelStopState = stopped.Runtime.State;
                ABPlayoutWorkspaceSnapshot afterStop =
                    await _client.GetWorkspaceAsync(CancellationToken.None);
                ApplyWorkspaceSnapshot(afterStop);
                // Applying the reloaded snapshot can leave no selected channel, and then the
                // delete is abandoned.
                if (SelectedChannel is null)
                {
                    return;
                }
            }

            if (withDays)
            {
                DeletePlayoutScheduleDayResponse deleted =
                    await _client.DeleteScheduleDayAsync(
                        new DeletePlayoutScheduleDayRequest(SelectedChannel.Id));
                DeletedScheduleDayCount = deleted.DeletedBroadcastDates.Length;
            }

            await _client.DeleteChannelAsync(new DeletePlayoutChannelRequest(
                SelectedChannel.Id,
                SelectedChannel.Revision));
            IsChannelPlacementOpen = false;
            IsChannelDeleteConfirmationOpen = false;
            SelectedChannel = null;
            ABPlayoutWorkspaceSnapshot snapshot =
                await _client.GetWorkspaceAsync(CancellationToken.None);
            ApplyWorkspaceSnapshot(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
            // Raised here because a host error can change SetupErrorCode, which decides whether
            // the with-days option is shown.
            OnPropertyChanged(nameof(CanDeleteChannelWithDays));
        }
        catch (Exception ex)
        {
            SetSetupError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Number of broadcast dates removed by the last with-days delete; a plain delete leaves it
    /// unchanged.
    /// </summary>
    internal int DeletedScheduleDayCount { get; private set; }

    /// <summary>
    /// Runtime state reported by the stop issued before the last delete; it is left unchanged when
    /// no stop was needed.
    /// </summary>
    internal string? DeletedChannelStopState { get; private set; }

    /// <summary>
    /// Groups with a null or empty id are ignored; otherwise the group's name and parsed colour are
    /// loaded and the group editor is opened alone.
    /// </summary>
    [RelayCommand]
    private void OpenGroup(PlayoutChannelGroupItemViewModel? group)
    {
        if (group is null || string.IsNullOrEmpty(group.Id))
        {
            return;
        }

        SelectedGroup = group;
        EditedGroupName = group.Name;
        EditedGroupColor = ParseGroupColor(group.ColorHex);
        IsChannelSetupOpen = false;
        IsGroupSetupOpen = false;
        IsChannelPlacementOpen = false;
        IsChannelDeleteConfirmationOpen = false;
        IsGroupDeleteConfirmationOpen = false;
        ClearSetupError();
        IsGroupEditorOpen = true;
    }

    /// <summary>
    /// Returns silently when it cannot run; the name check runs before IsBusy is set. Sort order
    /// and revision are sent back unchanged from the selected group.
    /// </summary>
    [RelayCommand]
    private async Task SaveGroupChanges()
    {
        if (!CanConfigure ||
            _client is not { IsConnected: true } ||
            SelectedGroup is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(EditedGroupName))
        {
            SetSetupError(Localization.Get(
                "playoutGroupNameRequired",
                "Enter a group name."));
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            await _client.UpdateGroupAsync(
                new UpdatePlayoutChannelGroupRequest(
                    SelectedGroup.Id,
                    EditedGroupName,
                    ToGroupHex(EditedGroupColor),
                    SelectedGroup.SortOrder,
                    SelectedGroup.Revision));
            IsGroupEditorOpen = false;
            SelectedGroup = null;
            ABPlayoutWorkspaceSnapshot snapshot =
                await _client.GetWorkspaceAsync(CancellationToken.None);
            ApplyWorkspaceSnapshot(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
        }
        catch (Exception ex)
        {
            SetSetupError(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Text that Color.TryParse cannot read yields DefaultGroupColor.
    /// </summary>
    internal static Color ParseGroupColor(string? colorHex)
        => Color.TryParse(colorHex, out Color color) ? color : DefaultGroupColor;

    /// <summary>
    /// Two uppercase hex digits per channel with alpha dropped; for example R=255, G=128, B=0 gives
    /// "#FF8000".
    /// </summary>
    internal static string ToGroupHex(Color color)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"#{color.R:X2}{color.G:X2}{color.B:X2}");

    /// <summary>
    /// Accepts hh:mm, hh:mm:ss, or hh:mm:ss with a fraction, using the invariant culture; "06:30"
    /// gives 6 h 30 min, and any other text or null gives null.
    /// </summary>
    private static TimeSpan? ParseClockTime(string? value)
        => TimeSpan.TryParseExact(
            value,
            ["hh\\:mm", "hh\\:mm\\:ss", "hh\\:mm\\:ss\\.FFFFFFF"],
            CultureInfo.InvariantCulture,
            out TimeSpan result) ? result : null;

    /// <summary>
    /// Writes only the hours component and below, so a span of 1 day 02:30 formats as "02:30";
    /// seconds appear only when requested.
    /// </summary>
    private static string FormatClockTime(TimeSpan value, bool includeSeconds = false)
        => value.ToString(includeSeconds ? "hh\\:mm\\:ss" : "hh\\:mm", CultureInfo.InvariantCulture);
}
