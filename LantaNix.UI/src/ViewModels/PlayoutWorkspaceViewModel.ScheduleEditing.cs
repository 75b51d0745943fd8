/*
 * Edits the schedule for the active channel and day. It moves and picks the schedule date, runs
 * host commands that create, validate and publish a day's schedule or start a next draft, and
 * edits blocks and events of the current draft through editor and confirmation dialogs. Each block
 * or event edit builds a new draft with PlayoutScheduleDraftEditing and sends it through
 * SaveDraftMutationAsync. That call captures the channel, date and draft id, so a save that
 * finishes after the operator has moved elsewhere is not applied. Undo and redo go through
 * _scheduleHistory. RefreshActiveScheduleAsync reloads the snapshot and drops the reply if
 * ActiveChannel or ScheduleDateText changed while it was awaited.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Configuration;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Shifts the shown day by a signed number of days: -1 goes back a day and 1 goes forward. If
    /// TryScheduleDate fails, the date is left as it is and no reload is made.
    /// </summary>
    private async Task ChangeScheduleDateAsync(int days)
    {
        if (!TryScheduleDate(out var current))
            return;
        // Formats with the invariant culture so the text keeps the same yyyy-MM-dd shape that
        // other methods compare against ScheduleDateText.
        ScheduleDateText = current.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        await RefreshActiveScheduleAsync(CancellationToken.None);
    }

    /// <summary>
    /// A null date or no active channel does nothing, so clearing the picker leaves the current day
    /// in place.
    /// </summary>
    public async Task SelectScheduleDateAsync(DateTime? selectedDate)
    {
        if (selectedDate is null || ActiveChannel is null)
            return;
        // Drops the time of day and formats the date exactly like ScheduleDateText, so the ordinal
        // comparison below matches when the same day is picked again.
        var selected = DateOnly.FromDateTime(selectedDate.Value.Date)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var sameDate = string.Equals(selected, ScheduleDateText, StringComparison.Ordinal);
        // Picking the day already shown returns early, so it neither clears the setup error nor
        // fetches again.
        if (sameDate)
            return;
        ScheduleDateText = selected;
        // The error is cleared before the reload so a message about the previous day does not stay
        // on screen for the new one.
        ClearSetupError();
        await RefreshActiveScheduleAsync(CancellationToken.None);
    }

    [RelayCommand]
    private async Task CreateSchedule()
    {
        var client = _client;
        // Creation needs a connected client, an active channel, configure rights and a date that
        // TryScheduleDate accepts; otherwise the command silently does nothing.
        if (client is not { IsConnected: true } || ActiveChannel is null ||
            !CanConfigure || !TryScheduleDate(out _))
            return;
        await RunScheduleCommandAsync(async () =>
        {
            var response = await _client!.CreateScheduleAsync(new(ActiveChannel.Id, ScheduleDateText));
            // The schedule in the create response is applied directly, so no separate refresh is
            // made here.
            ApplyScheduleSnapshot(response.Schedule);
        });
    }

    [RelayCommand]
    private async Task ValidateSchedule()
    {
        var client = _client;
        // Validation needs an existing draft, because the draft id is part of the request.
        if (client is not { IsConnected: true } || ActiveChannel is null || CurrentScheduleDraft is null)
            return;
        await RunScheduleCommandAsync(async () =>
        {
            var response = await _client!.ValidateScheduleAsync(
                new(ActiveChannel.Id, ScheduleDateText, CurrentScheduleDraft.Id));
            // Only the DraftValidation part of the current snapshot is replaced, and the rest
            // stays as loaded. If no snapshot is loaded, the validation result is dropped.
            if (_scheduleSnapshot is not null)
                ApplyScheduleSnapshot(_scheduleSnapshot with { DraftValidation = response.Validation });
        });
    }

    [RelayCommand]
    private void BeginPublishSchedule()
    {
        // Only opens the confirmation; the host call happens in ConfirmPublishSchedule.
        if (!CanPublishSchedule)
            return;
        ClearSetupError();
        IsSchedulePublishConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmPublishSchedule()
    {
        var client = _client;
        // The loaded rundown is required because its revision is sent along with the draft's
        // revision.
        if (client is not { IsConnected: true } || ActiveChannel is null || CurrentScheduleDraft is null ||
            _scheduleSnapshot?.Rundown is null)
            return;
        await RunScheduleCommandAsync(async () =>
        {
            // Sends the channel, the day, the draft id, the revision of the loaded rundown, the
            // revision of the draft and an empty list as the last argument.
            await _client!.PublishScheduleAsync(new(
                ActiveChannel.Id, ScheduleDateText, CurrentScheduleDraft.Id,
                _scheduleSnapshot.Rundown.Revision, CurrentScheduleDraft.Revision, []));
            IsSchedulePublishConfirmationOpen = false;
            // The publish response is not used, so the confirmation is closed and the whole
            // schedule is fetched again to show the published state.
            await RefreshActiveScheduleAsync(CancellationToken.None);
        });
    }

    [RelayCommand]
    private async Task CreateNextScheduleDraft()
    {
        var client = _client;
        if (client is not { IsConnected: true } || ActiveChannel is null || !CanCreateNextScheduleDraft)
            return;
        await RunScheduleCommandAsync(async () =>
        {
            // Like publishing, the result comes from a full refresh afterwards rather than from
            // the response.
            await _client!.CreateNextScheduleDraftAsync(new(ActiveChannel.Id, ScheduleDateText));
            await RefreshActiveScheduleAsync(CancellationToken.None);
        });
    }

    [RelayCommand]
    private void BeginAddScheduleBlock()
    {
        if (!CanEditSchedule)
            return;
        // A null SelectedScheduleBlock is what SaveScheduleBlock reads as adding a new block
        // rather than updating one.
        SelectedScheduleBlock = null;
        ScheduleBlockName = string.Empty;
        ScheduleBlockCategory = string.Empty;
        BeginRefreshCategoryOptions();
        ScheduleBlockTargetStart = null;
        ScheduleBlockTargetDuration = string.Empty;
        ScheduleBlockFillerPolicy = string.Empty;
        ScheduleBlockWaitsForMark = false;
        ScheduleBlockTriggerName = string.Empty;
        // A new block starts with the first entry of BlockHardEndPolicies as its hard-end policy.
        SelectedBlockHardEndPolicy = BlockHardEndPolicies[0];
        IsScheduleBlockDeleteConfirmationOpen = false;
        ClearSetupError();
        IsScheduleBlockEditorOpen = true;
    }

    [RelayCommand]
    private void EditScheduleBlock(PlayoutScheduleBlockItemViewModel? block)
    {
        if (!CanEditSchedule || block is null)
            return;
        SelectedScheduleBlock = block;
        ScheduleBlockName = block.Source.Name;
        ScheduleBlockCategory = block.Source.Category ?? string.Empty;
        BeginRefreshCategoryOptions();
        // Only the clock time of the target start is loaded into the editor; a missing target
        // start gives null.
        ScheduleBlockTargetStart = ParseClockTime(block.Source.TargetStart?.Time);
        // A stored frame count is turned back into duration text at the active frame rate; no
        // duration gives an empty field.
        ScheduleBlockTargetDuration = block.Source.TargetDurationFrames is { } frames
            ? PlayoutScheduleTimecode.FormatDuration(frames, ActiveFramesPerSecond())
            : string.Empty;
        ScheduleBlockFillerPolicy = block.Source.FillerPolicyOverride ?? string.Empty;
        // The stored trigger "ExternalMark" becomes the waits-for-mark checkbox; SaveScheduleBlock
        // writes it back as "ExternalMark" or "Scheduled".
        ScheduleBlockWaitsForMark = block.Source.StartTrigger == "ExternalMark";
        ScheduleBlockTriggerName = block.Source.TriggerName ?? string.Empty;
        SelectedBlockHardEndPolicy = Find(BlockHardEndPolicies, block.Source.HardEndPolicy);
        IsScheduleBlockDeleteConfirmationOpen = false;
        ClearSetupError();
        IsScheduleBlockEditorOpen = true;
    }

    [RelayCommand]
    private async Task SaveScheduleBlock()
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule)
            return;
        var selected = SelectedScheduleBlock;
        // If the block being edited is no longer in the current draft, it is reported as a
        // revision conflict instead of being saved again.
        if (selected is not null && !CurrentScheduleDraft.Blocks.Any(
                block => block.Id == selected.Source.Id))
        {
            SetHostError(new PlayoutHostCommandException("schedule.revision.conflict", null));
            return;
        }
        if (string.IsNullOrWhiteSpace(ScheduleBlockName))
        {
            SetSetupError(Localization.Get("playoutScheduleBlockNameRequired", "Enter a block name."));
            return;
        }
        // The checks run in order and stop at the first failure, so only one setup error is shown
        // at a time.
        if (!TryOptionalLocal(ScheduleBlockTargetStart, out var targetStart))
        {
            SetSetupError(Localization.Get("playoutScheduleTimeInvalid", "Use time in HH:mm:ss format."));
            return;
        }
        if (ScheduleBlockWaitsForMark && !SupportsExternalTriggers)
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTriggerUnsupported",
                "This installation cannot receive marks, so a block cannot wait for one."));
            return;
        }
        // Waiting for a mark and having a fixed target start are mutually exclusive, so both set
        // is rejected.
        if (ScheduleBlockWaitsForMark && targetStart is not null)
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTriggerAndHardTime",
                "A block either starts at a fixed time or waits for a mark — not both."));
            return;
        }

        // A blank duration field means the block has no target duration (null), not zero frames.
        long? targetDuration = null;
        if (!string.IsNullOrWhiteSpace(ScheduleBlockTargetDuration))
        {
            if (!PlayoutScheduleTimecode.TryParseDuration(
                    ScheduleBlockTargetDuration, ActiveFramesPerSecond(),
                    out var parsedDuration))
            {
                SetSetupError(Localization.Get("playoutScheduleDurationInvalid", "Use duration HH:mm:ss:ff."));
                return;
            }
            targetDuration = parsedDuration;
        }
        // On failure this method returns without setting an error of its own.
        if (!TryReadCategory(ScheduleBlockCategory, out var category))
            return;

        // A new block gets an id of "block-" followed by the GUID's 32 hex digits with no hyphens.
        var blockId = SelectedScheduleBlock?.Source.Id ?? $"block-{Guid.NewGuid():N}";
        // When adding, a default record is built and then overwritten by the with block. When
        // editing, the existing record is copied so fields the editor does not show are kept.
        var updated = (SelectedScheduleBlock?.Source ??
                       new PlayoutScheduleBlockDto(blockId, ScheduleBlockName, "0/1", null, null, null, "None", null,
                           0, [], "Scheduled", null)) with
        {
            Name = ScheduleBlockName.Trim(),
            Category = category,
            TargetStart = targetStart,
            TargetDurationFrames = targetDuration,
            HardEndPolicy = SelectedBlockHardEndPolicy?.Id ?? "None",
            FillerPolicyOverride = Optional(ScheduleBlockFillerPolicy),
            StartTrigger = ScheduleBlockWaitsForMark ? "ExternalMark" : "Scheduled",
            TriggerName = ScheduleBlockWaitsForMark ? Optional(ScheduleBlockTriggerName) : null
        };
        // SelectedScheduleBlock picks between adding and updating, the same signal
        // BeginAddScheduleBlock and EditScheduleBlock set.
        var draft = SelectedScheduleBlock is null
            ? PlayoutScheduleDraftEditing.AddBlock(CurrentScheduleDraft, updated)
            : PlayoutScheduleDraftEditing.UpdateBlock(CurrentScheduleDraft, updated);
        await SaveDraftMutationAsync(draft);
        // The editor stays open when the save reported an error, so the operator's input is not
        // lost.
        if (!HasSetupError)
            IsScheduleBlockEditorOpen = false;
    }

    [RelayCommand]
    private void BeginDeleteScheduleBlock()
    {
        // Only opens the confirmation; ConfirmDeleteScheduleBlock does the delete.
        if (SelectedScheduleBlock is not null)
            IsScheduleBlockDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleBlock()
    {
        if (CurrentScheduleDraft is null || SelectedScheduleBlock is null)
            return;
        var draft = PlayoutScheduleDraftEditing.DeleteBlock(
            CurrentScheduleDraft, SelectedScheduleBlock.Source.Id);
        await SaveDraftMutationAsync(draft);
        // Both the confirmation and the editor close only when the save reported no error.
        if (!HasSetupError)
        {
            IsScheduleBlockDeleteConfirmationOpen = false;
            IsScheduleBlockEditorOpen = false;
        }
    }

    [RelayCommand]
    private Task MoveScheduleBlockEarlier(PlayoutScheduleBlockItemViewModel? block) =>
        MoveScheduleBlockAsync(block, earlier: true);

    [RelayCommand]
    private Task MoveScheduleBlockLater(PlayoutScheduleBlockItemViewModel? block) =>
        MoveScheduleBlockAsync(block, earlier: false);

    /// <summary>
    /// earlier set to true moves the block one place towards the start of the draft, and false
    /// moves it one place towards the end.
    /// </summary>
    private async Task MoveScheduleBlockAsync(PlayoutScheduleBlockItemViewModel? block, bool earlier)
    {
        if (CurrentScheduleDraft is null || block is null || !CanEditSchedule)
            return;
        var draft = PlayoutScheduleDraftEditing.MoveBlock(
            CurrentScheduleDraft, block.Source.Id, earlier);
        // Already there — an edge arrow is a no-op rather than a new version.
        if (!ReferenceEquals(draft, CurrentScheduleDraft))
            await SaveDraftMutationAsync(draft);
    }

    [RelayCommand]
    private void BeginAddScheduleEvent(PlayoutScheduleBlockItemViewModel? block)
    {
        if (!CanEditSchedule || block is null)
            return;
        SelectedScheduleEvent = null;
        // The new event's parent block is recorded here because the event editor has no block
        // picker of its own.
        ScheduleEventParentBlockId = block.Source.Id;
        // Clears any insert position left from an earlier add, so it does not carry into this one.
        _scheduleEventInsertAfterId = null;
        ResetEventEditor();
        IsScheduleEventDeleteConfirmationOpen = false;
        ClearSetupError();
        IsScheduleEventEditorOpen = true;
    }

    [RelayCommand]
    private void EditScheduleEvent(PlayoutScheduleEventItemViewModel? item)
    {
        if (!CanEditSchedule || item is null)
            return;
        SelectedScheduleEvent = item;
        ScheduleEventParentBlockId = item.Source.BlockId;
        ScheduleEventTitle = item.Source.Title;
        SelectedEventKind = Find(EventKinds, item.Source.Kind);
        ScheduleEventSourceId = item.Source.SourceReferenceId;
        SelectedEventTrigger = Find(EventTriggers, item.Source.TriggerType);
        ScheduleEventDuration = PlayoutScheduleTimecode.FormatDuration(
            item.Source.PlannedDurationFrames, ActiveFramesPerSecond());
        ScheduleEventStart = ParseClockTime(item.Source.PlannedStart?.Time);
        ScheduleEventManualDeadline = ParseClockTime(item.Source.ManualDeadline?.Time);
        // The ambiguous-occurrence choice comes from the planned start, then from the manual
        // deadline, then defaults to "Earlier".
        SelectedEventOccurrence = Find(EventOccurrences,
            item.Source.PlannedStart?.AmbiguousOccurrence ??
            item.Source.ManualDeadline?.AmbiguousOccurrence ?? "Earlier");
        SelectedEventOverrunPolicy = Find(EventOverrunPolicies, item.Source.OverrunPolicy);
        SelectedEventMissingPolicy = Find(EventMissingPolicies, item.Source.MissingPolicy);
        // These policies may be null in the stored event, so each is mapped to a fixed default
        // before the lookup.
        SelectedEventManualWaitPolicy = Find(
            EventManualWaitPolicies, item.Source.ManualWaitPolicy ?? "HoldCurrent");
        SelectedEventHardUnderrunPolicy = Find(
            EventHardUnderrunPolicies, item.Source.HardTimeUnderrunPolicy ?? "Fill");
        SelectedEventHardOverrunPolicy = Find(
            EventHardOverrunPolicies, item.Source.HardTimeOverrunPolicy ?? "TrimCurrent");
        SelectedEventJoinPolicy = Find(EventJoinPolicies, item.Source.JoinPolicy ?? "SeekToScheduleOffset");
        ScheduleEventRepeatCount = item.Source.RepeatCount;
        LoadEventTrim(item.Source.Trim);
        // Tags are joined with ", " for the editor field.
        ScheduleEventTags = string.Join(", ", item.Source.Tags);
        ScheduleEventNotes = item.Source.Notes ?? string.Empty;
        IsScheduleEventDeleteConfirmationOpen = false;
        ClearSetupError();
        IsScheduleEventEditorOpen = true;
    }

    [RelayCommand]
    private void BeginDeleteScheduleEvent()
    {
        if (SelectedScheduleEvent is not null)
            IsScheduleEventDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleEvent()
    {
        if (CurrentScheduleDraft is null || SelectedScheduleEvent is null)
            return;
        // An event is addressed by its block id together with its own id.
        var draft = PlayoutScheduleDraftEditing.DeleteEvent(
            CurrentScheduleDraft, SelectedScheduleEvent.Source.BlockId,
            SelectedScheduleEvent.Source.Id);
        await SaveDraftMutationAsync(draft);
        // As with blocks, the dialogs stay open when the save reported an error.
        if (!HasSetupError)
        {
            IsScheduleEventDeleteConfirmationOpen = false;
            IsScheduleEventEditorOpen = false;
        }
    }

    [RelayCommand]
    private Task MoveScheduleEventEarlier(PlayoutScheduleEventItemViewModel? item) =>
        MoveScheduleEventAsync(item, earlier: true);

    [RelayCommand]
    private Task MoveScheduleEventLater(PlayoutScheduleEventItemViewModel? item) =>
        MoveScheduleEventAsync(item, earlier: false);

    /// <summary>
    /// The keyboard counterpart of the per-row handle: act on whichever row is selected.
    /// A block row has no local ordering, so only events move here.
    /// </summary>
    private PlayoutScheduleEventRowViewModel? SelectedEventRow => SelectedScheduleRow as PlayoutScheduleEventRowViewModel;

    [RelayCommand]
    private Task MoveSelectedScheduleEventEarlier() =>
        MoveScheduleEventAsync(SelectedEventRow?.Event, earlier: true);

    [RelayCommand]
    private Task MoveSelectedScheduleEventLater() =>
        MoveScheduleEventAsync(SelectedEventRow?.Event, earlier: false);

    /// <summary>Enter on a selected row opens that row's editor.</summary>
    [RelayCommand]
    private void OpenSelectedScheduleRow()
    {
        // Rows of any other type are ignored.
        switch (SelectedScheduleRow)
        {
            case PlayoutScheduleEventRowViewModel e: EditScheduleEvent(e.Event); break;
            case PlayoutScheduleBlockRowViewModel b: EditScheduleBlock(b.Block); break;
        }
    }

    /// <summary>Insert — after the selected row. On a block, appends after its events, like the handle.</summary>
    [RelayCommand]
    private void AddScheduleEventAfterSelection()
    {
        // On an event row the quick add is placed after that event; on a block row it is placed on
        // the block itself.
        switch (SelectedScheduleRow)
        {
            case PlayoutScheduleEventRowViewModel e: BeginQuickAddAfter(e); break;
            case PlayoutScheduleBlockRowViewModel b: BeginQuickAddScheduleEvent(b.Block); break;
        }
    }

    /// <summary>
    /// The command uses the current UTC time; the internal overload takes the time as a parameter.
    /// </summary>
    [RelayCommand]
    private void ShowScheduleSaveState() => ShowScheduleSaveState(DateTimeOffset.UtcNow);

    internal void ShowScheduleSaveState(DateTimeOffset now)
    {
        // There are three cases. With no draft, the message explains that a published day is not
        // edited in place. With a draft saved in this session, it shows the draft's version and
        // the local save time. With a draft not yet saved, it shows only the version.
        ScheduleSaveStateText = CurrentScheduleDraft is { } draft
            ? _lastDraftSavedAt is { } savedAt
                ? string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutScheduleSavedState", "Saved as v{0} at {1}"),
                    draft.VersionNumber,
                    savedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture))
                : string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutScheduleSavedNone", "Draft v{0} — nothing changed in this session yet"),
                    draft.VersionNumber)
            : Localization.Get("playoutScheduleNoDraftToSave", "No draft: a published day is not edited in place.");
        // The shown time is what TickScheduleSaveState measures against to hide the message.
        _scheduleSaveStateShownAt = now;
        IsScheduleSaveStateVisible = true;
    }

    /// <summary>
    /// Must be called repeatedly by the caller. The message hides once at least SaveStateDisplay
    /// has passed since it was shown, with an exact match counting as passed, and the stored time
    /// is reset.
    /// </summary>
    internal void TickScheduleSaveState(DateTimeOffset now)
    {
        if (IsScheduleSaveStateVisible && _scheduleSaveStateShownAt is { } shownAt &&
            now - shownAt >= SaveStateDisplay)
        {
            IsScheduleSaveStateVisible = false;
            _scheduleSaveStateShownAt = null;
        }
    }

    private async Task MoveScheduleEventAsync(PlayoutScheduleEventItemViewModel? item, bool earlier)
    {
        if (CurrentScheduleDraft is null || item is null || !CanEditSchedule)
            return;
        // The event moves only within its own block, which is given by BlockId.
        var draft = PlayoutScheduleDraftEditing.MoveEvent(
            CurrentScheduleDraft, item.Source.BlockId, item.Source.Id, earlier);
        // Already there — an edge arrow is a no-op rather than a new version.
        if (!ReferenceEquals(draft, CurrentScheduleDraft))
            await SaveDraftMutationAsync(draft);
    }

    internal async Task RefreshActiveScheduleAsync(CancellationToken cancellationToken)
    {
        var client = _client;
        if (client is not { IsConnected: true } || ActiveChannel is null ||
            !TryScheduleDate(out _))
            return;
        try
        {
            // Channel and date are captured before the await so the reply can be matched to the
            // request afterwards.
            var requestedChannel = ActiveChannel.Id;
            var requestedDate = ScheduleDateText;
            var schedule = await _client!.GetScheduleAsync(new(requestedChannel, requestedDate), cancellationToken);
            // If the operator changed the channel or the day while the request was in flight, the
            // stale reply is discarded.
            if (ActiveChannel?.Id != requestedChannel || ScheduleDateText != requestedDate)
                return;
            ApplyScheduleSnapshot(schedule);
        }
        catch (PlayoutHostCommandException error)
        {
            SetHostError(error);
        }
    }

    internal void SynchronizeActiveChannel(PlayoutWorkspaceSnapshot snapshot)
    {
        if (ActiveChannel is null)
            return;
        // The id is captured before switching to the UI thread so the lookup uses the channel that
        // was active when the call was made.
        var activeId = ActiveChannel.Id;
        SetOnUi(() =>
        {
            // Looks up the channel with the same id in the current ChannelGroups. If it is gone,
            // the view returns to the channel list; otherwise ActiveChannel is replaced by the
            // fresh instance.
            var channel = ChannelGroups
                .SelectMany(group => group.Channels)
                .FirstOrDefault(channel => channel.Id == activeId);
            if (channel is null)
                BackToChannels();
            else
                ActiveChannel = channel;
        });
    }

    internal void CloseScheduleDialogs()
    {
        // Closes every schedule dialog and clears both selections, so no editor can later save
        // against a block or event from an earlier view.
        IsScheduleBulkDeleteConfirmationOpen = false;
        IsScheduleBlockEditorOpen = false;
        IsScheduleBlockDeleteConfirmationOpen = false;
        IsScheduleEventEditorOpen = false;
        IsScheduleEventDeleteConfirmationOpen = false;
        IsScheduleQuickAddOpen = false;
        IsScheduleCopyDayOpen = false;
        IsScheduleTemplateOpen = false;
        IsSchedulePublishConfirmationOpen = false;
        SelectedScheduleBlock = null;
        SelectedScheduleEvent = null;
    }

    [RelayCommand]
    private Task UndoScheduleEdit() => ApplyHistoryAsync(redo: false);

    [RelayCommand]
    private Task RedoScheduleEdit() => ApplyHistoryAsync(redo: true);

    /// <summary>
    /// Prepare returns null when there is no step to take or when the history no longer fits the
    /// current draft. An accepted step is saved with record set to false, so the undo is not
    /// recorded as a new edit, and with the revision raised by one in checked arithmetic, which
    /// throws on overflow. The step is committed only in the accepted callback.
    /// </summary>
    private async Task ApplyHistoryAsync(bool redo)
    {
        if (CurrentScheduleDraft is null || !CanEditSchedule)
            return;
        var pending = _scheduleHistory.Prepare(CurrentScheduleDraft, redo);
        if (pending is null)
        {
            // A null result while a step still exists means the draft changed after that step was
            // recorded, so an error is shown; an empty history returns silently.
            if (redo ? _scheduleHistory.CanRedo : _scheduleHistory.CanUndo)
            {
                SetSetupError(Localization.Get(
                    "playoutHistoryChanged",
                    "The schedule has changed since this edit. Undo/redo cannot replace newer changes."));
            }
            return;
        }
        // The host echoes its own acceptance; commit the undo-stack movement only once that
        // echo lands. Right here the host still publishes the artifact this state was prepared
        // against, so committing now would leave the cursor one version ahead of what is
        // shown until that artifact changes — an Undo that silently no-ops.
        await SaveDraftMutationAsync(
            CurrentScheduleDraft with { Blocks = pending.Blocks, SecondaryEvents = pending.Content.SecondaryEvents,
                                        Revision = checked(CurrentScheduleDraft.Revision + 1) },
            record: false,
            accepted: saved => _scheduleHistory.Commit(pending, saved));
    }

    /// <summary>
    /// Records the change made by the bulk operation that just succeeded — one undoable
    /// step covering however many events it touched. Anything accepted without the
    /// operator's hand on it (another editor's save, a republish) invalidates history.
    /// </summary>
    internal void RecordBulkScheduleChangeForTest(PlayoutRundownVersionDto? before) =>
        RecordBulkScheduleChange(before);

    private void RecordBulkScheduleChange(PlayoutRundownVersionDto? before)
    {
        // History is cleared unless the previous version was a draft and a current draft exists.
        // Otherwise the previous version is stored with the current draft's id, so both ends of
        // the step refer to the same draft.
        if (before is not { State: "Draft" } ||
            CurrentScheduleDraft is not { } after)
            _scheduleHistory.Clear();
        else
            _scheduleHistory.Record(before with { Id = after.Id }, after);
        // Availability is refreshed after either branch, so the undo and redo buttons follow the
        // new history.
        UpdateHistoryAvailability();
    }

    private void UpdateHistoryAvailability()
    {
        // Undo and redo are offered only while the schedule is editable, even if history exists.
        CanUndoScheduleEdit = _scheduleHistory.CanUndo && CanEditSchedule;
        CanRedoScheduleEdit = _scheduleHistory.CanRedo && CanEditSchedule;
    }

    private async Task SaveDraftMutationAsync(PlayoutRundownVersionDto updated, bool record = true,
                                              string? unlockToken = null, Action<PlayoutRundownVersionDto>? accepted = null,
                                              Action? confirmed = null)
    {
        var client = _client;
        // Without a connection, channel or draft, nothing is saved and no pending state is set.
        if (client is not { IsConnected: true } || ActiveChannel is null || CurrentScheduleDraft is null)
            return;
        var before = CurrentScheduleDraft;
        // The channel, day and draft id are taken before any await; the guard passed below
        // compares against this tuple.
        var saveContext = (ActiveChannel.Id, ScheduleDateText, before.Id);
        var expectedRevision = CurrentScheduleDraft.Revision;
        // Published as one fact: the pane must never see the next save's what-if section
        // (or its acceptance) together with the previous save's edit and gate.
        _pendingProtectedEdit = updated;
        _pendingProtectedEditAccepted = accepted;
        _pendingProtectedEditRecord = record;
        // The pending context also includes the expected revision, so the pending edit is tied to
        // the exact version it was built against.
        _pendingProtectedContext = (ActiveChannel.Id, ScheduleDateText, before.Id, expectedRevision);
        // Whatever id and revision the updated draft carried, it is sent with the current draft's
        // id and the expected revision plus one. For example, from revision 7 it sends revision 8
        // with 7 as the expected revision. ClearPendingProtectedEdit is passed as the last
        // callback.
        await RunScheduleCommandAsync(() => SaveScheduleDraftAsync(
            (saveContext.Item1, saveContext.Item2), expectedRevision,
            updated with { Id = before.Id, Revision = expectedRevision + 1 }, unlockToken, record, before, confirmed, accepted,
            // A slow save must never edit a day the operator has moved to while the host was still working.
            () => ActiveChannel?.Id == saveContext.Item1 && ScheduleDateText == saveContext.Item2 && CurrentScheduleDraft?.Id == saveContext.Item3,
            ClearPendingProtectedEdit));
    }

    /// <summary>
    /// Takes the text after the last colon in the message as a comma-separated id list, or the
    /// whole message if there is no colon. For "Protected: ev-1, ev-2." it yields "ev-1" and
    /// "ev-2." and strips the trailing period from the second. If ev-1 is a row titled News, the
    /// result is "News, ev-2".
    /// </summary>
    private string DescribeProtectedEvents(string message)
    {
        var separator = message.LastIndexOf(':');
        var ids = separator < 0 ? message : message[(separator + 1)..];
        var titles = new List<string>();
        foreach (var trimmed in ids.Split(',', StringSplitOptions.RemoveEmptyEntries |
                                               StringSplitOptions.TrimEntries))
        {
            // Only trailing periods are removed, so a sentence-ending period is not taken as part
            // of the last id.
            var id = trimmed.TrimEnd('.');
            // Name the event the operator recognises; the bare id is the fallback for one
            // that no longer exists in the row list (a reload raced the conflict).
            var title = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
                .FirstOrDefault(item => item.Id == id)?.Title;
            // A title is used when a matching event row exists, and the bare id otherwise.
            titles.Add(title ?? id);
        }
        return string.Join(", ", titles);
    }
}
