/*
 * Turns host schedule snapshots into the workspace's schedule display and runs schedule commands
 * with shared busy and error handling. RunScheduleCommandAsync wraps each command; when the host
 * answers "schedule.protected.locked", it opens a confirmation instead of showing an error.
 * ConfirmProtectedEdit then asks the host to unlock and replays the stored pending edit through
 * SaveDraftMutationAsync with the unlock token, while CancelProtectedEdit drops it.
 * ApplyScheduleSnapshot records the snapshot and hands all UI-bound rebuilding to SetOnUi. The
 * rest supports the event editor: source and option labels, the short-file warning, trim
 * conversion and validation, and keeping the trigger list in step with host capabilities.
 */
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using System.ComponentModel;
using System.Globalization;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Reads the pending edit, context, accepted value and record into locals first, so that after
    /// the await it can tell whether a newer edit has replaced the one being confirmed. A busy view
    /// returns at once and leaves the dialog open; a missing client, connection, channel or pending
    /// edit only closes the dialog.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmProtectedEdit()
    {
        if (IsBusy) return;
        var client = _client;
        var pending = _pendingProtectedEdit;
        if (client is null || !client.IsConnected || ActiveChannel is null || pending is null)
        {
            IsProtectedEditConfirmationOpen = false;
            return;
        }
        var context = _pendingProtectedContext;
        var accepted = _pendingProtectedEditAccepted;
        var record = _pendingProtectedEditRecord;
        // The context is checked before the unlock request is sent; if it no longer matches, the
        // pending edit is cleared instead of being unlocked.
        if (!HasMatchingProtectedContext(context))
        {
            ClearPendingProtectedEdit();
            return;
        }
        try
        {
            IsBusy = true;
            ClearSetupError();
            var unlock = await client.UnlockProtectedScheduleEditAsync(
                new UnlockProtectedScheduleEditRequest(context!.Value.ChannelId, context.Value.LocalDate),
                default);
            // Consume the unlock only for the exact pending edit captured above.
            if (!ReferenceEquals(_pendingProtectedEdit, pending)) return;
            // Checked again after the await, because the unlock call can complete after the active
            // context has changed.
            if (!HasMatchingProtectedContext(context))
            {
                ClearPendingProtectedEdit();
                return;
            }
            // The dialog closes before the save, and the save receives the unlock token together
            // with the accepted value captured before the await.
            IsProtectedEditConfirmationOpen = false;
            await SaveDraftMutationAsync(pending, record, unlock.Token, accepted);
        }
        catch (PlayoutHostCommandException exception)
        {
            // Host command failures go to SetHostError with their code; any other exception shows
            // only its message as a setup error.
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            // Also runs after the early returns inside the try, so IsBusy never stays set when the
            // pending edit was replaced.
            IsBusy = false;
            UpdateHistoryAvailability();
        }
    }

    [RelayCommand]
    private void CancelProtectedEdit()
    {
        // Clears the pending edit, its accepted value and its context, and closes the dialog; no
        // host call is made.
        _pendingProtectedEdit = null;
        _pendingProtectedEditAccepted = null;
        _pendingProtectedContext = default;
        IsProtectedEditConfirmationOpen = false;
    }

    /// <summary>
    /// Shared wrapper for schedule commands: sets IsBusy, clears the setup error, then awaits the
    /// action. Catch order matters, because the filtered clause must come first so a protected-lock
    /// failure opens the confirmation and is not reported as an error.
    /// </summary>
    private async Task RunScheduleCommandAsync(Func<Task> action)
    {
        try
        {
            IsBusy = true;
            ClearSetupError();
            await action();
        }
        catch (PlayoutHostCommandException exception) when (exception.Code == "schedule.protected.locked")
        {
            // The exception message is passed to DescribeProtectedEvents to fill the confirmation
            // text; SetHostError is not called for this code.
            ProtectedEditEventsText = DescribeProtectedEvents(exception.Message);
            IsProtectedEditConfirmationOpen = true;
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
            // On a revision conflict the error is shown and the active schedule is reloaded, so
            // the next attempt works from the host's current revision.
            if (exception.Code == "schedule.revision.conflict")
                await RefreshActiveScheduleAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsBusy = false;
            // These computed properties are re-raised here so bound controls re-evaluate them once
            // the command has ended.
            OnPropertyChanged(nameof(CanEditSchedule));
            OnPropertyChanged(nameof(CanPublishSchedule));
            OnPropertyChanged(nameof(CanCreateNextScheduleDraft));
            UpdateHistoryAvailability();
        }
    }

    /// <summary>
    /// The observed channel and date come from the rundown, falling back to the active channel and
    /// the date text when there is no rundown. These fields and _scheduleSnapshot are set on the
    /// calling thread before SetOnUi.
    /// </summary>
    internal void ApplyScheduleSnapshot(PlayoutScheduleSnapshot snapshot)
    {
        _observedScheduleChannel = snapshot.Rundown?.ChannelId ?? ActiveChannel?.Id;
        _observedScheduleDate = snapshot.Rundown?.BroadcastDate ?? ScheduleDateText;
        _scheduleSnapshot = snapshot;
        SetOnUi(() =>
        {
            ApplyScheduleCapabilities(snapshot.Capabilities);
            HasSchedule = snapshot.Rundown is not null;
            // Picks the draft with the highest VersionNumber; for example, with drafts v3 and v5,
            // v5 is chosen.
            CurrentScheduleDraft = snapshot.Versions
                .Where(version => version.State == "Draft")
                .OrderByDescending(version => version.VersionNumber)
                .FirstOrDefault();
            var publishedId = snapshot.Rundown?.PublishedVersionId;
            // Null when the rundown has no published id or when no version carries that id.
            CurrentPublishedSchedule = publishedId is null ? null :
                snapshot.Versions.FirstOrDefault(version => version.Id == publishedId);
            HasScheduleDraft = CurrentScheduleDraft is not null;
            // History is retargeted to the draft id (null when there is no draft) before history
            // availability is recomputed.
            _scheduleHistory.Retarget(CurrentScheduleDraft?.Id);
            UpdateHistoryAvailability();
            HasPublishedSchedule = CurrentPublishedSchedule is not null;
            // A draft takes precedence over the published version for display, state text and
            // version text, for example "v5", or an em dash when neither exists.
            var displayed = CurrentScheduleDraft ?? CurrentPublishedSchedule;
            ScheduleStateText = displayed is null
                ? Localization.Get(
                    "playoutScheduleNotCreated",
                    "Schedule is not created")
                : displayed.State == "Draft"
                    ? Localization.Get("playoutScheduleDraft", "Draft")
                    : Localization.Get("playoutSchedulePublished", "Published");
            ScheduleVersionText = displayed is null ? "—"
                : "v" + displayed.VersionNumber.ToString(
                    CultureInfo.CurrentCulture);
            ScheduleIssues.Clear();
            // Issues come only from DraftValidation; the blocking and warning flags are derived
            // from the Severity strings, and the counts below are taken from those flags.
            foreach (var issue in snapshot.DraftValidation?.Issues
                         ?? Array.Empty<PlayoutScheduleIssueDto>())
                ScheduleIssues.Add(new PlayoutScheduleIssueItemViewModel(
                    issue.Code, issue.Severity, LocalizeScheduleIssue(issue),
                    issue.TargetId, issue.Severity == "Blocking",
                    issue.Severity == "Warning"));
            ScheduleBlockingCount = ScheduleIssues.Count(item => item.IsBlocking);
            ScheduleWarningCount = ScheduleIssues.Count(item => item.IsWarning);
            OnPropertyChanged(nameof(HasScheduleProblemToVisit));
            HasScheduleBlockingIssues = ScheduleBlockingCount > 0;
            ApplyScheduleReadiness(snapshot.DraftValidation is not null);
            // Without a runtime, the now and next texts are derived from the snapshot here; with a
            // runtime, they are left alone and ApplyRuntime runs at the end.
            if (ChannelRuntime is null)
                ScheduleNowText = ActiveChannel?.IsOnAir == true
                    ? Localization.Get("playoutScheduleOnAir", "On air")
                    : Localization.Get("playoutChannelStopped", "Channel stopped");
            ScheduleBlocks.Clear();
            if (displayed is not null)
            {
                // Blocks and their events are copied and sorted by order key. Each item's position
                // sets its move flags: with three blocks, index 0 gets (false, true) and index 2
                // gets (true, false).
                var orderedBlocks = displayed.Blocks.ToArray();
                Array.Sort(orderedBlocks, (left, right) =>
                    PlayoutScheduleDraftEditing.CompareOrderKeys(left.OrderKey, right.OrderKey));
                for (var blockIndex = 0; blockIndex < orderedBlocks.Length; blockIndex++)
                {
                    var item = orderedBlocks[blockIndex];
                    var orderedEvents = item.Events.ToArray();
                    Array.Sort(orderedEvents, (left, right) =>
                        PlayoutScheduleDraftEditing.CompareOrderKeys(left.OrderKey, right.OrderKey));
                    var events = orderedEvents.Select((child, eventIndex) =>
                        BuildEventItem(child, eventIndex > 0, eventIndex < orderedEvents.Length - 1,
                            snapshot.DraftValidation)).ToArray();
                    // A start time shows its first eight characters, while a missing start shows
                    // "Follow"; a missing target duration shows an em dash.
                    ScheduleBlocks.Add(new PlayoutScheduleBlockItemViewModel(
                        item, blockIndex > 0, blockIndex < orderedBlocks.Length - 1,
                        item.TargetStart?.Time[..8]
                        ?? Localization.Get("playoutScheduleFollow", "Follow"),
                        item.TargetDurationFrames is { } duration
                            ? PlayoutScheduleTimecode.FormatDuration(duration, ActiveFramesPerSecond())
                            : "—",
                        events));
                }
            }
            if (ChannelRuntime is null)
                ScheduleNextText = ScheduleBlocks.SelectMany(block => block.Events).FirstOrDefault()?.Title ?? "—";
            ScheduleHorizons.Clear();
            foreach (var window in snapshot.Timeline?.ReadinessWindows
                         ?? Array.Empty<PlayoutScheduleReadinessWindowDto>())
                ScheduleHorizons.Add(PlayoutScheduleHorizonViewModel.FromDto(window));
            HasScheduleHorizons = ScheduleHorizons.Count > 0;
            ScheduleFirstRiskText = BuildFirstRiskText(snapshot.Timeline);
            HasScheduleFirstRisk = ScheduleFirstRiskText.Length > 0;
            // The category map is keyed by block id, and on duplicate ids the first block wins.
            // The ids of events whose trigger is "HardTime" are marked on the built strip.
            ScheduleDaySegments = PlayoutScheduleStripBuilder.WithHardTimes(
                PlayoutScheduleStripBuilder.Build(
                    snapshot.Timeline, snapshot.DraftValidation,
                    (displayed?.Blocks ?? Array.Empty<PlayoutScheduleBlockDto>())
                        .GroupBy(block => block.Id, StringComparer.Ordinal)
                        .ToDictionary(group => group.Key, group => group.First().Category,
                            StringComparer.Ordinal),
                    (displayed?.Blocks ?? Array.Empty<PlayoutScheduleBlockDto>())
                        .SelectMany(item => item.Events)
                        .Where(item => item.TriggerType == "HardTime")
                        .Select(item => item.Id).ToArray()));
            HasScheduleDaySegments = ScheduleDaySegments.Count > 0;
            UpdateScheduleNowMarker();
            OnPropertyChanged(nameof(ScheduleDayStartHour));
            _scheduleHardTimes = BuildHardTimes(displayed, snapshot.Timeline);
            UpdateAirClock(DateTimeOffset.UtcNow);
            ApplyGraphicsLayers(displayed, ChannelRuntime);
            RebuildScheduleRows(snapshot.Timeline, snapshot.DraftValidation);
            // Keep the on-air marker aligned with the rebuilt rows.
            UpdateOnAirScheduleRow();
            OnPropertyChanged(nameof(CanEditSchedule));
            OnPropertyChanged(nameof(CanPublishSchedule));
            OnPropertyChanged(nameof(CanCreateNextScheduleDraft));
            // The runtime is reapplied last so it works against the rows and texts rebuilt above.
            if (ChannelRuntime is not null)
                ApplyRuntime(ChannelRuntime, false, null);
        });
    }

    /// <summary>
    /// Ordinal id match; when no option matches, the raw id is returned as the label.
    /// </summary>
    private static string DescribeOption(
        IReadOnlyList<ScheduleOption> options, string id) =>
        options.FirstOrDefault(option => string.Equals(
            option.Id, id, StringComparison.Ordinal))?.Name ?? id;

    /// <summary>
    /// A blank reference always yields "No source", whatever the kind. Live inputs are matched by
    /// Id and media by AssetId. An unmatched live input gets a missing message while unmatched
    /// media gets "From the library", and an unknown kind shows the reference itself.
    /// </summary>
    internal string DescribeEventSource(PlayoutScheduleEventDto item)
    {
        var reference = item.SourceReferenceId;
        if (string.IsNullOrWhiteSpace(reference))
            return Localization.Get(
                "playoutScheduleSourceNone", "No source");
        return item.SourceKind switch
        {
            "LiveInput" => LiveInputs.FirstOrDefault(candidate => string.Equals(
                candidate.Id, reference, StringComparison.Ordinal))?.Name
                ?? Localization.Get(
                    "playoutScheduleSourceMissingInput",
                    "Live input is missing"),
            "MediaAssetRevision" => MediaItems.FirstOrDefault(
                candidate => string.Equals(candidate.AssetId, reference,
                    StringComparison.Ordinal))?.Title
                ?? Localization.Get(
                    "playoutScheduleSourceLibrary",
                    "From the library"),
            "FillerPolicy" => Localization.Get("playoutOptionFiller", "Filler"),
            "ExternalCommand" => Localization.Get(
                "playoutOptionExternalTrigger", "External trigger"),
            _ => reference
        };
    }

    private PlayoutScheduleEventItemViewModel BuildEventItem(
        PlayoutScheduleEventDto item, bool canMoveEarlier,
        bool canMoveLater, PlayoutScheduleValidationDto? validation)
    {
        // Only issues whose TargetId equals this event's id feed the event's blocking and warning
        // flags.
        var issues = (validation?.Issues ?? Array.Empty<PlayoutScheduleIssueDto>())
            .Where(issue => issue.TargetId == item.Id).ToArray();
        return new(
            item,
            item.Title,
            item.PlannedStart?.Time[..8]
                ?? Localization.Get(
                    "playoutScheduleFollow", "Follow"),
            PlayoutScheduleTimecode.FormatDuration(
                item.PlannedDurationFrames, ActiveFramesPerSecond()),
            DescribeOption(EventKinds, item.Kind),
            DescribeOption(AllEventTriggers, item.TriggerType),
            DescribeEventSource(item),
            issues.Any(issue => issue.Severity == "Blocking"),
            issues.Any(issue => issue.Severity == "Warning"),
            canMoveEarlier, canMoveLater);
    }

    /// <summary>
    /// Explains a duration that promised more than the file can fill — a slot
    /// set longer than the clip's actual length.
    /// </summary>
    public bool HasScheduleEventDurationWarning =>
        ScheduleEventDurationWarning.Length > 0;

    /// <summary>
    /// Non-empty only for an untrimmed "File" event whose media length is known and whose parsed
    /// slot is longer. With media of 1500 frames and a slot of 1750, the shortfall of 250 frames is
    /// formatted at the channel rate.
    /// </summary>
    public string ScheduleEventDurationWarning
    {
        get
        {
            if (SelectedEventKind?.Id != "File" || IsScheduleEventTrimmed)
                return string.Empty;
            var mediaFrames = SelectedMediaDurationFrames();
            if (mediaFrames is not { } available)
                return string.Empty;
            if (!PlayoutScheduleTimecode.TryParseDuration(
                    ScheduleEventDuration, ActiveFramesPerSecond(), out var slotFrames)
                || slotFrames <= available)
                return string.Empty;
            var shortfall = PlayoutScheduleTimecode.FormatDuration(
                slotFrames - available, ActiveFramesPerSecond());
            var plays = string.Format(CultureInfo.CurrentCulture,
                Localization.Get(
                    "playoutScheduleShortFileWarning",
                    "The file ends {0} before its slot ends."), shortfall);
            // A null missing policy reads as Fallback; an unrecognised policy yields an empty
            // part, which the join below drops.
            var outcome = SelectedEventMissingPolicy?.Id switch
            {
                "Skip" => Localization.Get(
                    "playoutScheduleShortFileSkip",
                    "The remaining time will be skipped; playback continues with the next item."),
                "StopAndSlate" => Localization.Get(
                    "playoutScheduleShortFileSlate",
                    "The channel slate will fill the remaining time."),
                "Fallback" or null => Localization.Get(
                    "playoutScheduleShortFileFallback",
                    "A fallback clip will fill the remaining time."),
                _ => string.Empty
            };
            var frames = Localization.Get(
                "playoutScheduleShortFileHold",
                "If the schedule holds the last frame, the picture stays with no sound.");
            // The hold-last-frame sentence is always appended after the shortfall and the outcome.
            return string.Join(" ", new[] { plays, outcome, frames }
                .Where(text => text.Length > 0));
        }
    }

    /// <summary>
    /// Reports the length of the selected material for the trim editor.
    /// </summary>
    public string ScheduleEventTrimHint
    {
        get
        {
            // Uses the channel frame rate to format the selected media's length; an unknown length
            // gives a fixed message.
            var mediaFrames = SelectedMediaDurationFrames();
            return mediaFrames is { } frames
                ? string.Format(Localization.Get(
                    "playoutScheduleTrimLength", "Material length: {0}"),
                    PlayoutScheduleTimecode.FormatDuration(frames, ActiveFramesPerSecond()))
                : Localization.Get(
                    "playoutScheduleTrimUnknownLength",
                    "Length of the material is unknown.");
        }
    }

    /// <summary>
    /// With no trim, both points reset to zero and the trimmed flag clears; otherwise stored source
    /// frames are converted to channel frames before formatting.
    /// </summary>
    private void LoadEventTrim(PlayoutMediaTrimDto? trim)
    {
        var framesPerSecond = ActiveFramesPerSecond();
        IsScheduleEventTrimmed = trim is not null;
        ScheduleEventTrimIn = trim is null
            ? "00:00:00:00"
            : PlayoutScheduleTimecode.FormatDuration(
                ToChannelFrames(trim.InFrameInclusive, trim, framesPerSecond), framesPerSecond);
        ScheduleEventTrimOut = trim is null
            ? "00:00:00:00"
            : PlayoutScheduleTimecode.FormatDuration(
                ToChannelFrames(trim.OutFrameExclusive, trim, framesPerSecond), framesPerSecond);
    }

    // Trim points are source frames; the channel format is the fallback
    // measure when the source rate is not known.
    private static long ToChannelFrames(
        long frame, PlayoutMediaTrimDto trim, int framesPerSecond) =>
        trim.FrameRateNumerator > 0 && trim.FrameRateDenominator > 0
            ? frame * framesPerSecond * trim.FrameRateDenominator
                / trim.FrameRateNumerator
            : frame;

    /// <summary>
    /// Returns true with a null trim when trimming is off or the kind is "Live". Each failed check
    /// sets a setup error and returns false.
    /// </summary>
    internal bool TryBuildEventTrim(string kind, long plannedDurationFrames,
        out PlayoutMediaTrimDto? trim)
    {
        trim = null;
        if (!IsScheduleEventTrimmed || kind == "Live") return true;
        var framesPerSecond = ActiveFramesPerSecond();
        if (!PlayoutScheduleTimecode.TryParsePosition(
                ScheduleEventTrimIn, framesPerSecond, out var inFrame)
            || !PlayoutScheduleTimecode.TryParsePosition(
                ScheduleEventTrimOut, framesPerSecond, out var outFrame))
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTrimInvalid",
                "Use trim points in HH:mm:ss:ff."));
            return false;
        }
        if (outFrame <= inFrame)
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTrimOrder",
                "The out point must follow the in point."));
            return false;
        }
        // For example, in 0 and out 1000 with a planned duration of 1500 fails, because the
        // trimmed part is 1000 frames.
        if (outFrame - inFrame < plannedDurationFrames)
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTrimTooShort",
                "The trimmed part is shorter than the event duration."));
            return false;
        }
        // The source-length check applies only when the media length is known.
        if (SelectedMediaDurationFrames() is { } mediaFrames && outFrame > mediaFrames)
        {
            SetSetupError(Localization.Get(
                "playoutScheduleTrimBeyondSource",
                "The out point is past the end of the material."));
            return false;
        }
        // The trim is stored at the channel rate as fps/1, so ToChannelFrames on reload maps each
        // point back to the same frame number.
        trim = new PlayoutMediaTrimDto(inFrame, outFrame, framesPerSecond, 1);
        return true;
    }

    internal void ApplyScheduleCapabilities(
        PlayoutScheduleCapabilitiesDto? capabilities)
    {
        // Keep an already-stored external value selectable.
        var supportsExternalTriggers = capabilities?.ExternalTriggers == true;
        // Null capabilities count as no external-trigger support.
        SupportsExternalTriggers = supportsExternalTriggers;
        foreach (var option in AllEventTriggers)
        {
            // External is kept in the list while the host supports it or while it is selected, so
            // an existing event does not lose its trigger when the host lacks support.
            var keep = option.Id != "External"
                || supportsExternalTriggers
                || SelectedEventTrigger?.Id == "External";
            // Only "External" can be removed; any other option missing from EventTriggers is
            // inserted again at its ordered position.
            var currentIndex = IndexOfTrigger(option.Id);
            if (keep && currentIndex < 0)
                EventTriggers.Insert(TriggerInsertPosition(option), option);
            else if (!keep && currentIndex >= 0)
                EventTriggers.RemoveAt(currentIndex);
        }
    }

    /// <summary>
    /// Linear search by Id; returns -1 when absent.
    /// </summary>
    private int IndexOfTrigger(string id)
    {
        for (var index = 0; index < EventTriggers.Count; index++)
            if (EventTriggers[index].Id == id) return index;
        return -1;
    }

    // EventTriggers follows AllEventTriggers' order.
    private int TriggerInsertPosition(ScheduleOption option)
    {
        // Returns the first index whose rank in AllEventTriggers is higher than the option's. For
        // example, with all = [A, B, C] and current = [A, C], B is inserted at index 1.
        var optionRank = Array.IndexOf(AllEventTriggers, option);
        for (var index = 0; index < EventTriggers.Count; index++)
            if (Array.IndexOf(AllEventTriggers, EventTriggers[index]) > optionRank)
                return index;
        return EventTriggers.Count;
    }

    /// <summary>
    /// Each option list must hold at least one entry, since index 0 is read. The duration defaults
    /// to one minute, and clearing the edited flag lets later changes treat the duration as
    /// untouched.
    /// </summary>
    private void ResetEventEditor()
    {
        ScheduleEventTitle = string.Empty;
        SelectedEventKind = EventKinds[0];
        ScheduleEventSourceId = string.Empty;
        SelectedScheduleLiveInput = null;
        SelectedEventTrigger = EventTriggers[0];
        ScheduleEventDuration = "00:01:00:00";
        ScheduleEventStart = null;
        ScheduleEventManualDeadline = null;
        SelectedEventOccurrence = EventOccurrences[0];
        SelectedEventOverrunPolicy = EventOverrunPolicies[0];
        SelectedEventMissingPolicy = EventMissingPolicies[0];
        SelectedEventManualWaitPolicy = EventManualWaitPolicies[0];
        SelectedEventHardUnderrunPolicy = EventHardUnderrunPolicies[0];
        SelectedEventHardOverrunPolicy = EventHardOverrunPolicies[0];
        SelectedEventJoinPolicy = EventJoinPolicies[0];
        ScheduleEventRepeatCount = 1;
        LoadEventTrim(null);
        ScheduleEventTags = string.Empty; ScheduleEventNotes = string.Empty;
        _scheduleEventDurationEdited = false;
    }

    /// <summary>
    /// A null time is a success with a null result; any other value must pass TryRequiredLocal.
    /// </summary>
    private bool TryOptionalLocal(TimeSpan? value,
        out PlayoutScheduledLocalTimeDto? local)
    {
        if (value is null) { local = null; return true; }
        return TryRequiredLocal(value, out local);
    }
}
