/*
 * Converts the schedule domain model to host contract DTOs and back: rundowns, versions, blocks,
 * events, secondary events, timelines and validation reports. Outbound, ToSnapshot builds one
 * snapshot from a workspace, a validation report and an optional timeline projection. The timeline
 * mapping also counts issues over fixed hour horizons and finds the earliest upcoming issue.
 * Inbound, ToDraft rebuilds a RundownVersion from a DTO and refuses anything that is not a draft
 * free of publication metadata. Instants travel as round-trip "O" strings, dates as yyyy-MM-dd,
 * local times as HH:mm:ss.fffffff and enums as their names.
 */
using System.Globalization;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

internal static class ScheduleContractMapper
{
    /// <summary>
    /// Each entry yields one readiness window, measured forward from `now`. The windows are
    /// cumulative: an issue falling within 2 hours is also counted in the 6 and 24 hour windows.
    /// </summary>
    private static readonly int[] ReadinessHorizonHours = [2, 6, 24];

    /// <summary>
    /// The snapshot timestamp is always the current UTC time, whatever `now` is. A timeline DTO is
    /// produced only when a projection is supplied, and `now` falls back to UtcNow only for that
    /// mapping. With no capabilities given, only live inputs are reported as available.
    /// </summary>
    public static PlayoutScheduleSnapshot ToSnapshot(
        ScheduleWorkspace workspace,
        ScheduleValidationReport draftValidation,
        ScheduleTimelineProjection? timeline = null,
        DateTimeOffset? now = null,
        ScheduleValidationCapabilities? capabilities = null,
        IReadOnlyList<string>? protectedEventIds = null) => new(
            workspace.Rundown is null ? null : ToDto(workspace.Rundown),
            [.. workspace.Versions.Select(ToDto)],
            draftValidation is null ? null : ToDto(draftValidation),
            DateTimeOffset.UtcNow,
            timeline is null
                ? null
                : ToDto(timeline.Result, timeline.FrameRate, draftValidation, now ?? DateTimeOffset.UtcNow, protectedEventIds),
            ToDto(capabilities ?? new ScheduleValidationCapabilities(true, false, false)));

    public static PlayoutScheduleCapabilitiesDto ToDto(ScheduleValidationCapabilities capabilities) => new(
        capabilities.LiveInputs,
        capabilities.ExternalTriggers,
        capabilities.CommandEvents);

    /// <summary>
    /// Entries map one to one. Validation issues are only counted, never copied, into windows,
    /// unattributed totals and a single next-issue summary.
    /// </summary>
    public static PlayoutScheduleTimelineDto ToDto(
        ScheduleTimelineResult timeline,
        Rational frameRate,
        ScheduleValidationReport? validation,
        DateTimeOffset now,
        IReadOnlyList<string>? protectedEventIds = null)
    {
        ArgumentNullException.ThrowIfNull(timeline);
        var protectedIds = new HashSet<string>(protectedEventIds ?? [], StringComparer.Ordinal);
        // When several entries share an event id, the first one in timeline order wins, so its
        // start time dates the issues that target that event.
        var entryByEventId = timeline.Entries
            .GroupBy(entry => entry.EventId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // Count-only readiness windows: bucket time-anchored issues by their entry start;
        // issues with no matching entry are counted as unattributed.
        var dated = new List<(DateTimeOffset At, ScheduleIssue Issue)>();
        var unattributedBlocking = 0;
        var unattributedWarning = 0;
        foreach (var issue in validation?.Issues ?? Array.Empty<ScheduleIssue>())
        {
            // An issue lands in the unattributed counters when its TargetId is null or empty, or
            // names no timeline event (for example a block id). Any non-blocking severity counts
            // as a warning.
            if (issue.TargetId is { Length: > 0 } target && entryByEventId.TryGetValue(target, out var entry))
            {
                dated.Add((entry.StartsAt, issue));
            }
            else if (issue.Severity == ScheduleIssueSeverity.Blocking)
            {
                unattributedBlocking++;
            }
            else
            {
                unattributedWarning++;
            }
        }

        var windows = ReadinessHorizonHours.Select(hours =>
        {
            var limit = now.AddHours(hours);
            // Windows have no lower bound, so issues on entries that have already started still
            // count. Example: with now at 10:00, an issue on a 09:30 entry counts in all three
            // windows, and one on a 15:00 entry counts only in the 6 and 24 hour windows.
            var inWindow = dated.Where(item => item.At <= limit).ToArray();
            return new PlayoutScheduleReadinessWindowDto(
                hours,
                inWindow.Count(item => item.Issue.Severity == ScheduleIssueSeverity.Blocking),
                inWindow.Count(item => item.Issue.Severity != ScheduleIssueSeverity.Blocking));
        }).ToArray();

        // This picks the earliest issue at or after `now`; blocking issues sort before others at
        // the same instant. The cast to a nullable tuple makes FirstOrDefault return null when
        // nothing qualifies, instead of a default tuple with a zero timestamp.
        var nextIssue = dated
            .Where(item => item.At >= now)
            .OrderBy(item => item.At)
            .ThenBy(item => item.Issue.Severity == ScheduleIssueSeverity.Blocking ? 0 : 1)
            .Select(item => ((DateTimeOffset At, ScheduleIssue Issue)?)item)
            .FirstOrDefault();

        return new PlayoutScheduleTimelineDto(
            Instant(timeline.BroadcastDay.StartsAt),
            Instant(timeline.BroadcastDay.EndsAt),
            timeline.BroadcastDayFrameCount,
            (int)frameRate.Numerator,
            (int)frameRate.Denominator,
            [.. timeline.Entries.Select(entry => ToDto(entry, protectedIds.Contains(entry.EventId)))],
            [.. timeline.Gaps.Select(gap => ToDto(gap, timeline, frameRate))],
            windows,
            unattributedBlocking,
            unattributedWarning,
            nextIssue?.Issue.TargetId,
            nextIssue?.Issue.Code,
            nextIssue is null ? null : Instant(nextIssue.Value.At));
    }

    private static PlayoutScheduleTimelineEntryDto ToDto(ScheduleTimelineEntry entry, bool isProtected) => new(
        entry.BlockId,
        entry.EventId,
        entry.StartFrame,
        entry.EndFrameExclusive,
        Instant(entry.StartsAt),
        Instant(entry.EndsAt),
        entry.GapFramesBefore,
        entry.OverlapFramesBefore,
        entry.BoundaryDecision.ToString(),
        entry.TrimmedByNextBoundary,
        entry.SkippedByNextBoundary,
        isProtected,
        entry.WaitsForOperator);

    /// <summary>
    /// The gap's start instant is computed from the broadcast day start plus StartFrame at the
    /// given frame rate. No end instant is emitted, only the exclusive end frame.
    /// </summary>
    private static PlayoutScheduleGapDto ToDto(ScheduleGapSegment gap, ScheduleTimelineResult timeline, Rational frameRate) => new(
        gap.StartFrame,
        gap.EndFrameExclusive,
        Instant(FrameMath.TimestampAtFrame(timeline.BroadcastDay.StartsAt, gap.StartFrame, frameRate)),
        gap.FillKind.ToString(),
        gap.TargetKind,
        gap.TargetId);

    /// <summary>
    /// The "O" format keeps the offset and seven fractional digits, which Instant(string) below
    /// parses back.
    /// </summary>
    private static string Instant(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// The fifth contract field is always sent as null by this mapping.
    /// </summary>
    public static PlayoutRundownDto ToDto(Rundown rundown) => new(
        rundown.Id,
        rundown.ChannelId,
        Date(rundown.BroadcastDate),
        rundown.PublishedVersionId,
        null,
        rundown.Revision);

    public static PlayoutRundownVersionDto ToDto(RundownVersion version) => new(
        version.Id,
        version.RundownId,
        version.VersionNumber,
        version.BasedOnVersionId,
        version.State.ToString(),
        version.CreatedBy,
        version.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
        version.PublishedBy,
        version.PublishedAt?.ToString("O", CultureInfo.InvariantCulture),
        version.ContentHash,
        version.Revision,
        [.. version.Blocks.Select(ToDto)],
        [.. version.SecondaryEvents.Select(ToDto)]);

    /// <summary>
    /// The counts are taken from the report as they stand, not recomputed from the issue list.
    /// </summary>
    public static PlayoutScheduleValidationDto ToDto(ScheduleValidationReport report) => new(
        report.BlockingCount,
        report.WarningCount,
        [.. report.Issues.Select(issue => new PlayoutScheduleIssueDto(
            issue.Code,
            issue.Severity.ToString(),
            issue.TargetKind,
            issue.TargetId,
            issue.Detail))]);

    /// <summary>
    /// The state check is ordinal and case-sensitive against the Draft enum name. Any publisher,
    /// publish time or content hash causes rejection, so publication data cannot be supplied
    /// through a save.
    /// </summary>
    public static RundownVersion ToDraft(PlayoutRundownVersionDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        if (!string.Equals(dto.State, RundownVersionState.Draft.ToString(), StringComparison.Ordinal) ||
            dto.PublishedBy is not null || dto.PublishedAt is not null || dto.ContentHash is not null)
        {
            throw new ArgumentException("Schedule save accepts only a draft without publication metadata.", nameof(dto));
        }

        // CreatedAt must be in exact round-trip format, otherwise ParseExact throws
        // FormatException. A null SecondaryEvents list is read as empty.
        return new RundownVersion(
            dto.Id,
            dto.RundownId,
            dto.VersionNumber,
            dto.CreatedBy,
            Instant(dto.CreatedAt),
            dto.BasedOnVersionId,
            RundownVersionState.Draft,
            revision: dto.Revision,
            blocks: dto.Blocks.Select(ToDomain),
            secondaryEvents: (dto.SecondaryEvents ?? Array.Empty<PlayoutSecondaryEventDto>()).Select(ToDomain));
    }

    public static PlayoutSecondaryEventDto ToDto(SecondaryEvent layer) => new(
        layer.Id,
        layer.ParentEventId,
        layer.Kind.ToString(),
        layer.Layer,
        layer.OffsetFromStartFrames,
        layer.DurationFrames,
        null,
        layer.FailurePolicy.ToString(),
        layer.Enabled,
        SecondaryEventJson.Serialise(layer.Data),
        layer.Revision,
        layer.FadeInFrames,
        layer.FadeOutFrames);

    public static SecondaryEvent ToDomain(PlayoutSecondaryEventDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Kind is parsed first because deserialising DataJson depends on it. Enum.Parse is
        // case-sensitive here, but unlike EnumValue it also accepts numeric strings without
        // checking that the value is defined.
        var kind = Enum.Parse<SecondaryEventKind>(dto.Kind);
        return new SecondaryEvent(
            dto.Id,
            dto.ParentEventId,
            SecondaryEventJson.Deserialise(kind, dto.DataJson),
            dto.OffsetFrames,
            dto.DurationFrames,
            dto.Layer,
            Enum.Parse<SecondaryFailurePolicy>(dto.FailurePolicy),
            dto.Enabled,
            dto.Revision,
            dto.FadeInFrames,
            dto.FadeOutFrames);
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; any other form throws FormatException.
    /// </summary>
    public static DateOnly ParseDate(string value) => DateOnly.ParseExact(
        value,
        "yyyy-MM-dd",
        CultureInfo.InvariantCulture,
        DateTimeStyles.None);

    /// <summary>
    /// OrderKey goes out as its ToString text and comes back through ScheduleOrderKey.Parse.
    /// </summary>
    private static PlayoutScheduleBlockDto ToDto(PlayoutBlock block) => new(
        block.Id,
        block.Name,
        block.OrderKey.ToString(),
        block.Category,
        Local(block.TargetStart),
        block.TargetDurationFrames,
        block.HardEndPolicy.ToString(),
        block.FillerPolicyOverride,
        block.Revision,
        [.. block.Events.Select(ToDto)],
        block.StartTrigger.ToString(),
        block.TriggerName);

    private static PlayoutScheduleEventDto ToDto(PlayoutEvent item) => new(
        item.Id,
        item.BlockId,
        item.OrderKey.ToString(),
        item.Kind.ToString(),
        item.Title,
        item.Source.Kind.ToString(),
        item.Source.ReferenceId,
        item.TriggerType.ToString(),
        item.PlannedDurationFrames,
        Local(item.PlannedStart),
        item.Trim is null
            ? null
            : new PlayoutMediaTrimDto(
                item.Trim.InPointInclusive.Frame,
                item.Trim.OutPointExclusive.Frame,
                item.Trim.InPointInclusive.FrameRate.Numerator,
                item.Trim.InPointInclusive.FrameRate.Denominator),
        item.OverrunPolicy.ToString(),
        item.MissingPolicy.ToString(),
        item.Transition.ToString(),
        item.ManualWaitPolicy?.ToString(),
        Local(item.ManualDeadline),
        item.HardTimeUnderrunPolicy?.ToString(),
        item.HardTimeOverrunPolicy?.ToString(),
        item.JoinPolicy?.ToString(),
        item.Notes,
        [.. item.Tags],
        item.ExternalId,
        item.RepeatCount,
        item.Revision);

    private static PlayoutBlock ToDomain(PlayoutScheduleBlockDto block) => new(
        block.Id,
        block.Name,
        ScheduleOrderKey.Parse(block.OrderKey),
        block.Category,
        Local(block.TargetStart),
        block.TargetDurationFrames,
        EnumValue<BlockHardEndPolicy>(block.HardEndPolicy),
        block.FillerPolicyOverride,
        block.Revision,
        block.Events.Select(ToDomain),
        EnumValue<BlockStartTrigger>(block.StartTrigger),
        block.TriggerName);

    private static PlayoutEvent ToDomain(PlayoutScheduleEventDto item)
    {
        var trim = item.Trim is null
            ? null
            : new MediaTrim(
                new MediaPosition(item.Trim.InFrameInclusive, new Rational(
                    item.Trim.FrameRateNumerator,
                    item.Trim.FrameRateDenominator)),
                new MediaPosition(item.Trim.OutFrameExclusive, new Rational(
                    item.Trim.FrameRateNumerator,
                    item.Trim.FrameRateDenominator)));
        return new PlayoutEvent(
            item.Id,
            item.BlockId,
            ScheduleOrderKey.Parse(item.OrderKey),
            EnumValue<PlayoutEventKind>(item.Kind),
            item.Title,
            new ScheduleSourceReference(
                EnumValue<ScheduleSourceKind>(item.SourceKind),
                item.SourceReferenceId),
            EnumValue<EventTriggerType>(item.TriggerType),
            item.PlannedDurationFrames,
            Local(item.PlannedStart),
            trim,
            EnumValue<EventOverrunPolicy>(item.OverrunPolicy),
            EnumValue<MissingSourcePolicy>(item.MissingPolicy),
            EnumValue<EventTransitionKind>(item.Transition),
            NullableEnum<ManualWaitPolicy>(item.ManualWaitPolicy),
            Local(item.ManualDeadline),
            NullableEnum<HardTimeUnderrunPolicy>(item.HardTimeUnderrunPolicy),
            NullableEnum<HardTimeOverrunPolicy>(item.HardTimeOverrunPolicy),
            NullableEnum<JoinInProgressPolicy>(item.JoinPolicy),
            item.Notes,
            item.Tags,
            item.ExternalId,
            item.RepeatCount,
            item.Revision);
    }

    /// <summary>
    /// Seven fractional digits match TimeOnly's tick precision, so a time survives the round trip
    /// exactly.
    /// </summary>
    private static PlayoutScheduledLocalTimeDto? Local(ScheduledLocalTime? value) => value is null
        ? null
        : new PlayoutScheduledLocalTimeDto(
            Date(value.Date),
            value.Time.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            value.AmbiguousOccurrence.ToString());

    private static ScheduledLocalTime? Local(PlayoutScheduledLocalTimeDto? value) => value is null
        ? null
        : new ScheduledLocalTime(
            ParseDate(value.Date),
            TimeOnly.ParseExact(
                value.Time,
                "HH:mm:ss.fffffff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None),
            EnumValue<AmbiguousLocalTimeOccurrence>(value.AmbiguousOccurrence));

    private static T EnumValue<T>(string value) where T : struct, Enum
    {
        // Matching is case-sensitive. IsDefined rejects numeric strings such as "99" when no
        // member has that value, and rejects comma-joined combinations. A numeric string equal to
        // a defined member, such as "0", is accepted.
        if (!Enum.TryParse<T>(value, false, out var parsed) || !Enum.IsDefined(parsed))
        {
            throw new ArgumentException($"Unsupported {typeof(T).Name} value '{value}'.");
        }

        return parsed;
    }

    /// <summary>
    /// Null passes through as null. An empty string still goes to EnumValue and throws.
    /// </summary>
    private static T? NullableEnum<T>(string? value) where T : struct, Enum =>
        value is null ? null : EnumValue<T>(value);

    private static string Date(DateOnly value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by the "O" format, so an outbound instant parses back
    /// to the same value.
    /// </summary>
    private static DateTimeOffset Instant(string value) => DateTimeOffset.ParseExact(
        value,
        "O",
        CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind);
}
