/*
 * Turns a stored workspace snapshot of channel groups and channels, plus an optional live
 * operations overview, into ordered group and channel view models for the playout workspace.
 * BuildGroups indexes runtime entries and alerts by channel id and filters channels by search text
 * and a status filter. It places the channels into groups ordered by sort order and then name, and
 * sends channels with no group, or with a group id that matches no group, into a trailing
 * synthetic "Ungrouped" group. BuildGroup and BuildChannel derive state text, tones and move
 * flags, with BuildOperationsSummary and BuildRequiredOutputsSummary supplying the live row fields
 * from the runtime. MergeRuntime and OverviewAgreesWith let a caller fold one channel's runtime
 * update into the overview and test whether the overview already shows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public static class PlayoutWorkspacePresentation
{
    /// <summary>
    /// Returns the visible groups in display order; a null overview or null countdowns leaves every
    /// channel with no runtime, alerts or countdown.
    /// </summary>
    public static IReadOnlyList<PlayoutChannelGroupItemViewModel> BuildGroups(
        PlayoutWorkspaceSnapshot snapshot,
        string? searchText = null,
        PlayoutOperationsOverviewSnapshot? operationsOverview = null,
        string? channelFilter = null,
        bool hostReady = true,
        IReadOnlyDictionary<string, PlayoutChannelCountdownViewModel>? countdowns = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Keyed by channel id with ordinal comparison; ToDictionary throws if the overview lists
        // the same channel id twice.
        IReadOnlyDictionary<string, PlayoutChannelRuntimeDto> runtimeByChannel = operationsOverview?.Channels.ToDictionary(item => item.ChannelId, StringComparer.Ordinal)
            ?? new Dictionary<string, PlayoutChannelRuntimeDto>(StringComparer.Ordinal);
        // Each channel's alerts are sorted Critical first, then Warning, then everything else,
        // newest first within a severity, so index 0 is the alert that the summaries show.
        IReadOnlyDictionary<string, PlayoutAlertDto[]> alertsByChannel = operationsOverview?.ActiveAlerts
                .GroupBy(item => item.ChannelId, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(AlertPriority).ThenByDescending(item => item.LastOccurredAt).ToArray(),
                    StringComparer.Ordinal)
            ?? new Dictionary<string, PlayoutAlertDto[]>(StringComparer.Ordinal);
        // A whitespace-only search counts as no search.
        string query = searchText?.Trim() ?? string.Empty;
        // Stays empty when there is no query, because of the length check.
        var matchingGroupIds = snapshot.Groups
            .Where(group => query.Length > 0 && group.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Select(group => group.Id)
            .ToHashSet(StringComparer.Ordinal);
        // With a query, a channel is kept if its own name matches or its group's name matches; the
        // status filter is then applied in every case.
        var filteredChannels = (query.Length == 0 ? snapshot.Channels : snapshot.Channels
                .Where(channel => channel.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || (channel.GroupId is not null && matchingGroupIds.Contains(channel.GroupId))))
            .Where(channel => MatchesChannelFilter(
                channel,
                runtimeByChannel.GetValueOrDefault(channel.Id),
                alertsByChannel.GetValueOrDefault(channel.Id) ?? [],
                channelFilter))
            .ToArray();
        // Groups consume their entries through Remove below, so whatever is left belongs to group
        // ids that are absent from the snapshot.
        var remainingChannelsByGroup = filteredChannels.Where(channel => channel.GroupId is not null)
            .GroupBy(channel => channel.GroupId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var ungrouped = filteredChannels.Where(channel => channel.GroupId is null).ToList();
        var groups = new List<PlayoutChannelGroupItemViewModel>();
        foreach (var group in snapshot.Groups.OrderBy(item => item.SortOrder).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // groupChannels is null when no filtered channel belongs to this group.
            remainingChannelsByGroup.Remove(group.Id, out var groupChannels);
            // While searching or using a status filter, empty groups are hidden; otherwise they
            // still appear so they can be edited or receive channels.
            if (query.Length > 0
                || (channelFilter is "OnAir" or "Attention" or "Stopped"))
            {
                if (groupChannels is null || groupChannels.Length == 0)
                {
                    continue;
                }
            }

            groups.Add(BuildGroup(group.Id, group.Name, group.ColorHex, group.SortOrder, group.Revision, groupChannels ?? [], runtimeByChannel, alertsByChannel, hostReady, countdowns));
        }

        // Orphaned channels join the ungrouped ones; BuildGroup re-sorts the combined list.
        ungrouped.AddRange(remainingChannelsByGroup.Values.SelectMany(channels => channels));
        var ungroupedChannels = ungrouped.ToArray();
        if (ungroupedChannels.Length > 0)
        {
            // An empty id makes CanEdit false in BuildGroup, and int.MaxValue keeps the sort order
            // past every real group.
            groups.Add(BuildGroup(
                string.Empty,
                Localization.Get("playoutUngrouped", "Ungrouped"),
                null,
                int.MaxValue,
                0,
                ungroupedChannels,
                runtimeByChannel, alertsByChannel, hostReady, countdowns));
        }

        // Move flags count only editable groups, so the ungrouped group is skipped; for A, B,
        // Ungrouped the indexes are [0, 1], A can move later only and B can move earlier only.
        var channelGroupIndexes = groups.Select((group, index) => (Group: group, Index: index))
            .Where(item => item.Group.CanEdit)
            .Select(item => item.Index)
            .ToArray();
        for (int position = 0; position < channelGroupIndexes.Length; position++)
        {
            int index = channelGroupIndexes[position];
            groups[index] = groups[index] with { CanMoveEarlier = position > 0, CanMoveLater = position < channelGroupIndexes.Length - 1 };
        }

        return groups;
    }

    /// <summary>
    /// Sorts channels by sort order and then name, builds each row, and sets move flags so the
    /// first row cannot move earlier and the last cannot move later.
    /// </summary>
    private static PlayoutChannelGroupItemViewModel BuildGroup(
        string id,
        string name,
        string? colorHex,
        int sortOrder,
        long revision,
        IEnumerable<PlayoutChannelSummary> channels,
        IReadOnlyDictionary<string, PlayoutChannelRuntimeDto> runtimeByChannel,
        IReadOnlyDictionary<string, PlayoutAlertDto[]> alertsByChannel,
        bool hostReady,
        IReadOnlyDictionary<string, PlayoutChannelCountdownViewModel>? countdowns)
    {
        var channelItems = channels
            .OrderBy(channel => channel.SortOrder)
            .ThenBy(channel => channel.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(channel => BuildChannel(channel, runtimeByChannel.GetValueOrDefault(channel.Id), alertsByChannel.GetValueOrDefault(channel.Id) ?? [], hostReady, countdowns?.GetValueOrDefault(channel.Id)))
            .ToArray();
        for (int index = 0; index < channelItems.Length; index++)
        {
            channelItems[index] = channelItems[index] with { CanMoveEarlier = index > 0, CanMoveLater = index < channelItems.Length - 1 };
        }

        bool hasGroupIssue = channelItems.Any(channel => channel.HasProblem);
        string countText = Localization.Get("playoutGroupChannelCount", "Channels: {0}");
        string channelCount;
        // A translated format string that does not fit the argument falls back to the bare count.
        try { channelCount = string.Format(countText, channelItems.Length); }
        catch (FormatException) { channelCount = $"{channelItems.Length}"; }
        // Group-level move flags start false; BuildGroups sets them once the full list of groups
        // is known.
        return new PlayoutChannelGroupItemViewModel(id, name, colorHex, sortOrder, revision, !string.IsNullOrEmpty(id), CanMoveEarlier: false, CanMoveLater: false, channelCount, hasGroupIssue, channelItems);
    }

    /// <summary>
    /// The runtime and countdown may be null; alerts are expected in the priority order built by
    /// BuildGroups.
    /// </summary>
    internal static PlayoutChannelItemViewModel BuildChannel(
        PlayoutChannelSummary channel,
        PlayoutChannelRuntimeDto? runtime,
        IReadOnlyList<PlayoutAlertDto> alerts,
        bool hostReady = true,
        PlayoutChannelCountdownViewModel? countdown = null)
    {
        // Without a host the method recurses once with hostReady true, then overwrites the live
        // fields with neutral values.
        if (!hostReady)
        {
            // The editable channel model still drives row actions; only the work
            // surface must stop presenting an old worker snapshot as current.
            return BuildChannel(channel, runtime, alerts, true, countdown) with
            {
                StateText = Localization.Get("playoutStatusUnavailable", "No connection"),
                DetailText = Localization.Get("playoutHostUnavailableDetails", "The control interface has not connected to the autonomous Playout host yet."),
                IsOnAir = false,
                HasProblem = false,
                IsStopped = true,
                RiskText = "—",
                RiskTone = "Muted",
                HasRisk = false,
                OutputsText = "—",
                OutputsTone = "Muted"
            };
        }

        // A safety clip counts as pending when its reference is blank or still carries the
        // "pending:" prefix.
        bool hasPendingMedia = IsPendingMediaReference(channel.DefaultSlateAssetRevisionId)
            || IsPendingMediaReference(channel.FallbackAssetRevisionId)
            || IsPendingMediaReference(channel.FillerAssetRevisionId);
        // The live runtime state overrides the stored channel state.
        string state = runtime?.State ?? channel.State;
        // Degraded counts as both on air and a problem.
        bool isOnAir = state is "OnAir" or "Degraded";
        bool hasProblem = state is "Failed" or "Degraded" or "Recovering"
            || alerts.Any(item => item.Severity == "Critical");
        bool isStopped = state is "Idle" or "Ready";
        string stateText = state switch
        {
            "Idle" => Localization.Get("playoutChannelStopped", "Stopped"),
            "Validating" => Localization.Get("playoutChannelValidating", "Checking"),
            "Ready" => Localization.Get("playoutChannelReady", "Ready"),
            "Arming" => Localization.Get("playoutChannelPreparing", "Preparing"),
            "OnAir" => Localization.Get("playoutChannelOnAir", "On air"),
            "Degraded" => Localization.Get("playoutChannelAtRisk", "At risk"),
            "Recovering" => Localization.Get("playoutChannelRecovering", "Recovering"),
            "Stopping" => Localization.Get("playoutChannelStopping", "Stopping"),
            "Failed" => Localization.Get("playoutChannelFailed", "Error"),
            _ => Localization.Get("playoutChannelUnknown", "Unknown")
        };
        // An error code, taken from the runtime when it has one and otherwise from the stored
        // failure code, takes precedence; stopped channels get setup or readiness hints, and other
        // states show that no event is current.
        string detailText = !string.IsNullOrWhiteSpace(runtime?.ErrorCode ?? channel.FailureCode)
            ? PlayoutHostCodes.Describe(runtime?.ErrorCode ?? channel.FailureCode, PlayoutExitCodeText.Explain(runtime?.ErrorDetail))
            : isStopped
                ? hasPendingMedia
                    ? Localization.Get("playoutChannelSafetySetupMissing", "Choose safety clips in channel settings")
                    : state == "Ready"
                        ? Localization.Get("playoutRuntimeReadyDetail", "Checks passed. The channel is ready to start.")
                        : Localization.Get("playoutChannelCheckBeforeStart", "Check readiness before starting")
                : Localization.Get("playoutChannelNoCurrentEvent", "No current event");

        // When a separate countdown model is supplied, the summary leaves out its own
        // remaining-time suffix.
        var (currentText, nextText, liveDetailText, tone, isAlert) =
            BuildOperationsSummary(channel, runtime, alerts, detailText, includeCountdown: countdown is null);
        var (outputsText, outputsTone) = BuildRequiredOutputsSummary(runtime);
        return new PlayoutChannelItemViewModel(channel.Id, channel.GroupId, channel.Revision, channel.Name, channel.TimeZoneId,
            channel.BroadcastDayStart, channel.FormatPreset, channel.DefaultSlateAssetRevisionId, channel.FallbackAssetRevisionId,
            channel.FillerAssetRevisionId, channel.PreparationWindowSeconds, channel.RecoveryPolicy, channel.AutoStartPolicy,
            stateText, detailText, isOnAir, hasProblem, isStopped, false, false, currentText, nextText, liveDetailText, tone, isAlert,
            outputsText, outputsTone, channel.AudioNormalisation, channel.MovingPreview, countdown, channel.RequireAgeRating,
            channel.ControlRecordingFolder, channel.ControlRecordingRetentionDays, state);
    }

    /// <summary>
    /// Replaces this channel's entry and moves it to the end of the list; the existing alerts and
    /// timestamp are kept, and with no overview a new one is made that holds just this runtime, no
    /// alerts, and the runtime's update time.
    /// </summary>
    public static PlayoutOperationsOverviewSnapshot? MergeRuntime(PlayoutOperationsOverviewSnapshot? overview, PlayoutChannelRuntimeDto runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        if (overview is null)
        {
            return new PlayoutOperationsOverviewSnapshot([runtime], [], runtime.UpdatedAt);
        }

        PlayoutChannelRuntimeDto[] channels = overview.Channels
            .Where(item => !string.Equals(item.ChannelId, runtime.ChannelId, StringComparison.Ordinal))
            .Append(runtime)
            .ToArray();
        return overview with { Channels = channels };
    }

    /// <summary>
    /// False when the overview has no entry for the channel. Lead is compared as a clamped
    /// difference, so PlanFrame 100 with ReadyThrough 350 agrees with 200 and 450 (both 250), and
    /// outputs are compared only by their summary text and tone.
    /// </summary>
    public static bool OverviewAgreesWith(PlayoutOperationsOverviewSnapshot? overview, PlayoutChannelRuntimeDto runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        PlayoutChannelRuntimeDto? summary = overview?.Channels.FirstOrDefault(item => string.Equals(item.ChannelId, runtime.ChannelId, StringComparison.Ordinal));
        return summary is not null
            && summary.State == runtime.State
            && summary.ErrorCode == runtime.ErrorCode
            && summary.ErrorDetail == runtime.ErrorDetail
            && summary.CurrentEventId == runtime.CurrentEventId
            && summary.CurrentEventTitle == runtime.CurrentEventTitle
            && summary.CurrentActionId == runtime.CurrentActionId
            && summary.NextEventId == runtime.NextEventId
            && summary.NextEventTitle == runtime.NextEventTitle
            && summary.NextActionId == runtime.NextActionId
            && summary.IsUsingFallback == runtime.IsUsingFallback
            && summary.UpcomingRiskActionId == runtime.UpcomingRiskActionId
            && summary.UpcomingRiskTitle == runtime.UpcomingRiskTitle
            && Math.Max(0, summary.ReadyThroughPlanFrame - summary.PlanFrame)
                == Math.Max(0, runtime.ReadyThroughPlanFrame - runtime.PlanFrame)
            && BuildRequiredOutputsSummary(summary) == BuildRequiredOutputsSummary(runtime);
    }

    /// <summary>
    /// With no runtime, or in Idle or Ready, outputs are shown as a muted dash.
    /// </summary>
    private static (string OutputsText, string OutputsTone) BuildRequiredOutputsSummary(PlayoutChannelRuntimeDto? runtime)
    {
        if (runtime is null || runtime.State is "Idle" or "Ready")
        {
            return ("—", "Muted");
        }

        // Required endpoints are gathered from all output variants.
        PlayoutOutputEndpointRuntimeDto[] required = runtime.Outputs
            .SelectMany(variant => variant.Endpoints)
            .Where(item => item.IsRequired)
            .ToArray();
        if (required.Length == 0)
        {
            return (Localization.Get("playoutChannelOutputsNoneRequired", "No required outputs"), "Warning");
        }

        // For example, with 3 required endpoints, 2 Writing and 1 Reconnecting, the result is
        // "Outputs 2/3 · 1 down" with a Critical tone; any state other than Writing, Failed or
        // Reconnecting only lowers the count to Warning.
        int writing = required.Count(item => item.State == "Writing");
        int failed = required.Count(item => item.State is "Failed" or "Reconnecting");
        string summary = string.Format(Localization.Get("playoutChannelOutputsSummary", "Outputs {0}/{1}"), writing, required.Length);
        if (failed > 0)
        {
            return (summary + " · " + string.Format(Localization.Get("playoutChannelOutputsDown", "{0} down"), failed), "Critical");
        }

        return (summary, writing == required.Length ? "Healthy" : "Warning");
    }

    /// <summary>
    /// The detail slot follows a fixed priority: an error while Failed, Degraded or Recovering,
    /// then an upcoming readiness risk, then the top alert, then the prepared lead time.
    /// </summary>
    private static (string Current, string Next, string Detail, string Tone, bool IsAlert) BuildOperationsSummary(
        PlayoutChannelSummary channel,
        PlayoutChannelRuntimeDto? runtime,
        IReadOnlyList<PlayoutAlertDto> alerts,
        string stoppedDetail,
        bool includeCountdown = true)
    {
        // A stopped channel shows dashes for the current and next items, with the top alert or the
        // given detail below them.
        if (runtime is null || runtime.State is "Idle" or "Ready")
        {
            return ("—", "—", alerts.Count > 0 ? PlayoutAlertItemViewModel.LocalizeMessage(alerts[0]) : stoppedDetail,
                alerts.Count > 0 ? alerts[0].Severity : "Muted", alerts.Count > 0);
        }

        string current = RuntimeActionTitle(runtime.CurrentEventTitle, runtime.CurrentActionId, isNext: false);
        // Remaining frames of the current action; for example, 3,030 frames at 25 fps gives " ·
        // −00:02:01:05".
        if (includeCountdown && runtime.CurrentActionEndFrameExclusive is { } currentEnd && currentEnd > runtime.PlanFrame)
        {
            current += " · −" + FormatOverviewFrames(currentEnd - runtime.PlanFrame, FramesPerSecond(channel.FormatPreset));
        }

        string next = RuntimeActionTitle(runtime.NextEventTitle, runtime.NextActionId, isNext: true);
        // stoppedDetail here carries the described error code that BuildChannel computed.
        if (runtime.State is "Failed" or "Degraded" or "Recovering" && !string.IsNullOrWhiteSpace(runtime.ErrorCode))
        {
            return (current, next, stoppedDetail, "Critical", true);
        }
        if (runtime.UpcomingRiskActionId is not null)
        {
            string riskTitle = RuntimeActionTitle(runtime.UpcomingRiskTitle, runtime.UpcomingRiskActionId, isNext: true);
            return (current, next, string.Format(Localization.Get("playoutOperationsReadinessRisk", "Not ready: {0}"), riskTitle), "Critical", true);
        }
        if (alerts.Count > 0)
        {
            PlayoutAlertDto alert = alerts[0];
            return (current, next, PlayoutAlertItemViewModel.LocalizeMessage(alert), alert.Severity, true);
        }

        // A lead of zero, where the worker is not prepared ahead of the plan position, yields
        // Warning and raises the alert flag.
        long lead = Math.Max(0, runtime.ReadyThroughPlanFrame - runtime.PlanFrame);
        return (current, next, string.Format(Localization.Get("playoutOperationsReadinessAhead", "Prepared {0} ahead"), PlayoutWorkspaceViewModel.FormatLeadTime(lead, FramesPerSecond(channel.FormatPreset))),
            lead > 0 ? "Healthy" : "Warning", lead <= 0);
    }

    /// <summary>
    /// Falls back from the title to "Filler" for "gap:" action ids, then to "Fallback" for ids
    /// containing "fallback" in any case, and finally to a dash.
    /// </summary>
    private static string RuntimeActionTitle(string? title, string? actionId, bool isNext)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            return title;
        }
        if (actionId?.StartsWith("gap:", StringComparison.Ordinal) == true)
        {
            return Localization.Get("playoutRuntimeFiller", "Filler");
        }
        return actionId?.Contains("fallback", StringComparison.OrdinalIgnoreCase) == true
            ? Localization.Get("playoutRuntimeFallback", "Fallback")
            : "—";
    }

    /// <summary>
    /// Rounds the preset rate, so 29.97 gives 30, and keeps it at least 1 so frame division never
    /// divides by zero; presets that are unknown or have no rate use 25.
    /// </summary>
    internal static int FramesPerSecond(string formatPreset)
    {
        PlayoutFormatPresets.Preset? preset = PlayoutFormatPresets.Find(formatPreset);
        return preset?.FrameRate is { } rate ? Math.Max(1, (int)Math.Round(rate)) : 25;
    }

    /// <summary>
    /// Formats as hh:mm:ss:ff, with negative input treated as zero; hours do not wrap at 24.
    /// </summary>
    private static string FormatOverviewFrames(long frames, int framesPerSecond)
    {
        long seconds = Math.Max(0, frames) / framesPerSecond;
        long hours = seconds / 3_600;
        long minutes = seconds % 3_600 / 60;
        long secs = seconds % 60;
        long fraction = Math.Max(0, frames) % framesPerSecond;
        return $"{hours:00}:{minutes:00}:{secs:00}:{fraction:00}";
    }

    /// <summary>
    /// Lower values sort first.
    /// </summary>
    private static int AlertPriority(PlayoutAlertDto alert) => alert.Severity switch
    {
        "Critical" => 0,
        "Warning" => 1,
        _ => 2
    };

    /// <summary>
    /// A null or unrecognised filter passes every channel; Degraded and Recovering match both OnAir
    /// and Attention.
    /// </summary>
    private static bool MatchesChannelFilter(
        PlayoutChannelSummary channel,
        PlayoutChannelRuntimeDto? runtime,
        IReadOnlyList<PlayoutAlertDto> alerts,
        string? filter)
    {
        string state = runtime?.State ?? channel.State;
        return filter switch
        {
            "OnAir" => state is "Arming" or "OnAir" or "Degraded" or "Recovering" or "Stopping",
            "Attention" => state is "Failed" or "Degraded" or "Recovering"
                || runtime?.UpcomingRiskActionId is not null || alerts.Count > 0,
            "Stopped" => state is "Idle" or "Ready",
            _ => true
        };
    }

    /// <summary>
    /// Blank references count as pending, just like "pending:" ones.
    /// </summary>
    private static bool IsPendingMediaReference(string? revisionId)
        => string.IsNullOrWhiteSpace(revisionId) || revisionId.StartsWith("pending:", StringComparison.Ordinal);
}
