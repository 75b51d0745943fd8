/*
 * Drives two dialogs: copying a broadcast day from an earlier date, and importing a schedule file.
 * For a copy, BeginCopyScheduleDay resets the options and ResolveScheduleCopySource turns the
 * chosen kind into a source date. ConfirmCopyScheduleDay then sends the request, tagged with what
 * the host last reported for the target, and applies the returned report and snapshot. For an
 * import, a file is read into a sheet and its columns become selectable options. A remembered or
 * guessed mapping is applied, and the planned preview is paged a fixed number of rows at a time.
 * Both flows share IsBusy and the setup error.
 */
namespace LantaNix.UI.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;
using LantaNix.UI.Services.ScheduleImport;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Refilled from the host's response each time a copy completes.
    /// </summary>
    public ObservableCollection<PlayoutScheduleCopyNoteViewModel> ScheduleCopyNotes { get; } = [];
    /// <summary>
    /// These ids are parsed as PlayoutScheduleCopySource names by ResolveScheduleCopySource; the
    /// first entry is the default chosen when the dialog opens.
    /// </summary>
    public IReadOnlyList<PlayoutNamedOption> ScheduleCopySources { get; } =
        [new("Yesterday", "Yesterday", "playoutCopyYesterday"), new("SameWeekdayLastWeek", "Same day last week", "playoutCopyLastWeek"), new("LastMonday", "Last Monday", "playoutCopyLastMonday"), new("PickADate", "A date I choose", "playoutCopyPickDate")];
    /// <summary>
    /// Only the PickADate choice makes the explicit date picker relevant.
    /// </summary>
    public bool IsScheduleCopyDatePicked => SelectedScheduleCopySource?.Id == nameof(PlayoutScheduleCopySource.PickADate);
    public string ScheduleCopySourceDateText =>
        ResolveScheduleCopySource() is { } date
            ? date.ToString("yyyy-MM-dd (dddd)", CultureInfo.CurrentCulture)
            : "—";

    /// <summary>
    /// Events alone are not enough: at least blocks or decoration must be ticked. Evaluating this
    /// runs TryScheduleDate, which can set the setup error.
    /// </summary>
    public bool CanCopyScheduleDay =>
        CanConfigure && !IsBusy
        && ResolveScheduleCopySource() is not null
        && (ScheduleCopyBlocks || ScheduleCopyDecoration);

    /// <summary>
    /// Both properties are computed, so they are re-announced by hand whenever an input they read
    /// changes.
    /// </summary>
    private void NotifyScheduleCopyChanged()
    {
        OnPropertyChanged(nameof(ScheduleCopySourceDateText));
        OnPropertyChanged(nameof(CanCopyScheduleDay));
    }

    /// <summary>
    /// Returns null when the target date text is invalid. An unknown or missing source id becomes
    /// enum value 0. Any time part of the picked date is dropped.
    /// </summary>
    internal DateOnly? ResolveScheduleCopySource()
    {
        if (!TryScheduleDate(out var target)) return null;
        return PlayoutScheduleCopyDates.Resolve(
            Enum.TryParse<PlayoutScheduleCopySource>(SelectedScheduleCopySource?.Id, out var kind) ? kind : 0,
            target,
            ScheduleCopyPickedDate is { } picked ? DateOnly.FromDateTime(picked) : null);
    }

    [RelayCommand]
    private void BeginCopyScheduleDay()
    {
        if (!CanConfigure || ActiveChannel is null) return;
        // Defaults: the first source in the list, and a picked date seven days before the target,
        // or before today if the target text does not parse.
        SelectedScheduleCopySource = ScheduleCopySources[0];
        ScheduleCopyPickedDate = TryScheduleDate(out var target)
            ? target.AddDays(-7).ToDateTime(TimeOnly.MinValue)
            : DateTime.Today.AddDays(-7);
        ScheduleCopyBlocks = true;
        ScheduleCopyEvents = true;
        ScheduleCopyDecoration = true;
        ScheduleCopyNotes.Clear();
        ScheduleCopyReportText = string.Empty;
        ScheduleCopyReportTone = "Muted";
        HasScheduleCopyReport = false;
        // Runs after TryScheduleDate, so an invalid-date error raised while choosing the default
        // picked date is cleared again.
        ClearSetupError();
        IsScheduleCopyDayOpen = true;
        NotifyScheduleCopyChanged();
    }

    [RelayCommand]
    private void CancelCopyScheduleDay()
    {
        IsScheduleCopyDayOpen = false;
        ClearSetupError();
    }

    [RelayCommand]
    private async Task ConfirmCopyScheduleDay()
    {
        // The source date is resolved once here, before anything is sent; a null result ends the
        // command silently.
        if (IsBusy || _client is not { IsConnected: true } || ActiveChannel is null ||
            ResolveScheduleCopySource() is not { } source)
            return;
        // Captured before the await, so the recorded change compares against the draft as it was
        // when the copy began.
        var before = CurrentScheduleDraft;
        try
        {
            IsBusy = true;
            ClearSetupError();
            // The observed target lets the host compare the request against what this view last
            // saw for the channel and date.
            var response = await _client.CopyScheduleDayAsync(new CopyPlayoutScheduleDayRequest(
                ActiveChannel.Id,
                ScheduleDateText,
                source.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ScheduleCopyBlocks,
                ScheduleCopyEvents,
                ScheduleCopyDecoration,
                ObservedScheduleTarget()));
            // The report is applied first, then the returned schedule replaces the snapshot, and
            // the bulk change is recorded last.
            ApplyScheduleCopyReport(response);
            ApplyScheduleSnapshot(response.Schedule);
            RecordBulkScheduleChange(before);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; NotifyScheduleCopyChanged(); }
    }

    /// <summary>
    /// Re-read the daily list and keep whatever the host says now, unless
    /// the date or channel moved while the request was running.
    /// </summary>
    [RelayCommand]
    private async Task ReloadBulkScheduleTarget()
    {
        // Channel and date are captured before the await and compared after it. If the operator
        // moved on meanwhile, the reply is dropped and the finally block still clears IsBusy.
        if (IsBusy || _client is not { IsConnected: true } || ActiveChannel is null) return;
        var channel = ActiveChannel.Id;
        var date = ScheduleDateText;
        try
        {
            IsBusy = true;
            var schedule = await _client.GetScheduleAsync(new GetPlayoutScheduleRequest(channel, date));
            if (ActiveChannel?.Id != channel || ScheduleDateText != date) return;
            ApplyScheduleSnapshot(schedule);
            ClearSetupError();
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// What the host last reported about <see cref="ScheduleDateText"/>,
    /// or null while nothing reported for that date is on screen.
    /// </summary>
    internal PlayoutScheduleTargetExpectation? ObservedScheduleTarget()
    {
        // Returns null if there is no snapshot, or the snapshot was observed for another channel
        // or date. Because && binds tighter than ||, the rundown check applies only when a rundown
        // is present. When it does apply, its channel and broadcast date must also match the
        // current view.
        if (_scheduleSnapshot is null
            || _observedScheduleChannel != ActiveChannel?.Id
            || _observedScheduleDate != ScheduleDateText
            || _scheduleSnapshot.Rundown is { } rundown
                && (rundown.ChannelId != ActiveChannel?.Id || rundown.BroadcastDate != ScheduleDateText))
            return null;
        return PlayoutScheduleTargetExpectation.FromSnapshot(_scheduleSnapshot);
    }

    internal void ApplyScheduleCopyReport(CopyPlayoutScheduleDayResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ScheduleCopyNotes.Clear();
        foreach (var note in response.Notes)
            ScheduleCopyNotes.Add(PlayoutScheduleCopyNoteViewModel.FromDto(note));
        // When no blocks were copied but decorations were, the report counts only layers. For
        // example, 0 blocks and 3 layers give "Copied 3 decoration layers".
        ScheduleCopyReportText = response.CopiedBlockCount == 0 && response.CopiedDecorationCount > 0
            ? string.Format(CultureInfo.CurrentCulture,
                Localization.Get("playoutCopyDayReportDecoration", "Copied {0} decoration layers"),
                response.CopiedDecorationCount)
            : string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutCopyDayReport", "Copied {0} items in {1} blocks; {2} sources not found"),
                response.CopiedEventCount,
                response.CopiedBlockCount,
                response.UnresolvedCount);
        // Unresolved sources win and give Warning even when nothing was copied. With none
        // unresolved, all-zero counts give Critical and anything copied gives Healthy.
        ScheduleCopyReportTone = response.UnresolvedCount > 0
            ? "Warning"
            : response.CopiedEventCount == 0 && response.CopiedBlockCount == 0 && response.CopiedDecorationCount == 0
                ? "Critical"
                : "Healthy";
        HasScheduleCopyReport = true;
    }
    public bool CanShowPreviousImportPage => _importPreviewOffset > 0;
    /// <summary>
    /// The offset moves in whole pages. For example, with 25 rows and a page size of 10, the
    /// offsets are 0, 10 and 20. At offset 20, 20 + 10 &lt; 25 is false, so Next is disabled.
    /// </summary>
    public bool CanShowNextImportPage => _importPreviewOffset + ImportPreviewRows < _importPreviewRows.Count;

    /// <summary>
    /// The range is one-based: offset 20 of 25 rows shows "Rows 21–25 of 25", and an empty preview
    /// shows "0–0 of 0".
    /// </summary>
    public string ScheduleImportPageText => string.Format(
        CultureInfo.CurrentCulture,
        Localization.Get("playoutImportPageRange", "Rows {0}–{1} of {2}"),
        _importPreviewRows.Count == 0 ? 0 : _importPreviewOffset + 1,
        Math.Min(_importPreviewOffset + ImportPreviewRows, _importPreviewRows.Count),
        _importPreviewRows.Count);

    [RelayCommand(CanExecute = nameof(CanShowPreviousImportPage))]
    private void PreviousImportPage()
    {
        // Repeats the CanExecute test because the method can also be called directly.
        if (!CanShowPreviousImportPage) return;
        _importPreviewOffset -= ImportPreviewRows;
        ShowImportPreviewPage();
    }

    [RelayCommand(CanExecute = nameof(CanShowNextImportPage))]
    private void NextImportPage()
    {
        if (!CanShowNextImportPage) return;
        _importPreviewOffset += ImportPreviewRows;
        ShowImportPreviewPage();
    }

    /// <summary>
    /// Every new row list starts again at the first page.
    /// </summary>
    private void ResetImportPreview(IReadOnlyList<ImportedScheduleRow> rows)
    {
        _importPreviewRows = rows;
        _importPreviewOffset = 0;
        ShowImportPreviewPage();
    }

    /// <summary>
    /// The empty id means the channel's own frame rate is used, not a fixed one.
    /// </summary>
    public IReadOnlyList<PlayoutNamedOption> ImportFrameRates { get; } =
        [new("", "The channel's frame rate", "playoutImportFrameRateChannel"), new("25", "25 fps", "playoutImportFrameRate25"), new("24", "24 fps", "playoutImportFrameRate24"), new("30", "30 fps", "playoutImportFrameRate30"), new("50", "50 fps", "playoutImportFrameRate50"), new("60", "60 fps", "playoutImportFrameRate60")];
    /// <summary>
    /// Relies on the error text never being null; every path in this file assigns a string.
    /// </summary>
    public bool HasScheduleImportError => ScheduleImportErrorText.Length > 0;
    public ObservableCollection<PlayoutNamedOption> ScheduleImportColumns { get; } = [];
    public ObservableCollection<PlayoutScheduleImportRowViewModel> ScheduleImportPreview { get; } = [];
    public bool CanConfirmScheduleImport => CanEditSchedule && HasScheduleImportSheet && _scheduleImportCanConfirm;

    [RelayCommand]
    private void BeginScheduleImport()
    {
        // Clears any earlier sheet, mapping, preview and messages, so a reopened dialog never
        // confirms a stale file. The default block name is built from the current date text.
        if (!CanEditSchedule) return;
        _importSheet = null;
        _scheduleImportCanConfirm = false;
        ScheduleImportColumns.Clear();
        ResetImportPreview([]);
        HasScheduleImportSheet = false;
        ScheduleImportFileName = string.Empty;
        ScheduleImportSummaryText = string.Empty;
        ScheduleImportSummaryTone = "Muted";
        ScheduleImportErrorText = string.Empty;
        ScheduleImportBlockName = string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutScheduleImportBlockDefault", "Imported {0}"), ScheduleDateText);
        ScheduleImportDefaultDurationSeconds = null;
        ScheduleImportHardTimes = true;
        SelectedImportFrameRate = ImportFrameRates[0];
        ClearSetupError();
        IsScheduleImportOpen = true;
    }
    [RelayCommand]
    private async Task PickScheduleImportFile()
    {
        // With no dialog service nothing happens. A cancelled or blank path is ignored.
        if (_fileDialog is null) return;
        var path = await _fileDialog.OpenFileAsync(
            Localization.Get("playoutScheduleImportPick", "Choose the schedule file"),
            Localization.Get("playoutScheduleImportFiles", "Schedule files"),
            "*.csv;*.txt;*.tsv;*.xlsx;*.xml;*.air;*.airx");
        if (!string.IsNullOrWhiteSpace(path)) LoadScheduleImportFile(path);
    }

    internal void LoadScheduleImportFile(string path)
    {
        // Only read-style failures are caught; they clear all sheet state and are shown through
        // the setup error. The import error text is also blanked.
        try { LoadScheduleImportSheet(ScheduleFileFormats.Read(path)); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
                                                UnauthorizedAccessException or NotSupportedException)
        {
            _importSheet = null;
            _scheduleImportCanConfirm = false;
            HasScheduleImportSheet = false;
            ResetImportPreview([]);
            ScheduleImportErrorText = string.Empty;
            SetSetupError(string.Format(CultureInfo.CurrentCulture,
                Localization.Get("playoutScheduleImportUnreadable", "This file could not be read: {0}"), exception.Message));
        }
    }

    /// <summary>
    /// Option ids are zero-based column indexes as invariant strings, preceded by the empty-id "not
    /// used" option. ColumnOption presumably matches the mapping against these ids.
    /// </summary>
    internal void LoadScheduleImportSheet(ImportedSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        _importSheet = sheet;
        ScheduleImportFileName = sheet.Name;
        ScheduleImportColumns.Clear();
        // The first option maps a field to no column at all.
        ScheduleImportColumns.Add(new PlayoutNamedOption(
            string.Empty, "— not used —", "playoutScheduleImportNoColumn"));
        for (var index = 0; index < sheet.ColumnCount; index++)
            ScheduleImportColumns.Add(new PlayoutNamedOption(
                index.ToString(CultureInfo.InvariantCulture), sheet.ColumnLabel(index)));
        // A remembered mapping for this exact header layout wins: the
        // operator fixed it last time and should not do it again. The
        // guess only fills in what was never decided or no longer fits.
        var mapping = LoadRememberedMapping(sheet) ?? ScheduleImportMappingGuess.From(sheet);
        // Any preview refresh requested while this flag is set returns at once. The five column
        // assignments therefore lead to a single preview, planned at the end.
        _suppressImportPreview = true;
        // Keeps an already chosen frame rate and sets the channel default only when none is
        // selected.
        SelectedImportFrameRate ??= ImportFrameRates[0];
        SelectedImportStartColumn = ColumnOption(mapping.Start);
        SelectedImportTitleColumn = ColumnOption(mapping.Title);
        SelectedImportMediaColumn = ColumnOption(mapping.Media);
        SelectedImportDurationColumn = ColumnOption(mapping.Duration);
        SelectedImportExternalIdColumn = ColumnOption(mapping.ExternalId);
        _suppressImportPreview = false;
        HasScheduleImportSheet = true;
        ClearSetupError();
        RefreshScheduleImportPreview();
    }
    /// <summary>
    /// Confirm is enabled only when the plan has something to import and no errors.
    /// </summary>
    internal void RefreshScheduleImportPreview()
    {
        if (_suppressImportPreview || _importSheet is null) return;
        var preview = PlanScheduleImport(_importSheet);
        _scheduleImportCanConfirm = preview.HasAnythingToImport && !preview.HasErrors;
        ScheduleImportErrorText = preview.HasErrors ? InvalidImportTimeMessage(preview) : string.Empty;
        ResetImportPreview(preview.Rows);
        ScheduleImportSummaryText = string.Format(CultureInfo.CurrentCulture, Localization.Get("playoutScheduleImportSummary", "{0} items · {1} without media · {2} rows skipped"), preview.MatchedCount + preview.UnmatchedCount, preview.UnmatchedCount, preview.IgnoredCount);
        ScheduleImportSummaryTone = !preview.HasAnythingToImport
            ? "Critical"
            : preview.UnmatchedCount > 0 || preview.IgnoredCount > 0
                ? "Warning"
                : "Healthy";
        // Errors override the count summary and tone computed just above, so this block must stay
        // after them.
        if (preview.HasErrors)
        {
            ScheduleImportSummaryText = Localization.Get(
                "playoutImportCheckErrors", "Check import errors");
            ScheduleImportSummaryTone = "Critical";
        }
        OnPropertyChanged(nameof(CanConfirmScheduleImport));
    }

    /// <summary>
    /// Rebuilds only the visible page from the stored rows. Each view model is built at the active
    /// frame rate.
    /// </summary>
    private void ShowImportPreviewPage()
    {
        ScheduleImportPreview.Clear();
        foreach (var row in _importPreviewRows.Skip(_importPreviewOffset).Take(ImportPreviewRows))
        {
        var viewModel = PlayoutScheduleImportRowViewModel.From(row, ActiveFramesPerSecond());
        // When hard times are on, the row has a start and the date text parses, the shown date
        // comes from the planner. The planner uses the base date, the row's start and the
        // broadcast-day start from ImportOptions, which is read once per row.
        if (ScheduleImportHardTimes && row.Start is { } start &&
            DateOnly.TryParseExact(ScheduleDateText, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var baseDate))
            viewModel = viewModel with
            {
                DateText = ScheduleImportPlanner.CalendarDate(
                    baseDate, start, ImportOptions().BroadcastDayStart).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        ScheduleImportPreview.Add(viewModel);
    }

        // The page text and paging flags are computed, and the two commands cache CanExecute, so
        // all of them are refreshed after every page change.
        OnPropertyChanged(nameof(ScheduleImportPageText));
        OnPropertyChanged(nameof(CanShowPreviousImportPage));
        OnPropertyChanged(nameof(CanShowNextImportPage));
        PreviousImportPageCommand.NotifyCanExecuteChanged();
        NextImportPageCommand.NotifyCanExecuteChanged();
    }
}
