/*
 * Runs the operator's runtime commands for the active channel (take next, skip next, return to
 * live, as-run notes) and folds each runtime snapshot the host returns into on-screen text, output
 * tones and permission flags. Every command reads `_client` and `ActiveChannel`, calls the host,
 * and passes the returned runtime to `ApplyRuntime`. `ApplyRuntime` stamps
 * `LastRuntimeReceivedAt`, and the periodic `UpdateAirClock` tick compares that stamp with the
 * current time to decide whether the data is stale. `IsBusy` and `NotifyRuntimePermissionsChanged`
 * keep the `Can*` bindings current around each command. The same partial also holds the layout
 * flags, the schedule readiness summary and the rules for when a schedule may be edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Saves the typed comment on the selected as-run entry and then closes the note dialog. A
    /// comment that is empty after trimming is sent as null. The list item is replaced with a copy
    /// that carries the note the host returned, so the list raises a replace notification for that
    /// row.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmAsRunNote()
    {
        // With no entry selected there is nothing to annotate, so the command does nothing and no
        // error is shown.
        if (SelectedAsRunItem is null)
        {
            return;
        }

        var client = _client;
        if (client is null || !client.IsConnected)
        {
            SetSetupError(Localization.Get("playoutSetupConnectionRequired", "Connect to Playout first."));
            return;
        }

        var comment = AsRunNoteComment.Trim();
        var target = SelectedAsRunItem;
        try
        {
            // Host command errors go through `SetHostError`. Any other failure is logged and shown
            // as a generic localized message, so the raw exception text never reaches the user.
            var response = await _client!.AnnotateAsRunEntryAsync(
                new AnnotateAsRunEntryRequest(target.Id, comment.Length == 0 ? null : comment));
            // The entry may have left the list while the call was awaited. In that case the index
            // is -1, the list is left as it is, and the dialog still closes.
            var index = OperationsAsRun.IndexOf(target);
            if (index >= 0)
            {
                OperationsAsRun[index] = target with { Note = response.Entry.Note };
            }
            IsAsRunNoteOpen = false;
            SelectedAsRunItem = null;
            AsRunNoteComment = string.Empty;
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            _logger?.Error("Playout", "Writing the note on a broadcast record failed", exception);
            SetSetupError(Localization.Get("playoutAsRunNoteFailed", "The note could not be saved."));
        }
    }

    /// <summary>
    /// Sends take-next for the active channel together with the operator's comment. The `IsBusy`
    /// check in the guard makes a repeated click during the await return silently instead of
    /// sending a second take.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmTakeNext()
    {
        var client = _client;
        var channel = ActiveChannel;
        if (client is null || !client.IsConnected || channel is null || !CanBeginTakeNext || IsBusy)
        {
            return;
        }

        try
        {
            // `IsBusy` is set before the first await, and the `finally` block always clears it. A
            // failed take therefore cannot leave the commands locked.
            IsBusy = true;
            ClearSetupError();
            var response = await _client!.TakeNextAsync(
                new TakeNextPlayoutChannelRequest(channel.Id, TakeNextComment));
            ApplyRuntime(response.Runtime);
            IsTakeNextConfirmationOpen = false;
            TakeNextComment = string.Empty;
            // Refreshes the operations lists after the new runtime is applied.
            // `CancellationToken.None` means this refresh is not cancelled along with anything
            // else.
            await RefreshOperationsAsync(CancellationToken.None);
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
            // Runs on success and on failure, so the `Can*` bindings re-evaluate after the busy
            // flag drops.
            IsBusy = false;
            NotifyRuntimePermissionsChanged();
        }
    }

    [RelayCommand]
    private async Task ReturnToLive()
    {
        var client = _client;
        var channel = ActiveChannel;
        if (client is null || !client.IsConnected || channel is null || !CanReturnToLive)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client!.ReturnToLiveAsync(
                new ReturnToLivePlayoutChannelRequest(channel.Id));
            ApplyRuntime(response.Runtime);
        }
        catch (PlayoutHostCommandException exception)
        {
            SetSetupError(LocalizeRuntimeCommandError(exception.Code, exception.Message));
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
    private void BeginSkipNext()
    {
        if (!CanBeginSkipNext)
        {
            return;
        }
        // Clears any comment left from an earlier skip, so each confirmation dialog opens empty.
        SkipComment = string.Empty;
        ClearSetupError();
        IsSkipConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmSkipNext()
    {
        var client = _client;
        var channel = ActiveChannel;
        // The action to skip is read from the latest runtime at the moment of confirming. If the
        // runtime has no next action, the command does nothing.
        var upcoming = ChannelRuntime?.NextActionId;
        if (client is null || !client.IsConnected || channel is null || upcoming is null || !CanBeginSkipNext || IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ClearSetupError();
            var response = await _client!.SkipActionAsync(new SkipPlayoutActionRequest(
                channel.Id,
                upcoming,
                SkipComment));
            ApplyRuntime(response.Runtime);
            IsSkipConfirmationOpen = false;
            SkipComment = string.Empty;
            await RefreshOperationsAsync(CancellationToken.None);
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

    public bool IsPlanLayout => OperatorLayout == PlayoutOperatorLayout.Plan;

    public bool IsOnAirLayout => OperatorLayout == PlayoutOperatorLayout.OnAir;

    public bool IsEngineeringLayout => OperatorLayout == PlayoutOperatorLayout.Engineering;

    /// <summary>
    /// True for every layout except OnAir, including Plan and Engineering.
    /// </summary>
    public bool IsScrollingLayout => !IsOnAirLayout;

    /// <summary>
    /// Both surface flags depend on `IsChannelDetailOpen`, so neither surface shows while the
    /// channel overview is displayed.
    /// </summary>
    public bool IsOnAirSurfaceVisible => IsChannelDetailOpen && IsOnAirLayout;

    public bool IsScrollingWorkspaceVisible => IsChannelDetailOpen && !IsOnAirLayout;

    [RelayCommand]
    private void SelectOperatorLayout(string layout)
    {
        if (Enum.TryParse<PlayoutOperatorLayout>(layout, ignoreCase: true, out var parsed))
        {
            OperatorLayout = parsed;
        }
    }

    [RelayCommand]
    private void ShowKeyboardMap()
    {
        // The map entries are rebuilt only when the map is being opened. Closing it just flips the
        // flag.
        if (!IsKeyboardMapOpen)
        {
            KeyboardMapEntries = PlayoutKeyRegistry.DescribeForMap();
        }
        IsKeyboardMapOpen = !IsKeyboardMapOpen;
    }

    [RelayCommand]
    private async Task ShowChannelSlate()
    {
        // Goes through `HoldChannel` only while `CanHoldChannel` allows it. Otherwise the command
        // does nothing.
        if (CanHoldChannel)
        {
            await HoldChannel();
        }
    }

    public bool HasScheduleProblemToVisit =>
        ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>().Any(row => row.HasIssues);

    [RelayCommand]
    private void GoToNextScheduleProblem()
    {
        var problem = ScheduleRows.OfType<PlayoutScheduleEventRowViewModel>().Where(row => row.HasIssues).ToArray();
        if (problem.Length == 0)
        {
            return;
        }
        var current = Array.FindIndex(problem, row => row.Id == SelectedScheduleEventId);
        SelectedScheduleEventId = problem[(current + 1) % problem.Length].Id;
    }

    [RelayCommand]
    private void AcknowledgeFirstAlert()
    {
        // Starts the normal acknowledgement flow for the first alert that can be acknowledged, so
        // the usual confirmation dialog still opens.
        var first = OperationsAlerts.FirstOrDefault(item => item.CanAcknowledge);
        if (first is not null)
        {
            BeginAcknowledgeAlertCommand.Execute(first);
        }
    }

    /// <summary>
    /// Called on each clock tick. The five tick helpers run before the channel check, so staleness,
    /// countdowns, save state and setup errors keep updating even when no channel is open. With no
    /// channel, the clock shows placeholders and the countdown is hidden.
    /// </summary>
    internal void UpdateAirClock(DateTimeOffset utcNow)
    {
        TickRuntimeStaleness(utcNow);
        TickOperationsClock(utcNow);
        TickOverviewCountdowns(utcNow);
        TickScheduleSaveState(utcNow);
        TickSetupError(utcNow);
        if (ActiveChannel is null)
        {
            HasAirClockCountdown = false;
            AirClockTimeText = "--:--:--";
            AirClockZoneText = string.Empty;
            AirClockBroadcastDateText = string.Empty;
            return;
        }

        // The hard times of the schedule let the reading compute a countdown to the next hard
        // time. When the reading has no countdown text, `HasAirClockCountdown` is false and both
        // countdown strings become empty.
        var reading = PlayoutAirClock.Read(
            utcNow,
            ActiveChannel.TimeZoneId,
            ParseBroadcastDayStart(ActiveChannel.BroadcastDayStart),
            _scheduleHardTimes);
        AirClockTimeText = reading.TimeText;
        AirClockZoneText = reading.ZoneAbbreviation;
        // Uses the invariant culture so the broadcast date always reads as, for example,
        // 2024-03-05, whatever the UI culture is.
        AirClockBroadcastDateText = reading.BroadcastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        AirClockCountdownText = reading.CountdownText ?? string.Empty;
        AirClockCountdownTargetText = reading.CountdownTargetTitle ?? string.Empty;
        HasAirClockCountdown = reading.CountdownText is not null;
        IsAirClockCountdownImminent = reading.IsCountdownImminent;
    }

    /// <summary>
    /// An unparseable or empty value falls back to 06:00. For example, "05:30" yields 05:30, while
    /// "abc" yields 06:00.
    /// </summary>
    private static TimeOnly ParseBroadcastDayStart(string value) =>
        TimeOnly.TryParse(value, CultureInfo.InvariantCulture, out var parsed) ? parsed : new TimeOnly(6, 0);

    /// <summary>
    /// Polls the active channel's runtime. Only host command errors are caught and shown on the
    /// page; cancellation and any other exception propagate to the caller.
    /// </summary>
    internal async Task RefreshChannelRuntimeAsync(CancellationToken cancellationToken)
    {
        var client = _client;
        if (client is null || !client.IsConnected || ActiveChannel is null)
        {
            return;
        }

        try
        {
            var response = await _client!.GetChannelRuntimeAsync(
                new GetPlayoutChannelRuntimeRequest(ActiveChannel.Id), cancellationToken);
            ApplyRuntime(response.Runtime);
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostErrorOnPage(exception);
        }
    }

    /// <summary>
    /// Closes every runtime dialog and clears its comment or selection, so a dialog opened later
    /// starts empty. `HasChannelPreflightIssues` is raised by hand because clearing the collection
    /// does not notify that computed property.
    /// </summary>
    internal void CloseRuntimeDialogs()
    {
        IsChannelStartConfirmationOpen = false;
        IsChannelStopConfirmationOpen = false;
        IsTakeNextConfirmationOpen = false;
        TakeNextComment = string.Empty;
        IsAsRunNoteOpen = false;
        SelectedAsRunItem = null;
        AsRunNoteComment = string.Empty;
        IsDiagnosticsOpen = false;
        IsAlertAcknowledgementOpen = false;
        SelectedOperationsAlert = null;
        AlertAcknowledgementComment = string.Empty;
        ChannelPreflightCanStart = false;
        ChannelPreflightIssues.Clear();
        OnPropertyChanged(nameof(HasChannelPreflightIssues));
    }

    /// <summary>
    /// Set by `ApplyRuntime` when fresh data arrives. It is null before the first runtime and again
    /// after `ResetRuntimeStaleness`.
    /// </summary>
    internal DateTimeOffset? LastRuntimeReceivedAt { get; private set; }

    /// <summary>
    /// `wasStale` is captured before the update, so outputs are muted only on the tick where the
    /// data turns stale. They are not re-muted on every later stale tick. The banner text shows the
    /// age in seconds reported by the evaluation.
    /// </summary>
    internal void TickRuntimeStaleness(DateTimeOffset now)
    {
        var reading = PlayoutRuntimeStaleness.Evaluate(
            LastRuntimeReceivedAt, ChannelRuntime is not null, now, IsRuntimePollingPaused);
        var wasStale = IsRuntimeStale;
        IsRuntimeStale = reading.IsStale;
        RuntimeStaleText = reading.IsStale
            ? string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutRuntimeStaleBanner",
                    "No fresh Playout data for {0} s. On-air status is unknown. Check the output."),
                reading.AgeSeconds)
            : string.Empty;
        if (IsRuntimeStale && !wasStale)
        {
            // Stale overlay: any egress assumption is suspect, so outputs read as Muted until good data returns.
            MuteOperationsOutputs();
            OperationsReadinessTone = "Muted";
        }
    }

    internal void ResetRuntimeStaleness()
    {
        LastRuntimeReceivedAt = null;
        IsRuntimeStale = false;
        RuntimeStaleText = string.Empty;
    }

    /// <summary>
    /// While any dialog is open or demo content is being generated, polling counts as paused.
    /// `Evaluate` receives this flag.
    /// </summary>
    internal bool IsRuntimePollingPaused => IsAnyDialogOpen || IsDemoContentGenerating;

    /// <summary>
    /// Moves the receipt stamp to the time polling resumed, so the paused stretch does not count as
    /// data age. This only happens when a stamp already exists and polling is no longer paused.
    /// </summary>
    internal void MarkPollingResumed(DateTimeOffset at)
    {
        if (LastRuntimeReceivedAt is not null && !IsRuntimePollingPaused)
        {
            LastRuntimeReceivedAt = at;
        }
    }

    /// <summary>
    /// Replaces each output that is not already Muted with a Muted copy. Rows already Muted are
    /// left alone, so they raise no replace notification.
    /// </summary>
    private void MuteOperationsOutputs()
    {
        for (var index = 0; index < OperationsOutputs.Count; index++)
        {
            if (OperationsOutputs[index].Tone != "Muted")
            {
                OperationsOutputs[index] = OperationsOutputs[index] with { Tone = "Muted" };
            }
        }
    }

    /// <summary>
    /// Both this overload and the test entry stamp the data as fresh. The test entry supplies its
    /// own receipt time, so staleness can be checked at exact moments.
    /// </summary>
    private void ApplyRuntime(PlayoutChannelRuntimeDto runtime) => ApplyRuntime(runtime, fresh: true);

    internal void RefreshRuntimeForTest(PlayoutChannelRuntimeDto runtime, DateTimeOffset receivedAt) =>
        ApplyRuntime(runtime, fresh: true, receivedAt: receivedAt);

    private void ApplyRuntime(PlayoutChannelRuntimeDto runtime, bool fresh, DateTimeOffset? receivedAt = null)
    {
        // The receipt time is taken before the work is handed to the UI thread, so it records when
        // the data arrived, not when the dispatch ran.
        var at = receivedAt ?? DateTimeOffset.UtcNow;
        SetOnUi(() =>
        {
            if (fresh)
            {
                LastRuntimeReceivedAt = at;
                // Fresh data clears the stale banner at once, without waiting for the next clock
                // tick.
                if (IsRuntimeStale)
                {
                    IsRuntimeStale = false;
                    RuntimeStaleText = string.Empty;
                }
            }

            ChannelRuntime = runtime;
            ScheduleNowText = RuntimeEventTitle(
                runtime.CurrentEventId, runtime.CurrentEventTitle, runtime.CurrentActionId, runtime.State,
                isNext: false);
            ScheduleNextText = RuntimeEventTitle(
                runtime.NextEventId, runtime.NextEventTitle, runtime.NextActionId, runtime.State, isNext: true);
            var (detail, error) = DescribeRuntimeState(runtime);
            ChannelRuntimeDetailText = detail;
            ChannelRuntimeErrorCode = error;
            ChannelRuntimeFramesText = string.Format(
                Localization.Get("playoutRuntimeFrames", "Frames: {0:N0} · late: {1:N0}"),
                runtime.FramesDelivered,
                runtime.FramesLateByMoreThanOneFrame);
            ChannelRuntimeFallbackText = string.Format(
                Localization.Get("playoutRuntimeFallbacks", "Fallbacks: {0}"), runtime.FallbackActivations);
            // Counts only outputs in state Ready or Encoding as healthy. For example, outputs
            // [Ready, Encoding, Failed] give "Outputs: 2 of 3".
            var healthyOutputs = runtime.Outputs.Count(item => item.State is "Ready" or "Encoding");
            ChannelRuntimeOutputsText = string.Format(
                Localization.Get("playoutRuntimeOutputs", "Outputs: {0} of {1}"), healthyOutputs, runtime.Outputs.Length);
            ApplyOperationsMetrics(runtime);
            ApplyRuntimeOutputs(runtime);
            EnsureExportPeriodDefaults(runtime.BroadcastDate);
            ApplyOperationsPreview(runtime);
            ApplyOperationsAudio(runtime);
            // Order here only follows the sequence of calls; `UpdateOperationsClock` receives the
            // same receipt time that was stamped above.
            UpdateOperationsClock(runtime, at);
            NotifyRuntimePermissionsChanged();
            RefreshScheduleRowStates();
            MergeRuntimeIntoOverview(runtime);
        });
    }

    /// <summary>
    /// Chooses the Now or Next caption in order of priority. A channel that is not in OnAir,
    /// Degraded, Recovering or Arming reads as stopped ("—" for Next). Otherwise the order is: the
    /// host-supplied title; the title found in the schedule; "Filler" for an action id starting
    /// with "gap:"; "Fallback" when the id contains "fallback" in any case; and finally a generic
    /// caption. Example: OnAir, blank title, no matching event, action "gap:3" gives Filler.
    /// </summary>
    private string RuntimeEventTitle(string? eventId, string suppliedTitle, string? actionId, string state, bool isNext)
    {
        var running = state is "OnAir" or "Degraded" or "Recovering" or "Arming";
        if (!running)
        {
            return isNext
                ? "—"
                : Localization.Get("playoutChannelStopped", "Channel stopped");
        }
        if (!string.IsNullOrWhiteSpace(suppliedTitle))
        {
            return suppliedTitle;
        }
        if (eventId is not null)
        {
            var scheduleEvent = FindScheduleEvent(eventId);
            if (scheduleEvent is not null)
            {
                return scheduleEvent.Title;
            }
        }
        if (actionId?.StartsWith("gap:", StringComparison.Ordinal) == true)
        {
            return Localization.Get("playoutRuntimeFiller", "Filler");
        }
        if (actionId?.Contains("fallback", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Localization.Get("playoutRuntimeFallback", "Fallback");
        }
        return isNext
            ? Localization.Get("playoutRuntimeNextUnknown", "Next schedule action")
            : Localization.Get("playoutScheduleOnAir", "On air");
    }

    private PlayoutScheduleEventDto? FindScheduleEvent(string id)
    {
        // The published schedule is preferred. When one exists the draft is not searched, and the
        // first match in block order is returned.
        var draft = CurrentPublishedSchedule ?? CurrentScheduleDraft;
        if (draft is null)
        {
            return null;
        }
        foreach (var block in draft.Blocks)
        {
            var match = block.Events.FirstOrDefault(item => item.Id == id);
            if (match is not null)
            {
                return match;
            }
        }
        return null;
    }

    // Names the exit only on a truly failed engine; working states read as plain progress.
    internal static (string DetailText, string? ErrorCode) DescribeRuntimeState(PlayoutChannelRuntimeDto runtime)
    {
        var detail = RuntimeDetail(runtime);
        return (detail, runtime.State == "Failed" ? runtime.ErrorCode : null);
    }

    /// <summary>
    /// Maps each known state to a localized sentence. Failed is described through its error code,
    /// or "channel.engine.failed" when there is none, together with an explanation of the error
    /// detail. An unknown state is shown as its raw name.
    /// </summary>
    private static string RuntimeDetail(PlayoutChannelRuntimeDto runtime) => runtime.State switch
    {
        "Idle" => Localization.Get("playoutRuntimeStoppedDetail", "The channel is stopped."),
        "Ready" => Localization.Get("playoutRuntimeReadyDetail", "Checks passed. The channel is ready to start."),
        "Arming" => Localization.Get("playoutRuntimeArmingDetail", "Preparing media and outputs."),
        "OnAir" => Localization.Get("playoutRuntimeOnAirDetail", "Program and outputs are running."),
        "Degraded" => Localization.Get(
            "playoutRuntimeDegradedDetail", "Program continues on a fallback or with a delivery warning."),
        "Recovering" => Localization.Get("playoutRuntimeRecoveringDetail", "Restoring normal operation."),
        "Stopping" => Localization.Get("playoutRuntimeStoppingDetail", "Finishing output processes safely."),
        "Failed" => PlayoutHostCodes.Describe(runtime.ErrorCode ?? "channel.engine.failed",
            PlayoutExitCodeText.Explain(runtime.ErrorDetail)),
        _ => runtime.State
    };

    /// <summary>
    /// Reloads the whole workspace after a runtime change. Nothing is caught here, so a failed
    /// fetch surfaces to the caller.
    /// </summary>
    private async Task RefreshWorkspaceAfterRuntimeMutationAsync()
    {
        var client = _client;
        if (client is null || !client.IsConnected)
        {
            return;
        }
        var snapshot = await client.GetWorkspaceAsync();
        ApplyWorkspaceSnapshot(snapshot);
    }

    /// <summary>
    /// These are computed properties with no backing notification. They must be raised after every
    /// runtime change or `IsBusy` change, or buttons stay enabled or disabled on old values.
    /// </summary>
    private void NotifyRuntimePermissionsChanged()
    {
        OnPropertyChanged(nameof(CanBeginChannelStart));
        OnPropertyChanged(nameof(CanBeginChannelStop));
        OnPropertyChanged(nameof(IsChannelOperational));
        OnPropertyChanged(nameof(IsChannelOnAir));
        OnPropertyChanged(nameof(IsChannelHeld));
        OnPropertyChanged(nameof(CanHoldChannel));
        OnPropertyChanged(nameof(CanResumeChannel));
        OnPropertyChanged(nameof(CanBeginTakeNext));
        OnPropertyChanged(nameof(CanBeginSkipNext));
        OnPropertyChanged(nameof(CanReturnToLive));
        OnPropertyChanged(nameof(IsWaitingForOperator));
        OnPropertyChanged(nameof(OperatorWaitText));
        OnPropertyChanged(nameof(CanStartWithSlate));
        OnPropertyChanged(nameof(StartWithSlateHintText));
        NotifySchedulePermissionsChanged();
    }

    private static string LocalizeRuntimeCommandError(string code, string detail) =>
        PlayoutHostCodes.Describe(code, detail);

    private static string LocalizeRuntimeIssue(string code, string detail) =>
        PlayoutHostCodes.Describe(code, detail);

    public bool IsChannelOverview => ActiveChannel is null;

    public bool IsChannelDetailOpen => ActiveChannel is not null;

    public bool HasScheduleReadinessCount => ScheduleReadinessCountText.Length > 0;

    /// <summary>
    /// Before any check, a published schedule shows as Published/Healthy and otherwise as Not
    /// checked/Muted. After a check, blocking issues take precedence over warnings. Example: 2
    /// blocking and 5 warnings give "Blocking issues: 2", count "2" and tone Critical, and the
    /// warnings are not mentioned. The count text stays empty in healthy states, which keeps
    /// `HasScheduleReadinessCount` false.
    /// </summary>
    internal void ApplyScheduleReadiness(bool hasBeenChecked)
    {
        if (!hasBeenChecked)
        {
            var published = CurrentPublishedSchedule is not null;
            ScheduleReadinessText = ScheduleReadinessShortText = published
                ? Localization.Get("playoutSchedulePublished", "Published")
                : Localization.Get("playoutScheduleNotChecked", "Not checked");
            ScheduleReadinessCountText = string.Empty;
            ScheduleReadinessTone = published ? "Healthy" : "Muted";
            return;
        }

        if (ScheduleBlockingCount > 0)
        {
            ScheduleReadinessText = string.Format(
                Localization.Get("playoutScheduleBlockingCount", "Blocking issues: {0}"), ScheduleBlockingCount);
            ScheduleReadinessShortText = Localization.Get("playoutScheduleReadinessBlocked", "Not ready");
            ScheduleReadinessCountText = ScheduleBlockingCount.ToString(CultureInfo.CurrentCulture);
            ScheduleReadinessTone = "Critical";
            return;
        }

        if (ScheduleWarningCount > 0)
        {
            ScheduleReadinessText = string.Format(
                Localization.Get("playoutScheduleWarningCount", "Warnings: {0}"), ScheduleWarningCount);
            ScheduleReadinessShortText = Localization.Get("playoutScheduleReadinessWarned", "With warnings");
            ScheduleReadinessCountText = ScheduleWarningCount.ToString(CultureInfo.CurrentCulture);
            ScheduleReadinessTone = "Warning";
            return;
        }

        ScheduleReadinessText = Localization.Get("playoutScheduleReady", "Ready to publish");
        ScheduleReadinessShortText = Localization.Get("playoutScheduleReadinessReady", "Ready");
        ScheduleReadinessCountText = string.Empty;
        ScheduleReadinessTone = "Healthy";
    }

    public string ScheduleBlockingCountText =>
        string.Format(Localization.Get("playoutScheduleBlockingShort", "Errors: {0}"), ScheduleBlockingCount);

    public string ScheduleWarningCountText =>
        string.Format(Localization.Get("playoutScheduleWarningShort", "Warnings: {0}"), ScheduleWarningCount);

    /// <summary>
    /// Editing needs configure rights, a draft, no running command and no monitor mode. Publishing
    /// also needs zero blocking issues.
    /// </summary>
    public bool CanEditSchedule =>
        CanConfigure &&
        HasScheduleDraft &&
        !IsBusy &&
        !IsMonitorMode;

    public bool CanPublishSchedule => CanEditSchedule && !HasScheduleBlockingIssues;

    /// <summary>
    /// A next draft can only be created from a published schedule while no draft exists, so two
    /// drafts never exist at once.
    /// </summary>
    public bool CanCreateNextScheduleDraft =>
        CanConfigure &&
        HasPublishedSchedule &&
        !HasScheduleDraft &&
        !IsBusy &&
        !IsMonitorMode;

    public ObservableCollection<PlayoutScheduleBlockItemViewModel> ScheduleBlocks { get; } = [];

    public ObservableCollection<PlayoutScheduleRowViewModel> ScheduleRows { get; } = [];

    public ObservableCollection<PlayoutScheduleHorizonViewModel> ScheduleHorizons { get; } = [];

    public ObservableCollection<PlayoutScheduleIssueItemViewModel> ScheduleIssues { get; } = [];

    public bool IsEditingScheduleBlock => SelectedScheduleBlock is not null;

    public string ScheduleBlockSaveText =>
        IsEditingScheduleBlock
            ? Localization.Get("playoutSaveChanges", "Save changes")
            : Localization.Get("playoutCreateBlock", "Add block");

    public string ScheduleBlockTriggerSourceHint
    {
        get
        {
            // Takes the first Live event in a block that does not start on an external mark. The
            // hint names its input from `LiveInputs` by `SourceReferenceId`, or uses the event
            // title if no input matches. With no draft or no such event, the no-source hint is
            // shown.
            var live = CurrentScheduleDraft?.Blocks
                .Where(block => block.StartTrigger != "ExternalMark")
                .SelectMany(block => block.Events)
                .FirstOrDefault(item => item.Kind == "Live");
            if (live is null)
            {
                return Localization.Get(
                    "playoutScheduleTriggerNoSourceHint",
                    "This day has no live item, so no mark can reach the break.");
            }

            var input = LiveInputs.FirstOrDefault(item => item.Id == live.SourceReferenceId)?.Name ?? live.Title;
            return string.Format(
                Localization.Get("playoutScheduleTriggerSourceHint", "The mark will be heard on input {0}."),
                input);
        }
    }

    public bool IsEditingScheduleEvent => SelectedScheduleEvent is not null;

    public string ScheduleEventSaveText =>
        IsEditingScheduleEvent
            ? Localization.Get("playoutSaveChanges", "Save changes")
            : Localization.Get("playoutCreateEvent", "Add item");

    /// <summary>
    /// Suggests a duration only for a new File item whose duration has not been typed by hand or
    /// trimmed.
    /// </summary>
    private void SuggestSelectedFileDuration(PlayoutMediaItemViewModel media)
    {
        if (IsEditingScheduleEvent || _scheduleEventDurationEdited || IsScheduleEventTrimmed ||
            SelectedEventKind?.Id != "File")
        {
            return;
        }

        // Floor, never round up: the suggestion must be safe to publish — rounding an end up past the source's last readable frame makes the exact publish gate reject it.
        var framesPerSecond = ActiveFramesPerSecond();
        // Example: 10.5 s at 25 fps gives Floor(262.5) = 262 frames.
        var frames = Math.Floor(media.DurationSeconds * framesPerSecond);
        // Skips the suggestion for non-finite results, for less than one frame, and for values the
        // cast to long cannot hold.
        if (!double.IsFinite(frames) || frames is < 1 or >= 9223372036854775808d)
        {
            return;
        }

        ScheduleEventDuration = PlayoutScheduleTimecode.FormatDuration((long)frames, framesPerSecond);
        // Clears the edited flag after the assignment, so the suggested value still counts as not
        // typed by hand and a later media choice can replace it.
        _scheduleEventDurationEdited = false;
    }

    public IReadOnlyList<ScheduleOption> BlockHardEndPolicies { get; } =
        [Option("None", "playoutHardEndNone", "Nothing"), Option("Fill", "playoutHardEndFill", "Fill"), Option("Slate", "playoutHardEndSlate", "Slate"), Option("TrimLast", "playoutHardEndTrim", "Cut the last item"), Option("AllowOverrun", "playoutHardEndOverrun", "Let it overrun")];

    public IReadOnlyList<ScheduleOption> EventKinds { get; } =
        [Option("File", "playoutEventKindFile", "Media file"), Option("Live", "playoutEventKindLive", "Live input"), Option("Still", "playoutEventKindStill", "Still"), Option("Slate", "playoutEventKindSlate", "Slate"), Option("Filler", "playoutEventKindFiller", "Filler")];

    /// <summary>
    /// A schedule day cannot be deleted while it is the day the channel is currently airing.
    /// </summary>
    public bool CanDeleteScheduleDay =>
        CanConfigure && ActiveChannel is not null && (HasSchedule || HasScheduleDraft) && !IsBusy &&
        !IsShownScheduleDayOnAir;

    // The host's running engine owns its broadcast date; editing it would re-time a live channel.
    public bool IsShownScheduleDayOnAir =>
        ActiveChannel?.IsOnAir == true
        && ChannelRuntime?.BroadcastDate is { Length: > 0 } runtimeDate
        && string.Equals(runtimeDate, ScheduleDateText, StringComparison.Ordinal);
}
