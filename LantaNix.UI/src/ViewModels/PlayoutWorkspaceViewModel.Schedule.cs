namespace LantaNix.UI.ViewModels;

using System.ComponentModel;

using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;
using System.Text.Json;
using LantaNix.UI.Services;

using LibVLCSharp.Shared;


public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    ///     Builds the channel Schedule Grid off the loaded server snapshot plus a
    ///     clock-only local delta tick. Caller must own/refresh Pasted* paste buffers and
    ///     selection; this method never authors AllTime paste text and never calls
    ///     the server save endpoints, so a day-tab switch / Refresh never clobbers the
    ///     unsaved Schedule AllTime text buffer. SaveSchedule is a separate path.
    /// </summary>
    private void RebuildScheduleGrid()
    {
        // Nothing is rebuilt until the schedule has loaded, so the grid keeps its previous rows.
        if (!schedule.IsLoaded)
        {
            return;
        }

        scheduleGridRows.Clear();
        var channel = SelectedChannel;
        var inventory = Sources.ToArray();
        // One clock reading is shared by today's rows and yesterday's rows, so both are timed
        // against the same moment.
        var nowFrames = scheduleGridClock();
        var focus = EffectiveScheduleDate();

        var todayRows = PlayoutScheduleTimecode.BuildToday(schedule.Regiment1Rows, channel, inventory, nowFrames);
        foreach (var r in todayRows)
        {
            scheduleGridRows.Add(r);
        }

        // Yesterday's rows are built for the day before the focused date and appended after
        // today's rows.
        var yesterdayRows = PlayoutScheduleTimecode.BuildYesterdayObservation(
            yesterdayGrid, focus.AddDays(-1), channel, inventory, nowFrames);
        foreach (var r in yesterdayRows)
        {
            scheduleGridRows.Add(r);
        }
    }

    /// <summary>The final playout path Regiment 1 exports as the loop file, else null.</summary>
    private string? ScheduleLoopPath()
    {
        var value = SelectedScheduleLoopOption?.Value;
        // Blank values, manual placeholders and provisional hard seams all produce no loop path.
        return string.IsNullOrWhiteSpace(value) || PlayoutScheduleExportValidation.IsManualPlaceholder(value) ||
               PlayoutScheduleExportValidation.IsProvisionalHardSeam(value)
            ? null
            : value.Trim();
    }

    private string? InjectionPath()
    {
        var value = SelectedInjectionOption?.Value;
        return string.IsNullOrWhiteSpace(value) || PlayoutScheduleExportValidation.IsManualPlaceholder(value)
            ? null
            : value.Trim();
    }

    private string? AltSegmentPath()
    {
        var slot = SelectedAltSegmentSlotOption?.Value;
        var value = SelectedAltSegmentFileOption?.Value;
        if (string.IsNullOrWhiteSpace(slot) || string.IsNullOrWhiteSpace(value) ||
            PlayoutScheduleExportValidation.IsManualPlaceholder(value))
        {
            return null;
        }

        // Alt Segment must be file-specific so recovery keeps loop/segment/injection independent.
        return slot.Equals(value, StringComparison.OrdinalIgnoreCase) ? null : value.Trim();
    }

    /// <summary>
    ///     Pushes the chained media durations (clock-only, no server write) and assigns the
    ///     refreshed grid to the observable collection. Must be followed by a save before the
    ///     snapshot is trusted as authoritative; fail-closed.
    /// </summary>
    private void RecalculateScheduleGridOnServer()
    {
        // Rows are converted back from the current grid before it is cleared, then rebuilt at the
        // active frame rate.
        schedule.Recalculate();
        var rows = scheduleGridRows.Select(r => r.ToScheduleRow()).ToArray();
        scheduleGridRows.Clear();
        foreach (var row in PlayoutScheduleTimecode.RefreshDecimal(
                     rows, SelectedChannel, Sources.ToArray(), null,
                     ActiveFramesPerSecond()))
        {
            scheduleGridRows.Add(row);
        }
    }

    private void ApplyScheduleRouteExportValidation()
    {
        run.ValidateRoute(
            SelectedScheduleLoopOption?.Value,
            SelectedInjectionOption?.Value,
            SelectedAltSegmentSlotOption?.Value,
            SelectedAltSegmentFileOption?.Value);
    }

    private void SetScheduleRouteValidationFailure(
        string status,
        string? summary = null)
    {
        run.SetRouteValidationFailure(status, summary);
    }

    private void ClearScheduleRouteValidationFailure()
    {
        run.ClearRouteValidationFailure();
    }

    // --- reusable Schedule removal/editing actions ---
    // Each action builds one explicit replacement roster and submits it as ONE reversible
    // ReplaceDayRows operation. There is no per-row network submit, ordering is mutated
    // locally, and one focus keeps row ids/cell columns stable so focus survives every edit.

    /// <summary>
    ///     Selects a single row, wiring both key bindings. Lead the edit: seed EditText+EditColumn
    ///     from the selected row and land caret
    ///     focus into the editor (<c>EditFocusRequest</c> is the one seam), so pressing Enter
    ///     edits. Multi-row / external / load-driven sets never reach here — they go straight to
    ///     <c>ScheduleSelection.Replace</c> and leave the editor as an observer (no focus hop).
    ///     Multi-row and external selection authority.
    /// </summary>
    private void SelectScheduleRow(PlayoutScheduleGridRowViewModel row)
    {
        // Selection is replaced with this single row before the anchor is set, so the anchor
        // always sits inside the selection.
        schedule.Selection.Replace([row.RowId]);

        // The anchor is constrained to the row's current editable column (ScheduleGridCellColumn,
        // the single authority); the chip is the literal column name the editor resolver reads.
        if (schedule.Selection.TrySet(row.RowId, ScheduleGridCellColumn(row)))
        {
            // Rewind audible playback / clear waveform for the new current row (via the
            // Regiment-1 listing authority); no-op during a load-driven Replace.
            OnRegiment1ImmediateSelection(row.RowId);
        }

        // The editor is filled from the row before focus is requested, so Enter edits this row's
        // text.
        PopulateEditFromRow(row);
        EditFocusRequest?.Invoke(EditFocusTarget.Editor);
    }

    /// <summary>
    ///     Extends the selection from the single anchor to the currently clicked row, so
    ///     shift-click covers a contiguous anchor..current row range. Anchor/current are
    ///     kept in LOCAL ids for the ordered fill; the models remain the source of truth
    ///     (focus-survivable across reorder/delete). Per-row editable-column assignment: each
    ///     NEWLY added row's edit column is constrained to that row's current editable
    ///     column (ScheduleGridCellColumn); multi-row is for the Remove letter key.
    /// </summary>
    private void SelectScheduleRowRange(PlayoutScheduleGridRowViewModel row)
    {
        // The editor is filled from the clicked row before the range is extended, then each added
        // row gets its edit column.
        PopulateEditFromRow(row);
        schedule.Selection.ExtendTo(row.RowId);
        ApplyRangeEditColumns();
        AnnounceScheduleSelection();
    }

    /// <summary>
    ///     Toggles the clicked row's membership (<c>ctrl</c>-click); the anchor and the
    ///     shared single brush always advance onto it. Zero-selected is permitted; a
    ///     <see cref="ScheduleSelection.RowSelectionChanged"/> drops the edit editor to its
    ///     read-only observer state. Per-row editable-column assignment: each NEWLY added row
    ///     is constrained to its own editable column (ScheduleGridCellColumn);
    ///     multi-row is for the Remove letter key.
    /// </summary>
    private void ToggleScheduleRowSelection(PlayoutScheduleGridRowViewModel row)
    {
        PopulateEditFromRow(row);
        schedule.Selection.Toggle(row.RowId);
    }
}
