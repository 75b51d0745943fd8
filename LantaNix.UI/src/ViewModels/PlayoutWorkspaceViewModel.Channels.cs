/*
 * Runs the channel schedule workspace. It deletes a whole broadcast day through the host client
 * behind a confirmation step, and keeps a set of selected event ids that survives grid rebuilds.
 * Copy, paste, duplicate, bulk delete and drag-and-drop of events or media are each turned into a
 * new draft version and handed to SaveDraftMutationAsync. It also refreshes live row states from
 * the channel runtime, and sets up or tears down all channel state on entering or leaving a
 * channel. The id set, the clipboard and the rebuild flag are shared by these paths, so a rebuild
 * must snapshot the selection before it clears the rows.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Core.Abstractions.Services;
using Avalonia.Controls.Primitives;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>The destructive-hint line under the delete-the-day control.</summary>
    public string DeleteScheduleDayHint
    {
        get
        {
            // Shows the on-air wording while the shown day is on air, because that day cannot be
            // deleted then. Each Localization.Get call passes a key together with its English
            // text.
            return IsShownScheduleDayOnAir
                ? Localization.Get(
                    "playoutDeleteDayOnAirHint",
                    "The day on air cannot be deleted while the channel runs.")
                : Localization.Get(
                    "playoutDeleteDayHint",
                    "Remove this broadcast day with every version it has, drafts and published ones alike.");
        }
    }

    [RelayCommand]
    private void BeginDeleteScheduleDay()
    {
        // Returns quietly when deleting is not allowed or no channel is active, so the dialog
        // never opens without a channel name to show.
        if (!CanDeleteScheduleDay || ActiveChannel is null) return;

        // Formats the confirmation text with the current culture: {0} is the shown date text and
        // {1} is the channel name.
        ScheduleDayDeleteMessage = string.Format(
            CultureInfo.CurrentCulture,
            Localization.Get(
                "playoutDeleteDayConfirm",
                "Delete the broadcast day {0} of channel «{1}»? Every version of it goes — the draft and the published one, its blocks, items and decoration. This cannot be undone."),
            ScheduleDateText,
            ActiveChannel.Name);
        // Clears an earlier setup error so an old message does not appear next to the new dialog.
        ClearSetupError();
        IsScheduleDayDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteScheduleDay()
    {
        // Only closes the dialog. The message text is left as it is and is rebuilt by the next
        // begin call.
        IsScheduleDayDeleteConfirmationOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleDay()
    {
        PlayoutHostClient? client = _client;
        // Checks the preconditions again at confirm time, because the connection, the channel or
        // the configure right can change while the dialog is open. If any check fails it returns
        // and the dialog stays open.
        if (client is null || !client.IsConnected || ActiveChannel is null || !CanConfigure)
        {
            return;
        }

        try
        {
            // IsBusy is set before the request and reset in the finally block, whether the request
            // succeeds or fails.
            IsBusy = true;
            ClearSetupError();
            await _client!.DeleteScheduleDayAsync(
                new DeletePlayoutScheduleDayRequest(ActiveChannel.Id, ScheduleDateText));

            // The dialog closes only after the host accepts the delete. The schedule is then
            // reloaded so the grid no longer shows the removed day. On an error the dialog stays
            // open next to the error.
            IsScheduleDayDeleteConfirmationOpen = false;
            await RefreshActiveScheduleAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception)
        {
            // Host command failures are reported through SetHostError. Any other exception only
            // shows its message as a setup error.
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ToggleScheduleLibrary()
    {
        IsScheduleLibraryOpen = !IsScheduleLibraryOpen;
    }

    [RelayCommand]
    private void ToggleSchedulePreview()
    {
        IsSchedulePreviewOpen = !IsSchedulePreviewOpen;
    }

    private void PersistSchedulePanels()
    {
        // Passes both open flags and both panel widths to the save callback. Nothing is saved when
        // no callback was supplied.
        _saveSchedulePanels?.Invoke(new PlayoutSchedulePanelState(
            IsScheduleLibraryOpen,
            IsSchedulePreviewOpen,
            ScheduleLibraryWidth,
            SchedulePreviewWidth));
    }

    /// <summary>
    /// No format provider is passed, so the count is formatted with the current culture.
    /// </summary>
    public string ScheduleBulkDeleteMessage => string.Format(
        Localization.Get("playoutScheduleBulkDeleteConfirm", "Delete {0} selected items?"),
        SelectedScheduleEventCount);

    public string ScheduleSelectionCountText => string.Format(
        Localization.Get("playoutScheduleSelectedCount", "{0} selected"),
        SelectedScheduleEventCount);

    public bool HasScheduleSelection => SelectedScheduleEventCount > 0;

    public bool HasScheduleClipboard => _scheduleClipboard.Count > 0;

    /// <summary>
    /// Replaces the stored id set with the ids of the event rows among the given rows. Rows of
    /// other types are skipped, and null input counts as an empty selection.
    /// </summary>
    internal void UpdateScheduleSelection(IEnumerable<PlayoutScheduleRowViewModel> rows)
    {
        string[] previous = _selectedScheduleEventIds.ToArray();
        _selectedScheduleEventIds.Clear();
        foreach (var row in rows ?? [])
        {
            if (row is PlayoutScheduleEventRowViewModel eventRow)
            {
                _selectedScheduleEventIds.Add(eventRow.Id);
            }
        }

        SelectedScheduleEventCount = _selectedScheduleEventIds.Count;
        // Closes the bulk delete confirmation when the ordered id sequence changed, so a confirm
        // cannot delete a different set than the one counted in its message. Example: [a, b]
        // becoming [b, a] also closes it, because SequenceEqual compares order.
        if (IsScheduleBulkDeleteConfirmationOpen
            && !previous.SequenceEqual(_selectedScheduleEventIds, StringComparer.Ordinal))
        {
            IsScheduleBulkDeleteConfirmationOpen = false;
        }
    }

    /// <summary>The last selection, offered to the view so it can re-apply it to the
    /// grid after a rebuild replaced the row instances.</summary>
    internal IReadOnlyList<string> SelectedScheduleEventIds => _selectedScheduleEventIds;

    /// <summary>Lets the view put the last selection back into the grid after a rebuild.</summary>
    internal event Action<IReadOnlyList<string>>? ScheduleSelectionRestored;

    internal void RebuildScheduleRows(
        PlayoutScheduleTimelineDto timeline,
        PlayoutScheduleValidationDto validation)
    {
        // The rebuild re-creates every row, which drops the edit flags and would empty
        // the grid's selection. Snapshot the selection so it is not lost; if the day's
        // context changed, or the edited row is gone, the inline edit goes.
        string[] selectedEventIds = _selectedScheduleEventIds.ToArray();
        // The single selected row is kept apart from the multi-selection and restored separately
        // into SelectedScheduleRow.
        string? selectedEventId = SelectedScheduleEventId;

        // Guard the rebuild: clearing the collection resets the grid selection, and that
        // reset state would otherwise be pushed back into this very selection.
        _isRebuildingScheduleRows = true;
        try
        {
        if (InlineEditRowId is not null)
        {
            (string Channel, string Day, string Revision) current = CurrentInlineEditContext();
            (string Channel, string Day, string Revision) opened = _inlineEditContext;
            // An inline edit belongs to one channel, day and revision. If any of the three differs
            // from the current context, the edit is preserved first and then cancelled.
            if (opened.Channel != current.Channel
                || opened.Day != current.Day
                || opened.Revision != current.Revision)
            {
                PreserveCurrentInlineEdit();
                CancelScheduleInlineEdit();
            }
        }

        ScheduleRows.Clear();
        // An unknown or invalid time zone id leaves channelTimeZone null, and the row builder gets
        // null instead of the exception stopping the rebuild.
        TimeZoneInfo? channelTimeZone = null;
        PlayoutChannelItemViewModel? channel = ActiveChannel;
        if (channel is not null)
        {
            try
            {
                channelTimeZone = TimeZoneInfo.FindSystemTimeZoneById(channel.TimeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        foreach (PlayoutScheduleRowViewModel row in PlayoutScheduleRowBuilder.Build(
            ScheduleBlocks, timeline, validation, _lastAsRunEntries, BuildScheduleRowContext(),
            channelTimeZone))
        {
            // The new instance of the edited row gets its edit flags back through a
            // with-expression. Exactly one flag is set: duration when _inlineEditIsDuration is
            // true, title otherwise.
            ScheduleRows.Add(row is PlayoutScheduleEventRowViewModel eventRow &&
                eventRow.Id == InlineEditRowId
                ? eventRow with
                  {
                      IsEditingTitle = !_inlineEditIsDuration,
                      IsEditingDuration = _inlineEditIsDuration
                  }
                : row);
        }

        // If the edited row is gone, revert before the grid restores the selection:
        // a row being edited must not survive a rebuild that removed it.
        if (InlineEditRowId is not null
                && !ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
                    .Any(row => row.Id == InlineEditRowId))
        {
            PreserveCurrentInlineEdit();
            CancelScheduleInlineEdit();
        }

        // The selection is restored last, once the rows and the inline edit state are settled.
        RestoreScheduleSelection(selectedEventIds, selectedEventId);
        }
        finally
        {
            _isRebuildingScheduleRows = false;
        }
    }

    /// <summary>
    /// Puts the selection back into the freshly built rows: the grid's own highlight is
    /// gone (its rows were regenerated), so the model only knows a set of ids until the
    /// grid re-applies them on its next update.
    /// </summary>
    private void RestoreScheduleSelection(
        IReadOnlyList<string> eventIds,
        string? selectedEventId)
    {
        // With neither a multi-selection nor a single selected id there is nothing to restore, and
        // the stored state is left as it is.
        if (eventIds.Count == 0 && selectedEventId is null)
        {
            return;
        }

        // Keeps only the ids that still have an event row, in row order rather than the order of
        // the old selection. Example: old ids [c, a] over rows a, b, c give [a, c]; if row c is
        // gone, [a].
        string[] rebuiltIds = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
            .Where(row => eventIds.Contains(row.Id, StringComparer.Ordinal))
            .Select(row => row.Id)
            .ToArray();

        // The single selection comes back only if an event row with that id still exists;
        // otherwise it becomes null.
        SelectedScheduleRow = selectedEventId is null
            ? null
            : ScheduleRows.FirstOrDefault(row => row.IsEventRow && row.Id == selectedEventId);

        _selectedScheduleEventIds.Clear();
        _selectedScheduleEventIds.AddRange(rebuiltIds);
        SelectedScheduleEventCount = rebuiltIds.Length;
        // The restored ids are raised to the view, which applies them to the grid's own selection.
        ScheduleSelectionRestored?.Invoke(rebuiltIds);
    }

    internal IReadOnlyList<PlayoutScheduleEventDto> ScheduleClipboard => _scheduleClipboard;

    [RelayCommand]
    private void CopyScheduleSelection()
    {
        // An empty selection returns early so that it does not wipe the clipboard.
        if (_selectedScheduleEventIds.Count == 0)
        {
            return;
        }

        // The clipboard is replaced, not appended to. It holds the event DTOs behind the rows, in
        // row order, rather than the row view models.
        _scheduleClipboard.Clear();
        foreach (PlayoutScheduleRowViewModel row in ScheduleRows)
        {
            if (row is PlayoutScheduleEventRowViewModel eventRow
                && _selectedScheduleEventIds.Contains(eventRow.Id))
            {
                _scheduleClipboard.Add(eventRow.Event.Source);
            }
        }

        OnPropertyChanged(nameof(HasScheduleClipboard));
    }

    [RelayCommand]
    private async Task PasteScheduleSelection()
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule || _scheduleClipboard.Count == 0)
        {
            return;
        }

        // The paste anchor is the selected event, looked up in the draft itself.
        PlayoutScheduleEventDto? selected = SelectedScheduleEventId is null
            ? null
            : CurrentScheduleDraft.Blocks
                .SelectMany(block => block.Events)
                .FirstOrDefault(item => item.Id == SelectedScheduleEventId);
        // Without a selected event, the paste goes to the first block with a null anchor. With no
        // blocks at all, nothing is pasted.
        string? blockId = selected?.BlockId
            ?? ScheduleBlocks.FirstOrDefault()?.Source.Id;
        if (blockId is null)
        {
            return;
        }

        // NewScheduleEventId is passed as a factory for fresh ids. The last argument is false, so
        // the paste does not go to the start of the block.
        await SaveDraftMutationAsync(
            PlayoutScheduleDraftEditing.InsertEvents(
                CurrentScheduleDraft,
                blockId,
                selected?.Id,
                _scheduleClipboard,
                NewScheduleEventId,
                false));
    }

    [RelayCommand]
    private async Task DuplicateScheduleSelection()
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule
            || _selectedScheduleEventIds.Count == 0)
        {
            return;
        }

        // The ids are passed as a copy, so later changes to the stored set during the save do not
        // reach this call.
        await SaveDraftMutationAsync(
            PlayoutScheduleDraftEditing.DuplicateEvents(
                CurrentScheduleDraft,
                _selectedScheduleEventIds.ToArray(),
                NewScheduleEventId));
    }

    [RelayCommand]
    private void BeginDeleteScheduleSelection()
    {
        if (_selectedScheduleEventIds.Count > 0 && CanEditSchedule)
        {
            // Opens the dialog only when something is selected and editing is allowed. Its text is
            // built from SelectedScheduleEventCount.
            IsScheduleBulkDeleteConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private void CancelDeleteScheduleSelection()
    {
        IsScheduleBulkDeleteConfirmationOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleSelection()
    {
        if (CurrentScheduleDraft is null || _selectedScheduleEventIds.Count == 0)
        {
            return;
        }

        await SaveDraftMutationAsync(
            PlayoutScheduleDraftEditing.DeleteEvents(
                CurrentScheduleDraft,
                _selectedScheduleEventIds.ToArray()));
        // If the save left a setup error, the dialog stays open with the same selection so the
        // error is seen in context.
        if (!HasSetupError)
        {
            IsScheduleBulkDeleteConfirmationOpen = false;
        }
    }

    /// <summary>
    /// Builds an id of "event-" followed by a GUID as 32 hex digits with no hyphens (the "N"
    /// format).
    /// </summary>
    private static string NewScheduleEventId() => $"event-{Guid.NewGuid():N}";

    /// <summary>
    /// The day sheet carries its own vertical scrolling, so the workspace scroller
    /// does not scroll vertically while the sheet is shown side by side.
    /// </summary>
    public ScrollBarVisibility ChannelWorkspaceVerticalScroll =>
        IsScheduleSection && !IsScheduleWorkspaceStacked
            ? ScrollBarVisibility.Disabled
            : ScrollBarVisibility.Auto;

    [RelayCommand]
    private void ToggleScheduleChecks()
    {
        IsScheduleChecksOpen = !IsScheduleChecksOpen;
    }

    private PlayoutScheduleRowContext? BuildScheduleRowContext()
    {
        PlayoutChannelRuntimeDto? runtime = ChannelRuntime;
        // Returns null when there is no runtime or the channel is off air, so rows are built
        // without live state.
        if (runtime is null || !IsChannelOnAir)
        {
            return null;
        }

        // A negative preparation window is clamped to zero, and no active channel also gives zero.
        // Example: 10 seconds at 25 frames per second gives 250 frames.
        long preparationFrames = Math.Max(0, ActiveChannel?.PreparationWindowSeconds ?? 0)
            * ActiveFramesPerSecond();
        return new PlayoutScheduleRowContext(
            runtime.CurrentEventId, runtime.NextEventId, runtime.PlanFrame, preparationFrames);
    }

    internal void RefreshScheduleRowStates()
    {
        // Updates the states of the existing rows without rebuilding them. The order matters: row
        // states are applied first, then the on-air row is read from IsOnAir, then the now marker
        // is updated.
        if (ScheduleRows.Count == 0)
        {
            return;
        }

        PlayoutScheduleRowBuilder.ApplyRowStates(
            ScheduleRows, _scheduleSnapshot?.Timeline, _lastAsRunEntries, BuildScheduleRowContext());
        UpdateOnAirScheduleRow();
        UpdateScheduleNowMarker();
    }

    /// <summary>
    /// The row playing right now, resolved on every row-state refresh.
    /// </summary>
    private void UpdateOnAirScheduleRow()
    {
        PlayoutScheduleEventRowViewModel? onAirRow = ScheduleRows
            .OfType<PlayoutScheduleEventRowViewModel>()
            .FirstOrDefault(row => row.IsOnAir);
        // OnAirScheduleRow is reassigned only when a different row instance, or null, is found.
        if (!ReferenceEquals(onAirRow, OnAirScheduleRow))
        {
            OnAirScheduleRow = onAirRow;
        }
    }

    /// <summary>
    /// The hard-time transitions of the given version: one per hard-time event that has
    /// a timeline entry, at the entry's estimated start.
    /// </summary>
    private static IReadOnlyList<PlayoutHardTime> BuildHardTimes(
        PlayoutRundownVersionDto? version,
        PlayoutScheduleTimelineDto? timeline)
    {
        // A missing version or timeline gives an empty list rather than null.
        if (version is null || timeline is null)
        {
            return Array.Empty<PlayoutHardTime>();
        }

        // Groups the entries by event id and keeps the first entry of each group, so duplicate
        // entries do not make ToDictionary throw.
        Dictionary<string, PlayoutScheduleTimelineEntryDto> entries = timeline.Entries
            .GroupBy(entry => entry.EventId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        List<PlayoutHardTime> result = new();
        foreach (PlayoutScheduleEventDto event_ in version.Blocks.SelectMany(block => block.Events))
        {
            // Skips events whose trigger is not HardTime, events with no timeline entry, and
            // estimated starts that do not parse. Parsing uses the invariant culture and
            // round-trip kind. The result follows block order and then event order.
            if (event_.TriggerType != "HardTime"
                || !entries.TryGetValue(event_.Id, out PlayoutScheduleTimelineEntryDto? entry)
                || !DateTimeOffset.TryParse(
                    entry.EstimatedStart,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out DateTimeOffset transition))
            {
                continue;
            }

            result.Add(new PlayoutHardTime(transition, event_.Title));
        }

        return result;
    }

    internal async Task DropScheduleEventAsync(string eventId, string targetRowId)
    {
        // Empty ids and dropping an event onto itself are ignored.
        if (CurrentScheduleDraft is null || !CanEditSchedule
            || string.IsNullOrEmpty(eventId) || string.IsNullOrEmpty(targetRowId)
            || eventId == targetRowId)
        {
            return;
        }

        if (!TryResolveDropTarget(targetRowId, out string blockId, out string? afterEventId, out bool atStart))
        {
            return;
        }

        PlayoutRundownVersionDto version = PlayoutScheduleDraftEditing.MoveEventTo(
            CurrentScheduleDraft, eventId, blockId, afterEventId, atStart);
        // MoveEventTo returns the same draft instance when nothing moved, and in that case nothing
        // is saved.
        if (!ReferenceEquals(version, CurrentScheduleDraft))
        {
            await SaveDraftMutationAsync(version);
        }
    }

    internal async Task DropMediaOnScheduleAsync(string revisionId, string targetRowId)
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule || string.IsNullOrEmpty(revisionId))
        {
            return;
        }

        if (!TryResolveDropTarget(targetRowId, out string blockId, out string? afterEventId, out bool atStart))
        {
            return;
        }

        // A revision id that is not found in the media library is ignored.
        PlayoutMediaItemViewModel? media = FindMediaByRevision(revisionId);
        if (media is null)
        {
            return;
        }

        int framesPerSecond = ActiveFramesPerSecond();
        // Converts the media duration to frames with Math.Round, which rounds halves to even: 12.5
        // seconds at 25 frames per second gives 312.5, which becomes 312. A zero or unknown
        // duration defaults to one minute, 1500 frames at 25 frames per second.
        long durationFrames = media.DurationSeconds > 0
            ? (long)Math.Round(media.DurationSeconds * framesPerSecond)
            : framesPerSecond * 60L;
        // Builds the new event from the media title and the revision id, with a fresh id, the
        // target block and the fixed defaults listed in order.
        var dto = new PlayoutScheduleEventDto(
            NewScheduleEventId(),
            blockId,
            "0/1",
            "File",
            media.Title,
            "MediaAssetRevision",
            revisionId,
            "Follow",
            durationFrames,
            (PlayoutScheduledLocalTimeDto?)null,
            (PlayoutMediaTrimDto?)null,
            "Continue",
            "Fallback",
            "Cut",
            (string?)null,
            (PlayoutScheduledLocalTimeDto?)null,
            (string?)null,
            (string?)null,
            (string?)null,
            (string?)null,
            Array.Empty<string>(),
            (string?)null,
            1,
            0L);
        await SaveDraftMutationAsync(
            PlayoutScheduleDraftEditing.InsertEvents(
                CurrentScheduleDraft, blockId, afterEventId, new[] { dto }, NewScheduleEventId, atStart));
    }

    private bool TryResolveDropTarget(
        string targetRowId,
        out string blockId,
        out string? afterEventId,
        out bool atStart)
    {
        // The out values are set up front so that every return path leaves them assigned. On
        // failure blockId is null.
        blockId = null!;
        afterEventId = null;
        atStart = false;
        if (CurrentScheduleDraft is null)
        {
            return false;
        }

        // Dropping on empty space goes to the first block.
        if (string.IsNullOrEmpty(targetRowId))
        {
            // Returns false when the draft shows no blocks.
            blockId = ScheduleBlocks.FirstOrDefault()?.Source.Id!;
            return blockId is not null;
        }

        // Event ids are checked before block ids, so a target id that matches both is treated as
        // an event and the drop goes after it.
        PlayoutScheduleEventDto? targetEvent = CurrentScheduleDraft.Blocks
            .SelectMany(block => block.Events)
            .FirstOrDefault(item => item.Id == targetRowId);
        if (targetEvent is not null)
        {
            blockId = targetEvent.BlockId;
            afterEventId = targetEvent.Id;
            return true;
        }

        PlayoutScheduleBlockDto? block = CurrentScheduleDraft.Blocks
            .FirstOrDefault(item => item.Id == targetRowId);
        if (block is null)
        {
            return false;
        }

        // A block target puts the dropped item at the start of that block, with no anchor event.
        blockId = block.Id;
        afterEventId = null;
        atStart = true;
        return true;
    }

    /// <summary>
    /// Built as an ObservableCollection copied from AllEventTriggers, unlike the fixed read-only
    /// lists that follow.
    /// </summary>
    public ObservableCollection<ScheduleOption> EventTriggers { get; } = new(AllEventTriggers);
    public IReadOnlyList<ScheduleOption> EventOccurrences { get; } =
        [Option("Earlier", "playoutOccurrenceEarlier", "The earlier one"), Option("Later", "playoutOccurrenceLater", "The later one")];
    public IReadOnlyList<ScheduleOption> EventOverrunPolicies { get; } =
        [Option("Continue", "playoutOverrunContinue", "Keep playing"), Option("Trim", "playoutOverrunTrim", "Cut it"), Option("Skip", "playoutOverrunSkip", "Skip it"), Option("TakeNext", "playoutOverrunTakeNext", "Take the next item"), Option("Slate", "playoutOverrunSlate", "Show the slate")];
    public IReadOnlyList<ScheduleOption> EventMissingPolicies { get; } =
        [Option("Fallback", "playoutMissingFallback", "Play the fallback"), Option("Skip", "playoutMissingSkip", "Skip it"), Option("StopAndSlate", "playoutMissingSlate", "Stop on the slate")];
    public IReadOnlyList<ScheduleOption> EventManualWaitPolicies { get; } =
        [Option("HoldCurrent", "playoutManualHold", "Hold the current item"), Option("LoopSlate", "playoutManualSlate", "Loop the slate"), Option("ContinueSchedule", "playoutManualContinue", "Carry on with the schedule")];
    public IReadOnlyList<ScheduleOption> EventHardUnderrunPolicies { get; } =
        [Option("Fill", "playoutUnderrunFill", "Fill"), Option("Slate", "playoutUnderrunSlate", "Slate"), Option("HoldCurrent", "playoutUnderrunHold", "Hold the last frame")];
    public IReadOnlyList<ScheduleOption> EventHardOverrunPolicies { get; } =
        [Option("TrimCurrent", "playoutHardOverrunTrim", "Cut the current item"), Option("TakeNext", "playoutHardOverrunTakeNext", "Take the next item"), Option("AllowDelay", "playoutHardOverrunDelay", "Allow the delay")];
    public IReadOnlyList<ScheduleOption> EventJoinPolicies { get; } =
        [Option("SeekToScheduleOffset", "playoutJoinSeek", "Join where the schedule is"), Option("StartFromBeginning", "playoutJoinStart", "Start from the beginning")];
    /// <summary>
    /// True for the HardTime and JoinInProgress triggers. With no trigger selected, this and the
    /// checks below are false.
    /// </summary>
    public bool IsEventTimed =>
        SelectedEventTrigger?.Id is "HardTime" or "JoinInProgress";
    public bool IsEventManual =>
        SelectedEventTrigger?.Id == "Manual";
    public bool IsEventHardTime =>
        SelectedEventTrigger?.Id == "HardTime";
    public bool IsEventJoin =>
        SelectedEventTrigger?.Id == "JoinInProgress";
    public bool IsEventLiveSource =>
        SelectedEventKind?.Id == "Live";
    /// <summary>The active channel's frame rate, so durations are entered in time
    /// (seconds) rather than raw frames.</summary>
    public int ActiveScheduleFramesPerSecond => ActiveFramesPerSecond();
    /// <summary>
    /// Any other kind, including no selection, gets the media label.
    /// </summary>
    public string EventSourceLabel => SelectedEventKind?.Id switch
    {
        "Live" => Localization.Get("playoutScheduleLiveInput", "Live input"),
        "Filler" => Localization.Get("playoutScheduleFillerPolicy", "Block filler clip"),
        "Command" => Localization.Get("playoutScheduleCommandId", "Command"),
        _ => Localization.Get("playoutScheduleMediaRevision", "Media")
    };

    /// <summary>
    /// A version text of "—" counts as having no version to show.
    /// </summary>
    public bool HasScheduleVersionText => HasSchedule && ScheduleVersionText != "—";

    [RelayCommand]
    private async Task EnterChannel(PlayoutChannelItemViewModel channel)
    {
        if (channel is null)
        {
            return;
        }

        // The section is reset to Schedule and the date to the channel's current day, formatted
        // yyyy-MM-dd with the invariant culture.
        ActiveChannel = channel;
        ActiveChannelSection = PlayoutChannelSection.Schedule;
        DateOnly currentDate = CurrentDateFor(channel);
        ScheduleDateText = currentDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        ClearSetupError();

        // The refreshes run one after another in this order. Only the outputs refresh is guarded,
        // so a failure in any other one stops the remaining steps.
        await RefreshActiveScheduleAsync(CancellationToken.None);
        await RefreshLiveInputsAsync(CancellationToken.None);
        // Configured-output targets are loaded up front. Best-effort: a failure here
        // would otherwise abort the whole entry.
        try
        {
            await RefreshOutputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostErrorOnPage(exception);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded from this filter and still propagates. Other failures are
            // only logged, and the entry continues.
            _logger?.Warning(
                "Playout",
                "Outputs refresh on entering channel " + channel.Id + " failed: " + exception.Message);
        }

        await RefreshChannelRuntimeAsync(CancellationToken.None);
        await RefreshOperationsAsync(CancellationToken.None);
        await EnsureMediaLibraryLoadedAsync();
    }

    [RelayCommand]
    private void BackToChannels()
    {
        // Clears every piece of channel state so the next channel opened does not show the old
        // rows, selection, runtime or dialogs.
        IsScheduleBulkDeleteConfirmationOpen = false;
        CloseScheduleDialogs();
        ActiveChannel = null;
        ActiveChannelSection = PlayoutChannelSection.Schedule;
        _scheduleSnapshot = null;
        CurrentScheduleDraft = null;
        CurrentPublishedSchedule = null;
        ScheduleBlocks.Clear();
        ScheduleRows.Clear();
        ScheduleHorizons.Clear();
        ScheduleDaySegments = Array.Empty<LantaNix.UI.Controls.ScheduleDaySegment>();
        HasScheduleDaySegments = false;
        SelectedScheduleRow = null;
        SelectedScheduleEventId = null;
        OnAirScheduleRow = null;
        HasScheduleHorizons = false;
        HasScheduleFirstRisk = false;
        ScheduleFirstRiskText = string.Empty;
        ScheduleIssues.Clear();
        OutputVariants.Clear();
        LiveInputs.Clear();
        HasLiveInputs = false;
        SelectedScheduleLiveInput = null;
        HasOutputVariants = false;
        ClearOperationsState();
        ChannelRuntime = null;
        ResetRuntimeStaleness();
        CloseRuntimeDialogs();
        ClearSetupError();
    }

    [RelayCommand]
    private void OpenActiveChannelSettings()
    {
        if (ActiveChannel is not null)
        {
            OpenChannel(ActiveChannel);
        }
    }

    [RelayCommand]
    private Task PreviousScheduleDay()
    {
        // Steps one day back. The next command passes +1 to the same helper.
        return ChangeScheduleDateAsync(-1);
    }

    [RelayCommand]
    private Task NextScheduleDay()
    {
        return ChangeScheduleDateAsync(1);
    }

    [RelayCommand]
    private async Task TodayScheduleDay()
    {
        if (ActiveChannel is null)
        {
            return;
        }

        // Uses the channel's current date in the same format as entering a channel, then reloads
        // the schedule.
        ScheduleDateText = CurrentDateFor(ActiveChannel).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        await RefreshActiveScheduleAsync(CancellationToken.None);
    }
}
