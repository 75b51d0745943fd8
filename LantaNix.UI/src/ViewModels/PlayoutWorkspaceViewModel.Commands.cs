/*
 * Turns operator schedule input and host-reported issue codes into values the playout workspace
 * can send or show. Date text is parsed strictly, any failure is reported through the setup error,
 * and the date is combined with a time of day into a local-time DTO. Issue codes become localized
 * sentences. Where a code carries an integer detail, that number is rendered as a lead time at the
 * active channel's frame rate. The two channel-material codes can also open the channel's settings
 * and raise an event that asks the view to focus the matching button. Small helpers pick options
 * and normalise optional text.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// Succeeds only when both the viewed date and the time are usable. The time must fall in
    /// [00:00, 24:00). Because TryScheduleDate runs first, a bad date text sets the setup error
    /// even when the time is also missing. A missing or out-of-range time returns false without
    /// setting any error here.
    /// </summary>
    private bool TryRequiredLocal(
        TimeSpan? value,
        out PlayoutScheduledLocalTimeDto? local)
    {
        // Set before any check, so every false return leaves the out value null.
        local = null;
        // A hard time with no calendar date to anchor it is meaningless:
        // 06:00 says nothing about which 06:00. Both the viewed date and
        // the time come from the operator.
        if (!TryScheduleDate(out var date) || value is not { } time ||
            time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
            return false;
        // TimeOnly.FromTimeSpan would throw outside a single day; the guard above rules that out.
        // The seven fraction digits keep full tick precision, so 06:00:00.5 is written as
        // 06:00:00.5000000.
        var displayTime = TimeOnly.FromTimeSpan(time);
        // The third field is the selected event occurrence's id, or the literal "Earlier" when
        // none is selected.
        local = new PlayoutScheduledLocalTimeDto(
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            displayTime.ToString(
                @"HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            SelectedEventOccurrence?.Id ?? "Earlier");
        return true;
    }
    /// <summary>
    /// Exact yyyy-MM-dd with invariant digits, so a single-digit month or a locale-style date
    /// fails. Failure has a side effect: it sets the setup error. Every caller that only wants to
    /// test the date therefore also shows a message.
    /// </summary>
    private bool TryScheduleDate(out DateOnly date)
    {
        if (DateOnly.TryParseExact(
            ScheduleDateText, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return true;
        SetSetupError(Localization.Get(
            "playoutScheduleDateInvalid", "Use date YYYY-MM-DD."));
        return false;
    }

    /// <summary>
    /// Only the two 50p presets give 50. Any other preset, and no active channel at all (null
    /// matches the discard arm), give 25.
    /// </summary>
    private int ActiveFramesPerSecond() => ActiveChannel?.FormatPreset switch
        {
            "1080p50" or "720p50" => 50,
            _ => 25
        };

    /// <summary>
    /// Reads today's date in the channel's own time zone. If the zone id is unknown or invalid, it
    /// falls back to the machine's local date. Only those two exception types are caught, so any
    /// other failure from the lookup propagates.
    /// </summary>
    private static DateOnly CurrentDateFor(PlayoutChannelItemViewModel channel)
    {
        try
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById(channel.TimeZoneId);
            return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.Now, zone).DateTime);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return DateOnly.FromDateTime(DateTime.Today);
        }
    }
    /// <summary>
    /// Returns an empty string when there is no timeline or no risk code. Otherwise it wraps the
    /// code in a synthetic issue with severity "Warning", scope "Event" and a null detail. With a
    /// null detail, any lead-time placeholder in the message is dropped by Format.
    /// </summary>
    private string BuildFirstRiskText(PlayoutScheduleTimelineDto timeline)
    {
        if (timeline?.FirstRiskCode is not { Length: > 0 } riskCode)
            return string.Empty;
        // An unparseable instant stays visibly missing rather than pretending.
        var instant = !string.IsNullOrEmpty(timeline.FirstRiskAt)
                && DateTimeOffset.TryParse(timeline.FirstRiskAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture)
            : "—";
        // The instant is shown in the machine's local time, not the channel's zone.
        return string.Format(CultureInfo.CurrentCulture,
            Localization.Get("playoutScheduleFirstRisk", "First risk at {0}: {1}"), instant,
            LocalizeScheduleIssue(new PlayoutScheduleIssueDto(
                riskCode,
                "Warning", "Event", timeline.FirstRiskEventId, null)));
    }

    /// <summary>
    /// Each arm returns a localized sentence. Arms using Format expect an integer detail; the
    /// channel-material arms expect the "reason|where" detail. The guarded "source.warning" arm
    /// must stay above the plain one, because it is checked first. Any code not listed falls
    /// through to PlayoutHostCodes.Describe with its detail.
    /// </summary>
    internal string LocalizeScheduleIssue(PlayoutScheduleIssueDto issue) => issue.Code switch
        {
            "schedule.empty.uses_fallback" =>
                Localization.Get("playoutIssueEmptyFallback", "Empty day will use the channel fallback."),
            "schedule.local_time.invalid" =>
                Localization.Get("playoutIssueInvalidLocalTime", "This local time does not exist because of daylight saving time."),
            "event.start.outside_broadcast_day" =>
                Localization.Get("playoutIssueStartOutsideDay", "The item starts outside this broadcast day."),
            "event.overruns_broadcast_day" =>
                Format("playoutIssueOverrunsDay", "The item runs {0} past the end of the broadcast day.", issue),
            "event.duration.overflow" =>
                Localization.Get("playoutIssueEventTooLong", "The item is longer than a whole broadcast day."),
            "block.duration.overflow" =>
                Localization.Get("playoutIssueBlockTooLong", "The block is longer than a whole broadcast day."),
            "event.gap.before" =>
                Format("playoutIssueEventGap", "There is a {0} gap before this item; its policy will be applied.", issue),
            "block.gap.before" =>
                Format("playoutIssueBlockGap", "There is a {0} gap before this block.", issue),
            "block.overlap.before" =>
                Format("playoutIssueBlockOverlap", "This block starts {0} before the previous one ends.", issue),
            "block.overrun" =>
                Format("playoutIssueBlockOverrun", "The block runs {0} past its hard end.", issue),
            "block.underrun" =>
                Format("playoutIssueBlockUnderrun", "The block ends {0} before its hard end.", issue),
            "event.previous.trimmed_for_hard_time" =>
                Format("playoutIssueTrimForHardTime", "The previous item will be trimmed by {0} for this exact time.", issue),
            "event.hard_time.delayed" =>
                Format("playoutIssueHardTimeDelayed", "This item will start {0} late, because the previous one is allowed to overrun.", issue),
            "event.skipped_for_hard_time" =>
                Localization.Get("playoutIssueSkippedForHardTime", "This item will be skipped so the next exact time is met."),
            "event.skipped_for_boundary" =>
                Localization.Get("playoutIssueSkippedForBoundary", "This item will be skipped: it does not fit before the boundary."),
            "event.trimmed_for_boundary" =>
                Format("playoutIssueTrimmedForBoundary", "This item will be trimmed by {0} to fit before the boundary.", issue),
            "event.hold_without_previous" =>
                Localization.Get("playoutIssueHoldMissing", "Nothing is available to hold before this item."),
            "event.manual.no_deadline" =>
                Localization.Get("playoutIssueManualNoDeadline", "A manual take needs a deadline, or the day can wait forever."),
            "event.external_trigger.unsupported" =>
                Localization.Get("playoutIssueExternalUnsupported", "External triggers are not available on this channel."),
            "event.command.unsupported" =>
                Localization.Get("playoutIssueCommandUnsupported", "This external command is not supported."),
            "event.external_id.duplicate" =>
                Localization.Get("playoutIssueExternalIdDuplicate",
                    "Another item in this day already carries this external id."),
            "event.repeated" =>
                Localization.Get("playoutIssueEventRepeated", "This item is scheduled to play more than once."),
            "event.live.unsupported" =>
                Localization.Get("playoutIssueLiveUnsupported", "This live input cannot be used by this item."),
            "event.age_rating.missing" =>
                Localization.Get("playoutIssueEventAgeRatingMissing",
                    "The item has no age rating, so the age plate has nothing to show."),
            "graphics.age_rating.unknown" =>
                Localization.Get("playoutIssueGraphicsAgeRatingUnknown",
                    "The age plate was left off an item nobody has rated."),
            "event.trim.out_of_range" =>
                Localization.Get("playoutIssueTrimOutOfRange", "The trim runs past the end of the material."),
            "event.trim.shorter_than_duration" =>
                Localization.Get("playoutIssueTrimTooShort", "The trimmed material is shorter than the time planned for it."),
            "event.source.shorter_than_duration" =>
                Format("playoutIssueSourceTooShort",
                    "The file ends {0} before its slot ends. Check the duration and the missing-source action.", issue),
            "channel.fallback.not_set" =>
                DescribeMissingChannelMaterial(
                    "playoutIssueChannelFallbackNotSet",
                    "The channel's emergency fallback is not set. Channel settings → Emergency fallback.",
                    "playoutIssueChannelFallbackNotSetGap",
                    "The channel's emergency fallback is not set, so the {0} gap before «{1}» has nothing to show. Channel settings → Emergency fallback.",
                    issue),
            "channel.filler.not_set" =>
                DescribeMissingChannelMaterial(
                    "playoutIssueChannelFillerNotSet",
                    "The channel's schedule filler is not set. Channel settings → Schedule filler.",
                    "playoutIssueChannelFillerNotSetGap",
                    "The channel's schedule filler is not set, so the {0} gap before «{1}» has nothing to fill it. Channel settings → Schedule filler.",
                    issue),
            "source.unknown" or "source.missing" =>
                Localization.Get("playoutIssueSourceMissing", "Source is unavailable."),
            "source.not_resolved" =>
                Localization.Get("playoutIssueSourceNotResolved", "The source could not be resolved to anything on this machine."),
            "source.status.unknown" =>
                Localization.Get("playoutIssueSourceStatusUnknown", "The source has not been checked, so it is unknown whether it can air."),
            "source.rejected" =>
                Localization.Get("playoutIssueSourceRejected", "Source failed QC or is blocked."),
            "source.quarantined" =>
                Localization.Get("playoutIssueSourceQuarantined", "Source is not approved for air."),
            "source.rights_blocked" =>
                Localization.Get("playoutIssueRightsBlocked", "Source rights do not cover its air time."),
            "source.warning" when issue.Detail == "media.format.normalization_required" =>
                Localization.Get("playoutIssueSourceNormalization",
                    "Source differs from the channel format and will be normalized on air."),
            "source.warning" =>
                Localization.Get("playoutIssueSourceWarning", "Source is usable but has quality-control warnings."),
            "graphics.window_empty" =>
                Localization.Get("playoutIssueGraphicsWindowEmpty", "This layer has no time on screen, so it will never appear."),
            "graphics.parent_not_aired" =>
                Localization.Get("playoutIssueGraphicsParentNotAired", "The item this layer decorates did not air, so neither did the layer."),
            "graphics.layer_failed" or "graphics.failed" =>
                Localization.Get("playoutIssueGraphicsFailed", "A layer could not be drawn; the programme went out without it."),
            _ => PlayoutHostCodes.Describe(issue.Code, issue.Detail)
        };

    // Two voices in one code: the host writes "reason|where" into the
    // detail when a gap has a neighbour to point at, and a bare word when
    // it has none.
    private static string DescribeMissingChannelMaterial(
        string plainKey, string plainFallback, string gapKey, string gapFallback,
        PlayoutScheduleIssueDto issue)
    {
        // For detail "A|B" the gap text is used with reason "A" and place "B". Only the first pipe
        // splits, so "A|B|C" gives place "B|C". A detail with no pipe, or one like "|B" or "A|",
        // gives the plain text instead.
        if (!string.IsNullOrEmpty(issue.Detail))
        {
            var pipe = issue.Detail.IndexOf('|');
            if (pipe > 0)
            {
                var reason = issue.Detail[..pipe];
                var where = issue.Detail[(pipe + 1)..];
                if (where.Length > 0)
                    return string.Format(CultureInfo.CurrentCulture, Localization.Get(gapKey, gapFallback), reason, where);
            }
        }
        return Localization.Get(plainKey, plainFallback);
    }

    // Material, not placement: these two rows can be answered by setting
    // channel fallback or filler, which is the one repair that spans the
    // whole day instead of one item. Every other issue stays read-only.
    internal static bool IsChannelMaterialIssue(string code) =>
        code is "channel.fallback.not_set" or "channel.filler.not_set";

    /// <summary>
    /// Acts only for the two channel-material codes with an active channel; any other issue, or a
    /// null one, is ignored.
    /// </summary>
    [RelayCommand]
    private void OpenChannelSettingsForIssue(PlayoutScheduleIssueItemViewModel? issue)
    {
        if (issue is null || ActiveChannel is null || !IsChannelMaterialIssue(issue.Code)) return;
        // The channel is opened before the focus request is raised, so the named button belongs to
        // the active channel's settings.
        OpenChannel(ActiveChannel);
        // The rule itself answers «where»: filler for a missing schedule
        // filler, fallback for everything else.
        ChannelSettingsFieldFocusRequested?.Invoke(
            issue.Code == "channel.filler.not_set"
                ? "SelectFillerButton"
                : "SelectFallbackButton");
    }

    // The view subscribes and moves keyboard focus to the named button.
    internal event Action<string>? ChannelSettingsFieldFocusRequested;

    /// <summary>
    /// A detail that parses as an integer is passed, with the active frame rate, to FormatLeadTime,
    /// and fills {0}. Any other detail (null, empty or text) removes the placeholder together with
    /// one neighbouring space. For example, "There is a {0} gap before this block." becomes "There
    /// is a gap before this block."
    /// </summary>
    private string Format(string key, string fallback, PlayoutScheduleIssueDto issue)
    {
        var template = Localization.Get(key, fallback);
        if (!long.TryParse(issue.Detail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return template.Replace(" {0}", string.Empty, StringComparison.Ordinal)
                .Replace("{0} ", string.Empty, StringComparison.Ordinal)
                .Replace("{0}", string.Empty, StringComparison.Ordinal);
        return string.Format(CultureInfo.CurrentCulture, template, FormatLeadTime(value, ActiveFramesPerSecond()));
    }

    /// <summary>
    /// Falls back to the first option when no id matches, so the list must hold at least one
    /// option.
    /// </summary>
    private static ScheduleOption Find(IReadOnlyList<ScheduleOption> options, string id) =>
        options.FirstOrDefault(item => item.Id == id) ?? options[0];
    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// The record takes the fallback text before the resource key, the reverse of this helper's
    /// parameter order.
    /// </summary>
    private static ScheduleOption Option(string id, string resourceKey, string fallback) =>
        new(id, fallback, resourceKey);
}
