/*
 * Exports reports to files and drives the active channel's runtime through host commands. The
 * export commands ask the connected client for content, let the operator pick a path in the file
 * dialog, write the file and set a status line. The operations export also fills the preview rows
 * and the block summary. Channel control follows a begin/confirm pattern: a Begin command checks a
 * Can… property and opens a confirmation, and the Confirm command sends the request, applies the
 * returned runtime and refreshes the workspace. Most runtime commands hold IsBusy while they run
 * and call NotifyRuntimePermissionsChanged in finally, so the Can… properties are read again. A
 * channel start runs through a cancellable operation kept in _channelStartOperation, so
 * CancelChannelStart can reach it.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Core;
using System.Globalization;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// A restore failure answered as a sentence.
    /// </summary>
    private static string RejectionText(string code) => code switch
    {
        "backup.corrupt" or "backup.unreadable" =>
            Localization.Get("playoutBackupCorrupt", "the file is damaged — take an earlier copy"),
        "backup.schema_newer" =>
            Localization.Get("playoutBackupNewer", "it was made by a newer version of the program — update first"),
        "backup.not_playout" =>
            Localization.Get("playoutBackupForeign", "this is not a Playout database"),
        "backup.missing" =>
            Localization.Get("playoutBackupMissing", "the file is no longer there"),
        _ => code ?? string.Empty,
    };

    /// <summary>
    /// Sets the maintenance message and its error flag together, so the flag always describes the
    /// text just shown.
    /// </summary>
    private void SetMaintenanceStatus(string text, bool isError)
    {
        MaintenanceStatusText = text;
        IsMaintenanceStatusError = isError;
    }

    /// <summary>
    /// Raises change notices for the two maintenance-dependent Can properties, so bound buttons
    /// query them again after maintenance state changes.
    /// </summary>
    private void NotifyMaintenanceChanged()
    {
        OnPropertyChanged(nameof(CanRunMaintenance));
        OnPropertyChanged(nameof(CanActOnSelectedBackup));
    }

    /// <summary>
    /// Adds CanExportOperations to the maintenance notices, for changes that affect both reporting
    /// and maintenance.
    /// </summary>
    private void NotifyReportingAvailability()
    {
        NotifyMaintenanceChanged();
        OnPropertyChanged(nameof(CanExportOperations));
    }

    /// <summary>Builds and saves the programme guide of what was actually on air.</summary>
    [RelayCommand]
    private async Task ExportEpg()
    {
        // Reads ActiveChannel once, so the request below uses this channel even if the selection
        // changes during the awaits.
        var channel = ActiveChannel;
        // A missing channel, a disconnected client, a missing dialog or an export already running
        // ends the command. Only the missing dialog gets a status message; the other cases return
        // silently.
        if (channel is null || _client is not { IsConnected: true } || _fileDialog is null || IsExporting)
        {
            if (_fileDialog is null)
            {
                SetExportStatus(Localization.Get("playoutExportNoDialog", "Saving files is unavailable in this window."), isError: true);
            }

            return;
        }

        // The flag is raised before the first await, so a second press finds it set. The finally
        // below clears it on every path, including the early returns inside try.
        IsExporting = true;
        OnPropertyChanged(nameof(CanExportOperations));
        try
        {
            var export = await _client.ExportEpgAsync(
                new ExportPlayoutEpgRequest(channel.Id, NormalizeDate(ExportFromDate), NormalizeDate(ExportToDate)));
            // With no programmes, no file dialog opens. The status lists at most seven of the
            // unpublished days: ten empty days show only the first seven. With no such days, it
            // falls back to the plain "no programmes" text.
            if (export.ProgrammeCount == 0)
            {
                SetExportStatus(export.DaysWithoutPublishedSchedule.Length > 0
                    ? string.Format(CultureInfo.CurrentCulture,
                        Localization.Get("playoutExportEpgNothingPublished", "Nothing is published in that period: {0}"),
                        string.Join(", ", export.DaysWithoutPublishedSchedule.Take(7)))
                    : Localization.Get("playoutExportEpgEmpty", "That period has no programmes."),
                    isError: false);
                return;
            }

            var path = await _fileDialog.SaveFileAsync(
                Localization.Get("playoutExportEpgTitle", "Save the programme guide"),
                export.SuggestedFileName, "XMLTV", "*.xml");
            // A null path means the operator closed the dialog; nothing is written and the
            // previous status stays.
            if (path is null)
            {
                return;
            }

            // The XMLTV text is written as UTF-8 without a byte order mark (false), unlike the CSV
            // export below, which writes one.
            await File.WriteAllTextAsync(path, export.Content, new UTF8Encoding(false));
            // The status names only the file, not its folder. Unpublished days are again capped at
            // seven, and the count is formatted with group separators, so 12345 reads as "12,345"
            // in an English culture.
            SetExportStatus(export.DaysWithoutPublishedSchedule.Length > 0
                ? string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutExportEpgSavedPartial", "Saved {0:N0} programmes to {1}. Days with nothing published: {2}"),
                    export.ProgrammeCount, Path.GetFileName(path), string.Join(", ", export.DaysWithoutPublishedSchedule.Take(7)))
                : string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutExportEpgSaved", "Saved {0:N0} programmes to {1}"),
                    export.ProgrammeCount, Path.GetFileName(path)), isError: false);
        }
        catch (Exception exception)
        {
            // Failures from the host call, the dialog or the file write all land here. The detail
            // goes only to the logger, which may be null, and the operator sees one generic
            // message.
            _logger?.Error("Playout", "Exporting the programme guide failed", exception);
            SetExportStatus(Localization.Get("playoutExportEpgFailed", "The guide could not be built."), isError: true);
        }
        finally
        {
            IsExporting = false;
            OnPropertyChanged(nameof(CanExportOperations));
        }
    }

    /// <summary>
    /// Writes the report rows as CSV with a UTF-8 BOM, and refuses to run while exporting is not
    /// allowed. A capped report says so rather than pass for the whole period.
    /// </summary>
    [RelayCommand]
    private async Task ExportOperations()
    {
        // The dialog is checked first, so a window without one reports that rather than the
        // blocked message.
        if (_fileDialog is null)
        {
            SetExportStatus(Localization.Get("playoutExportNoDialog", "Saving files is unavailable in this window."), isError: true);
            return;
        }

        // When CanExportOperations is false, nothing is sent and the operator is told to stop the
        // channel.
        if (!CanExportOperations)
        {
            SetExportStatus(Localization.Get("playoutExportBlocked", "Stop the channel before exporting."), isError: true);
            return;
        }

        try
        {
            // Asks for CSV over the same normalized date range as the guide export.
            var export = await _client!.ExportOperationsAsync(new ExportPlayoutOperationsRequest(
                ActiveChannel!.Id,
                NormalizeDate(ExportFromDate),
                NormalizeDate(ExportToDate),
                PlayoutExportFormat.Csv));
            // The preview is applied before the dialog opens, so the on-screen rows and totals
            // update even if the operator then cancels the save.
            ApplyExportPreview(export);

            // The default suggestion, replaced below when the host reports that the rows were cut.
            var suggested = "playout-operations.csv";
            if (export.Truncated)
            {
                // A capped report names itself, so a filled file cannot pass for the whole period.
                suggested = "playout-operations-first-5000.csv";
            }

            var path = await _fileDialog.SaveFileAsync(
                Localization.Get("playoutExportTitle", "Save the operations report"),
                suggested, "CSV", "*.csv");
            // A null path means the save was cancelled; the preview applied above stays on screen.
            if (path is null)
            {
                return;
            }

            // UTF8Encoding(true) emits a byte order mark at the start of the CSV, so tools that
            // look for it read the text as UTF-8.
            await File.WriteAllTextAsync(path, export.Content, new UTF8Encoding(true));
            // The count comes from the response's RowCount, not from the preview rows, and the
            // Truncated flag picks the capped wording.
            SetExportStatus(ExportSavedText(export.RowCount, Path.GetFileName(path), export.Truncated), isError: false);
        }
        catch (Exception exception)
        {
            // Any failure is logged and shown generically; a preview already applied before the
            // failure stays visible.
            _logger?.Error("Playout", "Operations export failed", exception);
            SetExportStatus(Localization.Get("playoutExportFailed", "The report could not be saved."), isError: true);
        }
    }

    /// <summary>
    /// The save confirmation: a capped write must not read as if it holds the whole period.
    /// </summary>
    internal static string ExportSavedText(int rowCount, string fileName, bool truncated) => truncated
        ? string.Format(CultureInfo.CurrentCulture,
            Localization.Get("playoutExportSavedTruncated",
                "Saved the first {0:N0} records to {1}. The report was cut at 5 000 rows — narrow the period."),
            rowCount, fileName)
        : string.Format(CultureInfo.CurrentCulture,
            Localization.Get("playoutExportSaved", "Saved {0:N0} records to {1}"),
            rowCount, fileName);

    /// <summary>
    /// Seam for tests: what the Export button does with a successful response, without
    /// a host behind it.
    /// </summary>
    internal void RenderExportPreview(PlayoutOperationsExportResponse export) => ApplyExportPreview(export);

    /// <summary>
    /// Captured exports render through <see cref="PlayoutExportPreviewRowViewModel"/>, not the
    /// screen's text builders.
    /// </summary>
    private void ApplyExportPreview(PlayoutOperationsExportResponse export)
    {
        // Cleared before refilling, so a second export replaces the preview rather than appending
        // to it. Null PreviewRows counts as an empty list.
        ExportPreviewRows.Clear();
        foreach (var row in export.PreviewRows ?? Array.Empty<PlayoutExportRowDto>())
        {
            ExportPreviewRows.Add(PlayoutExportPreviewRowViewModel.FromDto(row));
        }

        // Same rule for the block summary: cleared first, and null Blocks counts as empty.
        ExportBlockSummary.Clear();
        foreach (var block in export.Blocks ?? Array.Empty<PlayoutBlockSummaryDto>())
        {
            ExportBlockSummary.Add(PlayoutBlockSummaryViewModel.FromDto(block));
        }

        // The summary uses the export's own totals and never adds up ExportPreviewRows.
        ExportSummaryText = export.ItemCount == 0
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture,
                Localization.Get("playoutExportSummary", "Delivered {0:N0} of {1:N0}, missed {2:N0}"),
                export.DeliveredCount, export.ItemCount, export.MissedCount);

        // HasExportPreview is a computed property, so it is raised by hand once both collections
        // and the summary are rebuilt.
        OnPropertyChanged(nameof(HasExportPreview));
    }

    /// <summary>
    /// Keeps the export message and its error flag in step, as the maintenance setter does.
    /// </summary>
    private void SetExportStatus(string text, bool isError)
    {
        ExportStatusText = text;
        IsExportStatusError = isError;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; any other text is trimmed, so a padded entry is
    /// sent without its surrounding spaces.
    /// </summary>
    internal static string? NormalizeDate(string text)
        => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// True only while a start runs and no cancel is already underway, so a second cancel press
    /// does nothing.
    /// </summary>
    public bool CanCancelChannelStart => IsChannelStartInProgress && !IsCancellingChannelStart;

    /// <summary>
    /// Whether the channel's on-air slate may stand in until the day is published: the channel
    /// must have a slate revision of its own.
    /// </summary>
    public bool CanStartWithSlate => IsSelectedMediaRevision(ActiveChannel?.DefaultSlateAssetRevisionId);

    /// <summary>
    /// The hint follows CanStartWithSlate: it explains the slate start when a slate revision is
    /// set, and otherwise points to the channel setting.
    /// </summary>
    public string StartWithSlateHintText => CanStartWithSlate
        ? Localization.Get("playoutRuntimeStartSlateUntilPublishedHint", "The channel goes on air showing its slate and joins the schedule for this broadcast day the moment it is published.")
        : Localization.Get("playoutRuntimeStartSlateUnavailableHint", "No on-air slate is set on this channel. Channel settings → On-air slate.");

    /// <summary>
    /// Runs the preflight checks again without opening the start confirmation, and rebuilds the
    /// issue list the same way BeginChannelStart does.
    /// </summary>
    private async Task RevalidateChannelStartAsync()
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            // The request carries StartWithSlateUntilPublished, so the checks reflect the slate
            // option currently chosen.
            var response = await _client.ValidateChannelAsync(
                new ValidatePlayoutChannelRequest(ActiveChannel.Id, StartWithSlateUntilPublished));
            // The runtime from the validation is applied before the issue list is rebuilt.
            ApplyRuntime(response.Runtime);
            // Cleared and refilled. Each item's text is localized from its code and detail, and
            // the raw code and severity are kept.
            ChannelPreflightIssues.Clear();
            foreach (var issue in response.Issues)
            {
                ChannelPreflightIssues.Add(new PlayoutChannelRuntimeIssueItemViewModel(
                    issue.Code, LocalizeRuntimeIssue(issue.Code, issue.Detail), issue.Severity));
            }

            // ChannelStartDisabledHint reads both the start flag and the issue list, so it is
            // raised only after both are set.
            ChannelPreflightCanStart = response.CanStart;
            OnPropertyChanged(nameof(HasChannelPreflightIssues));
            OnPropertyChanged(nameof(ChannelStartDisabledHint));
        }
        catch (PlayoutHostCommandException exception)
        {
            // Host command errors are localized by their code; any other exception shows its raw
            // message.
            SetSetupError(LocalizeRuntimeCommandError(exception.Code, exception.Message));
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            // Runs on success and failure alike, so the Can… properties are read again once IsBusy
            // is false.
            NotifyRuntimePermissionsChanged();
        }
    }

    public ObservableCollection<PlayoutChannelRuntimeIssueItemViewModel> ChannelPreflightIssues { get; } = new();

    /// <summary>
    /// The state strings are compared exactly; a null or unknown state counts as not operational.
    /// Arming and Stopping count here but not in IsChannelOnAir.
    /// </summary>
    public bool IsChannelOperational
        => ChannelRuntime?.State is
            "Arming" or "OnAir" or "Degraded" or "Recovering" or "Stopping";

    /// <summary>
    /// Only these three states allow hold, resume, take and return to live; Arming and Stopping do
    /// not.
    /// </summary>
    public bool IsChannelOnAir
        => ChannelRuntime?.State is "OnAir" or "Degraded" or "Recovering";

    /// <summary>
    /// A start may begin only from no state, Idle, Ready or Failed. A channel in Stopping can
    /// neither start nor stop.
    /// </summary>
    public bool CanBeginChannelStart
        => ActiveChannel is not null
            && IsHostReady
            && !IsBusy
            && !IsMonitorMode
            && ChannelRuntime?.State is null or "Idle" or "Ready" or "Failed";

    /// <summary>
    /// Stop is offered in Arming, OnAir, Degraded and Recovering; Stopping is excluded, so a second
    /// stop cannot be sent.
    /// </summary>
    public bool CanBeginChannelStop
        => IsChannelOperational
            && ChannelRuntime?.State != "Stopping"
            && !IsBusy
            && !IsMonitorMode;

    /// <summary>
    /// A missing runtime reads as not held.
    /// </summary>
    public bool IsChannelHeld => ChannelRuntime?.IsHeld ?? false;

    /// <summary>
    /// Hold and resume exclude each other through IsChannelHeld, and both need an on-air state and
    /// control mode.
    /// </summary>
    public bool CanHoldChannel => IsChannelOnAir && !IsChannelHeld && !IsBusy && !IsMonitorMode;

    public bool CanResumeChannel => IsChannelOnAir && IsChannelHeld && !IsBusy && !IsMonitorMode;

    /// <summary>
    /// Take needs a non-blank NextActionId from the runtime; an empty or whitespace id disables it.
    /// </summary>
    public bool CanBeginTakeNext
        => IsChannelOnAir
            && !string.IsNullOrWhiteSpace(ChannelRuntime?.NextActionId)
            && !IsBusy
            && !IsMonitorMode;

    /// <summary>
    /// Skip is offered under exactly the same conditions as take.
    /// </summary>
    public bool CanBeginSkipNext => CanBeginTakeNext;

    /// <summary>
    /// Besides on-air and not busy, this depends on the host's own CanReturnToLive flag; a missing
    /// runtime reads as false.
    /// </summary>
    public bool CanReturnToLive => IsChannelOnAir && (ChannelRuntime?.CanReturnToLive ?? false) && !IsBusy;

    public bool IsWaitingForOperator => IsChannelOnAir && ChannelRuntime?.WaitingForEventId is not null;

    /// <summary>
    /// Prefers the waiting event's title and falls back to its id; with no waiting event, the text
    /// is empty.
    /// </summary>
    public string OperatorWaitText => ChannelRuntime?.WaitingForEventId is not null
        ? string.Format(Localization.Get("playoutOperatorWaiting", "Waiting for the operator: {0} — Take (T)"),
            ChannelRuntime.WaitingForEventTitle ?? ChannelRuntime.WaitingForEventId)
        : string.Empty;

    /// <summary>
    /// Falls back from the next event's title to its id, then to a localized placeholder.
    /// </summary>
    public string SkipTargetTitle => ChannelRuntime?.NextEventTitle
        ?? ChannelRuntime?.NextEventId
        ?? Localization.Get("playoutRuntimeNextUnknown", "the next item");

    public bool HasChannelPreflightIssues => ChannelPreflightIssues.Count > 0;

    public string ChannelStartDisabledHint
    {
        get
        {
            if (ChannelPreflightCanStart)
            {
                return string.Empty;
            }

            // Only severities equal to "Blocking" are counted. For example, CanStart false with
            // two blocking issues and one warning gives "2 check(s) still block the start". With
            // none blocking, for instance before any check has run, it asks for the checks
            // instead.
            var blockingCount = ChannelPreflightIssues.Count(issue => issue.Severity == "Blocking");
            return blockingCount == 0
                ? Localization.Get("playoutRuntimeStartNotCheckedHint", "Run the checks first.")
                : string.Format(CultureInfo.CurrentCulture,
                    Localization.Get("playoutRuntimeStartBlockedHint", "{0} check(s) still block the start."), blockingCount);
        }
    }

    [RelayCommand]
    private async Task FixPreflightIssue(PlayoutChannelRuntimeIssueItemViewModel? issue)
    {
        // An issue without a fix, or a null parameter, does nothing.
        if (issue is null || !issue.HasFix)
        {
            return;
        }
        // The confirmation closes before the operator is sent to the fix.
        IsChannelStartConfirmationOpen = false;
        // Fixes in channel settings open the channel and skip the section switch below.
        if (issue.FixInChannelSettings)
        {
            OpenChannelCommand.Execute(ActiveChannel);
            return;
        }
        // A section not listed here only closes the confirmation.
        switch (issue.FixSection)
        {
            case PlayoutChannelSection.Schedule:
                await ShowScheduleSectionCommand.ExecuteAsync(null);
                break;
            case PlayoutChannelSection.Media:
                await ShowMediaSectionCommand.ExecuteAsync(null);
                break;
            case PlayoutChannelSection.LiveInputs:
                await ShowLiveInputsSectionCommand.ExecuteAsync(null);
                break;
            case PlayoutChannelSection.Outputs:
                await ShowOutputsSectionCommand.ExecuteAsync(null);
                break;
        }
    }

    [RelayCommand]
    private async Task StartChannelFromList(PlayoutChannelItemViewModel? channel)
    {
        if (channel is null || IsBusy)
        {
            return;
        }

        // EnterChannel runs first so the start acts on this channel. BeginChannelStart makes its
        // own checks and returns silently if the channel cannot start.
        await EnterChannel(channel);
        await BeginChannelStart();
    }

    [RelayCommand]
    private async Task StopChannelFromList(PlayoutChannelItemViewModel? channel)
    {
        if (channel is null || IsBusy)
        {
            return;
        }

        // BeginChannelStop only opens the stop confirmation, and only when CanBeginChannelStop
        // holds for the entered channel.
        await EnterChannel(channel);
        BeginChannelStop();
    }

    [RelayCommand]
    private async Task BeginChannelRestartFromList(PlayoutChannelItemViewModel? channel)
    {
        if (channel is null || IsBusy)
        {
            return;
        }

        await EnterChannel(channel);
        // The restart confirmation opens only for a channel that could be stopped; otherwise
        // entering the channel is the only effect.
        if (CanBeginChannelStop)
        {
            IsChannelRestartConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private void BeginChannelRestart()
    {
        // Restart is gated by stop permission, since the confirm step stops the channel first.
        if (CanBeginChannelStop)
        {
            IsChannelRestartConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private void ShowDiagnostics()
    {
        ClearSetupError();
        // Clearing the setup error first keeps an old message from showing beside the diagnostics.
        IsDiagnosticsOpen = true;
    }

    [RelayCommand]
    private void CloseDiagnostics() => IsDiagnosticsOpen = IsHostShutdownConfirmationOpen = false;

    [RelayCommand]
    private void BeginHostShutdown() => IsHostShutdownConfirmationOpen = true;

    [RelayCommand]
    private void CancelHostShutdown() => IsHostShutdownConfirmationOpen = false;

    /// <summary>
    /// The host answers before it stops; the monitor is stopped too, so that it does not start the
    /// host again. A refusal (channels on air) leaves the host running.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmHostShutdown()
    {
        // Without a connected client, the command returns and leaves the confirmation open.
        if (_client is not { IsConnected: true } client) return;
        try
        {
            ClearSetupError();
            // The running text shows during the request, and the finally clears it whatever the
            // outcome.
            HostShutdownStatusText = Localization.Get("playoutHostShutdownRunning", "Shutting down the playout host…");
            await client.ShutdownHostAsync(new ShutdownPlayoutHostRequest());
            // Closed only after the host accepted the request; on a refusal it stays open next to
            // the error.
            IsHostShutdownConfirmationOpen = false;
            // The monitor is stopped before the host is shown as unavailable.
            await StopMonitoringAsync();
            ShowHostUnavailable(null, null);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { HostShutdownStatusText = string.Empty; }
    }

    [RelayCommand]
    private async Task ConfirmChannelRestart()
    {
        if (_client is not { IsConnected: true }
            || ActiveChannel is null
            || IsBusy)
        {
            return;
        }

        // Captured once, so the stop, validate and start requests all target the same channel.
        var channelId = ActiveChannel.Id;
        try
        {
            IsBusy = true;
            ClearSetupError();
            // Stop, validate, then start. Each returned runtime is applied as it arrives, so the
            // screen follows every step.
            var stopped = await _client.StopChannelAsync(new StopPlayoutChannelRequest(channelId));
            ApplyRuntime(stopped.Runtime);

            var validated = await _client.ValidateChannelAsync(new ValidatePlayoutChannelRequest(channelId, StartWithSlateUntilPublished));
            ApplyRuntime(validated.Runtime);
            // If the checks fail after the stop, the channel stays stopped and the flow turns into
            // a normal start: the issues are filled and the start confirmation replaces the
            // restart one.
            if (!validated.CanStart)
            {
                ChannelPreflightIssues.Clear();
                foreach (var issue in validated.Issues)
                {
                    ChannelPreflightIssues.Add(new PlayoutChannelRuntimeIssueItemViewModel(
                        issue.Code, LocalizeRuntimeIssue(issue.Code, issue.Detail), issue.Severity));
                }

                ChannelPreflightCanStart = false;
                OnPropertyChanged(nameof(HasChannelPreflightIssues));
                OnPropertyChanged(nameof(ChannelStartDisabledHint));
                IsChannelRestartConfirmationOpen = false;
                IsChannelStartConfirmationOpen = true;
                return;
            }

            // Uses the slate option as it stands now, the same value the validation saw.
            var started = await _client.StartChannelAsync(new StartPlayoutChannelRequest(channelId, StartWithSlateUntilPublished));
            ApplyRuntime(started.Runtime);
            IsChannelRestartConfirmationOpen = false;
            // The whole workspace is refreshed only after a restart that completed.
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            // An error closes the restart confirmation. If it came after the stop succeeded, the
            // channel is left stopped.
            SetHostError(exception);
            IsChannelRestartConfirmationOpen = false;
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
            IsChannelRestartConfirmationOpen = false;
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    [RelayCommand]
    private void CancelChannelRestart() => IsChannelRestartConfirmationOpen = false;

    [RelayCommand]
    private async Task BeginChannelStart()
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null || !CanBeginChannelStart)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.ValidateChannelAsync(
                new ValidatePlayoutChannelRequest(ActiveChannel.Id, StartWithSlateUntilPublished));
            ApplyRuntime(response.Runtime);
            ChannelPreflightIssues.Clear();
            foreach (var issue in response.Issues)
            {
                ChannelPreflightIssues.Add(new PlayoutChannelRuntimeIssueItemViewModel(
                    issue.Code, LocalizeRuntimeIssue(issue.Code, issue.Detail), issue.Severity));
            }

            ChannelPreflightCanStart = response.CanStart;
            OnPropertyChanged(nameof(HasChannelPreflightIssues));
            OnPropertyChanged(nameof(ChannelStartDisabledHint));
            // The confirmation opens even when CanStart is false, so the operator sees the issues
            // and the disabled hint.
            IsChannelStartConfirmationOpen = true;
            // The refresh runs after the confirmation opens, still inside the busy window.
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    /// <summary>
    /// Starts the channel as a cancellable operation. A stop requested while the start is in
    /// flight is carried out once the start returns, and its confirmed runtime is shown.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmChannelStart()
    {
        // Needs a passing preflight from BeginChannelStart or a restart; ChannelPreflightCanStart
        // is cleared again on host errors below.
        if (_client is not { IsConnected: true } || ActiveChannel is null || !ChannelPreflightCanStart || IsBusy)
        {
            return;
        }

        // The operation owns the start request. Through await using, it is disposed when the
        // method ends, after the catch and finally blocks.
        var operation = new PlayoutChannelStartOperation(
            _client,
            new StartPlayoutChannelRequest(
                ActiveChannel.Id, StartWithSlateUntilPublished));
        // Disposed only after every branch below has run.
        await using var operationScope = operation;
        // Kept in a field so CancelChannelStart calls RequestStopAsync on this same operation; the
        // finally clears it.
        _channelStartOperation = operation;
        try
        {
            IsBusy = true;
            IsChannelStartInProgress = true;
            ClearSetupError();
            var response = await operation.StartAsync();
            // Checked after the start returns normally, so a stop asked for mid-start is sent now.
            if (operation.StopRequested)
            {
                await operation.RequestStopAsync();
            }

            // A confirmed stop's runtime wins over the start response, so the screen shows the
            // stopped channel.
            ApplyRuntime(operation.ConfirmedStop?.Runtime ?? response.Runtime);
            IsChannelStartConfirmationOpen = false;
            ChannelPreflightIssues.Clear();
            OnPropertyChanged(nameof(HasChannelPreflightIssues));
            OnPropertyChanged(nameof(ChannelStartDisabledHint));
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (OperationCanceledException) when (operation.StopRequested && !operation.WasSubmitted)
        {
            // Cancelled before the request was submitted, so nothing reached the host and closing
            // the dialog is enough.
            IsChannelStartConfirmationOpen = false;
        }
        catch (OperationCanceledException) when (operation.StopRequested)
        {
            // Cancelled after submission, so the outcome is unknown. Clearing
            // ChannelPreflightCanStart forces a fresh check before another confirm.
            SetSetupError(Localization.Get("playoutRuntimeCancelNotConfirmed",
                "Stopping was not confirmed. Close this window and check the channel state."));
            ChannelPreflightCanStart = false;
        }
        catch (PlayoutHostCommandException exception) when (
            exception.Code == "channel.start.cancelled" && operation.ConfirmedStop is not null)
        {
            // The host reported the start cancelled and the stop was confirmed, so this is handled
            // like a finished stop.
            ApplyRuntime(operation.ConfirmedStop.Runtime);
            IsChannelStartConfirmationOpen = false;
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            // Any other host error also clears the preflight flag, so a retry goes back through
            // the checks.
            SetHostError(exception);
            ChannelPreflightCanStart = false;
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            // Cleared before the flags, so a cancel press arriving now finds no operation to act
            // on.
            _channelStartOperation = null;
            IsChannelStartInProgress = false;
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    [RelayCommand]
    private async Task CancelChannelStart()
    {
        // Without a running start operation, the press does nothing.
        if (!CanCancelChannelStart || _channelStartOperation is not { } operation)
        {
            return;
        }

        try
        {
            // CanCancelChannelStart reads this flag, so it turns false while the stop request
            // runs.
            IsCancellingChannelStart = true;
            // The start command sees StopRequested when its own call returns and applies the
            // result; this method reports only errors from the stop request itself.
            await operation.RequestStopAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (OperationCanceledException)
        {
            SetSetupError(Localization.Get("playoutRuntimeCancelNotConfirmed",
                "Stopping was not confirmed. Close this window and check the channel state."));
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsCancellingChannelStart = false;
        }
    }

    [RelayCommand]
    private void BeginChannelStop()
    {
        if (CanBeginChannelStop)
        {
            IsChannelStopConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private async Task ConfirmChannelStop()
    {
        // Confirm does not check CanBeginChannelStop again; it relies on the connection, an active
        // channel and IsBusy.
        if (_client is not { IsConnected: true } || ActiveChannel is null || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.StopChannelAsync(new StopPlayoutChannelRequest(ActiveChannel.Id));
            ApplyRuntime(response.Runtime);
            IsChannelStopConfirmationOpen = false;
            // A finished stop refreshes the whole workspace, as a start does.
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    /// <summary>
    /// Hold and resume act at once, without opening a confirmation.
    /// </summary>
    [RelayCommand]
    private async Task HoldChannel()
    {
        // Acts at once when CanHoldChannel holds; no confirmation is opened.
        if (_client is not { IsConnected: true } || ActiveChannel is null || !CanHoldChannel)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.HoldChannelAsync(new HoldPlayoutChannelRequest(ActiveChannel.Id));
            ApplyRuntime(response.Runtime);
            // Hold and resume refresh only the operations view, not the whole workspace.
            await RefreshOperationsAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    [RelayCommand]
    private async Task ResumeChannel()
    {
        // Same gate as hold, but requires the channel to be held already.
        if (_client is not { IsConnected: true } || ActiveChannel is null || !CanResumeChannel)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client.ResumeChannelAsync(new ResumePlayoutChannelRequest(ActiveChannel.Id));
            ApplyRuntime(response.Runtime);
            await RefreshOperationsAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    [RelayCommand]
    private void BeginTakeNext()
    {
        if (!CanBeginTakeNext)
        {
            return;
        }

        // The comment is reset on every opening, so an earlier note is not carried into a new
        // take.
        TakeNextComment = string.Empty;
        ClearSetupError();
        IsTakeNextConfirmationOpen = true;
    }

    /// <summary>The instant of the last take command, for the double-take guard.
    /// Set before the send, and never reset.</summary>
    internal DateTimeOffset? LastTakeAt { get; private set; }

    [RelayCommand]
    private Task TakeNextNow() => TakeNextNowAsync(DateTimeOffset.UtcNow);

    /// <summary>Takes the next event. The instant is a parameter, so a test can place two
    /// commands close together without waiting on the clock.</summary>
    internal async Task TakeNextNowAsync(DateTimeOffset now)
    {
        // The transport guard and the take permission are both checked before the double-take
        // guard.
        if (!CanBeginTakeNext || IsTransportInert)
        {
            return;
        }

        // The second of two presses in quick succession is refused by the guard.
        if (PlayoutTakeGuard.IsDoubleTake(LastTakeAt, now))
        {
            return;
        }

        // Recorded before the connection check, so even a press that finds the client disconnected
        // arms the guard for the next press.
        LastTakeAt = now;
        if (_client is not { IsConnected: true } || ActiveChannel is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            // The take goes to the host only after the guard has passed; the runtime it returns is
            // applied, then operations refresh.
            var response = await _client.TakeNextAsync(new TakeNextPlayoutChannelRequest(ActiveChannel.Id));
            ApplyRuntime(response.Runtime);
            await RefreshOperationsAsync();
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    /// <summary>
    /// Transport commands are inert exactly while monitor mode is on.
    /// </summary>
    public bool IsTransportInert => IsMonitorMode;

    [RelayCommand]
    private void EnterMonitorMode() => IsMonitorMode = true;

    /// <summary>
    /// Each density flag compares TextDensity with one value, so at most one of the three is true.
    /// </summary>
    public bool IsCompactDensity => TextDensity == PlayoutTextDensity.Compact;
    public bool IsNormalDensity => TextDensity == PlayoutTextDensity.Normal;
    public bool IsLargeDensity => TextDensity == PlayoutTextDensity.Large;

    [RelayCommand]
    private void SetTextDensity(string? density)
    {
        // Parsing ignores case, so "large" selects Large. Null or unknown text leaves the density
        // unchanged, and Enum.TryParse also accepts numeric strings.
        if (Enum.TryParse<PlayoutTextDensity>(density, ignoreCase: true, out var parsed))
        {
            TextDensity = parsed;
        }
    }

    [RelayCommand]
    private void TakeControl() => IsMonitorMode = false;

    [RelayCommand]
    private void BeginAsRunNote(PlayoutAsRunItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The item is selected first, so the note dialog edits this entry.
        SelectedAsRunItem = item;
        // A null note opens as an empty comment.
        AsRunNoteComment = item.Note ?? string.Empty;
        ClearSetupError();
        IsAsRunNoteOpen = true;
    }
}
