/*
 * Works out which media sources a rundown version needs on one broadcast date, and holds the
 * source statuses and capabilities used to check those needs. Collect builds the timeline and
 * walks it: each playable primary event needs its own source, and each slate or filler gap needs
 * the channel fallback or a filler source. An empty rundown needs the fallback for the whole day,
 * and enabled logo or squeeze secondary events need their asset for the whole day.
 * ScheduleValidationContext indexes statuses by kind and reference id, so each collected
 * requirement can be looked up.
 */
namespace LantaNix.Playout.Domain.Schedule;

using Channels;

public enum RequiredSourceRole
{
    Event,
    ChannelFallback,
    FillerPolicy,
    /// <summary>
    /// Implicit shares Event's underlying value, so at run time the two cannot be told apart.
    /// </summary>
    Implicit = Event
}

public sealed record ScheduleValidationCapabilities(
    bool LiveInputs = true,
    bool ExternalTriggers = false,
    bool CommandEvents = false);

public sealed class ScheduleValidationContext
{
    private readonly IReadOnlyDictionary<string, ScheduleSourceStatus> _sources;

    public ScheduleValidationContext(
        PlayoutChannelConfiguration channel,
        DateOnly broadcastDate,
        IEnumerable<KeyValuePair<ScheduleSourceReference, ScheduleSourceStatus>> sourceStatuses,
        ScheduleValidationCapabilities? capabilities = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(sourceStatuses);
        Channel = channel;
        BroadcastDate = broadcastDate;
        Capabilities = capabilities ?? new();
        // Keys are compared ordinally, so case matters; two statuses for the same kind and
        // reference id make ToDictionary throw.
        _sources = sourceStatuses.ToDictionary(pair => Key(pair.Key), pair => pair.Value, StringComparer.Ordinal);
    }

    public PlayoutChannelConfiguration Channel { get; }
    public DateOnly BroadcastDate { get; }
    public ScheduleValidationCapabilities Capabilities { get; }

    /// <summary>
    /// An unknown source yields null instead of throwing, so callers must treat a missing status as
    /// its own case.
    /// </summary>
    public ScheduleSourceStatus? GetSourceStatus(ScheduleSourceReference source)
        => _sources.TryGetValue(Key(source), out var status) ? status : null;

    private static string Key(ScheduleSourceReference source)
        => $"{source.Kind}:{source.ReferenceId}";
}

public sealed record RequiredScheduleSource(
    ScheduleSourceReference Source,
    string TargetKind,
    string TargetId,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    RequiredSourceRole Role = RequiredSourceRole.Event,
    string? Detail = null)
{
    /// <summary>
    /// A gap from 10:00:00 to 10:00:30 before "News" gives "10:00:00–10:00:30|News"; a null title
    /// leaves nothing after the bar. Times use each offset's own clock, not a converted one.
    /// </summary>
    public static string DescribeGap(DateTimeOffset startsAt, DateTimeOffset endsAt, string? nextTitle)
        => $"{startsAt:HH\\:mm\\:ss}–{endsAt:HH\\:mm\\:ss}|{nextTitle ?? string.Empty}";
}

public static class ScheduleSourceRequirements
{
    public static IReadOnlyList<RequiredScheduleSource> Collect(
        RundownVersion version,
        PlayoutChannelConfiguration channel,
        DateOnly broadcastDate)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(channel);

        var events = version.Blocks.ToArray()
            .SelectMany(block => block.Events)
            .ToArray();
        // Event ids must be unique across all blocks, or this throws.
        var eventsById = events.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var required = new List<RequiredScheduleSource>();
        var timeline = ScheduleTimeline.Build(version, channel, broadcastDate);
        // Entries cut off by the next boundary or with no frames are left out. Each remaining
        // entry's event id must exist in the blocks, or the lookup throws.
        foreach (var entry in timeline.Entries.Where(entry => !entry.SkippedByNextBoundary && entry.EndFrameExclusive > entry.StartFrame))
            required.Add(new RequiredScheduleSource(
                eventsById[entry.EventId].Source,
                "event",
                entry.EventId,
                entry.StartsAt,
                entry.EndsAt,
                RequiredSourceRole.Event));

        // This only happens when there are no events at all. If events exist but every one is
        // skipped, no whole-day fallback is added here.
        if (events.Length == 0)
            required.Add(new RequiredScheduleSource(
                new ScheduleSourceReference(
                    ScheduleSourceKind.MediaAssetRevision,
                    channel.FallbackAssetRevisionId),
                "rundownVersion",
                version.Id,
                timeline.BroadcastDay.StartsAt,
                timeline.BroadcastDay.EndsAt,
                RequiredSourceRole.ChannelFallback));

        foreach (var gap in timeline.Gaps)
        {
            // With a gap override, the override id is required under the Event role; otherwise the
            // channel's filler policy is required under the FillerPolicy role. HoldPrevious needs
            // no new source.
            var (source, role) = gap.FillKind switch
            {
                ScheduleGapFillKind.Slate => ((ScheduleSourceReference?)new ScheduleSourceReference(
                    ScheduleSourceKind.MediaAssetRevision,
                    channel.FallbackAssetRevisionId), RequiredSourceRole.ChannelFallback),
                ScheduleGapFillKind.Filler => ((ScheduleSourceReference?)new ScheduleSourceReference(
                    ScheduleSourceKind.MediaAssetRevision,
                    gap.FillerPolicyOverride ?? channel.FillerPolicyId),
                gap.FillerPolicyOverride is null ? RequiredSourceRole.FillerPolicy : RequiredSourceRole.Event),
                ScheduleGapFillKind.HoldPrevious => (null, RequiredSourceRole.Event),
                _ => throw new InvalidOperationException($"Unknown schedule gap fill kind {gap.FillKind}.")
            };
            if (source is null)
                continue;
            // Gap frames are counted from the start of the broadcast day at the channel frame
            // rate. The exclusive end frame becomes the first instant after the gap.
            var start = FrameMath.TimestampAtFrame(
                timeline.BroadcastDay.StartsAt,
                gap.StartFrame,
                channel.Format.FrameRate);
            var end = FrameMath.TimestampAtFrame(
                timeline.BroadcastDay.StartsAt,
                gap.EndFrameExclusive,
                channel.Format.FrameRate);
            // The title is only looked up when the gap targets a known event; otherwise the detail
            // ends at the bar.
            var eventTitle = gap.TargetKind == "event" && eventsById.TryGetValue(gap.TargetId, out var gapEvent)
                ? gapEvent.Title
                : null;
            required.Add(new RequiredScheduleSource(source, gap.TargetKind, gap.TargetId, start, end, role, RequiredScheduleSource.DescribeGap(start, end, eventTitle)));
        }

        // Disabled secondary events and data types other than logo or squeeze add nothing. Blank
        // asset ids are skipped.
        foreach (var secondary in version.SecondaryEvents.Where(item => item.Enabled))
        {
            var assetRevisionId = secondary.Data switch
            {
                LogoLayerData logo => logo.MediaAssetRevisionId,
                SqueezeLayerData squeeze => squeeze.BackgroundImageRevisionId,
                _ => null
            };
            if (!string.IsNullOrWhiteSpace(assetRevisionId))
                required.Add(new RequiredScheduleSource(
                    new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision, assetRevisionId),
                    "secondaryEvent",
                    secondary.Id,
                    timeline.BroadcastDay.StartsAt,
                    timeline.BroadcastDay.EndsAt));
        }

        // Deduplication keys on source and target only, and keeps the first occurrence. If two
        // gaps on one event both need the fallback, only the first gap's times are kept.
        return required
            .DistinctBy(source => $"{source.Source.Kind}:{source.Source.ReferenceId}:{source.TargetKind}:{source.TargetId}", StringComparer.Ordinal)
            .ToArray();
    }
}
