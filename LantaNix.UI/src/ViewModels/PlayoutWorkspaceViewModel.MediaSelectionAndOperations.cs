/*
 * Provides the media library and operations parts of the playout workspace. Media commands send
 * requests through the connected host client, such as paging, deleting or enqueuing files. They
 * then reload the library. Results are applied to observable collections and flags. Operations
 * refreshes fetch a snapshot and apply it through SetOnUi. ApplyOperations rebuilds alerts, as-run
 * history and outages, then reapplies the output, preview and audio panels from ChannelRuntime.
 * The methods share IsBusy, the selection list, the paging cursor and the last snapshots.
 * UpdateMediaSelection must run whenever the selection changes, because the selection count and
 * the delete command's enablement read from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts.Host;
using LibVLCSharp.Shared;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Filled by ConfirmDeleteMediaSelection with one localized line per asset the host refused to
    /// remove. Cleared each time a delete confirmation is opened.
    /// </summary>
    public ObservableCollection<string> MediaDeleteRefusals { get; } = [];
    /// <summary>
    /// Reads SelectedMediaCount, which UpdateMediaSelection assigns only after rebuilding
    /// SelectedMediaItems, rather than counting the list directly.
    /// </summary>
    public bool HasMediaSelection => SelectedMediaCount > 0;
    public string MediaSelectionCountText => string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutMediaSelected", "{0} selected"), SelectedMediaCount);

    /// <summary>
    /// Replaces the whole selection instead of diffing it. A null argument clears the selection,
    /// the same as an empty one, and the count is set last so it matches the rebuilt list.
    /// </summary>
    public void UpdateMediaSelection(IEnumerable<PlayoutMediaItemViewModel> selection)
    {
        SelectedMediaItems.Clear();
        foreach (var item in selection ?? [])
            SelectedMediaItems.Add(item);
        SelectedMediaCount = SelectedMediaItems.Count;
    }
    [RelayCommand]
    internal async Task LoadMoreMedia()
    {
        // Requires a connected client, a further page, no load already running and a non-null
        // cursor. The pattern copies the cursor into a local, so the request uses the value seen
        // at entry.
        if (_client is not { IsConnected: true } || !HasMoreMedia || IsLoadingMoreMedia || _mediaNextCursor is not { } cursor) return;
        try
        {
            IsLoadingMoreMedia = true;
            // The search text is captured before the await so the reply can be matched against the
            // query that produced it.
            var requestedQuery = MediaSearchText;
            var page = await _client.GetMediaLibraryAsync(new GetMediaLibraryRequest(requestedQuery, MediaPageSize, cursor));
            SetOnUi(() =>
            {
                // If the user changed the search while the request ran, the page is dropped. For
                // example, a page requested for "news" arrives after the box says "sport" and is
                // not appended, so results never mix.
                if (!string.Equals(MediaSearchText, requestedQuery, StringComparison.Ordinal)) return;
                AppendMediaPage(page);
            });
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        finally { IsLoadingMoreMedia = false; }
    }

    /// <summary>
    /// Merges a page into MediaItems and skips asset ids already present (ordinal, case-sensitive),
    /// so a repeated or overlapping page adds nothing twice. Only items with a revision id are
    /// passed to RememberMedia.
    /// </summary>
    internal void AppendMediaPage(PlayoutMediaLibrarySnapshot page)
    {
        // PageErrorScope is passed as the parameter name reported by the exception.
        ArgumentNullException.ThrowIfNull(page, PageErrorScope);
        var known = new HashSet<string>(MediaItems.Select(item => item.AssetId), StringComparer.Ordinal);
        foreach (var dto in page.Items)
        {
            // HashSet.Add returns false for an id already seen, which also drops duplicates within
            // the same page.
            if (!known.Add(dto.AssetId)) continue;
            var item = PlayoutMediaItemViewModel.FromDto(dto);
            MediaItems.Add(item);
            if (item.RevisionId is not null) RememberMedia(item);
        }
        SetMediaCursor(page.NextCursor);
        HasMediaItems = MediaItems.Count > 0;
        // These two properties are raised by hand because their values depend on the item list
        // just changed.
        OnPropertyChanged(nameof(IsMediaLibraryEmpty));
        OnPropertyChanged(nameof(IsMediaSearchEmpty));
    }
    /// <summary>
    /// A null cursor marks the end of the library, and HasMoreMedia follows it so LoadMoreMedia
    /// stops.
    /// </summary>
    internal void SetMediaCursor(string? cursor)
    {
        _mediaNextCursor = cursor;
        HasMoreMedia = cursor is not null;
    }
    [RelayCommand]
    private void BeginDeleteMediaSelection()
    {
        // Needs configuration rights and at least one selected item. Otherwise the dialog does not
        // open.
        if (!CanConfigure || SelectedMediaItems.Count == 0) return;
        // Refusals from an earlier attempt are cleared here, since CanConfirmDeleteMediaSelection
        // blocks confirmation while any are listed.
        MediaDeleteRefusals.Clear();
        HasMediaDeleteRefusals = false;
        MediaDeleteMessage = string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutMediaDeleteConfirm", "Remove {0} item(s) from the library? The files on disk are not touched."), SelectedMediaItems.Count);
        ClearSetupError();
        IsMediaDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteMediaSelection() => IsMediaDeleteConfirmationOpen = false;

    /// <summary>
    /// Once refusals are showing, confirmation stays disabled, so the same set cannot be
    /// resubmitted without reopening the dialog.
    /// </summary>
    private bool CanConfirmDeleteMediaSelection() => HasMediaSelection && !HasMediaDeleteRefusals;

    [RelayCommand(CanExecute = nameof(CanConfirmDeleteMediaSelection))]
    private async Task ConfirmDeleteMediaSelection()
    {
        // The CanExecute condition is rechecked at run time, together with the connection state.
        if (_client is not { IsConnected: true } || !CanConfirmDeleteMediaSelection()) return;
        try
        {
            IsBusy = true;
            ClearSetupError();
            // All selected asset ids go in a single request, and the response splits them into
            // deleted ids and refused entries.
            var response = await _client.DeleteMediaAssetsAsync(new DeletePlayoutMediaAssetsRequest([.. SelectedMediaItems.Select(item => item.AssetId)]));
            MediaDeleteRefusals.Clear();
            foreach (var refused in response.Refused)
                MediaDeleteRefusals.Add(string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutMediaDeleteInUse", "{0} — still used by: {1}"), refused.Title, string.Join(", ", refused.BroadcastDates.Concat(refused.ChannelNames ?? []))));
            HasMediaDeleteRefusals = MediaDeleteRefusals.Count > 0;
            MediaDeleteMessage = string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutMediaDeleteResult", "Removed: {0}. Kept: {1}. Files on disk were not touched."), response.DeletedAssetIds.Length, response.Refused.Length);
            // The selection is cleared before the reload, because removed items will not reappear
            // in the refreshed list.
            UpdateMediaSelection([]);
            await RefreshMediaLibraryAsync(CancellationToken.None);
            // With refusals present the dialog stays open so the blocking uses remain visible.
            if (!HasMediaDeleteRefusals) IsMediaDeleteConfirmationOpen = false;
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Enqueues dropped files into the library and then reloads it. Host errors and other
    /// exceptions are shown as errors rather than thrown.
    /// </summary>
    internal async Task DropMediaFilesAsync(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_client is not { IsConnected: true } || !CanConfigure || paths.Count == 0) return;
        try
        {
            IsBusy = true;
            ClearSetupError();
            // Paths are made absolute and deduplicated ignoring case. For example, "a.mp4" and
            // "A.MP4" dropped from the same folder are sent once. Path.GetFullPath runs inside the
            // try, so an invalid path becomes a setup error.
            await _client.EnqueueMediaFilesAsync(new EnqueuePlayoutMediaFilesRequest([.. paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)]));
            await RefreshMediaLibraryAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Enqueues the dropped files and inserts one schedule event per file into the current draft at
    /// the drop target. The draft is only changed after the enqueue succeeds.
    /// </summary>
    internal async Task DropMediaFilesOnScheduleAsync(IReadOnlyList<string> paths, string? targetRowId)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (_client is not { IsConnected: true } client || !CanEditSchedule || CurrentScheduleDraft is not { } draft || paths.Count == 0)
            return;
        // Normalization here runs before the try, so an exception from Path.GetFullPath reaches
        // the caller.
        var files = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Channel, date and draft are captured before any await. The later
        // IsCurrentScheduleContext checks can then tell whether the user moved to another schedule
        // meanwhile.
        var channelId = ActiveChannel?.Id;
        var date = ScheduleDateText;
        // If the target row cannot be resolved, the method returns before anything is enqueued.
        if (!TryResolveDropTarget(targetRowId, out var blockId, out var afterEventId, out var atStart)) return;
        // framesPerSecond * 60L below is sixty seconds counted in frames, for example 1500 at 25
        // fps.
        var framesPerSecond = ActiveFramesPerSecond();
        var added = new List<PlayoutScheduleEventDto>(files.Length);
        foreach (var file in files)
        {
            // Each event gets a fresh id and the drop target's block. Its title is the file name
            // without extension, and its source is UnresolvedSourcePrefix followed by the file
            // name.
            added.Add(new PlayoutScheduleEventDto(
                NewScheduleEventId(),
                blockId,
                "0/1",
                "File",
                Path.GetFileNameWithoutExtension(file),
                "MediaAssetRevision",
                UnresolvedSourcePrefix + Path.GetFileName(file),
                "Follow",
                framesPerSecond * 60L,
                null,
                null,
                "Continue",
                "Fallback",
                "Cut",
                null,
                null,
                null,
                null,
                null,
                null,
                [],
                null,
                1,
                0));
        }
        try
        {
            IsBusy = true;
            ClearSetupError();
            // All files go in one enqueue request, issued before the draft is touched, so a failed
            // import leaves the schedule as it was.
            await client.EnqueueMediaFilesAsync(new EnqueuePlayoutMediaFilesRequest(files));
        }
        catch (PlayoutHostCommandException exception)
        {
            // The host error is shown only if the same schedule is still in view. Either way the
            // insert is abandoned.
            if (IsCurrentScheduleContext(draft, channelId, date)) SetHostError(exception);
            return;
        }
        catch (Exception) when (!IsCurrentScheduleContext(draft, channelId, date))
        {
            return;
        }
        finally
        {
            IsBusy = false;
        }
        // The check is repeated after the await, so events are not inserted into a draft the user
        // has left or can no longer edit.
        if (!IsCurrentScheduleContext(draft, channelId, date) || !CanEditSchedule) return;
        // InsertEvents builds the changed draft, using NewScheduleEventId as its id generator. The
        // media selection is cleared only when the mutation is accepted.
        await SaveDraftMutationAsync(
            PlayoutScheduleDraftEditing.InsertEvents(draft, blockId, afterEventId, added, NewScheduleEventId, atStart),
            accepted: _ => UpdateMediaSelection([]));
        // The library is reloaded after the save attempt so the enqueued files appear in it.
        await RefreshMediaLibraryAsync(CancellationToken.None);
    }
    /// <summary>
    /// These four lists are rebuilt by ApplyOperations and ApplyRuntimeOutputs on each refresh.
    /// </summary>
    public ObservableCollection<PlayoutAlertItemViewModel> OperationsAlerts { get; } = [];
    public ObservableCollection<PlayoutRuntimeOutputItemViewModel> OperationsOutputs { get; } = [];
    public ObservableCollection<PlayoutAsRunItemViewModel> OperationsAsRun { get; } = [];
    public ObservableCollection<PlayoutOutageItemViewModel> OperationsOutages { get; } = [];


    /// <summary>
    /// Moving video is only offered when the runtime reports a non-blank preview URL.
    /// </summary>
    public bool HasMovingPreview => !string.IsNullOrWhiteSpace(MovingPreviewUrl);

    public string MovingPreviewToggleText => IsMovingPreviewPlaying
        ? Localization.Get("playoutMovingPreviewShowStill", "Still frame (free)")
        : Localization.Get("playoutMovingPreviewShowVideo", "Video (loads the CPU)");

    [RelayCommand]
    private void ToggleMovingPreview()
    {
        // Without a URL the toggle is ignored, so playback cannot be switched on with nothing to
        // play.
        if (!HasMovingPreview)
            return;
        IsMovingPreviewPlaying = !IsMovingPreviewPlaying;
    }

    /// <summary>
    /// The monitor area shows if either a still preview file or audio levels are available.
    /// </summary>
    public bool HasOperationsMonitor => HasOperationsPreview || HasOperationsAudio;

    [RelayCommand]
    private async Task RefreshOperations() => await RefreshOperationsAsync(CancellationToken.None);

    [RelayCommand]
    private void BeginAcknowledgeAlert(PlayoutAlertItemViewModel? item)
    {
        // Only alerts that report CanAcknowledge open the dialog. The comment box is reset for
        // each alert.
        if (item is null || !item.CanAcknowledge) return;
        SelectedOperationsAlert = item;
        AlertAcknowledgementComment = string.Empty;
        ClearSetupError();
        IsAlertAcknowledgementOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmAcknowledgeAlert()
    {
        // The IsBusy check stops a second acknowledgement from being sent while one is still
        // running.
        if (_client is not { IsConnected: true } || SelectedOperationsAlert is not { CanAcknowledge: true } || IsBusy) return;
        try
        {
            IsBusy = true; ClearSetupError();
            // A blank comment is sent as null, and any other comment is trimmed.
            await _client.AcknowledgeAlertAsync(new AcknowledgePlayoutAlertRequest(SelectedOperationsAlert.Id, string.IsNullOrWhiteSpace(AlertAcknowledgementComment) ? null : AlertAcknowledgementComment.Trim()));
            IsAlertAcknowledgementOpen = false;
            await RefreshOperationsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception)
        {
            // Code "alert.not_open" gets its own message. Otherwise the host's message is shown,
            // or a generic one when that is null.
            SetSetupError(exception.Code == "alert.not_open" ? Localization.Get("playoutAlertNoLongerOpen", "The alert is no longer open.") : exception.Message ?? Localization.Get("playoutAlertAcknowledgeFailed", "Could not acknowledge the alert."));
        }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    internal async Task RefreshOperationsAsync(CancellationToken cancellationToken = default)
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null) return;
        try
        {
            // Outputs are loaded first when none are known, so ApplyOperations can turn endpoint
            // ids into names.
            if (OutputVariants.Count == 0) await RefreshOutputsAsync(cancellationToken);
            var snapshot = await _client.GetOperationsAsync(new GetPlayoutOperationsRequest(ActiveChannel.Id, OperationsIncludeResolvedAlerts, 200), cancellationToken);
            SetOnUi(() => ApplyOperations(snapshot));
        }
        catch (PlayoutHostCommandException exception) { SetSetupError(exception.Message ?? exception.Code); }
    }

    /// <summary>
    /// Refreshes channel states across all channels. A failure is only logged as a warning and is
    /// not shown to the user.
    /// </summary>
    internal async Task RefreshOperationsOverviewAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } client) return;
        try
        {
            var snapshot = await client.GetOperationsOverviewAsync(cancellationToken);
            SetOnUi(() =>
            {
                // The channel-state map is replaced as one reference with Interlocked.Exchange, so
                // readers see either the old dictionary or the new one whole.
                Interlocked.Exchange(
                    ref _maintenanceChannelStates,
                    snapshot.Channels.ToImmutableDictionary(channel => channel.ChannelId, channel => channel.State));
                _lastOperationsOverviewSnapshot = snapshot;
                // Countdowns are rebased on the current UTC time. The last workspace snapshot, if
                // any, is then re-rendered so it picks up the new channel states.
                RebaseOverviewCountdowns(snapshot, DateTimeOffset.UtcNow);
                UpdateDestinationHealth();
                if (_lastWorkspaceSnapshot is not null) RenderWorkspaceSnapshot(_lastWorkspaceSnapshot);
            });
        }
        catch (PlayoutHostCommandException exception)
        {
            _logger?.Warning("Playout", "Operations overview refresh failed: " + exception.Code + ": " + exception.Message);
        }
    }

    private void ApplyOperations(PlayoutOperationsSnapshot snapshot)
    {
        // ToDictionary needs endpoint ids to be unique across all output variants.
        var outputNames = OutputVariants.SelectMany(item => item.Endpoints).ToDictionary(item => item.Id, item => item, StringComparer.Ordinal);
        OperationsAlerts.Clear();
        foreach (var alert in snapshot.Alerts)
        {
            OperationsAlerts.Add(PlayoutAlertItemViewModel.FromDto(alert));
        }
        HasOperationsAlerts = OperationsAlerts.Count > 0;
        // Every alert whose state is not "Resolved" counts as open.
        var openAlerts = OperationsAlerts.Count(item => item.State != "Resolved");
        OperationsAlertCountText = openAlerts == 0
            ? Localization.Get("playoutOperationsNoAlerts", "No active alerts")
            : string.Format(Localization.Get("playoutOperationsAlertCount", "Active alerts: {0}"), openAlerts);
        // An open alert of Critical severity makes the tone "Critical", any other open alert makes
        // it "Warning", and none makes it "Healthy". For example, open alerts of Warning and
        // Critical severity give "Critical".
        OperationsAlertsTone = OperationsAlerts.Any(item => item.State != "Resolved" && item.Severity == "Critical") ? "Critical" : openAlerts > 0 ? "Warning" : "Healthy";
        // The as-run entries are stored before RefreshScheduleRowStates so the schedule rows
        // reflect the new history.
        _lastAsRunEntries = snapshot.AsRun;
        RefreshScheduleRowStates();
        OperationsAsRun.Clear();
        foreach (var entry in snapshot.AsRun)
        {
            OperationsAsRun.Add(PlayoutAsRunItemViewModel.FromDto(entry, RuntimeEventTitleForHistory(entry.EventId), entry.Note));
        }
        HasOperationsAsRun = OperationsAsRun.Count > 0;
        OperationsOutages.Clear();
        foreach (var outage in snapshot.OutputOutages)
        {
            // An unknown endpoint falls back to its raw id as the display name.
            outputNames.TryGetValue(outage.EndpointId, out var endpoint);
            OperationsOutages.Add(PlayoutOutageItemViewModel.FromDto(outage, endpoint?.Name ?? outage.EndpointId));
        }
        HasOperationsOutages = OperationsOutages.Count > 0;
        ApplyRuntimeOutputs(ChannelRuntime);
        ApplyOperationsPreview(ChannelRuntime);
        ApplyOperationsAudio(ChannelRuntime);
        UpdateOperationsClock(ChannelRuntime);
    }

    /// <summary>
    /// These runtime states count as having a programme running, which decides whether output rows
    /// are listed.
    /// </summary>
    private static bool HasActiveProgramme(string state) => state is "OnAir" or "Degraded" or "Recovering" or "Arming" or "Stopping";

    internal void ApplyRuntimeOutputs(PlayoutChannelRuntimeDto? runtime)
    {
        var items = new List<PlayoutRuntimeOutputItemViewModel>();
        // Rows are built only while a programme is active. Otherwise the list ends up empty.
        if (runtime is not null && HasActiveProgramme(runtime.State))
        {
            var variantNames = OutputVariants.ToDictionary(item => item.Id, item => item, StringComparer.Ordinal);
            var endpointNames = OutputVariants.SelectMany(item => item.Endpoints).ToDictionary(item => item.Id, item => item, StringComparer.Ordinal);
            foreach (var variant in runtime.Outputs)
            {
                variantNames.TryGetValue(variant.VariantId, out var variantView);
                foreach (var endpoint in variant.Endpoints)
                {
                    endpointNames.TryGetValue(endpoint.EndpointId, out var endpointView);
                    items.Add(PlayoutRuntimeOutputItemViewModel.FromDto(variant, endpoint, variantView?.Name ?? variant.VariantId, endpointView?.Name ?? endpoint.EndpointId, endpointView?.Protocol ?? "—", endpointView?.RequirementText ?? "—"));
                }
            }
        }
        // The collection is replaced only when the new rows differ by default equality, so an
        // unchanged refresh leaves the bound list alone.
        if (!items.SequenceEqual(OperationsOutputs))
        {
            OperationsOutputs.Clear();
            foreach (var item in items)
                OperationsOutputs.Add(item);
        }
        HasOperationsOutputs = OperationsOutputs.Count > 0;
        // "Channel stopped" appears when a runtime exists in an inactive state. With no runtime,
        // or while active with no rows, the pending text is used.
        OperationsOutputsEmptyText = runtime is not null && !HasActiveProgramme(runtime.State)
            ? Localization.Get("playoutOperationsOutputsStopped", "Channel stopped")
            : Localization.Get("playoutOperationsOutputsPending", "Output status will appear when the channel starts.");
    }

    internal void ApplyOperationsPreview(PlayoutChannelRuntimeDto? runtime)
    {
        MovingPreviewUrl = runtime?.MovingPreviewUrl;
        // Playback is switched off when the URL disappears, so the toggle cannot stay on with
        // nothing to play.
        if (!HasMovingPreview && IsMovingPreviewPlaying)
            IsMovingPreviewPlaying = false;
        OperationsPreviewImagePath = runtime?.ProgramPreviewPath;
        OperationsPreviewCapturedAt = runtime?.ProgramPreviewCapturedAt;
        // A preview counts as available only if its path is non-blank and the file exists on local
        // disk when checked.
        HasOperationsPreview = !string.IsNullOrWhiteSpace(runtime?.ProgramPreviewPath) && File.Exists(runtime.ProgramPreviewPath);
        OperationsPreviewConfidenceText = runtime?.ProgramPreviewConfidence == "ProgramBeforeOutput"
            ? Localization.Get("playoutPreviewBeforeOutput", "Program before network delivery")
            : Localization.Get("playoutPreviewUnavailable", "Program preview is not available yet");
        OperationsPreviewNatureText = HasOperationsPreview
            ? Localization.Get("playoutPreviewStill", "Still frame, twice a second")
            : string.Empty;
        CuePreviewImagePath = runtime?.CuePreviewPath;
        CuePreviewCapturedAt = runtime?.CuePreviewCapturedAt;
        HasCuePreview = !string.IsNullOrWhiteSpace(runtime?.CuePreviewPath) && File.Exists(runtime.CuePreviewPath);
        // Without a cue file, the text depends on the error code. "cue.live_not_supported" means a
        // live input, null means still preparing, and any other code means unavailable.
        CuePreviewStateText = HasCuePreview
            ? Localization.Get("playoutCuePreviewReady", "Next item, not on air")
            : runtime?.CuePreviewErrorCode switch
            {
                "cue.live_not_supported" => Localization.Get("playoutCueLiveUnsupported", "A live input has no still to preview."),
                null => Localization.Get("playoutCuePreviewPending", "Preparing the next item."),
                _ => Localization.Get("playoutCuePreviewUnavailable", "No preview of the next item.")
            };
    }

    internal void ApplyOperationsAudio(PlayoutChannelRuntimeDto? runtime)
    {
        // The loudness target is shown only when the channel's AudioNormalisation is exactly
        // "EbuR128".
        HasOperationsLoudnessTarget = string.Equals(ActiveChannel?.AudioNormalisation, "EbuR128", StringComparison.Ordinal);
        OperationsLoudnessTargetText = HasOperationsLoudnessTarget
            ? Localization.Get("playoutAudioTargetValue", "Levelled to −23 LUFS")
            : string.Empty;
        // Levels need a capture time and both channel levels. Otherwise the meters reset to zero,
        // show "—" and take the "Muted" tone.
        if (runtime?.AudioCapturedAt is null || runtime.AudioLevelLeftDbfs is not { } left || runtime.AudioLevelRightDbfs is not { } right)
        {
            HasOperationsAudio = false;
            OperationsAudioLeftLevel = OperationsAudioRightLevel = 0;
            OperationsAudioLeftPeak = OperationsAudioRightPeak = 0;
            OperationsAudioLeftText = OperationsAudioRightText = "—";
            OperationsAudioStateText = Localization.Get("playoutAudioUnavailable", "Audio level is not available yet");
            OperationsAudioTone = "Muted";
            return;
        }

        HasOperationsAudio = true;
        OperationsAudioLeftLevel = DbfsToMeter(left);
        OperationsAudioRightLevel = DbfsToMeter(right);
        // When the host sends no peak, the current level is used as the peak.
        OperationsAudioLeftPeak = DbfsToMeter(runtime.AudioPeakLeftDbfs ?? left);
        OperationsAudioRightPeak = DbfsToMeter(runtime.AudioPeakRightDbfs ?? right);
        OperationsAudioLeftText = FormatDbfs(left);
        OperationsAudioRightText = FormatDbfs(right);
        OperationsAudioStateText = runtime.AudioIsClipping
            ? Localization.Get("playoutAudioClipping", "Audio clipping")
            : Localization.Get("playoutAudioPresent", "Audio present");
        // Clipping sets the tone to "Critical". Any other present audio is "Healthy".
        OperationsAudioTone = runtime.AudioIsClipping ? "Critical" : "Healthy";
    }

    /// <summary>
    /// Uses the current UTC time as the reference for the clock update.
    /// </summary>
    private void UpdateOperationsClock(PlayoutChannelRuntimeDto? runtime) => UpdateOperationsClock(runtime, DateTimeOffset.UtcNow);

}
