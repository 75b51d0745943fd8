/*
 * Command handlers for the playout workspace's schedule editor. They cover moving pattern blocks
 * and events, adding, editing and deleting events, pasting one day onto others, undo and redo, a
 * deferred "protected edit" confirmation, week import, quick add, and runset rules that are
 * written to Playout state. Most handlers read and update shared selection state
 * (SelectedScheduleBlock, SelectedScheduleEvent) and the _scheduleEventsChanged and
 * _pendingScheduleEventVisibility flags, and report through SetScheduleStatus or
 * SetScheduleSpotStatus. Edits that change the grid open with BeginTimelineEdit and stop if it
 * returns false; where a try block follows, EndTimelineEdit runs in finally. Rule handlers require
 * IsPlayoutConnected, and then pick either the channel state or a locked scope state depending on
 * _activeScheduleKind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Contracts;
using LantaNix.UI.Models.Result;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [RelayCommand]
    private async Task MoveScheduleBlockEarlier(PlayoutScheduleBlockItemViewModel? block)
    {
        // A direction of -1 moves the block one position toward the start. A null block is passed
        // on unchanged, so MoveScheduleItemAsync decides what happens with no selection.
        await MoveScheduleItemAsync(block, -1);
    }

    [RelayCommand]
    private async Task MoveScheduleBlockLater(PlayoutScheduleBlockItemViewModel? block)
    {
        // A direction of +1 moves the block one position toward the end, through the same shared
        // move routine as the event moves below.
        await MoveScheduleItemAsync(block, 1);
    }

    [RelayCommand]
    private void BeginAddScheduleEvent(PlayoutScheduleBlockItemViewModel? block)
    {
        // Any running inline preview is stopped before the timeline gate is checked, so the
        // preview ends even when the gate refuses the edit.
        StopInlineEventEditPreview();
        if (!BeginTimelineEdit())
        {
            // When BeginTimelineEdit returns false the command returns without a status message or
            // any change to the draft.
            return;
        }

        BeginScheduleCreation(block);
        // This SaveSchedule overload reports the block's target through the out parameter, and
        // that target is used only to build the status text below.
        SaveSchedule(SelectedScheduleBlock, out var target);
        NotifyScheduleTargetMode();
        // A blank or whitespace target is shown to the user as "default".
        var displayName = string.IsNullOrWhiteSpace(target) ? "default" : target;
        SetScheduleStatus($"Adding an event to {displayName}. Open show selector to choose the content.");
    }

    [RelayCommand]
    private void EditScheduleEvent(PlayoutScheduleEventItemViewModel? item)
    {
        if (item is null)
        {
            SetScheduleStatus("Choose a schedule event to edit.");
            return;
        }

        // Only one inline edit session can exist at a time. A second request for the row that is
        // already being edited gets the "changed elsewhere" warning, and a request for any other
        // row gets the "finish or cancel" warning. In both cases the draft fields are left
        // untouched.
        if (InlineEventEditSession is not null)
        {
            if (ReferenceEquals(InlineEventEditSession.OriginalItem, item))
            {
                SetInlineScheduleStatus("The selected scheduled event changed elsewhere. Use Cancel to keep the current version, or Redo to retry this edit.", isWarning: true);
                return;
            }

            SetInlineScheduleStatus("Finish or cancel the current inline edit before editing another row.", isWarning: true);
            return;
        }

        StopInlineEventEditPreview();
        // The creation draft is started on the event's own block before the fields are seeded, so
        // the later save goes to that block.
        BeginScheduleCreation(item.Block);

        SelectedScheduleEvent = item;
        NewScheduleEventShowContentId = item.ContentId;
        NewScheduleEventCategory = item.Category;
        NewScheduleEventRunMode = item.RunModeKey;
        NewScheduleEventWeekday = item.Weekday;
        NewScheduleEventDayOfMonth = item.DayOfMonth;
        NewScheduleEventMonth = item.Month;
        // The time presentation key is tried first. When it does not parse, ScheduledTime is
        // sliced as "HH:mm": for "14:30", [..2] gives "14" and [3..5] gives "30". A blank time
        // falls back to 06:00.
        if (TryParseScheduleTimeInput(item.TimePresentationKey, out var hour, out var minute, out _))
        {
            NewScheduleEventHour = hour;
            NewScheduleEventMinute = minute;
        }
        else
        {
            NewScheduleEventHour = string.IsNullOrWhiteSpace(item.ScheduledTime) ? "06" : item.ScheduledTime[..2];
            NewScheduleEventMinute = string.IsNullOrWhiteSpace(item.ScheduledTime) ? "00" : item.ScheduledTime[3..5];
        }
        NewScheduleEventTimePresentation = item.TimePresentationKey;
        // A delay of zero or less shows as an empty field rather than "0".
        NewScheduleEventAfterDelayMinutes = item.AfterDelayMinutes > 0 ? item.AfterDelayMinutes.ToString() : string.Empty;
        // DateTimeOffset.MinValue marks an unset run window edge, and the editor shows the current
        // time for it. Set values are converted to local time for display.
        NewScheduleEventRunFrom = item.RunFrom == DateTimeOffset.MinValue
            ? DateTimeOffset.Now
            : item.RunFrom.ToLocalTime();
        NewScheduleEventRunUntil = item.RunUntil == DateTimeOffset.MinValue
            ? DateTimeOffset.Now
            : item.RunUntil.ToLocalTime();
        NewScheduleEventPriority = item.PriorityScore;
        NewScheduleEventWeight = item.Weight;
        NewScheduleEventVolumeMultiplier = item.VolumeMultiplier;
        NewScheduleEventIsThemeSong = item.IsThemeSong;
        NewScheduleEventNote = item.Note;
        NewScheduleEventTagsText = item.TagsText;
        // The allow-duplicate checkbox is not copied straight from the item. IsQuickSingleDayEvent
        // derives it from the stored flag together with the month, day of month and presentation
        // key.
        NewScheduleEventAllowDuplicate = IsQuickSingleDayEvent(item.AllowDuplicateEpisodes, item.Month, item.DayOfMonth, item.TimePresentationKey);
        // The original time and delay are recorded before the editor is requested, so that later
        // code can compare the edited timing with the values the row started with.
        BeginOriginalEventTiming(item.ScheduledTime, item.AfterDelayMinutes);
        // The editor request carries the item itself, unlike the add paths, which raise it with
        // null.
        ScheduleEventEditorRequested?.Invoke(this, item);
        SetScheduleStatus("Editing selected scheduled event. Change please or make any wanted edits to pull open the full event editor.");
    }

    [RelayCommand]
    private async Task SaveScheduleEvent()
    {
        // A selected event means this is an edit of an existing row. It is saved synchronously,
        // and no new event is added.
        if (SelectedScheduleEvent is not null)
        {
            SaveScheduledEventEdit();
            return;
        }

        if (SelectedScheduleBlock is null)
        {
            // The message depends on whether any pattern exists, so that users with no blocks are
            // told to create a pattern first.
            SetScheduleStatus(HasScheduleBlocks
                ? "Choose a pattern before adding an event."
                : "Add a pattern first, then add events to it.");
            return;
        }

        // GetRequiredScheduledShowContentId returns null when no show is chosen, and the save
        // stops before anything is built.
        var showContentId = GetRequiredScheduledShowContentId(NewScheduleEventShowContentId);
        if (showContentId is null)
        {
            SetScheduleStatus("Choose a show before adding a schedule event.");
            return;
        }

        // When the hour and minute inputs do not resolve to a valid time, hasValidScheduledTime is
        // false and the event is saved with a null ScheduledTime rather than a default hour.
        var (hour, minute, hasValidScheduledTime) = ResolveScheduleEventTimeForSave(NewScheduleEventHour, NewScheduleEventMinute);
        var afterDelayMinutes = ParseOptionalScheduleMinute(NewScheduleEventAfterDelayMinutes);
        // Pattern schedule calendar areas route through the Schedule Spot Tool
        // workflow (batch padding, manual re-order preservation). Channel Rules
        // is the only Simple Planning area that still does its own direct save.
        if (_scheduleReturnTarget != ScheduleReturnTarget.ChannelRules)
        {
            // Embedded EditorRegion when available (PlayoutWorkspace popout
            // shows the shared ScheduledShowEditorView inline); falls back to
            // the legacy picker popup when no host adapter is wired.
            if (_scheduleEventEditorRegion is not null)
            {
                // The embedded editor is only seeded with values. The show, time, delay, window
                // and the selected day's start and next-start bounds are passed in, while
                // priority, weight, volume, theme-song and all loudness values are left null for
                // the editor to fill. The note is trimmed, and a blank note becomes null.
                await _scheduleEventEditorRegion.AddScheduledEventAsync(
                    seedShowContentId: showContentId,
                    seedScheduledTime: hasValidScheduledTime ? ScheduledTime.At(hour, minute) : null,
                    seedNotBeforeUtc: SelectedScheduleDayOriginalStartUtc,
                    seedNotAfterUtc: SelectedScheduleDayNextStartUtc,
                    presentationType: ResolveScheduleEventPresentationType(NewScheduleEventTimePresentation),
                    afterDelayMinutes: afterDelayMinutes,
                    runFromUtc: ResolveScheduleEventRunFromUtc(null),
                    runUntilUtc: ResolveScheduleEventRunUntilUtc(null),
                    allowDuplicateEpisodes: ResolveScheduleEventAllowDuplicateValue(null),
                    priorityScore: null,
                    weight: null,
                    volumeMultiplier: null,
                    isThemeSong: null,
                    audioLoudnessLufs: null,
                    audioLoudnessMeasured: null,
                    audioPeakDbtp: null,
                    audioLoudnessRange: null,
                    audioLoudnessTargetLufs: null,
                    audioLoudnessToleranceLu: null,
                    tags: ParseScheduleTagsInput(NewScheduleEventTagsText),
                    note: string.IsNullOrWhiteSpace(NewScheduleEventNote) ? null : NewScheduleEventNote.Trim()
                );
                return;
            }

            // Without an embedded region the full editor is requested with no item, and this path
            // adds nothing itself.
            ScheduleEventEditorRequested?.Invoke(this, null);
            return;
        }

        // The Channel Rules path builds a new event list, namely a clone of the block's events
        // with the new event appended, instead of adding to the live collection.
        var nextEvents = CloneScheduleEventsForBlock(SelectedScheduleBlock);
        nextEvents.Add(new ScheduledEventModel
        {
            ShowContentId = showContentId,
            ScheduledTime = hasValidScheduledTime ? ScheduledTime.At(hour, minute) : (ScheduledTime?)null,
            Category = ResolveScheduleEventCategory(NewScheduleEventCategory),
            RunMode = ResolveScheduleEventRunModeKey(NewScheduleEventRunMode),
            Weekday = ResolveScheduleEventWeekday(NewScheduleEventWeekday),
            DayOfMonth = ResolveScheduleEventDayOfMonth(NewScheduleEventDayOfMonth),
            Month = ResolveScheduleEventMonth(NewScheduleEventMonth),
            AfterDelayMinutes = afterDelayMinutes,
            TimePresentation = NewScheduleEventTimePresentation,
            RunFromUtc = ResolveScheduleEventRunFromUtc(null),
            RunUntilUtc = ResolveScheduleEventRunUntilUtc(null),
            NotBeforeUtc = GetSelectedScheduleSlotStartUtc(),
            NotAfterUtc = GetSelectedScheduleSlotNextStartUtc(),
            AllowDuplicateEpisodes = ResolveScheduleEventAllowDuplicateValue(null),
            Tags = ParseScheduleTagsInput(NewScheduleEventTagsText),
            Note = string.IsNullOrWhiteSpace(NewScheduleEventNote) ? null : NewScheduleEventNote.Trim(),
            PriorityScore = NewScheduleEventPriority,
            Weight = NewScheduleEventWeight,
            VolumeMultiplier = NewScheduleEventVolumeMultiplier,
            IsThemeSong = NewScheduleEventIsThemeSong
        });
        // The undo snapshot is pushed before the replacement, so a single Undo restores the list
        // as it was before the add.
        PushUndoState();
        ReplaceScheduleEventsForBlock(SelectedScheduleBlock, nextEvents);
        // Normalization runs after the replace and may reorder the rows. For that reason the new
        // event is found below by searching the block's events, not by its position in nextEvents.
        NormalizeScheduleEventsForBlock(SelectedScheduleBlock);
        _scheduleEventsChanged = true;
        _pendingScheduleEventVisibility = true;
        // The selection is the last row whose show and content ids both match. If the block
        // already had the same show, the new row is selected only if normalization leaves it after
        // the earlier one.
        SelectedScheduleEvent = SelectedScheduleBlock.Events.LastOrDefault(item =>
            item.ShowContentId.ShowId == showContentId.ShowId
            && item.ShowContentId.ContentId == showContentId.ContentId);
        ClearScheduleEventDraftAfterSave();
        // AddChannelRuleScheduleCommand may depend on the changed event list, so its CanExecute is
        // re-evaluated.
        AddChannelRuleScheduleCommand.NotifyCanExecuteChanged();
        SetScheduleStatus("Added show to schedule.");
    }

    [RelayCommand]
    private void BeginDeleteScheduleEvent()
    {
        // Deletion needs the same condition as opening the editor. This step only starts the
        // confirmation, and the actual removal happens in ConfirmDeleteScheduleEvent.
        if (!CanOpenSelectedScheduleEventEditor)
        {
            SetScheduleStatus("Choose a schedule event to delete.");
            return;
        }

        _scheduleEventDeleteConfirmation.BeginConfirmation(SelectedScheduleEvent);
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleEvent()
    {
        if (!HasScheduleEventDeleteConfirmation)
        {
            SetScheduleStatus("No event selected to delete.");
            return;
        }

        // The confirmation is cancelled before DeleteScheduleEvent is awaited, so the prompt is
        // already closed while the delete runs and whether or not it succeeds.
        _scheduleEventDeleteConfirmation.Cancel();
        await DeleteScheduleEvent();
    }

    [RelayCommand]
    private async Task MoveScheduleEventEarlier(PlayoutScheduleEventItemViewModel? item)
    {
        await MoveScheduleItemAsync(item, -1);
    }

    [RelayCommand]
    private async Task MoveScheduleEventLater(PlayoutScheduleEventItemViewModel? item)
    {
        await MoveScheduleItemAsync(item, 1);
    }

    [RelayCommand]
    private async Task MoveSelectedScheduleEventEarlier()
    {
        // The null-conditional check rejects both a missing selection and an event with no owning
        // block, because the move needs that block.
        if (!CanOpenSelectedScheduleEventEditor || SelectedScheduleEvent?.Block is null)
        {
            SetScheduleStatus("Choose a schedule event to move.");
            return;
        }

        await MoveScheduleItemAsync(SelectedScheduleEvent, -1);
    }

    [RelayCommand]
    private async Task MoveSelectedScheduleEventLater()
    {
        if (!CanOpenSelectedScheduleEventEditor || SelectedScheduleEvent?.Block is null)
        {
            SetScheduleStatus("Choose a schedule event to move.");
            return;
        }

        await MoveScheduleItemAsync(SelectedScheduleEvent, 1);
    }

    [RelayCommand]
    private void OpenSelectedScheduleRow()
    {
        // The command acts as a toggle. When the editor is showing it is hidden and nothing else
        // is checked.
        if (IsScheduleEventEditorVisible)
        {
            IsScheduleEventEditorVisible = false;
            OnPropertyChanged(nameof(CanOpenSelectedScheduleEventEditor));
            OpenSelectedScheduleRowCommand.NotifyCanExecuteChanged();
            return;
        }

        // Opening needs either an event that can be opened or at least a selected block.
        if (!CanOpenSelectedScheduleEventEditor && SelectedScheduleBlock is null)
        {
            SetScheduleStatus("Choose a day with an event to open its schedule details.");
            return;
        }

        if (SelectedScheduleEvent is not null)
        {
            IsScheduleEventEditorVisible = true;
            OnPropertyChanged(nameof(CanOpenSelectedScheduleEventEditor));
            OpenSelectedScheduleRowCommand.NotifyCanExecuteChanged();
            return;
        }

        // This point is reached with a block selected but no event. The editor is still shown, and
        // the dependent property and CanExecute are re-raised after the visibility change, as in
        // the branches above.
        IsScheduleEventEditorVisible = true;
        OnPropertyChanged(nameof(CanOpenSelectedScheduleEventEditor));
        OpenSelectedScheduleRowCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void AddScheduleEventAfterSelection()
    {
        if (!CanOpenSelectedScheduleEventEditor || SelectedScheduleEvent?.Block is null)
        {
            SetScheduleStatus("Choose a schedule event before adding after it.");
            return;
        }

        // BeginAddScheduleEvent is called directly with the selected event's block, so the new
        // event goes into the same pattern block as the selected row.
        BeginAddScheduleEvent(SelectedScheduleEvent.Block);
    }

    [RelayCommand]
    private void ShowScheduleSaveState()
    {
        // Only the _scheduleEventsChanged flag is reported, and nothing is compared with the saved
        // schedule.
        SetScheduleStatus(_scheduleEventsChanged
            ? "You have unsaved schedule changes."
            : "Everything is saved.");
    }

    [RelayCommand]
    private async Task UndoScheduleEdit()
    {
        // CanUndoScheduleEdit is checked first, so when there is nothing to undo the timeline gate
        // is never entered and needs no matching EndTimelineEdit.
        if (!CanUndoScheduleEdit || !BeginTimelineEdit())
        {
            return;
        }

        try
        {
            var history = GetActiveScheduleHistory();
            // The current state is captured and passed into history.Undo, and the state Undo
            // returns is the one applied.
            await ApplyScheduleHistoryStateAsync(history.Undo(CaptureCurrentScheduleState()), "Undid the last schedule change.");
        }
        finally
        {
            // EndTimelineEdit is paired with the successful BeginTimelineEdit, and it runs even if
            // applying the history state throws.
            EndTimelineEdit();
        }
    }

    [RelayCommand]
    private async Task RedoScheduleEdit()
    {
        if (!CanRedoScheduleEdit || !BeginTimelineEdit())
        {
            return;
        }

        try
        {
            var history = GetActiveScheduleHistory();
            // Redo takes the same path as Undo: the current state is captured and passed in, and
            // the returned state is applied.
            await ApplyScheduleHistoryStateAsync(history.Redo(CaptureCurrentScheduleState()), "Redid the last schedule change.");
        }
        finally
        {
            EndTimelineEdit();
        }
    }

    [RelayCommand]
    private async Task ConfirmProtectedEdit()
    {
        if (PendingProtectedEdit is null)
        {
            return;
        }

        // The delegate is copied to a local before CancelProtectedEdit clears
        // PendingProtectedEdit. Without the copy the action would be lost, and clearing it first
        // means it is already removed if the action throws.
        var action = PendingProtectedEdit;
        CancelProtectedEdit();
        await action();
    }

    [RelayCommand]
    private void CancelProtectedEdit()
    {
        PendingProtectedEdit = null;
        ProtectedEditStatus = string.Empty;
    }

    [RelayCommand]
    private void OpenChannelSettingsForIssue(PlayoutScheduleIssueItemViewModel? issue)
    {
        if (issue is null)
        {
            SetScheduleStatus("Choose a settings issue to view.");
            return;
        }

        IsChannelFormatExpanded = true;
        OnPropertyChanged(nameof(CanOpenChannelSettingsForIssue));
        OnPropertyChanged(nameof(HasMissingChannelFormatSettings));
        // A case-insensitive check on the title prefix picks the hint: channel-setting issues say
        // that blank values keep the defaults, and every other issue asks for the missing data and
        // a save.
        SetScheduleStatus(issue.Title.StartsWith("Channel setting needed:", StringComparison.OrdinalIgnoreCase)
            ? "Channel setting is shown below. Leave blank to keep PlayOut defaults."
            : "Add the missing information, then click Save Channel Settings.");
    }

    [RelayCommand]
    private void BeginCopyScheduleDay()
    {
        StopInlineEventEditPreview();
        if (SelectedScheduleBlock is null)
        {
            SetScheduleStatus("Choose a day to copy from.");
            return;
        }

        // The first clone only checks whether the day has any events. An empty day stops the copy
        // before the picker opens.
        var copied = CloneScheduleEventsForBlock(SelectedScheduleBlock);
        if (copied.Count == 0)
        {
            SetScheduleStatus("This day has no events to copy.");
            return;
        }

        // The two-argument overload builds the clipboard block from the list already cloned. Its
        // Events and DayName are read later when the paste is confirmed.
        CopiedScheduleBlock = CloneScheduleEventsForBlock(SelectedScheduleBlock, copied);
        IsCopyScheduleDayPickerOpen = true;
        // Target selections from an earlier copy are cleared when the picker opens.
        CopyScheduleDayTargets.Clear();
        SetScheduleStatus($"Choose where to paste {SelectedScheduleDayDisplay}.");
    }

    [RelayCommand]
    private void CancelCopyScheduleDay()
    {
        IsCopyScheduleDayPickerOpen = false;
        CopyScheduleDayTargets.Clear();
        SetScheduleStatus("Copy cancelled.");
    }

    [RelayCommand]
    private async Task ConfirmCopyScheduleDay()
    {
        if (CopiedScheduleBlock is null || CopiedScheduleBlock.Events.Count == 0)
        {
            SetScheduleStatus("Copy a day with events first.");
            return;
        }

        // Only the days marked IsSelected in the picker are pasted onto.
        var targetDays = CopyScheduleDayTargets.Where(day => day.IsSelected).ToList();
        if (targetDays.Count == 0)
        {
            SetScheduleStatus("Select at least one day to paste onto.");
            return;
        }

        StopInlineEventEditPreview();
        if (!BeginTimelineEdit())
        {
            return;
        }

        try
        {
            // One undo snapshot covers the whole paste, so a single Undo reverts every target day
            // together.
            PushUndoState();
            foreach (var target in targetDays)
            {
                // Targets are matched to blocks by slot name, ignoring case. A target with no
                // block is skipped without a message, but it still counts in the status text
                // below.
                var block = ScheduleBlocks.FirstOrDefault(item => string.Equals(item.SlotName, target.SlotName, StringComparison.OrdinalIgnoreCase));
                if (block is null)
                {
                    continue;
                }

                // CloneScheduleEventsForBlock is called once per target instead of reusing one
                // list. Each block is then normalized on its own.
                ReplaceScheduleEventsForBlock(block, CloneScheduleEventsForBlock(CopiedScheduleBlock));
                NormalizeScheduleEventsForBlock(block);
                _scheduleEventsChanged = true;
            }

            _pendingScheduleEventVisibility = true;
            // With a single target the selection moves to that day, falling back to the current
            // block if the day is not found. With several targets the selection stays where it
            // was. targetDays is never empty here because of the earlier check.
            SelectedScheduleBlock = targetDays.Count <= 1
                ? ScheduleBlocks.FirstOrDefault(item => string.Equals(item.SlotName, targetDays[0].SlotName, StringComparison.OrdinalIgnoreCase)) ?? SelectedScheduleBlock
                : SelectedScheduleBlock;
            IsCopyScheduleDayPickerOpen = false;
            CopyScheduleDayTargets.Clear();
            SetScheduleStatus(targetDays.Count == 1
                ? $"Copied {CopiedScheduleBlock.Events.Count} event(s) from {CopiedScheduleBlock.DayName} to {targetDays[0].DayName}. Click Save Schedule to write it to Playout."
                : $"Copied {CopiedScheduleBlock.Events.Count} event(s) from {CopiedScheduleBlock.DayName} to {targetDays.Count} days. Click Save Schedule to write them to Playout.");
        }
        finally
        {
            EndTimelineEdit();
        }
    }

    [RelayCommand]
    private async Task ReloadBulkScheduleTarget()
    {
        if (!HasSelectedManualBulkTarget)
        {
            return;
        }

        // The matching option's trimmed display label is looked up ignoring case. If there is no
        // option or label, the raw target value is shown instead.
        var selectedDisplay = BulkScheduleTargetOptions.FirstOrDefault(item =>
            string.Equals(item.TargetValue, SelectedBulkScheduleTarget, StringComparison.OrdinalIgnoreCase))?.DisplayLabel?.Trim() ?? SelectedBulkScheduleTarget;
        // With unsaved grid work the reload is not run now. It is stored as a protected edit with
        // a warning, and it runs only when ConfirmProtectedEdit is invoked.
        if (HasScheduleWork)
        {
            ProtectedEditStatus = $"Switching to {selectedDisplay} loads that day's saved schedule and discards your current grid changes.";
            PendingProtectedEdit = () => ReloadBulkScheduleTargetInternalAsync(selectedDisplay);
            return;
        }

        await ReloadBulkScheduleTargetInternalAsync(selectedDisplay);
    }

    [RelayCommand(CanExecute = nameof(CanShowPreviousImportPage))]
    private void PreviousImportPage()
    {
        // The index is clamped at 0, so a repeated Previous stays on the first page.
        ImportPageIndex = Math.Max(0, ImportPageIndex - 1);
    }

    [RelayCommand(CanExecute = nameof(CanShowNextImportPage))]
    private void NextImportPage()
    {
        // The index is clamped at the last page. For example, with ImportPageCount 3 and index 2
        // it stays at 2.
        ImportPageIndex = Math.Min(ImportPageCount - 1, ImportPageIndex + 1);
    }

    [RelayCommand]
    private void BeginScheduleImport()
    {
        // Earlier import state is reset before the dialog opens, so leftovers from a cancelled
        // import are not shown.
        ResetScheduleImportState();
        IsScheduleImportOpen = true;
        ScheduleImportIntroStatus = "Import week sends one EasyScheduler file to the chosen channel's schedule drop folder and starts Playout import. You can also copy the day files from file explorer or media server.";
        // When Playout is disconnected the dialog stays open with only a reconnect message. No
        // drop folder is resolved and the pages are not refreshed.
        if (!IsPlayoutConnected)
        {
            ScheduleImportIntroStatus = "Refresh Playout and reconnect before importing a week.";
            return;
        }

        // The drop folder is looked up from the UI settings by the Playout config file name, and
        // the stored path is the one shown to the user.
        _scheduleImportScheduleFolderPath = LantaNix.UI.UiAppSettingsStore.ResolveEasySchedulerSchedulesFolder(PlayoutConfigFileName);
        ScheduleImportSelectedFileStatus = $"Drop folder: {NormalizePath(_scheduleImportScheduleFolderPath)}";
        RefreshScheduleImportPages();
    }

    [RelayCommand]
    private async Task PickScheduleImportFile()
    {
        var path = await PickSingleFilePathAsync("Choose Schedule Import File", isSchedule: true);
        // A null or blank path is treated as a cancelled pick and only sets a status.
        if (string.IsNullOrWhiteSpace(path))
        {
            SetScheduleStatus("No schedule file selected.");
            return;
        }

        await ImportScheduleFileAsync(path);
    }

    [RelayCommand]
    private async Task ConfirmScheduleImport()
    {
        // Staging requires at least one selected item. Otherwise only a status is set and the
        // dialog stays as it is.
        if (SelectedScheduleImportItems.Count == 0)
        {
            SetScheduleStatus("Choose at least one scheduled item to import.");
            return;
        }

        await StageScheduleImportAsync();
    }

    [RelayCommand]
    private void CancelScheduleImport()
    {
        // Cancelling resets the import state the same way opening does, then closes the dialog.
        ResetScheduleImportState();
        IsScheduleImportOpen = false;
    }

    [RelayCommand]
    private void ClearRecoveredInlineEdits()
    {
        ClearRecoveredInlineEditRecovery(clearBackup: true);
    }

    [RelayCommand]
    private void CancelScheduleInlineEdit()
    {
        CancelInlineScheduleEdit();
    }

    [RelayCommand]
    private async Task CommitScheduleInlineEdit()
    {
        // The commit is bracketed by BeginInlineEventCommit and EndInlineEventCommit, and the end
        // call runs even if the internal commit throws.
        BeginInlineEventCommit();
        try
        {
            await CommitScheduleInlineEditInternalAsync();
        }
        finally
        {
            EndInlineEventCommit();
        }
    }

    [RelayCommand]
    private void BeginQuickAddScheduleEvent(PlayoutScheduleBlockItemViewModel? block)
    {
        StopInlineEventEditPreview();

        // Without a placeholder target the quick-add dialog is not used, and the regular add
        // command runs with the same block.
        if (!HasPlaceholderQuickAddTarget)
        {
            AddScheduleEventCommand.Execute(block);
            return;
        }

        IsQuickAddScheduleEventOpen = true;
        // The search is cleared before the matches are refreshed, so the first list shown is the
        // one for an empty query.
        QuickAddScheduleEventSearch = string.Empty;
        RefreshQuickAddScheduleEventMatches();
        QuickAddScheduleEventStatus = "Search for a show or movie, then add it.";
    }

    [RelayCommand]
    private void CancelScheduleQuickAdd()
    {
        IsQuickAddScheduleEventOpen = false;
        QuickAddScheduleEventSearch = string.Empty;
        QuickAddScheduleEventStatus = string.Empty;
        // Closing clears both the recent and the match lists, so reopening starts from a fresh
        // refresh.
        QuickAddScheduleEventRecent.Clear();
        QuickAddScheduleEventMatches.Clear();
    }

    [RelayCommand]
    private void OpenFullScheduleEventEditor()
    {
        ScheduleEventEditorRequested?.Invoke(this, null);
    }

    [RelayCommand]
    private async Task ConfirmScheduleQuickAdd()
    {
        if (!HasPlaceholderQuickAddTarget)
        {
            // As in BeginQuickAddScheduleEvent, no placeholder target means falling back to the
            // regular add command, here without a block.
            AddScheduleEventCommand.Execute(null);
            return;
        }

        var query = QuickAddScheduleEventSearch.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            QuickAddScheduleEventStatus = "Enter a show or movie name, or pick one from the list.";
            return;
        }

        QuickAddScheduleEventStatus = "Adding show to the day...";
        // The candidates are tried in order: an exact title in the matches (ignoring case), the
        // first match, an exact title in the recent list, then the first recent item. For example,
        // the query "news" with matches ["Newsroom"] picks Newsroom, because the first match wins
        // before the recent list is checked.
        var item = QuickAddScheduleEventMatches.FirstOrDefault(match => string.Equals(match.Title, query, StringComparison.OrdinalIgnoreCase))
            ?? QuickAddScheduleEventMatches.FirstOrDefault()
            ?? QuickAddScheduleEventRecent.FirstOrDefault(match => string.Equals(match.Title, query, StringComparison.OrdinalIgnoreCase))
            ?? QuickAddScheduleEventRecent.FirstOrDefault();

        if (item is null)
        {
            // When both lists are empty, a local collection search is the last fallback before
            // reporting that nothing matched.
            var firstLocalMatch = FindFirstLocalQuickAddShowMatch(query);
            if (firstLocalMatch is not null)
            {
                item = ToQuickAddScheduleShowItem(firstLocalMatch);
            }
            else
            {
                QuickAddScheduleEventStatus = "No matching show was found in the collection.";
                return;
            }
        }

        await AddQuickScheduleShowAsync(item);
    }

    [RelayCommand]
    private void BeginAddScheduleRule()
    {
        // Without a Playout connection the shared guard message is shown and no rule draft is
        // started.
        if (!IsPlayoutConnected)
        {
            SetScheduleStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            return;
        }

        BeginScheduleRuleCreation();
    }

    [RelayCommand]
    private void EditScheduleRule(PlayoutScheduleRuleItemViewModel? item)
    {
        if (!IsPlayoutConnected)
        {
            SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            return;
        }

        if (item is null)
        {
            return;
        }

        // A new editor host is created for every edit and then loaded with the item's model and
        // the editor request.
        ScheduleRuleEditorHost = UiLayoutPluginSurfaceRegistry.CreateScheduleRuleEditorHost();
        var request = CreateScheduleRuleEditorRequest();
        ScheduleRuleEditorHost.BeginEditing(item.ToModel(), request);
        IsScheduleRuleEditorOpen = true;
        SelectedScheduleRuleDocument = item;
        RenumberScheduleRuleDocuments(item);
        ClearScheduleRuleEditorErrors();
        RefreshScheduleRuleShortcuts();
        // Math.Max(1, ...) shows a sort order of zero or less as rule 1.
        SetScheduleSpotStatus($"Editing runset rule {Math.Max(1, item.SortOrder)}: {item.Question}");

        // Auto-publish is paused for the editor before one publish is started. The task is
        // discarded rather than awaited, so the command does not wait for the publish.
        _autoPublishPauseForEditor = true;
        _ = AutoPublishNowAsync();
    }

    [RelayCommand]
    private async Task SaveScheduleRule()
    {
        if (!IsPlayoutConnected)
        {
            SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            return;
        }

        // Only a dirty editor is validated and saved. A clean editor just refreshes its state, and
        // in both cases the document is then upserted.
        if (ScheduleRuleEditorHost?.IsDirty == true)
        {
            if (!ValidateScheduleRuleEditorForSave())
            {
                return;
            }

            var savedValid = ScheduleRuleEditorHost.Save();
            // Save returns a nullable result, and only an explicit false stops the upsert. Both
            // true and null continue. On failure the editor's own results text is shown when it
            // has one.
            if (savedValid is false)
            {
                RefreshScheduleRuleEditorState();
                SetScheduleSpotStatus(string.IsNullOrWhiteSpace(ScheduleRuleEditorResultsStatus)
                    ? "Fix the highlighted runset settings before saving."
                    : ScheduleRuleEditorResultsStatus);
                return;
            }
        }
        else
        {
            RefreshScheduleRuleEditorState();
        }

        // _autoPublishPauseForEditor cleanup remains the responsibility of
        // UpsertScheduleRuleAsync (it clears the flag and fires one final
        // auto-publish), so SaveScheduleRule just delegates.
        await UpsertScheduleRuleAsync(ScheduleRuleEditorDocument);
    }

    [RelayCommand]
    private void BeginDeleteScheduleRule(PlayoutScheduleRuleItemViewModel? item)
    {
        if (!IsPlayoutConnected)
        {
            SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            return;
        }

        if (item is null)
        {
            return;
        }

        // The id and label are stored so that ConfirmDeleteScheduleRule can act after the dialog,
        // even if the selection changes in the meantime.
        DeleteScheduleRuleTargetId = item.Id;
        DeleteScheduleRuleTargetLabel = $"runset rule {Math.Max(1, item.SortOrder)}: {item.Question}";
        IsDeleteScheduleRuleConfirmationOpen = true;
        SetScheduleSpotStatus($"Delete {DeleteScheduleRuleTargetLabel}?");
    }

    [RelayCommand]
    private void CancelDeleteScheduleRule()
    {
        CloseDeleteScheduleRuleConfirmation();
    }

    [RelayCommand]
    private async Task ConfirmDeleteScheduleRule()
    {
        // If the connection is lost the confirmation is closed as well as reported, so the dialog
        // does not remain stuck open.
        if (!IsPlayoutConnected)
        {
            SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            CloseDeleteScheduleRuleConfirmation();
            return;
        }

        // A blank target id leaves the dialog open with a message.
        if (string.IsNullOrWhiteSpace(DeleteScheduleRuleTargetId))
        {
            SetScheduleSpotStatus("No runset rule selected to delete.");
            return;
        }

        var id = DeleteScheduleRuleTargetId.Trim();
        var stateAccess = _ensureChannelPlayoutStateAccess();
        PlayoutChannelPlayoutState? originalState;
        try
        {
            // A scope-specific state is read only for a NewShowRequest that has a scope. Every
            // other case reads the channel state. That state is read before the delete and serves
            // as the fallback source for rebuilding the list.
            if (_activeScheduleChannelId is { } channelId)
            {
                if (_activeScheduleScopeId is { } scopeId
                    && _activeScheduleKind == ScheduleKind.NewShowRequest)
                {
                    originalState = await stateAccess.GetAsync(
                        channelId,
                        scopeId,
                        CancellationToken.None
                    );
                }
                else
                {
                    originalState = await stateAccess.GetChannelStateAsync(channelId, CancellationToken.None);
                }
                await stateAccess.DeleteChannelRuleAsync(channelId, id, CancellationToken.None);
                await RefreshActiveRuleScheduleStateAsync(stateAccess);
            }
            else
            {
                // With no active channel the command returns without a status, and the
                // confirmation stays open.
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading or deleting lands here. The rule may still exist on the
            // server, so the local list is left as it is and the failure is reported.
            SetScheduleSpotStatus($"Unable to delete {DeleteScheduleRuleTargetLabel}. {ex.Message}");
            CloseDeleteScheduleRuleConfirmation();
            return;
        }

        // After a successful delete the rule is removed from the local list by position. All other
        // rows are rebuilt with the editor kept closed.
        var currentIndex = FindScheduleRuleDocumentIndex(id);
        if (currentIndex >= 0)
        {
            RebuildScheduleRuleDocuments(PopulatedScheduleRuleDocuments.Where((_, index) => index != currentIndex).Select((item, _) => item.ToModel()), loadFirstRule: false, keepEditorClosed: true);
        }
        else if (originalState is not null)
        {
            // When the id is not found locally, the list is rebuilt from the rules read before the
            // delete. A null Rules value becomes an empty list.
            RebuildScheduleRuleDocuments(originalState.Rules ?? [], loadFirstRule: false, keepEditorClosed: true);
        }

        if (!PopulatedScheduleRuleDocuments.Any())
        {
            // When no rules are left, a new rule draft is started so the editor is not left empty.
            BeginScheduleRuleCreation();
        }

        SetScheduleSpotStatus($"Deleted {DeleteScheduleRuleTargetLabel}.");
        CloseDeleteScheduleRuleConfirmation();
    }

    [RelayCommand]
    private async Task ToggleScheduleRule(PlayoutScheduleRuleItemViewModel? item)
    {
        if (!IsPlayoutConnected)
        {
            SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
            return;
        }

        if (item is null)
        {
            return;
        }

        // The row is flipped locally before the server call, and the id and new value are captured
        // for the call and the error message.
        item.IsEnabled = !item.IsEnabled;
        SetScheduleSpotStatus($"{(item.IsEnabled ? "Enabled" : "Disabled")} schedule rule {Math.Max(1, item.SortOrder)}: {item.Question}");
        var ruleId = item.Id;
        var isEnabled = item.IsEnabled;
        var stateAccess = _ensureChannelPlayoutStateAccess();
        // The state starts out null so that the catch block can tell whether the read finished
        // before the failure.
        PlayoutChannelPlayoutState? originalState = null;
        try
        {
            // With no active channel nothing is sent to the server, and the local flip and its
            // status remain as they are.
            if (_activeScheduleChannelId is { } channelId)
            {
                if (_activeScheduleScopeId is { } scopeId
                    && _activeScheduleKind == ScheduleKind.NewShowRequest)
                {
                    originalState = await stateAccess.GetAsync(
                        channelId,
                        scopeId,
                        CancellationToken.None
                    );
                }
                else
                {
                    originalState = await stateAccess.GetChannelStateAsync(channelId, CancellationToken.None);
                }
                await stateAccess.ToggleChannelRuleAsync(channelId, ruleId, isEnabled, CancellationToken.None);
                await RefreshActiveRuleScheduleStateAsync(stateAccess);
            }
        }
        catch (Exception ex)
        {
            // On failure, the list is rebuilt from the state read before the call when one was
            // read. Otherwise the local flip is undone so the row matches its previous value. The
            // status set before the call is replaced by the failure.
            SetScheduleSpotStatus($"Unable to {(isEnabled ? "enable" : "disable")} schedule rule. {ex.Message}");
            if (originalState is not null)
            {
                RebuildScheduleRuleDocuments(originalState.Rules ?? [], loadFirstRule: false, keepEditorClosed: true);
            }
            else
            {
                item.IsEnabled = !item.IsEnabled;
            }
        }
    }

    [RelayCommand]
    private async Task MoveScheduleRuleEarlier(PlayoutScheduleRuleItemViewModel? item)
    {
        await MoveScheduleRuleAsync(item, -1);
    }

    [RelayCommand]
    private async Task MoveScheduleRuleLater(PlayoutScheduleRuleItemViewModel? item)
    {
        await MoveScheduleRuleAsync(item, 1);
    }

    [RelayCommand]
    private async Task CreateDefaultFillRule()
    {
        // Rule creation needs generated validation days, because the seed rule is built from the
        // generation settings.
        if (!HasGeneratedScheduleValidationDays)
        {
            SetScheduleSpotStatus("Generate the Schedule Spot validation days before creating a runset rule.");
            return;
        }

        try
        {
            var settings = DisplayedActiveScheduleGenerationSettings;
            if (settings is null)
            {
                SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
                return;
            }

            // This is the non-scoped path, taken when there is no channel, no scope, or the kind
            // is not NewShowRequest. The rule is added directly to the channel rule set.
            if (_activeScheduleChannelId is not { } channelId
                || _activeScheduleScopeId is not { } scopeIdForDefaultFill
                || _activeScheduleKind != ScheduleKind.NewShowRequest)
            {
                // Channel state comes from core storage. A missing state becomes an empty state
                // for the channel id, so it has no existing rules.
                var seedRuleSetModel = await LantaNixCoreStorage.PlayoutChannelStates.GetChannelStateAsync(_activeScheduleChannelId!.Value) ?? new PlayoutChannelPlayoutState { ChannelId = _activeScheduleChannelId.Value.ToString() };
                var existingModels = seedRuleSetModel.Rules ?? new List<ScheduleRule>();
                var occupiedRadioSortOrders = existingModels
                    .Select(item => item.SortOrder)
                    .Distinct()
                    .Order()
                    .ToList();
                // The new sort order starts at the insert position plus one (at least 1) and steps
                // past any order already in use. For example, with an insert order of 2 and
                // occupied orders {1, 3, 4}, it starts at 3 and ends at 5.
                var sortOrder = Math.Max(1, ResolveInsertSortOrder() + 1);
                while (occupiedRadioSortOrders.Contains(sortOrder))
                {
                    sortOrder++;
                }

                // The seed rule gets a new id as 32 hex digits with no dashes ("N" format) and is
                // enabled.
                var seedRule = CreateSeedScheduleRule(settings, sortOrder) with { Id = Guid.NewGuid().ToString("N"), Enabled = true };
                var seedChannel = await UiCoreIntegration.GetChannelAsync(simulationMode: false);
                var seedRuleResult = await LantaNix.Core.Orchestration.PlayoutCoreServices.ScheduleRuleSet.AddRuleAsync(_activeScheduleChannelId!.Value, seedRule);
                // A failed add reports the result's error message, or a default message, and
                // leaves the list untouched.
                if (seedRuleResult.IsFailure)
                {
                    SetScheduleSpotStatus(seedRuleResult.ErrorMessage ?? "Unable to create schedule spot rule.");
                    return;
                }

                // The list is rebuilt from the rules read earlier with the seed appended, not by
                // reading the server again. The new rule is then loaded by id, or the last rule if
                // the id is not found.
                RebuildScheduleRuleDocuments(existingModels.Append(seedRule), loadFirstRule: false);
                LoadScheduleRuleIntoEditor(PopulatedScheduleRuleDocuments.FirstOrDefault(item => string.Equals(item.Id, seedRule.Id, StringComparison.OrdinalIgnoreCase)) ?? PopulatedScheduleRuleDocuments.LastOrDefault());
                MarkAppErrorLogViewed();
                RefreshLocalUtilityStrips();
                SetScheduleSpotStatus($"Created a runset rule with {seedRule.ShowSelectionCount} random show slot(s). Edit the show slots, hours, dates, and repeats here.");
                return;
            }

            // This is the scoped path. A locked draft state is wrapped in a rule set whose read
            // and persist delegates go through the locked-state helpers rather than the channel
            // store.
            var draftState = CreateLockedScheduleRuleState(settings, _activeScheduleChannelId!.Value, scopeIdForDefaultFill);
            var ruleSet = PlayoutCoreServices.ScheduleRules.ForChannelState(
                    () => { var source = PrepareLockedScheduleRuleStateForRead(draftState); return source is null ? Task.FromResult<PlayoutChannelPlayoutState?>(null) : Task.FromResult(source)!; },
                    state => PersistLockedScheduleRuleStateAsync(draftState, state)
                );
            // This delegate does the same work as the non-scoped path and is handed to
            // CreateDefaultFillRuleAsync, which decides whether to call it. Instead of setting a
            // status on failure it throws, so the error reaches the outer catch.
            var defaultLegacyResult = new Func<Task<ScheduleRule>>(async () =>
            {
                var existingModels = (await ruleSet.ListRulesAsync()).Select(item => item.ToModel()).ToList();
                var occupiedRadioSortOrders = existingModels
                    .Select(item => item.SortOrder)
                    .Distinct()
                    .Order()
                    .ToList();
                var sortOrder = Math.Max(1, ResolveInsertSortOrder() + 1);
                while (occupiedRadioSortOrders.Contains(sortOrder))
                {
                    sortOrder++;
                }

                var seedRule = CreateSeedScheduleRule(settings, sortOrder) with { Id = Guid.NewGuid().ToString("N"), Enabled = true };
                var channel = await UiCoreIntegration.GetChannelAsync(simulationMode: false);
                var result = await LantaNix.Core.Orchestration.PlayoutCoreServices.ScheduleRuleSet.AddRuleAsync(_activeScheduleChannelId!.Value, seedRule);
                if (result.IsFailure)
                {
                    throw new InvalidOperationException(result.ErrorMessage ?? "Unable to create schedule spot rule.");
                }

                RebuildScheduleRuleDocuments(existingModels.Append(seedRule), loadFirstRule: false);
                LoadScheduleRuleIntoEditor(PopulatedScheduleRuleDocuments.FirstOrDefault(item => string.Equals(item.Id, seedRule.Id, StringComparison.OrdinalIgnoreCase)) ?? PopulatedScheduleRuleDocuments.LastOrDefault());
                MarkAppErrorLogViewed();
                RefreshLocalUtilityStrips();
                return seedRule;
            }).Invoke;
            // The insert position plus one is passed as the requested sort order, together with
            // the settings and the fallback delegate.
            var createdRule = await ruleSet.CreateDefaultFillRuleAsync(ResolveInsertSortOrder() + 1, settings, defaultLegacyResult);

            // The list is rebuilt from the rule set's current rules, and the created rule is
            // loaded by id, or the last rule if the id is not found.
            RebuildScheduleRuleDocuments(ruleSet.ListRulesAsync().GetAwaiter().GetResult().Select(item => item.ToModel()), loadFirstRule: false);
            LoadScheduleRuleIntoEditor(PopulatedScheduleRuleDocuments.FirstOrDefault(item => string.Equals(item.Id, createdRule.Id, StringComparison.OrdinalIgnoreCase)) ?? PopulatedScheduleRuleDocuments.LastOrDefault());
            MarkAppErrorLogViewed();
            RefreshLocalUtilityStrips();
            SetScheduleSpotStatus($"Created a radio schedule rule with {createdRule.ShowSelectionCount} random show slot(s). Edit the show slots, hours, dates, and repeats here.");
        }
        catch (Exception ex)
        {
            // Every failure in either path, including one thrown by the fallback delegate, ends
            // here with one status message.
            SetScheduleSpotStatus($"Unable to create runset rule. {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task PreviewScheduleRules()
    {
        // A preview needs both generated days and at least one rule, and both cases share the same
        // message.
        if (ScheduledEventGeneratedDays.Count == 0
            || PopulatedScheduleRuleDocuments.Count == 0)
        {
            SetScheduleSpotStatus("Add at least one runset rule before previewing.");
            return;
        }

        if (!IsPlayoutScheduleGenerationReady)
        {
            SetScheduleSpotStatus("Schedule generation needs a valid generator type, base folder, show list, and station timing settings first.");
            return;
        }

        try
        {
            var settings = DisplayedActiveScheduleGenerationSettings;
            if (settings is null)
            {
                SetScheduleSpotStatus(PlayoutAppSettingsRetryGuard.ConnectionGuardMessage);
                return;
            }

            // The non-scoped preview computes split preview days from a copy of the current days.
            // It clears LastAppliedRuleId because no single applied rule is reported.
            if (_activeScheduleChannelId is not { } activeChannelId
                || _activeScheduleScopeId is not { } activeScopeIdForPreview
                || _activeScheduleKind != ScheduleKind.NewShowRequest)
            {
                ApplyScheduledEventGeneratedDays(await ComputeSplitScheduleEventPreviewDaysAsync(_activeScheduleChannelId, ScheduledEventGeneratedDays.ToList(), settings));
                LastAppliedRuleId = string.Empty;
                _pendingScheduleEventVisibility = true;
                MarkAppErrorLogViewed();
                RefreshLocalUtilityStrips();
                SetScheduleSpotStatus($"Preview replaced only {SelectedScheduleRadioAreaDisplayName}. {SelectedScheduleRadioAreaDisplayName} rule preview complete. Review the selected schedule before changing it.");
                return;
            }

            var draftState = CreateLockedScheduleRuleState(settings, activeChannelId, activeScopeIdForPreview);
            var ruleSet = PlayoutCoreServices.ScheduleRules.ForChannelState(
                    () => { var source = PrepareLockedScheduleRuleStateForRead(draftState); return source is null ? Task.FromResult<PlayoutChannelPlayoutState?>(null) : Task.FromResult(source)!; },
                    state => PersistLockedScheduleRuleStateAsync(draftState, state)
                );
            // The current days are cloned before conversion, so the rule set works on copies
            // rather than the displayed collections.
            var existingDaysForPreview = ToCoreGeneratedDays(CloneScheduleEventDaysForUndo(ScheduledEventGeneratedDays));
            // Cached days for the selected radio area are looked up under its normalized key. When
            // the area has no cached days, null is passed.
            var existingCollectionDaysForPreview = _generatedScheduleRadioAreaDays.TryGetValue(
                NormalizeScheduleAreaDays(SelectedScheduleRadioArea),
                out var cachedDaysForPreview
            )
                ? ToCoreGeneratedDays(CloneScheduleEventDaysForUndo(cachedDaysForPreview))
                : null;
            // seedFromExistingWhenStateMissing is true, so a preview can run even when the locked
            // state has not been stored yet.
            var previewRuleSetResult = await ruleSet.ApplyRulesAsync(
                settings,
                existingDaysForPreview,
                simulationMode: false,
                existingCollectionDaysForPreview,
                seedFromExistingWhenStateMissing: true
            );
            // A failed result leaves the displayed days unchanged and only reports the error.
            if (previewRuleSetResult.IsFailure)
            {
                SetScheduleSpotStatus($"Unable to apply schedule rules. {previewRuleSetResult.ErrorMessage}");
                return;
            }

            var previewRuleSet = previewRuleSetResult.Value;
            ApplyScheduledEventGeneratedDays(previewRuleSet.CollectionDays);
            // Only the first applied rule id is kept. It is empty when no rule applied.
            LastAppliedRuleId = previewRuleSet.AppliedRuleIds.FirstOrDefault() ?? string.Empty;
            _pendingScheduleEventVisibility = true;
            MarkAppErrorLogViewed();
            RefreshLocalUtilityStrips();
            SetScheduleSpotStatus($"Preview replaced only {SelectedScheduleRadioAreaDisplayName}. {SelectedScheduleRadioAreaDisplayName} rule preview complete. Review the selected schedule before changing it.");
        }
        catch (Exception ex)
        {
            SetScheduleSpotStatus($"Unable to apply schedule rules. {ex.Message}");
        }
    }


    [RelayCommand]
    private async Task ApplyScheduleRules()
    {
        // The preview runs first. Because PreviewScheduleRules catches its own errors, the save
        // below depends only on _scheduleEventsChanged and not on whether the preview succeeded.
        await PreviewScheduleRules();
        if (_scheduleEventsChanged)
        {
            // The template preview is regenerated before the save, and the save keeps the user on
            // the current view because navigateOut is false.
            GenerateScheduleTemplatePreview();
            await SaveSchedule(navigateOut: false);
        }
    }

}
