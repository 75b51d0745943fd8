/*
 * Builds one demo broadcast day from the static demo catalog. Each catalog block becomes a playout
 * block made of clip events for the media that was supplied, and a channel-wide set of overlay
 * layers is added on top. Compose walks the catalog in order, chaining block order keys from the
 * caller's first key and restarting event keys inside each block. A non-blank live input id adds a
 * live event at the head of the daytime block and turns the advertising block into a manually
 * armed one. ComposeLayers and FramesOf are helpers used only by Compose, and no state is kept
 * between calls.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Demo;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Demo;

/// <summary>
/// Демо-сутки из каталога: блоки идут по порядку, первый клип блока с заданным стартом
/// привязан к фактическому времени, остальные события следуют друг за другом. Поверх —
/// логотип, часы и бегущая строка.
/// </summary>
public sealed record DemoDayComposition(
    IReadOnlyList<PlayoutBlock> Blocks,
    IReadOnlyList<SecondaryEvent> Layers,
    bool ArmedBreak,
    int EventCount);

public static class DemoDayComposer
{
    /// <summary>
    /// Composed ids are one of these prefixes followed by a catalog slug, for example "block-demo-"
    /// plus a block slug.
    /// </summary>
    public const string BlockIdPrefix = "block-demo-";
    public const string EventIdPrefix = "event-demo-";
    public const string LayerIdPrefix = "layer-demo-";

    /// <summary>Идентификатор и событие живого окна на дневном блоке.</summary>
    public const string LiveEventId = "event-demo-live";

    /// <summary>
    /// Overlay stacking indices for logo, clock and crawl, one distinct index per layer.
    /// </summary>
    private const int LogoLayer = 3;
    private const int ClockLayer = 4;
    private const int CrawlLayer = 5;

    /// <summary>
    /// Returns the blocks, the overlay layers, whether an armed break exists, and a count of clip
    /// events only, since the live event is not counted. Throws ArgumentNullException when
    /// configuration or media is null; media is looked up by clip slug.
    /// </summary>
    public static DemoDayComposition Compose(
        PlayoutChannelConfiguration configuration,
        DateOnly broadcastDate,
        IReadOnlyDictionary<string, DemoMediaItem> media,
        ScheduleOrderKey firstBlockKey,
        string? logoRevisionId = null,
        string? liveInputId = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(media);

        var blocks = new List<PlayoutBlock>();
        var blockKey = firstBlockKey;
        var eventCount = 0;
        // Whitespace-only ids count as absent, so they add no live event and arm no block.
        var liveInputAvailable = !string.IsNullOrWhiteSpace(liveInputId);

        foreach (var blockSpec in DemoContentCatalog.Day)
        {
            // Only the advertising block is armed, and only when a live input exists.
            var armed = liveInputAvailable && blockSpec.Slug == "advertising";
            var blockId = BlockIdPrefix + blockSpec.Slug;
            var events = new List<PlayoutEvent>();
            var eventKey = ScheduleOrderKey.First;
            var first = true;

            // Прямой источник в начале дневного блока.
            if (liveInputAvailable && blockSpec.Slug == "daytime")
            {
                // A five-minute live event with a Soft trigger and no planned start, built from
                // the fixed LiveEventId.
                events.Add(new PlayoutEvent(
                    id: LiveEventId,
                    blockId: blockId,
                    orderKey: eventKey,
                    kind: PlayoutEventKind.Live,
                    title: "Прямой источник",
                    source: new ScheduleSourceReference(ScheduleSourceKind.Live, liveInputId!),
                    triggerType: EventTriggerType.Soft,
                    plannedDurationFrames: FramesOf(TimeSpan.FromMinutes(5), configuration),
                    plannedStart: null,
                    trim: null,
                    overrunPolicy: EventOverrunPolicy.Abort,
                    missingPolicy: MissingSourcePolicy.SkipToNextException,
                    transition: EventTransitionKind.Cut,
                    hardTimeUnderrunPolicy: null,
                    hardTimeOverrunPolicy: null,
                    joinPolicy: null,
                    notes: "Демо: сюда врезается рекламный блок по метке."));
                // The live event takes the block's first key, so the clips that follow are ordered
                // after it.
                eventKey = ScheduleOrderKey.After(eventKey);
            }

            foreach (var clipSlug in blockSpec.ClipSlugs)
            {
                // Clips missing from media are skipped without error and advance neither the event
                // key nor the count.
                if (!media.TryGetValue(clipSlug, out var item))
                {
                    continue;
                }

                var clip = DemoContentCatalog.Clip(clipSlug);
                // Anchoring goes to the first clip found in media, even when a live event precedes
                // it. An armed block's first clip stays Soft, so its start comes from the manual
                // trigger rather than a clock time.
                var anchored = first
                    && blockSpec.StartsAfter is not null
                    && !armed;
                // The catalog's StartsAfter value is resolved against the channel's broadcast day
                // start on the requested date.
                var anchoredStart = blockSpec.StartsAfter is { } after
                    ? DemoContentCatalog.StartOf(after, configuration.BroadcastDayStart, broadcastDate)
                    : default((DateOnly Date, TimeOnly Time));

                // Event ids join the block slug and clip slug. The duration is the media item's
                // own frame count, and anchored clips freeze on underrun and truncate on overrun.
                events.Add(new PlayoutEvent(
                    id: EventIdPrefix + blockSpec.Slug + "-" + clipSlug,
                    blockId: blockId,
                    orderKey: eventKey,
                    kind: PlayoutEventKind.Clip,
                    title: clip.Title,
                    source: new ScheduleSourceReference(ScheduleSourceKind.MediaItem, item.RevisionId),
                    triggerType: anchored ? EventTriggerType.AnchoredTime : EventTriggerType.Soft,
                    plannedDurationFrames: item.DurationFrames,
                    plannedStart: anchored ? new ScheduledLocalTime(anchoredStart.Date, anchoredStart.Time) : null,
                    trim: null,
                    overrunPolicy: EventOverrunPolicy.Abort,
                    missingPolicy: MissingSourcePolicy.SkipToNextException,
                    transition: EventTransitionKind.Cut,
                    hardTimeUnderrunPolicy: anchored ? HardTimeUnderrunPolicy.Freeze : null,
                    hardTimeOverrunPolicy: anchored ? HardTimeOverrunPolicy.Truncate : null,
                    joinPolicy: null,
                    notes: "Демо-материал."));
                eventKey = ScheduleOrderKey.After(eventKey);
                eventCount++;
                first = false;
            }

            // A block with no events is dropped without advancing blockKey, so the remaining
            // blocks keep consecutive keys. If the advertising block is dropped this way, no armed
            // block remains.
            if (events.Count == 0)
            {
                continue;
            }

            // Blocks get no target start or duration here; an armed block waits for the manual
            // trigger named "demo".
            blocks.Add(new PlayoutBlock(
                id: blockId,
                name: blockSpec.Name,
                orderKey: blockKey,
                category: blockSpec.Category,
                targetStart: null,
                targetDurationFrames: null,
                hardEndPolicy: BlockHardEndPolicy.CutAtBlockEnd,
                events: events,
                startTrigger: armed ? BlockStartTrigger.ArmedManual : BlockStartTrigger.Auto,
                triggerName: armed ? "demo" : null));
            blockKey = ScheduleOrderKey.After(blockKey);
        }

        var layers = ComposeLayers(configuration, logoRevisionId);
        // ArmedBreak needs the live input as well as at least one composed block reporting
        // IsArmed.
        return new DemoDayComposition(
            blocks,
            layers,
            liveInputAvailable && blocks.Any(block => block.IsArmed),
            eventCount);
    }

    /// <summary>
    /// The logo is added only for a non-blank revision id, while the clock and crawl are always
    /// added. Every layer starts at frame zero, has no duration and only warns on failure.
    /// </summary>
    private static IReadOnlyList<SecondaryEvent> ComposeLayers(
        PlayoutChannelConfiguration configuration,
        string? logoRevisionId)
    {
        var layers = new List<SecondaryEvent>();

        if (!string.IsNullOrWhiteSpace(logoRevisionId))
        {
            layers.Add(new SecondaryEvent(
                id: "layer-demo-logo",
                parentEventId: null,
                data: new LogoLayerData(
                    MediaAssetRevisionId: logoRevisionId!,
                    Anchor: SecondaryAnchor.TopLeft,
                    MarginX: 48,
                    MarginY: 48,
                    OpacityPercent: 92),
                offsetFromStartFrames: 0,
                durationFrames: null,
                layer: LogoLayer,
                failurePolicy: SecondaryFailurePolicy.Warn));
        }

        // The clock shows time in the channel's configured time zone.
        layers.Add(new SecondaryEvent(
            id: "layer-demo-clock",
            parentEventId: null,
            data: new ClockLayerData(
                Format: "HH:mm:ss",
                Anchor: SecondaryAnchor.TopRight,
                MarginX: 48,
                MarginY: 48,
                FontSizePercent: 4,
                ForegroundColour: "#FFFFFF",
                BackgroundColour: "#80000000",
                TimeZoneId: configuration.TimeZoneId),
            offsetFromStartFrames: 0,
            durationFrames: null,
            layer: ClockLayer,
            failurePolicy: SecondaryFailurePolicy.Warn));

        // The crawl lines are joined into one running text, separated by bullets.
        layers.Add(new SecondaryEvent(
            id: "layer-demo-crawl",
            parentEventId: null,
            data: new CrawlLayerData(
                Text: string.Join("   •   ", DemoContentCatalog.CrawlLines),
                SpeedPixelsPerSecond: 140,
                FontSizePercent: 4,
                ForegroundColour: "#FFFFFF",
                BackgroundColour: "#B0000000",
                Repeats: 0),
            offsetFromStartFrames: 0,
            durationFrames: null,
            layer: CrawlLayer,
            failurePolicy: SecondaryFailurePolicy.Warn));

        return layers;
    }

    /// <summary>
    /// Converts a duration to frames at the channel rate numerator/denominator, rounded to the
    /// nearest frame and never below 1. Example: 5 minutes at 30000/1001 gives 300 × 30000 / 1001 ≈
    /// 8991.01, so 8991 frames; a zero duration still yields 1.
    /// </summary>
    private static long FramesOf(TimeSpan duration, PlayoutChannelConfiguration configuration)
    {
        var rate = configuration.Format.FrameRate;
        return Math.Max(1L, (long)Math.Round(duration.TotalSeconds * rate.Numerator / rate.Denominator));
    }
}
