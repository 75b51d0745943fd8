/*
 * Holds the schedule-side actions of the playout workspace view model. These cover trimming a
 * scheduled item by a drag, building today's grid across every channel, switching between day,
 * week and rules views, and paging through weeks. They also cover saving, applying and deleting
 * day templates, confirming discards, reserving the refresh lock for updates, and saving web
 * monitor and redundancy settings. Most actions share one path: they check that `_client` is
 * connected, send a request to the host, and pass the returned snapshot to an Apply method that
 * rebuilds the bound collections and status text. Host command errors are turned into visible
 * status or error text rather than rethrown, and `IsBusy` is reset in `finally` blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Contracts.Host;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Turns a drag, given as a fraction of the broadcast day, into a whole-frame change to one
    /// event's planned duration and trim. It then saves the edited draft. Dragging the start by
    /// +delta shortens the item and dragging the end by +delta lengthens it. Every rejected case
    /// sets a setup error and leaves the draft untouched.
    /// </summary>
    internal async Task TrimScheduleEventAsync(ScheduleTrimRequestModel request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Nothing happens without an open draft or without permission to edit it.
        if (CurrentScheduleDraft is null || !CanEditSchedule) return;
        var row = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>()
            .FirstOrDefault(item => item.Id == request.EventId);
        // The event must still be in the rows, and the timeline must report a positive day length,
        // because that length scales the drag fraction.
        if (row is null || _scheduleSnapshot?.Timeline is not { BroadcastDayFrameCount: > 0 } timeline) return;
        var source = row.Event.Source;
        // With 2,160,000 frames in the day (24 hours at 25 fps), a `DeltaFraction` of 0.01 gives
        // 21,600 frames.
        var delta = (long)Math.Round(request.DeltaFraction * (double)timeline.BroadcastDayFrameCount);
        // Drags too small to round to one frame are ignored.
        if (delta == 0) return;
        var future = source.PlannedDurationFrames;
        // With 1000 planned frames and delta 250, a start drag gives 750 frames and an end drag
        // gives 1250.
        var futureFrames = request.FromStart ? future - delta : future + delta;
        if (futureFrames < 1)
        {
            SetSetupError(Localization.Get("playoutScheduleTrimTooShortDrag", "An item cannot be trimmed to nothing."));
            return;
        }
        var trim = source.Trim;
        // A start drag moves the in point by the same delta and must keep it within 0 and below
        // the out point.
        if (request.FromStart && trim is not null)
        {
            var inFrame = trim.InFrameInclusive + delta;
            if (inFrame < 0 || inFrame >= trim.OutFrameExclusive)
            {
                SetSetupError(Localization.Get("playoutScheduleTrimOrder", "The out point must follow the in point."));
                return;
            }
            trim = trim with { InFrameInclusive = inFrame };
        }
        else if (!request.FromStart && trim is not null)
        {
            var outFrame = trim.OutFrameExclusive + delta;
            if (outFrame <= trim.InFrameInclusive)
            {
                SetSetupError(Localization.Get("playoutScheduleTrimOrder", "The out point must follow the in point."));
                return;
            }
            trim = trim with { OutFrameExclusive = outFrame };
        }
        else
        {
            // With no trim, the new length is only checked against the material's own length in
            // frames. For example, 60 seconds at 25 fps is 1500 frames, so 1600 is refused.
            // Unknown material or a zero duration skips this check.
            var material = FindMediaByRevision(source.SourceReferenceId);
            var frameRate = ActiveFramesPerSecond();
            if (material is not null && material.DurationSeconds > 0 && futureFrames > (long)Math.Round(material.DurationSeconds * frameRate))
            {
                SetSetupError(Localization.Get("playoutScheduleTrimBeyondSource", "The out point is past the end of the material."));
                return;
            }
        }
        // The record `with` expression produces an edited copy of the event holding both the new
        // duration and the possibly moved trim. That copy replaces the event in the draft before
        // it is saved.
        var draft = PlayoutScheduleDraftEditing.UpdateEvent(CurrentScheduleDraft, source with
        {
            PlannedDurationFrames = futureFrames,
            Trim = trim,
        });
        await SaveDraftMutationAsync(draft, true, null, null, null);
    }

    /// <summary>Today's grid is a read-only cut of the on-air schedule day.</summary>
    public ObservableCollection<PlayoutChannelDayViewModel> TodayGrid { get; } = new();

    [RelayCommand]
    private void ToggleTodayGrid() => IsTodayGridOpen = !IsTodayGridOpen;

    /// <summary>
    /// Wraps the refresh so that any failure is logged instead of thrown, which suits callers that
    /// do not await its errors.
    /// </summary>
    private async Task RefreshTodayGridSafeAsync()
    {
        try
        {
            await RefreshTodayGridAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Reading today's grid failed", ex);
        }
    }

    /// <summary>
    /// Builds one row per channel for that channel's current broadcast day. The day is worked out
    /// from the channel's own time zone and day start, and only the first day of the week returned
    /// for that date is used. A host error on one channel skips that channel only. Any other
    /// exception ends the whole refresh before the grid is touched.
    /// </summary>
    internal async Task RefreshTodayGridAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true })
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // The channel list is copied to an array before the loop awaits anything.
        var channels = ChannelGroups.SelectMany(group => group.Channels).ToArray();
        var rows = new List<PlayoutChannelDayViewModel>(channels.Length);
        foreach (var channel in channels)
        {
            try
            {
                var broadcastDate = PlayoutChannelDayViewModel.CurrentBroadcastDate(now, channel.TimeZoneId, channel.BroadcastDayStart);
                var week = await _client.GetScheduleWeekAsync(new GetPlayoutScheduleWeekRequest(channel.Id, broadcastDate), cancellationToken);
                // A channel whose week comes back with no days adds no row.
                if (week.Days.Length > 0)
                {
                    rows.Add(PlayoutChannelDayViewModel.FromDto(channel.Name, week.Days[0], channel.BroadcastDayStart));
                }
            }
            catch (PlayoutHostCommandException ex)
            {
                _logger?.Warning("Playout", $"Today's grid skipped {channel.Name}: {ex.Code}");
            }
        }

        // The new rows replace the grid in one pass; `HasTodayGrid` turns false when no channel
        // produced a row.
        SetOnUi(() =>
        {
            TodayGrid.Clear();
            foreach (var row in rows)
            {
                TodayGrid.Add(row);
            }
            HasTodayGrid = TodayGrid.Count > 0;
        });
    }
    /// <summary>
    /// Day view is whatever remains when neither the week flag nor the rules flag is set.
    /// </summary>
    public bool IsScheduleDayView => !IsScheduleWeekView && !IsScheduleRulesView;

    public bool IsScheduleDayWorkspaceVisible => HasSchedule && IsScheduleDayView;

    public bool IsScheduleWeekPanelVisible => IsScheduleSection && IsScheduleWeekView;

    public bool IsScheduleRulesPanelVisible => IsScheduleSection && IsScheduleRulesView;

    /// <summary>
    /// The week and rules views count here even when no day schedule is loaded.
    /// </summary>
    public bool HasScheduleOrWeek => HasSchedule || !IsScheduleDayView;

    public ObservableCollection<PlayoutScheduleWeekDayViewModel> ScheduleWeekDays { get; } = new();

    private async Task RefreshScheduleRulesSafeAsync()
    {
        try
        {
            await RefreshScheduleRulesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Reading the schedule rules failed", ex);
        }
    }

    /// <summary>
    /// These five derived properties raise no change notice of their own, so this method raises all
    /// of them together.
    /// </summary>
    internal void NotifyScheduleViewVisibility()
    {
        OnPropertyChanged(nameof(IsScheduleDayView));
        OnPropertyChanged(nameof(IsScheduleDayWorkspaceVisible));
        OnPropertyChanged(nameof(IsScheduleWeekPanelVisible));
        OnPropertyChanged(nameof(IsScheduleRulesPanelVisible));
        OnPropertyChanged(nameof(HasScheduleOrWeek));
    }

    /// <summary>
    /// Returning to the day view clears both other view flags.
    /// </summary>
    [RelayCommand]
    private void ShowScheduleDayView()
    {
        IsScheduleWeekView = false;
        IsScheduleRulesView = false;
    }

    [RelayCommand]
    private void ShowScheduleWeekView() => IsScheduleWeekView = true;

    [RelayCommand]
    private void ShowScheduleRulesView() => IsScheduleRulesView = true;

    /// <summary>The week of the selected day: rewound to its local Monday.</summary>
    internal DateOnly ScheduleWeekStart()
    {
        // Falls back to today when the selected date text does not parse.
        var anchor = TryScheduleDate(out var parsed) ? parsed : DateOnly.FromDateTime(DateTime.Today);
        // Maps Monday to 0 and Sunday to 6. A Sunday (value 0) gives (0-1+7)%7 = 6 days back; a
        // Wednesday (3) gives 2.
        var daysSince = ((int)anchor.DayOfWeek - 1 + 7) % 7;
        return anchor.AddDays(-daysSince);
    }

    [RelayCommand]
    private Task ScheduleWeekEarlier() => ShiftScheduleWeekAsync(-7);

    [RelayCommand]
    private Task ScheduleWeekLater() => ShiftScheduleWeekAsync(7);

    /// <summary>
    /// Moves the selected date, not the week start, by whole weeks and then reloads the week. An
    /// unparsable selected date leaves everything as it was.
    /// </summary>
    private async Task ShiftScheduleWeekAsync(int days)
    {
        if (!TryScheduleDate(out var current))
        {
            return;
        }
        await SelectScheduleDateAsync(current.AddDays(days).ToDateTime(TimeOnly.MinValue));
        await RefreshScheduleWeekAsync(CancellationToken.None);
    }

    [RelayCommand]
    private async Task OpenScheduleWeekDay(PlayoutScheduleWeekDayViewModel? day)
    {
        // Day cards carry their date as yyyy-MM-dd text, parsed with the invariant culture.
        if (day is null || !DateOnly.TryParseExact(day.BroadcastDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return;
        }
        // The week view is closed before the day is selected, so the day view shows the chosen
        // date.
        IsScheduleWeekView = false;
        await SelectScheduleDateAsync(date.ToDateTime(TimeOnly.MinValue));
    }

    internal void BeginCopyFromWeekDay(string sourceDate, string targetDate)
    {
        // Copying a day onto itself, or doing it without configure rights, is ignored.
        if (!CanConfigure || sourceDate == targetDate) return;
        // Both dates must parse as yyyy-MM-dd, though only the source date is kept.
        if (!DateOnly.TryParseExact(sourceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var source)
            || !DateOnly.TryParseExact(targetDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return;
        }
        // Copy-a-day works on the visible date, so the target day is selected first.
        ScheduleDateText = targetDate;
        BeginCopyScheduleDay();
        // If the copy dialog did not open, the source choice is not touched.
        if (!IsScheduleCopyDayOpen) return;
        // `Single` throws unless exactly one option has the id "PickADate".
        SelectedScheduleCopySource = ScheduleCopySources.Single(option => option.Id == "PickADate");
        ScheduleCopyPickedDate = source.ToDateTime(TimeOnly.MinValue);
    }

    private async Task RefreshScheduleWeekSafeAsync()
    {
        try
        {
            await RefreshScheduleWeekAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger?.Error("Playout", "Reading the schedule week failed", ex);
        }
    }

    /// <summary>
    /// Loads the active channel's seven-day overview starting at the Monday of the selected date.
    /// Host errors are shown through `SetHostError`, and any other exception is left to the caller.
    /// </summary>
    internal async Task RefreshScheduleWeekAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null)
        {
            return;
        }
        var start = ScheduleWeekStart();
        try
        {
            var snapshot = await _client.GetScheduleWeekAsync(
                new GetPlayoutScheduleWeekRequest(ActiveChannel.Id, start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                cancellationToken);
            SetOnUi(() =>
            {
                ApplyScheduleWeek(snapshot);
            });
        }
        catch (PlayoutHostCommandException ex)
        {
            SetOnUi(() => SetHostError(ex));
        }
    }

    /// <summary>
    /// Rebuilds the week cards, marking the one whose date text equals the selected date. The range
    /// label uses the first and last day, and is empty when the week has no days.
    /// </summary>
    internal void ApplyScheduleWeek(PlayoutScheduleWeekSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var selected = ScheduleDateText;
        ScheduleWeekDays.Clear();
        foreach (var day in snapshot.Days)
        {
            ScheduleWeekDays.Add(PlayoutScheduleWeekDayViewModel.FromDto(day, day.BroadcastDate == selected));
        }
        ScheduleWeekRangeText = snapshot.Days.Length == 0
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutWeekRange", "{0} — {1}"),
                snapshot.Days[0].BroadcastDate,
                snapshot.Days[^1].BroadcastDate);
    }

    public ObservableCollection<PlayoutScheduleTemplateViewModel> ScheduleTemplates { get; } = new();

    public ObservableCollection<PlayoutScheduleCopyNoteViewModel> ScheduleTemplateNotes { get; } = new();

    public bool HasScheduleTemplates => ScheduleTemplates.Count > 0;

    /// <summary>
    /// Trimming means a name made only of spaces cannot be saved.
    /// </summary>
    public bool CanSaveScheduleTemplate => CanConfigure && ScheduleTemplateName.Trim().Length > 0;

    public bool CanApplyScheduleTemplate => CanConfigure && SelectedScheduleTemplate is not null;

    /// <summary>
    /// Resets the name box, the last report and any setup error before opening the dialog and
    /// loading the list.
    /// </summary>
    [RelayCommand]
    private async Task OpenScheduleTemplates()
    {
        if (!CanConfigure || ActiveChannel is null)
        {
            return;
        }
        ScheduleTemplateName = string.Empty;
        ClearScheduleTemplateReport();
        ClearSetupError();
        IsScheduleTemplateOpen = true;
        await RefreshScheduleTemplatesAsync(CancellationToken.None);
    }

    [RelayCommand]
    private void CloseScheduleTemplates()
    {
        IsScheduleTemplateOpen = false;
        ClearSetupError();
    }

    internal async Task RefreshScheduleTemplatesAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null)
        {
            return;
        }
        try
        {
            var snapshot = await _client.GetScheduleTemplatesAsync(new GetPlayoutScheduleTemplatesRequest(ActiveChannel.Id), cancellationToken);
            SetOnUi(() =>
            {
                ApplyScheduleTemplates(snapshot);
            });
        }
        catch (PlayoutHostCommandException ex)
        {
            SetOnUi(() => SetHostError(ex));
        }
    }

    /// <summary>
    /// Keeps the selection on the same template id after a reload. Otherwise it falls back to the
    /// first template, or null when the list is empty. The count-based `HasScheduleTemplates` is
    /// raised by hand.
    /// </summary>
    internal void ApplyScheduleTemplates(PlayoutScheduleTemplatesSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var selected = SelectedScheduleTemplate?.Id;
        ScheduleTemplates.Clear();
        foreach (var template in snapshot.Templates)
        {
            ScheduleTemplates.Add(PlayoutScheduleTemplateViewModel.FromDto(template));
        }
        SelectedScheduleTemplate = ScheduleTemplates.FirstOrDefault(item => item.Id == selected) ?? ScheduleTemplates.FirstOrDefault();
        OnPropertyChanged(nameof(HasScheduleTemplates));
    }

    /// <summary>
    /// Saves the day shown in `ScheduleDateText` as a template under the trimmed name. It reports
    /// the block and item counts returned by the host, clears the name and reloads the list. Host
    /// errors go to `SetHostError`, and other exceptions show their message as a setup error.
    /// </summary>
    [RelayCommand]
    private async Task SaveScheduleTemplate()
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null || !CanSaveScheduleTemplate)
        {
            return;
        }
        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.SaveScheduleTemplateAsync(
                new SavePlayoutScheduleTemplateRequest(ActiveChannel.Id, ScheduleDateText, ScheduleTemplateName.Trim()));
            ClearScheduleTemplateReport();
            SetScheduleTemplateStatus(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Localization.Get("playoutTemplateSaved", "Saved “{0}”: {1} blocks, {2} items"),
                    response.Template.Name,
                    response.Template.BlockCount,
                    response.Template.EventCount),
                "Healthy");
            ScheduleTemplateName = string.Empty;
            await RefreshScheduleTemplatesAsync(CancellationToken.None);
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
    /// The `IsBusy` check keeps a second apply from starting while one is running.
    /// </summary>
    [RelayCommand]
    private async Task ApplyScheduleTemplate()
    {
        if (IsBusy || _client is not { IsConnected: true } || ActiveChannel is null || SelectedScheduleTemplate is not { } template)
        {
            return;
        }
        // The draft as it stood before the request is kept so the change can be recorded after the
        // new schedule arrives.
        var before = CurrentScheduleDraft;
        ClearScheduleTemplateReport();
        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.ApplyScheduleTemplateAsync(
                new ApplyPlayoutScheduleTemplateRequest(ActiveChannel.Id, ScheduleDateText, template.Id, ObservedScheduleTarget()));
            // The order matters: the returned schedule is shown first, then the change is
            // recorded, then the report is built, and the week is reloaded last so its cards
            // reflect the new day.
            ApplyScheduleSnapshot(response.Schedule);
            RecordBulkScheduleChange(before);
            ApplyScheduleTemplateReport(response, template.Name, ScheduleDateText);
            await RefreshScheduleWeekAsync(CancellationToken.None);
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
    /// Deleting takes two steps. The template waits in `_pendingScheduleTemplateDelete` until the
    /// user confirms or cancels.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteScheduleTemplate(PlayoutScheduleTemplateViewModel? template)
    {
        if (!CanConfigure || template is null)
        {
            return;
        }
        _pendingScheduleTemplateDelete = template;
        ScheduleTemplateDeleteMessage = string.Format(
            CultureInfo.CurrentCulture,
            Localization.Get("playoutTemplateDeleteConfirm", "Delete the template “{0}”? Days already laid out from it are not changed."),
            template.Name);
        IsScheduleTemplateDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteScheduleTemplate()
    {
        _pendingScheduleTemplateDelete = null;
        IsScheduleTemplateDeleteConfirmationOpen = false;
    }

    /// <summary>
    /// The pending template is cleared before the await, so a repeated confirm finds null and
    /// deletes nothing.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteScheduleTemplate()
    {
        var template = _pendingScheduleTemplateDelete;
        _pendingScheduleTemplateDelete = null;
        IsScheduleTemplateDeleteConfirmationOpen = false;
        await DeleteScheduleTemplateAsync(template);
    }

    private async Task DeleteScheduleTemplateAsync(PlayoutScheduleTemplateViewModel? template)
    {
        if (_client is not { IsConnected: true } || template is null || !CanConfigure)
        {
            return;
        }
        try
        {
            IsBusy = true;
            // The template's revision is sent with its id.
            await _client.DeleteScheduleTemplateAsync(new DeletePlayoutScheduleTemplateRequest(template.Id, template.Revision));
            await RefreshScheduleTemplatesAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetHostError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearScheduleTemplateReport()
    {
        ScheduleTemplateNotes.Clear();
        SetScheduleTemplateStatus(string.Empty, "Muted");
    }

    /// <summary>
    /// Fills the notes list and summary for an applied template. The tone is Warning when any
    /// source went unresolved or any note came back. For example, 12 items with 0 unresolved and no
    /// notes gives Healthy.
    /// </summary>
    internal void ApplyScheduleTemplateReport(ApplyPlayoutScheduleTemplateResponse response, string templateName, string broadcastDate)
    {
        ArgumentNullException.ThrowIfNull(response);
        ScheduleTemplateNotes.Clear();
        foreach (var note in response.Notes)
        {
            ScheduleTemplateNotes.Add(PlayoutScheduleCopyNoteViewModel.FromDto(note));
        }
        SetScheduleTemplateStatus(
            string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutTemplateApplied", "Laid “{0}” onto {1}: {2} items, {3} sources not found"),
                templateName,
                broadcastDate,
                response.EventCount,
                response.UnresolvedCount),
            response.UnresolvedCount > 0 || response.Notes.Length > 0 ? "Warning" : "Healthy");
    }

    /// <summary>
    /// Text and tone are always set as a pair.
    /// </summary>
    private void SetScheduleTemplateStatus(string text, string tone)
    {
        ScheduleTemplateStatusText = text;
        ScheduleTemplateStatusTone = tone;
    }

    /// <summary>
    /// Remembers which close command to run if the user confirms. Without one, it uses
    /// `CloseDialogCommand`.
    /// </summary>
    [RelayCommand]
    private void ConfirmDiscardEdits(ICommand? close)
    {
        _pendingDiscardClose = close ?? CloseDialogCommand;
        IsDiscardEditsConfirmationOpen = true;
    }

    [RelayCommand]
    private void KeepEditing()
    {
        _pendingDiscardClose = null;
        IsDiscardEditsConfirmationOpen = false;
    }

    /// <summary>
    /// The stored command is cleared before it runs, and it runs only if its `CanExecute` allows.
    /// </summary>
    [RelayCommand]
    private void DiscardEdits()
    {
        var close = _pendingDiscardClose;
        _pendingDiscardClose = null;
        IsDiscardEditsConfirmationOpen = false;
        if (close is not null && close.CanExecute(null))
        {
            close.Execute(null);
        }
    }

    /// <summary>
    /// Waits up to five seconds for `_refreshLock` and returns a reservation built on it. It
    /// returns null on a timeout or when the lock has been disposed. A token cancelled before or
    /// during the wait throws instead.
    /// </summary>
    internal async Task<IDisposable?> ReserveUpdateRefreshAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return await _refreshLock.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                ? new UpdateRefreshReservation(_refreshLock)
                : null;
        }
        catch (ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A negative verdict with the code update.blocked.
    /// </summary>
    private static MaintenanceVerdict UpdateReadinessUnavailable() => new(
        false,
        "update.blocked",
        "The broadcast server could not confirm update readiness.");

    /// <summary>
    /// Reads the host's web monitor state into the form. Host errors become the monitor status, and
    /// other exceptions reach the caller.
    /// </summary>
    public async Task RefreshWebMonitorAsync()
    {
        if (_client is not { IsConnected: true } client)
        {
            return;
        }
        try
        {
            var snapshot = await client.GetWebMonitorAsync();
            ApplyWebMonitor(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetWebMonitorStatus(PlayoutHostCodes.Describe(ex.Code, ex.HostMessage), isError: true);
        }
    }

    /// <summary>
    /// Copies the host state into the form and empties the token box, so a stored token is only
    /// signalled through `WebMonitorHasStoredToken`, never shown. Status priority runs as follows:
    /// a last error code first, then turned on but not listening, otherwise blank.
    /// </summary>
    internal void ApplyWebMonitor(PlayoutWebMonitorSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        WebMonitorEnabled = snapshot.Enabled;
        WebMonitorAddress = snapshot.BindAddress;
        WebMonitorPort = snapshot.Port.ToString();
        WebMonitorRequiresToken = snapshot.RequiresToken;
        WebMonitorHasStoredToken = snapshot.HasToken;
        WebMonitorToken = string.Empty;
        WebMonitorRemoveToken = false;
        IsWebMonitorListening = snapshot.Listening;
        WebMonitorUrlText = snapshot.Url ?? string.Empty;
        if (!string.IsNullOrEmpty(snapshot.LastErrorCode))
        {
            SetWebMonitorStatus(PlayoutHostCodes.Describe(snapshot.LastErrorCode, null), isError: true);
        }
        else if (snapshot.Enabled && !snapshot.Listening)
        {
            SetWebMonitorStatus(Localization.Get("playoutMonitorStarting", "Turned on; opening its port."), isError: false);
        }
        else
        {
            SetWebMonitorStatus(string.Empty, isError: false);
        }
    }

    /// <summary>
    /// Validates the port text first. It then applies any token change, saves the settings and
    /// reads the host state back into the form.
    /// </summary>
    [RelayCommand]
    private async Task SaveWebMonitorAsync()
    {
        if (_client is not { IsConnected: true } client)
        {
            return;
        }
        // Only a whole number is accepted here; no range is checked before sending.
        if (!int.TryParse(WebMonitorPort, out var port))
        {
            SetWebMonitorStatus(Localization.Get("playoutMonitorPortInvalid", "The port must be a number."), isError: true);
            return;
        }
        try
        {
            IsBusy = true;
            await ApplyWebMonitorTokenAsync(client);
            await client.SaveWebMonitorAsync(new SavePlayoutWebMonitorRequest(WebMonitorEnabled, WebMonitorAddress, port));
            var snapshot = await client.GetWebMonitorAsync();
            ApplyWebMonitor(snapshot);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetWebMonitorStatus(PlayoutHostCodes.Describe(ex.Code, ex.HostMessage), isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveRedundancyAsync()
    {
        if (_client is not { IsConnected: true } client)
        {
            return;
        }
        // All three numeric fields must parse before anything is sent to the host.
        if (!int.TryParse(RedundancyListenerPort, out var listenerPort) || !int.TryParse(RedundancyPeerPort, out var peerPort)
            || !int.TryParse(RedundancyIntervalSeconds, out var interval))
        {
            SetRedundancyStatus(Localization.Get("validationInteger", "Enter a whole number."), isError: true);
            return;
        }
        try
        {
            IsBusy = true;
            // As with the web monitor: removing the key wins over a typed one and a blank key box
            // leaves the stored key; the key goes first, then the settings, and the host's state
            // comes back into the form.
            if (RedundancyRemoveKey)
            {
                await client.ClearRedundancyKeyAsync();
            }
            else if (!string.IsNullOrWhiteSpace(RedundancyKey))
            {
                await client.SetRedundancyKeyAsync(RedundancyKey);
            }
            // The host's saved redundancy state, not the typed values, is what goes back into the
            // form.
            var saved = await client.SaveRedundancyAsync(new SavePlayoutRedundancyRequest(SelectedRedundancyRole.Id, RedundancyListenerEnabled,
                RedundancyListenerAddress, listenerPort, RedundancyPeerAddress, peerPort, RedundancyReplicationEnabled, interval));
            ApplyRedundancy(saved.Redundancy);
        }
        catch (PlayoutHostCommandException ex)
        {
            SetRedundancyStatus(PlayoutHostCodes.Describe(ex.Code, ex.HostMessage), isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The remove flag wins over a typed token, and a blank box leaves the stored token unchanged.
    /// </summary>
    private async Task ApplyWebMonitorTokenAsync(PlayoutHostClient client)
    {
        if (WebMonitorRemoveToken)
        {
            await client.ClearWebMonitorTokenAsync();
            return;
        }
        if (!string.IsNullOrWhiteSpace(WebMonitorToken))
        {
            await client.SetWebMonitorTokenAsync(WebMonitorToken);
        }
    }

    /// <summary>
    /// Text and error flag are set together, so an empty text with false clears the status.
    /// </summary>
    private void SetWebMonitorStatus(string text, bool isError)
    {
        WebMonitorStatusText = text;
        IsWebMonitorStatusError = isError;
    }
}
