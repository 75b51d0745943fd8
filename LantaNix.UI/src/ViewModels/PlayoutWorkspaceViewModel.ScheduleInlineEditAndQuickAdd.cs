/*
 * Handles three ways of editing a schedule: confirming a spreadsheet import, editing an event's
 * title or duration inline, and a quick-add picker that puts a media item into a block. Each flow
 * builds a candidate draft through PlayoutScheduleDraftEditing and hands it to
 * SaveDraftMutationAsync. It then checks HasSetupError, or the accepted and confirmed callbacks,
 * to decide whether to close its UI. Inline editing uses a generation counter, one pending-save
 * slot and a captured channel, date and draft context, so a late save result cannot discard text
 * typed in the meantime. Text that cannot go back into the editor lands in RecoveredInlineEdits.
 * Import column mappings are stored as JSON keyed by a normalized header signature.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;
using LantaNix.UI.Services.ScheduleImport;
using System.Threading.Tasks;
using LantaNix.Core.Configuration;
using LantaNix.Modules.BuiltIn;
using LantaNix.Playout.Contracts;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Filled only by PreserveInlineEdit, which skips whitespace-only text and any entry equal to
    /// one already held.
    /// </summary>
    public ObservableCollection<PlayoutRecoveredInlineEdit> RecoveredInlineEdits { get; } = [];
    /// <summary>
    /// The collection does not raise this property itself, so every method here that changes
    /// RecoveredInlineEdits raises it explicitly.
    /// </summary>
    public bool HasRecoveredInlineEdits => RecoveredInlineEdits.Count > 0;
    [RelayCommand]
    private void ClearRecoveredInlineEdits() { RecoveredInlineEdits.Clear(); OnPropertyChanged(nameof(HasRecoveredInlineEdits)); }

    public ObservableCollection<PlayoutMediaItemViewModel> ScheduleQuickAddResults { get; } = [];
    public bool HasScheduleQuickAddResults => ScheduleQuickAddResults.Count > 0;
    /// <summary>
    /// Always the complement of HasScheduleQuickAddResults.
    /// </summary>
    public bool IsScheduleQuickAddEmpty => ScheduleQuickAddResults.Count == 0;
    /// <summary>
    /// Uses the same conditions as the guard in ConfirmScheduleQuickAdd, so the command is enabled
    /// only when that method would actually save.
    /// </summary>
    public bool CanConfirmScheduleQuickAdd => CanEditSchedule && SelectedScheduleQuickAddItem?.RevisionId is not null;

    [RelayCommand]
    private async Task ConfirmScheduleImport()
    {
        if (_importSheet is null || CurrentScheduleDraft is null || !CanEditSchedule)
        {
            return;
        }
        var options = ImportOptions();
        // Re-plan at confirm time so the current mapping and options apply.
        var result = ScheduleImportPlanner.Plan(_importSheet, CurrentImportMapping(), options, MediaCandidates());
        if (result.HasErrors)
        {
            SetSetupError(InvalidImportTimeMessage(result));
            return;
        }
        if (!result.HasAnythingToImport)
        {
            SetSetupError(Localization.Get("playoutScheduleImportNothing", "This file produced no items to import."));
            return;
        }

        // Any text not exactly in yyyy-MM-dd form, such as one with a one-digit month, falls back
        // to today's local date.
        var day = DateOnly.TryParseExact(
            ScheduleDateText, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDay)
            ? parsedDay
            : DateOnly.FromDateTime(DateTime.Today);
        var block = ScheduleImportPlanner.BuildBlock(result, options, day);

        // One mutation adds the block together with its events.
        var candidate = PlayoutScheduleDraftEditing.AddBlock(CurrentScheduleDraft, block);
        // SaveDraftMutationAsync reports failure through HasSetupError rather than a return value,
        // so the flag is checked right after the await.
        await SaveDraftMutationAsync(candidate);
        if (HasSetupError)
        {
            return; // The dialog stays open.
        }
        // The mapping is remembered only after a successful save, so a failed import leaves the
        // stored profiles unchanged.
        RememberMapping(_importSheet, CurrentImportMapping());
        IsScheduleImportOpen = false;
    }

    [RelayCommand]
    private void CancelScheduleImport()
    {
        IsScheduleImportOpen = false;
    }

    private static string InvalidImportTimeMessage(ScheduleImportResult result)
    {
        // The one caller runs this only after result.HasErrors. First throws if no row is in one
        // of these three states. Only the first such row is reported.
        var first = result.Rows.First(item =>
            item.State is ImportRowState.InvalidStartTime
            or ImportRowState.InvalidOrder
            or ImportRowState.InvalidDuration);
        if (first.State == ImportRowState.InvalidDuration)
        {
            return string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get(
                    "playoutImportInvalidDuration",
                    "Line {0}: invalid duration '{1}'. Check the file frame rate and the frame number. Drop-frame is not supported."),
                first.LineNumber,
                first.OriginalDuration);
        }
        // Any other matched state, which can only be InvalidStartTime, gets the invalid start time
        // message.
        return first.State == ImportRowState.InvalidOrder
            ? string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get(
                    "playoutScheduleImportInvalidOrder",
                    "Line {0}: time '{1}' is out of order for this broadcast day. Check the order or import the next day separately."),
                first.LineNumber,
                first.OriginalStart)
            : string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get(
                    "playoutScheduleImportInvalidTime",
                    "Line {0}: invalid start time '{1}'. Correct the file or turn off exact start times to import in order."),
                first.LineNumber,
                first.OriginalStart);
    }

    /// <summary>
    /// Uses the same inputs as the re-plan in ConfirmScheduleImport, so a plan made here and the
    /// one at confirm differ only if the selections change in between.
    /// </summary>
    private ScheduleImportResult PlanScheduleImport(ImportedSheet sheet)
        => ScheduleImportPlanner.Plan(sheet, CurrentImportMapping(), ImportOptions(), MediaCandidates());

    private ScheduleImportOptions ImportOptions()
    {
        var fps = ActiveFramesPerSecond();
        // A blank name gets the localized fallback; any other name is trimmed.
        var name = string.IsNullOrWhiteSpace(ScheduleImportBlockName)
            ? Localization.Get("playoutScheduleImportBlockFallback", "Imported day")
            : ScheduleImportBlockName.Trim();
        // A null default duration counts as 0 seconds, which is 0 frames.
        var frames = ScheduleImportValues.ToFrames((double)(ScheduleImportDefaultDurationSeconds ?? 0m), fps);
        // With no active channel, or no broadcast day start on it, "00:00" is used. The timecode
        // base is the selected frame-rate option's id parsed as an int; a missing or non-numeric
        // id gives null.
        return new ScheduleImportOptions(
            ActiveFramesPerSecond(),
            name,
            frames,
            ScheduleImportHardTimes,
            ParseBroadcastDayStart(ActiveChannel?.BroadcastDayStart ?? "00:00"),
            int.TryParse(SelectedImportFrameRate?.Id, out var timecodeBase) ? timecodeBase : null);
    }

    /// <summary>
    /// Each selected column option becomes its index through ColumnIndex, so an unselected or
    /// non-numeric option maps to null.
    /// </summary>
    private ScheduleImportMapping CurrentImportMapping() => new(
        ColumnIndex(SelectedImportStartColumn),
        ColumnIndex(SelectedImportTitleColumn),
        ColumnIndex(SelectedImportMediaColumn),
        ColumnIndex(SelectedImportDurationColumn),
        ExternalId: ColumnIndex(SelectedImportExternalIdColumn));

    /// <summary>
    /// Only media with a non-blank revision id become candidates. A duration is given in frames
    /// only when it is positive; otherwise it is null.
    /// </summary>
    private IReadOnlyList<ImportMediaCandidate> MediaCandidates()
    {
        var fps = ActiveFramesPerSecond();
        return MediaItems
            .Where(item => !string.IsNullOrWhiteSpace(item.RevisionId))
            .Select(item =>
            {
                var revisionId = item.RevisionId!;
                var title = item.Title;
                var path = item.CanonicalPath;
                var externalId = item.ExternalId;
                var duration = item.DurationSeconds > 0
                    ? ScheduleImportValues.ToFrames(item.DurationSeconds, fps)
                    : (long?)null;
                return new ImportMediaCandidate(revisionId, title, path, externalId, duration);
            })
            .ToArray();
    }

    /// <summary>
    /// Maps an index back to a column option. A null or negative index, or one with no option of
    /// that id, selects the first option, or null when the list is empty.
    /// </summary>
    private PlayoutNamedOption? ColumnOption(int? index)
    {
        if (index is null or < 0)
        {
            return ScheduleImportColumns.FirstOrDefault();
        }
        var value = index.Value.ToString(CultureInfo.InvariantCulture);
        return ScheduleImportColumns.FirstOrDefault(option => option.Id == value)
               ?? ScheduleImportColumns.FirstOrDefault();
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so ids like "-1", " 3" or "+2" give null.
    /// </summary>
    private static int? ColumnIndex(PlayoutNamedOption? option) =>
        option is not null && int.TryParse(option.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
            ? index
            : null;

    /// <summary>
    /// Remembered per header signature; a signature change (other format) means asking
    /// again.
    /// </summary>
    private ScheduleImportMapping? LoadRememberedMapping(ImportedSheet sheet)
    {
        // An empty signature means the sheet has no headers, so nothing can be looked up.
        var signature = MappingSignature(sheet);
        if (signature.Length == 0 || _loadScheduleImportProfiles is null)
        {
            return null;
        }
        try
        {
            // Corrupt stored JSON is treated the same as a missing profile; a null deserialization
            // result also yields null.
            var profiles = JsonSerializer.Deserialize<Dictionary<string, ScheduleImportMapping>>(
                _loadScheduleImportProfiles());
            return profiles is not null && profiles.TryGetValue(signature, out var mapping)
                ? mapping
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void RememberMapping(ImportedSheet sheet, ScheduleImportMapping mapping)
    {
        var signature = MappingSignature(sheet);
        // Both delegates are required because the whole dictionary is read, updated and written
        // back.
        if (signature.Length == 0 || _saveScheduleImportProfiles is null || _loadScheduleImportProfiles is null)
        {
            return;
        }
        try
        {
            var profiles = JsonSerializer.Deserialize<Dictionary<string, ScheduleImportMapping>>(
                               _loadScheduleImportProfiles())
                           ?? [];
            // A sheet with an already-known signature overwrites its earlier mapping instead of
            // adding a second entry.
            profiles[signature] = mapping;
            if (profiles.Count > 20) // Keep only the 20 most recently added formats.
            {
                // Example: 20 stored plus a new 21st gives Skip(1), which drops the first entry in
                // the dictionary's enumeration order. The rebuilt dictionary compares keys
                // ordinally.
                profiles = profiles.Skip(profiles.Count - 20)
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            }
            _saveScheduleImportProfiles(JsonSerializer.Serialize(profiles));
        }
        catch (JsonException)
        {
            // Losing the convenience profiles is tolerable; the import itself stays intact.
        }
    }

    /// <summary>
    /// Headers are trimmed, lowercased with the invariant culture and joined by '|', so " Start "
    /// and "TITLE" give "start|title". A sheet with no headers gets "", which turns remembering
    /// off.
    /// </summary>
    private static string MappingSignature(ImportedSheet sheet) =>
        sheet.Headers.Count == 0
            ? string.Empty
            : string.Join('|', sheet.Headers.Select(header => header.Trim().ToLowerInvariant()));

    /// <summary>
    /// The property notification is raised even when the entry was a duplicate and nothing was
    /// added.
    /// </summary>
    private void PreserveInlineEdit(string context, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var item = new PlayoutRecoveredInlineEdit(context, text);
        if (!RecoveredInlineEdits.Contains(item))
        {
            RecoveredInlineEdits.Add(item);
        }
        OnPropertyChanged(nameof(HasRecoveredInlineEdits));
    }

    private void PreserveCurrentInlineEdit()
    {
        // Skips storing when the pending save came from this same edit generation with identical
        // text, so the same text is never both saving and stored in recovery.
        if (_pendingInlineSave is { } pending && pending.Generation == _inlineEditGeneration
                                                  && pending.Text == ScheduleInlineEditText)
        {
            return; // The save already owns this text; saving and vault never double up.
        }
        PreserveInlineEdit(_inlineEditRecoveryContext, ScheduleInlineEditText);
    }

    /// <summary>
    /// Any part can be null when there is no snapshot, rundown or draft.
    /// </summary>
    private (string? ChannelId, string? BroadcastDate, string? DraftId) CurrentInlineEditContext() => (
        _scheduleSnapshot?.Rundown?.ChannelId,
        _scheduleSnapshot?.Rundown?.BroadcastDate,
        CurrentScheduleDraft?.Id);

    /// <summary>
    /// Reports false while rows are rebuilt, even though a row id is still set.
    /// </summary>
    public bool IsScheduleInlineEditing => InlineEditRowId is not null && !_isRebuildingScheduleRows;

    internal void BeginScheduleInlineEdit(string rowId, bool duration)
    {
        if (!CanEditSchedule || rowId is null)
        {
            return;
        }
        var row = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
            .FirstOrDefault(item => item.Id == rowId);
        if (row is null)
        {
            return;
        }
        // Bumping the generation marks any earlier edit, and any save still in flight for it, as
        // stale for the comparisons in CommitScheduleInlineEdit.
        _inlineEditGeneration++;
        // Clearing before setting leaves at most one row flagged as editing.
        ClearScheduleInlineEditFlags();
        _inlineEditIsDuration = duration;
        _inlineEditContext = CurrentInlineEditContext();
        // Prefers the active channel when its id matches; otherwise it searches all groups. If no
        // channel is found, the label uses the raw channel id.
        var channelName = ActiveChannel is { } active && active.Id == _inlineEditContext.ChannelId
            ? active.Name
            : ChannelGroups.SelectMany(group => group.Channels)
                .FirstOrDefault(item => item.Id == _inlineEditContext.ChannelId)?.Name;
        // Recovery labels what was edited where, not what the text was.
        _inlineEditRecoveryContext =
            $"{channelName ?? _inlineEditContext.ChannelId} · {_inlineEditContext.BroadcastDate} · {row.Title}";
        InlineEditRowId = rowId;
        ScheduleInlineEditText = duration ? row.DurationText : row.Title;
        SetScheduleInlineEditFlag(rowId, duration);
    }

    [RelayCommand]
    private void CancelScheduleInlineEdit()
    {
        // The bump makes a pending save's accepted callback and finally block stop treating this
        // editor as theirs.
        _inlineEditGeneration++;
        InlineEditRowId = null;
        ScheduleInlineEditText = string.Empty;
        _inlineEditRecoveryContext = string.Empty;
        ClearScheduleInlineEditFlags();
    }

    [RelayCommand]
    private async Task CommitScheduleInlineEdit()
    {
        if (_pendingInlineSave is not null)
        {
            return; // One flight at a time; the retyped text waits for ack or failure.
        }
        var rowId = InlineEditRowId;
        if (rowId is null)
        {
            return; // Already saved, already canceled, or restored while another save ran.
        }
        if (!CanEditSchedule)
        {
            SetSetupError(Localization.Get("playoutInlineSaveUnavailable",
                "Saving is currently unavailable. Your text remains in the editor."));
            return;
        }
        // With no draft there is nothing to save into, so the editor just closes.
        if (CurrentScheduleDraft is null)
        {
            CancelScheduleInlineEdit();
            return;
        }
        var row = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
            .FirstOrDefault(item => item.Id == rowId);
        if (row is null)
        {
            CancelScheduleInlineEdit(); // The event vanished from the draft under our feet.
            return;
        }
        // The trimmed text is validated and saved, while originalText, captured below, keeps the
        // untrimmed editor content used for restoring.
        var text = ScheduleInlineEditText.Trim();
        var current = row.Event.Source;
        PlayoutScheduleEventDto updated;
        if (_inlineEditIsDuration)
        {
            // The duration must parse at the active frame rate and be more than zero frames; a
            // zero duration is rejected.
            if (!PlayoutScheduleTimecode.TryParseDuration(text, ActiveFramesPerSecond(), out var frames)
                || frames <= 0)
            {
                SetSetupError(Localization.Get("playoutScheduleDurationInvalid",
                    "Use duration HH:mm:ss:ff."));
                return; // Keep the editor open; the typed text must not be lost.
            }
            // An unchanged value closes the editor without a save.
            if (frames == current.PlannedDurationFrames)
            {
                CancelScheduleInlineEdit();
                return;
            }
            updated = current with { PlannedDurationFrames = frames };
        }
        else
        {
            if (text.Length == 0)
            {
                SetSetupError(Localization.Get("playoutScheduleTitleRequired", "An item needs a title."));
                return;
            }
            if (string.Equals(text, current.Title, StringComparison.Ordinal))
            {
                CancelScheduleInlineEdit();
                return;
            }
            // The comparison is ordinal, so a change in case alone counts as an edit. Titles are
            // cut to 160 characters, so a 200-character title saves its first 160.
            updated = current with { Title = text.Length > 160 ? text[..160] : text };
        }
        // Connection is checked after validation, so invalid input is reported first and the typed
        // text stays in the editor either way.
        if (_client is not { IsConnected: true })
        {
            SetSetupError(Localization.Get(
                "playoutInlineSaveDisconnected",
                "No connection to the playout host. Your edit has not been saved."));
            return;
        }
        // Capture the editor state the changed closure compares against later.
        var originalText = ScheduleInlineEditText;
        var editedDuration = _inlineEditIsDuration;
        // This context uses the active channel and ScheduleDateText, not the rundown-based context
        // from BeginScheduleInlineEdit. Every later check compares against this tuple.
        var context = (ActiveChannel?.Id, ScheduleDateText, CurrentScheduleDraft.Id);
        var recoveryContext = _inlineEditRecoveryContext;

        var candidate = PlayoutScheduleDraftEditing.UpdateEvent(CurrentScheduleDraft, updated);
        var saved = false;
        // Set when, after a failure, this commit restored the editor; its generation.
        long? restoredGeneration = null;
        // A new edit started during the save gets the text back: a transient failure
        // must never eat an edit the user typed thinking it was safe.
        var submittedGeneration = _inlineEditGeneration;
        // Occupying the slot blocks other commits and lets PreserveCurrentInlineEdit skip text
        // this save already covers.
        _pendingInlineSave = (submittedGeneration, originalText);
        try
        {
            await SaveDraftMutationAsync(
                candidate,
                true,
                accepted: _ =>
                {
                    saved = true;
                    // GetValueOrDefault compares against submittedGeneration until the finally
                    // block has restored the editor, then against the generation that restore
                    // created. The editor closes only if it still shows exactly the saved text for
                    // the same row and context.
                    if (restoredGeneration.GetValueOrDefault(submittedGeneration) == _inlineEditGeneration
                        && InlineEditRowId == rowId
                        && ScheduleInlineEditText == originalText
                        && context == (ActiveChannel?.Id, ScheduleDateText, CurrentScheduleDraft?.Id))
                    {
                        // The exact typed value is now saved; a late success must not erase
                        // changes the user typed after the failed attempt restored them.
                        CancelScheduleInlineEdit();
                    }
                },
                confirmed: () => saved = true);
        }
        finally
        {
            // Cleared first, so a later commit is possible whatever the checks below decide.
            _pendingInlineSave = null;
            // Applies only when the user started no new edit but channel, date or draft changed.
            // After cancelling, the failed-save checks below send the text to recovery.
            if (_inlineEditGeneration == submittedGeneration && InlineEditRowId == rowId
                && context != (ActiveChannel?.Id, ScheduleDateText, CurrentScheduleDraft?.Id))
            {
                CancelScheduleInlineEdit(); // Context changed while saving; text is recovered.
            }

            // Restore only if SaveDraftMutationAsync actually failed and no new edit exists.
            if (!saved && InlineEditRowId == rowId && _inlineEditGeneration == submittedGeneration
                && ScheduleInlineEditText == originalText
                && context == (ActiveChannel?.Id, ScheduleDateText, CurrentScheduleDraft?.Id))
            {
                restoredGeneration = submittedGeneration;
            }
            // The editor was closed while saving, for example by a cancel. If the context is
            // unchanged, the row is reopened with the original text.
            if (!saved && !IsScheduleInlineEditing)
            {
                if (context == (ActiveChannel?.Id, ScheduleDateText, CurrentScheduleDraft?.Id))
                {
                    BeginScheduleInlineEdit(rowId, editedDuration);
                    // BeginScheduleInlineEdit can refuse, when editing is not allowed or the row
                    // has vanished, so success is checked through InlineEditRowId.
                    if (InlineEditRowId == rowId)
                    {
                        ScheduleInlineEditText = originalText;
                        // The new generation is recorded so a later accepted callback compares
                        // against the restored editor.
                        restoredGeneration = _inlineEditGeneration;
                    }
                }
            }
            // Traced cases: if the save fails with the editor untouched, the text stays there. If
            // the user cancelled, the row is reopened. If the user is editing another row, the
            // text goes to RecoveredInlineEdits under the label captured at submit.
            if (!saved && restoredGeneration is null)
            {
                PreserveInlineEdit(recoveryContext, originalText);
            }
        }
    }

    /// <summary>
    /// Replaces the first matching row with a modified copy, so the collection raises a replace
    /// notification the view can react to.
    /// </summary>
    private void SetScheduleInlineEditFlag(string rowId, bool duration)
    {
        for (var i = 0; i < ScheduleRows.Count; i++)
        {
            if (ScheduleRows[i] is not PlayoutScheduleEventRowViewModel row || row.Id != rowId)
            {
                continue;
            }

            ScheduleRows[i] = row with
            {
                IsEditingTitle = !duration,
                IsEditingDuration = duration,
            };
            return;
        }
    }

    /// <summary>
    /// Every flagged row is reset, not just the one being edited.
    /// </summary>
    private void ClearScheduleInlineEditFlags()
    {
        for (var i = 0; i < ScheduleRows.Count; i++)
        {
            if (ScheduleRows[i] is PlayoutScheduleEventRowViewModel row && row.IsEditingAnything)
            {
                ScheduleRows[i] = row with { IsEditingTitle = false, IsEditingDuration = false };
            }
        }
    }

    [RelayCommand]
    private void BeginQuickAddScheduleEvent(PlayoutScheduleBlockItemViewModel? block)
    {
        if (!CanEditSchedule || block is null)
        {
            return;
        }
        ScheduleEventParentBlockId = block.Source.Id;
        ScheduleQuickAddBlockName = block.Name;
        ScheduleQuickAddSearch = string.Empty;
        // The selection is cleared before the refresh, then set to the first result, or null when
        // there are none.
        SelectedScheduleQuickAddItem = null;
        RefreshScheduleQuickAddResults();
        SelectedScheduleQuickAddItem = ScheduleQuickAddResults.FirstOrDefault();
        ClearSetupError();
        IsScheduleQuickAddOpen = true;
        // An empty library starts a background load that is not awaited; the picker stays open
        // while it runs.
        if (MediaItems.Count == 0)
        {
            // Empty is "still loading on first open", not a guessed finding.
            _ = EnsureMediaLibraryLoadedAsync();
        }
    }

    internal void BeginQuickAddAfter(PlayoutScheduleEventRowViewModel row)
    {
        // If the event's block is not found, BeginQuickAddScheduleEvent gets null and returns
        // without opening.
        var block = ScheduleBlocks.FirstOrDefault(candidate => candidate.Source.Id == row.Event.Source.BlockId);
        BeginQuickAddScheduleEvent(block);
        // The insertion point is set only when the picker actually opened.
        if (IsScheduleQuickAddOpen)
        {
            _scheduleEventInsertAfterId = row.Id;
        }
    }

    [RelayCommand]
    private void CancelScheduleQuickAdd()
    {
        IsScheduleQuickAddOpen = false;
        _scheduleEventInsertAfterId = null;
        ClearSetupError();
    }

    // The full editor opens with the quick add's item, position, and duration prefilled.
    [RelayCommand]
    private void OpenFullScheduleEventEditor()
    {
        if (ScheduleEventParentBlockId is null)
        {
            return;
        }
        var media = SelectedScheduleQuickAddItem;
        var block = ScheduleBlocks.FirstOrDefault(candidate => candidate.Source.Id == ScheduleEventParentBlockId);
        // Captured before BeginAddScheduleEvent runs and written back after it, so the quick add's
        // insertion point carries over whatever that call does to the field.
        var insertAfter = _scheduleEventInsertAfterId;
        IsScheduleQuickAddOpen = false;
        BeginAddScheduleEvent(block);
        // The quick add is already closed here, so if the full editor did not open, neither dialog
        // is shown.
        if (!IsScheduleEventEditorOpen)
        {
            return;
        }
        _scheduleEventInsertAfterId = insertAfter;
        if (media?.RevisionId is { } revisionId)
        {
            ScheduleEventSourceId = revisionId;
            ScheduleEventTitle = media.Title;
            ScheduleEventDuration = PlayoutScheduleTimecode.FormatDuration(
                QuickAddDurationFrames(media), ActiveFramesPerSecond());
            // Marks the duration as prefilled rather than typed by the user.
            _scheduleEventDurationEdited = false;
        }
    }

    private long QuickAddDurationFrames(PlayoutMediaItemViewModel media)
    {
        var fps = ActiveFramesPerSecond();
        // Example: 12.5 s at 25 fps gives 312.5, floored to 312 frames. Zero, negative, non-finite
        // or sub-frame durations, such as 0.02 s at 25 fps giving 0.5, fall back to 60 seconds'
        // worth, here 1500 frames.
        var rounded = Math.Floor(media.DurationSeconds * fps);
        return double.IsFinite(rounded) && rounded >= 1d && rounded < long.MaxValue
            ? (long)rounded
            : 60L * fps;
    }

    [RelayCommand]
    private async Task ConfirmScheduleQuickAdd()
    {
        if (CurrentScheduleDraft is null || ScheduleEventParentBlockId is not { } blockId
            || SelectedScheduleQuickAddItem is not { RevisionId: { } revisionId } media
            || !CanEditSchedule)
        {
            return;
        }

        // Each event gets a fresh id of "event-" plus 32 hex digits. Its title is cut to 160
        // characters, as in inline editing.
        var added = new PlayoutScheduleEventDto(
            $"event-{Guid.NewGuid():N}",
            blockId,
            "0/1",
            "File",
            media.Title.Length > 160 ? media.Title[..160] : media.Title,
            "MediaAssetRevision",
            revisionId,
            "Follow",
            QuickAddDurationFrames(media),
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
            0L);
        var candidate = PlayoutScheduleDraftEditing.AddEvent(CurrentScheduleDraft, blockId, added);
        // Without a remembered row the event keeps the position AddEvent gave it; otherwise it is
        // moved right after that row in the same block.
        if (_scheduleEventInsertAfterId is { } after)
        {
            candidate = PlayoutScheduleDraftEditing.MoveEventTo(
                candidate, added.Id, blockId, after);
        }
        await SaveDraftMutationAsync(candidate);
        if (HasSetupError)
        {
            return; // Keep the quick add and its filter exactly as typed for another try.
        }

        // After a successful save the picker stays open, reset for the next item, and shows which
        // title was added.
        _scheduleEventInsertAfterId = null;
        ScheduleQuickAddSearch = string.Empty;
        RefreshScheduleQuickAddResults();
        SelectedScheduleQuickAddItem = ScheduleQuickAddResults.FirstOrDefault();
        ScheduleQuickAddAddedText = string.Format(CultureInfo.CurrentCulture,
            Localization.Get("playoutQuickAddAdded", "Added: {0}"), added.Title);
    }
}
