/*
 * Checks a rundown version against a channel and broadcast date and returns every issue found as a
 * coded ScheduleIssue with a severity. Validate builds the timeline first and keeps its issues,
 * then runs the per-event checks, the armed-block checks, the overrun check, the age-rating check,
 * the source requirement checks and the duplicate external-id check. All of these append to one
 * shared list, so the report keeps them in that order. Catalog knowledge comes only from
 * context.GetSourceStatus, where a null status means the catalog does not know the source.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Domain.Schedule;

public static class ScheduleValidator
{
    /// <summary>
    /// Nothing here returns early: a blocking issue never stops later checks, so one fault can
    /// yield several issues.
    /// </summary>
    public static ScheduleValidationReport Validate(RundownVersion version, ScheduleValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(context);
        var issues = new List<ScheduleIssue>();
        var timeline = ScheduleTimeline.Build(version, context.Channel, context.BroadcastDate);
        issues.AddRange(timeline.Issues);
        var blocks = version.Blocks.ToArray();
        var events = blocks.SelectMany(block => block.Events).ToArray();
        // An empty rundown is only a warning and checking goes on. The event loops then do
        // nothing, but the block and requirement checks still run.
        if (events.Length == 0) issues.Add(new ScheduleIssue("schedule.empty.uses_fallback", ScheduleIssueSeverity.Warning, "rundownVersion", version.Id));

        foreach (var item in events)
        {
            if (item.Kind == PlayoutEventKind.Live && !context.Capabilities.LiveInputs) Blocking("event.live.unsupported", item, issues);
            if (item.TriggerType == EventTriggerType.External
                && !context.Capabilities.ExternalTriggers)
                Blocking("event.external_trigger.unsupported", item, issues);
            // Every externally triggered event gets this blocking issue. When the capability is
            // also missing, the same event carries two blocking issues.
            if (item.TriggerType == EventTriggerType.External)
                Blocking("event.external_trigger.use_block", item, issues);
            if (item.Kind == PlayoutEventKind.Command
                && !context.Capabilities.CommandEvents)
                Blocking("event.command.unsupported", item, issues);
            ValidateTrim(item, context, issues);
            // This warning applies to events in armed blocks too, where a Manual event without a
            // deadline is the only allowed Manual form.
            if (item.TriggerType == EventTriggerType.Manual && item.ManualDeadline is null)
                issues.Add(new ScheduleIssue("event.manual.no_deadline", ScheduleIssueSeverity.Warning, "event", item.Id));
        }
        ValidateArmedBlocks(blocks, context, issues);
        ValidateOverrunBeforeHardTime(blocks, issues);
        ValidateAgeRatings(version, events, context, issues);
        foreach (var requirement in ScheduleSourceRequirements.Collect(version, context.Channel, context.BroadcastDate))
        {
            // A non-implicit requirement whose reference is a placeholder revision is reported as
            // not set. ChannelFallback maps to the fallback code and any other non-implicit role
            // maps to the filler code.
            if (requirement.Role != RequiredSourceRole.Implicit
                && PlayoutChannelConfiguration.IsPlaceholderRevision(requirement.Source.ReferenceId))
            {
                issues.Add(new ScheduleIssue(
                    requirement.Role == RequiredSourceRole.ChannelFallback
                        ? "channel.fallback.not_set"
                        : "channel.filler.not_set",
                    ScheduleIssueSeverity.Blocking,
                    requirement.TargetKind,
                    requirement.TargetId,
                    requirement.Detail));
                // Skipping ValidateSource stops the placeholder from also being reported as
                // source.unknown.
                continue;
            }
            ValidateSource(requirement.Source, requirement.TargetKind,
                requirement.TargetId, context, issues);
        }
        // External ids are grouped ordinally and ignoring case, and events without one are
        // ignored. Every member of a duplicate group gets its own warning with the shared key, so
        // "A1" and "a1" give two warnings.
        foreach (var duplicate in events.Where(item => item.ExternalId is not null)
            .GroupBy(item => item.ExternalId!, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        foreach (var item in duplicate)
            issues.Add(new ScheduleIssue("event.external_id.duplicate", ScheduleIssueSeverity.Warning, "event", item.Id, duplicate.Key));
        return new ScheduleValidationReport(issues);
    }

    private static void ValidateTrim(PlayoutEvent item, ScheduleValidationContext context,
        ICollection<ScheduleIssue> issues)
    {
        if (item.Trim is null)
        {
            // No trim: the event runs its whole source, so a source the catalog knows is
            // shorter than the planned duration cannot honour it. Unknown lengths
            // cannot be judged here.
            if (item.Kind == PlayoutEventKind.Main)
            {
                // A null status or a null duration leaves length null, and null > Zero is false,
                // so the check is skipped.
                var length = context.GetSourceStatus(item.Source)?.SourceDuration;
                if (length > TimeSpan.Zero)
                {
                    var rate = context.Channel.Format.FrameRate;
                    // Frames are floor(ticks × numerator / TicksPerSecond / denominator). For
                    // example, 10 s at 25/1 is 100,000,000 × 25 / 10,000,000 = 250 frames, and a
                    // planned 260 gives detail "10". Decimal keeps the fraction until Floor.
                    var frames = (long)decimal.Floor((decimal)length.Value.Ticks
                        * rate.Numerator / TimeSpan.TicksPerSecond / rate.Denominator);
                    if (frames < item.PlannedDurationFrames)
                        issues.Add(new ScheduleIssue("event.source.shorter_than_duration",
                            ScheduleIssueSeverity.Warning, "event", item.Id,
                            (item.PlannedDurationFrames - frames).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            return;
        }
        var trimRate = item.Trim.OutPointExclusive.FrameRate;
        var timelineRate = context.Channel.Format.FrameRate;
        // Converts the trimmed frame count from the trim rate to the timeline rate in long
        // arithmetic, truncating. 50 frames at 50/1 onto 25/1 gives 50×25/50 = 25. 100 frames at
        // 30000/1001 onto 25/1 gives 2,502,500/30,000 = 83.
        var trimmedTimelineFrames = item.Trim.SourceFrameCount
            * timelineRate.Numerator * trimRate.Denominator
            / (timelineRate.Denominator * trimRate.Numerator);
        // A trim that is too short blocks, while an untrimmed source that is too short is only a
        // warning.
        if (trimmedTimelineFrames < item.PlannedDurationFrames)
            issues.Add(new ScheduleIssue("event.trim.shorter_than_duration", ScheduleIssueSeverity.Blocking,
                "event", item.Id, $"{trimmedTimelineFrames}<{item.PlannedDurationFrames}"));

        var sourceLength = context.GetSourceStatus(item.Source)?.SourceDuration;
        if (sourceLength is null || sourceLength <= TimeSpan.Zero) return;
        // The limit is the source length in trim-rate frames, rounded down. The out point is
        // exclusive, so out = limit is allowed: 10 s at 25/1 gives limit 250, so out 250 passes
        // and out 251 gives "251>250".
        var limit = (long)decimal.Floor((decimal)sourceLength.Value.Ticks
            * trimRate.Numerator / TimeSpan.TicksPerSecond / trimRate.Denominator);
        if (item.Trim.OutPointExclusive.Frame <= limit) return;
        issues.Add(new ScheduleIssue("event.trim.out_of_range", ScheduleIssueSeverity.Blocking, "event", item.Id,
            $"{item.Trim.OutPointExclusive.Frame}>{limit}"));
    }

    private static void ValidateSource(ScheduleSourceReference source, string targetKind,
        string targetId, ScheduleValidationContext context,
        ICollection<ScheduleIssue> issues)
    {
        var status = context.GetSourceStatus(source);
        // An unknown source is blocking, and the return also skips the loudness check.
        if (status is null)
        {
            issues.Add(new ScheduleIssue("source.unknown", ScheduleIssueSeverity.Blocking, targetKind, targetId, source.ReferenceId));
            return;
        }
        // Ready produces no issue. Any readiness value not listed is treated as blocking.
        var (code, severity) = status.Readiness switch
        {
            ScheduleSourceReadiness.Ready => (null, ScheduleIssueSeverity.Information),
            ScheduleSourceReadiness.Warning => ("source.warning", ScheduleIssueSeverity.Warning),
            ScheduleSourceReadiness.Missing => ("source.missing", ScheduleIssueSeverity.Blocking),
            ScheduleSourceReadiness.Rejected => ("source.rejected", ScheduleIssueSeverity.Blocking),
            ScheduleSourceReadiness.Quarantined => ("source.quarantined", ScheduleIssueSeverity.Blocking),
            ScheduleSourceReadiness.RightsBlocked => ("source.rights_blocked", ScheduleIssueSeverity.Blocking),
            _ => ("source.status.unknown", ScheduleIssueSeverity.Blocking)
        };
        if (code is not null) issues.Add(new ScheduleIssue(code, severity, targetKind, targetId, status.DetailCode));
        // The loudness warning is raised only for a media asset revision that is usable (Ready or
        // Warning) and has no integrated loudness, and only while normalisation is not Disabled.
        // Missing or rejected sources therefore get no extra loudness noise.
        if (context.Channel.AudioNormalisation != AudioNormalisationPolicy.Disabled
            && source.Kind == ScheduleSourceKind.MediaAssetRevision
            && status.IntegratedLufs is null
            && status.Readiness is ScheduleSourceReadiness.Ready or ScheduleSourceReadiness.Warning)
            issues.Add(new ScheduleIssue("source.loudness.not_measured", ScheduleIssueSeverity.Warning, targetKind, targetId, source.ReferenceId));
    }

    private static void ValidateAgeRatings(RundownVersion version, PlayoutEvent[] events,
        ScheduleValidationContext context, ICollection<ScheduleIssue> issues)
    {
        // Only an *enabled* Age-Rating plate overrides the sources. Disabled or absent
        // plates leave the sources to be judged.
        var plates = version.SecondaryEvents
            .Where(layer => layer.Enabled)
            .Select(layer => layer.Data)
            .OfType<AgeRatingLayerData>()
            .ToArray();
        // No plate and no channel mandate: nothing to check.
        if (plates.Length == 0 && !context.Channel.RequireAgeRating) return;
        // Enabled plates that all state an override carry the rating, so the
        // per-source check is moot.
        if (plates.Length > 0 && plates.All(plate => MediaAgeRatings.IsStated(plate.Override))) return;
        // One issue per event with a catalogued but unrated source.
        var severity = context.Channel.RequireAgeRating
            ? ScheduleIssueSeverity.Blocking
            : ScheduleIssueSeverity.Warning;
        // This loop is reached when there is no plate but the channel requires a rating, or when
        // some enabled plate states no override. Without the channel mandate the issues are
        // warnings.
        foreach (var item in events)
        {
            if (item.Source.Kind != ScheduleSourceKind.MediaAssetRevision) continue;
            var status = context.GetSourceStatus(item.Source);
            // Unknown or unusable sources are skipped, so only sources that could air are judged
            // for a rating.
            if (status is null || status.Readiness is not (ScheduleSourceReadiness.Ready or ScheduleSourceReadiness.Warning)) continue;
            if (!MediaAgeRatings.IsStated(status.AgeRating))
                issues.Add(new ScheduleIssue("event.age_rating.missing", severity, "event", item.Id, item.Source.ReferenceId));
        }
    }

    /// <summary>
    /// Events of non-armed blocks are flattened in block order, so a pair can span a block
    /// boundary, even across an armed block between them. If B is HardTime and the A before it does
    /// not use Stop, A gets a warning with B's id as detail.
    /// </summary>
    private static void ValidateOverrunBeforeHardTime(PlayoutBlock[] blocks,
        ICollection<ScheduleIssue> issues)
    {
        var triggeredEvents = blocks.Where(block => !block.IsArmed)
            .SelectMany(block => block.Events).ToArray();
        for (var index = 1; index < triggeredEvents.Length; index++)
        {
            var current = triggeredEvents[index - 1];
            var next = triggeredEvents[index];
            // A Hard Time start always cuts the current item, so a configured overrun
            // policy would be silently ignored. Armed blocks are left out.
            if (next.TriggerType == EventTriggerType.HardTime
                && current.OverrunPolicy != EventOverrunPolicy.Stop)
                issues.Add(new ScheduleIssue(
                    "event.overrun_policy.ignored_before_hard_time",
                    ScheduleIssueSeverity.Warning, "event", current.Id, next.Id));
        }
    }

    private static void Blocking(string code, PlayoutEvent item, ICollection<ScheduleIssue> issues)
        => issues.Add(new ScheduleIssue(code, ScheduleIssueSeverity.Blocking, "event", item.Id));

    private static void BlockingBlock(string code, PlayoutBlock block, ICollection<ScheduleIssue> issues)
        => issues.Add(new ScheduleIssue(code, ScheduleIssueSeverity.Blocking, "block", block.Id));

    private static void ValidateArmedBlocks(PlayoutBlock[] blocks, ScheduleValidationContext context,
        ICollection<ScheduleIssue> issues)
    {
        var armedBlocks = blocks.Where(block => block.IsArmed).ToArray();
        // True when any non-armed block holds a Live event. It is the only evidence here that an
        // armed block has a source to trigger it.
        var sourceArmed = blocks.Any(block =>
            !block.IsArmed && block.Events.Any(item => item.Kind == PlayoutEventKind.Live));
        foreach (var block in armedBlocks)
        {
            // A missing capability is blocking. The no-source warning is checked only when the
            // capability exists, so a block never gets both.
            if (!context.Capabilities.ExternalTriggers)
                BlockingBlock("block.external_trigger.unsupported", block, issues);
            else if (!sourceArmed)
                issues.Add(new ScheduleIssue("block.external_trigger.no_source", ScheduleIssueSeverity.Warning, "block", block.Id));
            if (block.TargetStart is not null) BlockingBlock("block.trigger.conflicts_with_hard_time", block, issues);
            if (block.Events.Count == 0) BlockingBlock("block.trigger.empty", block, issues);
            // Inside an armed block, HardTime, JoinInProgress and deadline-bound Manual triggers
            // are blocked. Manual without a deadline is allowed.
            foreach (var item in block.Events)
                if (item.TriggerType is EventTriggerType.HardTime or EventTriggerType.JoinInProgress
                    || (item.TriggerType == EventTriggerType.Manual && item.ManualDeadline is not null))
                    Blocking("block.armed.event_trigger_unsupported", item, issues);
        }
        // Names are compared ignoring case under the current culture, and a null name counts as
        // empty. Two unnamed armed blocks are therefore duplicates, and every block in the group
        // is flagged.
        foreach (var duplicate in armedBlocks
            .GroupBy(block => block.TriggerName ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1))
        foreach (var block in duplicate) BlockingBlock("block.trigger.duplicate", block, issues);
    }
}
