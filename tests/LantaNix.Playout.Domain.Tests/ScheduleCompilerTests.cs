/*
 * Tests the path a rundown takes from draft through validation and publication to a compiled
 * execution plan, and the checks along that path. The helpers build a one-block draft of
 * Follow-triggered file events, a validation context that marks the named sources ready, and a
 * compile call that always supplies the same resolved sources. Each test validates and publishes
 * before compiling, since Compile refuses an unpublished version. Further cases cover padding a
 * plan to the end of the broadcast day with slate, blocking issues for unknown sources and
 * placeholder fallbacks, a body edited under an old content hash, trim bounds against source
 * length, and a refused block update.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Domain.Tests;

public class ScheduleCompilerTests
{
    /// <summary>
    /// Date is the broadcast day every validation and compilation context uses, and Now is the
    /// author and publish time.
    /// </summary>
    private static readonly DateOnly Date = new(2026, 6, 1);
    private static readonly DateTimeOffset Now = new(2026, 5, 30, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every source here is a media asset revision reference built from its id, so events,
    /// readiness entries and resolved sources are matched by the same id.
    /// </summary>
    private static ScheduleSourceReference Media(string id) => new(ScheduleSourceKind.MediaAssetRevision, id);

    /// <summary>
    /// Each tuple becomes a file event whose title is its id; order keys start at First and each
    /// later key is After the one before, so events keep tuple order. Passing no tuples gives an
    /// empty block.
    /// </summary>
    private static RundownVersion Draft(params (string Id, string Source, long Frames)[] events)
    {
        var key = ScheduleOrderKey.First;
        var items = new List<PlayoutEvent>();
        foreach (var (id, source, frames) in events)
        {
            items.Add(new PlayoutEvent(id, "block-1", key, PlayoutEventKind.File, id, Media(source),
                EventTriggerType.Follow, frames));
            key = ScheduleOrderKey.After(key);
        }
        var version = new RundownVersion("version-1", "rundown-1", 1, "tester", Now);
        version.AddBlock(new PlayoutBlock("block-1", "Morning", ScheduleOrderKey.First, events: items), 0);
        return version;
    }

    /// <summary>
    /// Only the listed ids get a Ready status, with no source duration; an event whose source is
    /// not listed is reported as source.unknown.
    /// </summary>
    private static ScheduleValidationContext Validation(PlayoutChannelConfiguration channel, params string[] readySources) =>
        new(channel, Date, readySources.Select(id =>
            KeyValuePair.Create(Media(id), new ScheduleSourceStatus(ScheduleSourceReadiness.Ready))));

    /// <summary>
    /// A resolved source pairs the reference with a 64-character hash string and a path under
    /// /media named after the id.
    /// </summary>
    private static ResolvedScheduleSource Resolved(string id) =>
        new(Media(id), id, new string('a', 64), "/media/" + id + ".mxf");

    /// <summary>
    /// The compiler always receives these four resolved sources and 1 as the final argument, so the
    /// tests differ only in version, channel and validation.
    /// </summary>
    private static ExecutionPlan Compile(RundownVersion version, PlayoutChannelConfiguration channel, ScheduleValidationContext validation) =>
        ScheduleCompiler.Compile(version, new ScheduleCompilationContext("channel-1", channel, Date, validation,
            new[] { "clip-a", "clip-b", "rev-fallback", "rev-filler" }.Select(Resolved), 1));

    [Fact]
    public void A_published_rundown_compiles_to_back_to_back_actions_with_a_stable_identity()
    {
        var channel = Fixtures.Configuration();
        var validation = Validation(channel, "clip-a", "clip-b", "rev-fallback", "rev-filler");
        var version = Draft(("event-a", "clip-a", 250), ("event-b", "clip-b", 500));
        var report = ScheduleValidator.Validate(version, validation);
        Assert.False(report.HasBlockingIssues);
        version.Publish(report, "tester", Now, version.Revision);

        var plan = Compile(version, channel, validation);

        // Action ids are the event ids prefixed with "event:", in rundown order.
        Assert.Equal(["event:event-a", "event:event-b"], plan.Actions.Select(action => action.Id));
        // Frame ranges are half-open and back to back: the 250-frame event covers 0 to 250, and
        // the 500-frame event then covers 250 to 750.
        Assert.Equal((0L, 250L), (plan.Actions[0].StartFrame, plan.Actions[0].EndFrameExclusive));
        Assert.Equal((250L, 750L), (plan.Actions[1].StartFrame, plan.Actions[1].EndFrameExclusive));
        // 06:00 Berlin summer time is 04:00 UTC; frame 250 at 25 fps is ten seconds later.
        Assert.Equal(new DateTimeOffset(2026, 6, 1, 4, 0, 10, TimeSpan.Zero), plan.Actions[1].StartsAt);
        // Compiling the same inputs twice yields the same plan id, so the identity does not depend
        // on when Compile runs.
        Assert.Equal(plan.Id, Compile(version, channel, validation).Id);
        // The integrity hash is 256 bits written as lowercase hex.
        Assert.Matches("^[0-9a-f]{64}$", plan.IntegrityHash);
    }

    [Fact]
    public void A_day_padded_to_its_end_covers_every_frame_with_slate()
    {
        var channel = Fixtures.Configuration();
        var validation = Validation(channel, "clip-a", "rev-fallback", "rev-filler");
        var version = Draft(("event-a", "clip-a", 250));
        version.Publish(ScheduleValidator.Validate(version, validation), "tester", Now, version.Revision);

        // After the single 250-frame event, CoverBroadcastDay fills the rest of the day from the
        // fallback source at the channel's frame rate.
        var plan = BroadcastDayPlan.CoverBroadcastDay(Compile(version, channel, validation), Resolved("rev-fallback"), channel.Format.FrameRate);

        // A day at 25 fps is 24 × 3600 × 25 = 2,160,000 frames, and the last action ends exactly
        // on that frame.
        Assert.Equal(24L * 3600 * 25, plan.Actions[^1].EndFrameExclusive);
        Assert.Equal(ExecutionActionKind.Slate, plan.Actions[^1].Kind);
        Assert.Contains(plan.Decisions, decision => decision.Code == BroadcastDayPlan.SlateAfterDecision);
    }

    [Fact]
    public void Unknown_sources_and_placeholder_fallbacks_block_publication_and_compilation()
    {
        // The fallback is a pending placeholder rather than a real revision, and clip-missing has
        // no readiness entry.
        var channel = Fixtures.Configuration(fallback: "pending:fallback");
        var validation = Validation(channel, "clip-a", "rev-filler");
        var version = Draft(("event-a", "clip-a", 250), ("event-b", "clip-missing", 250));

        var report = ScheduleValidator.Validate(version, validation);

        Assert.Contains(report.Issues, issue => issue is { Code: "source.unknown", TargetId: "event-b", Severity: ScheduleIssueSeverity.Blocking });
        // Publish refuses a report that has blocking issues, so the version stays a draft and
        // Compile then throws rundown.not_published.
        Assert.Throws<InvalidOperationException>(() => version.Publish(report, "tester", Now, version.Revision));
        var notPublished = Assert.Throws<ScheduleCompilationException>(() => Compile(version, channel, validation));
        Assert.Equal("rundown.not_published", notPublished.Code);

        // Even an empty rundown raises the channel-level blocking issue, because the placeholder
        // fallback counts as not set.
        var empty = Draft();
        Assert.Contains(ScheduleValidator.Validate(empty, validation).Issues,
            issue => issue is { Code: "channel.fallback.not_set", Severity: ScheduleIssueSeverity.Blocking });
    }

    [Fact]
    public void An_edited_body_under_an_old_hash_does_not_compile()
    {
        var channel = Fixtures.Configuration();
        var validation = Validation(channel, "clip-a", "rev-fallback", "rev-filler");
        var version = Draft(("event-a", "clip-a", 250));
        version.Publish(ScheduleValidator.Validate(version, validation), "tester", Now, version.Revision);
        // The copy keeps the published state, validation summary and content hash, but takes its
        // blocks from a 300-frame draft, so Compile finds that the body no longer matches the
        // stored hash.
        var tampered = new RundownVersion(version.Id, version.RundownId, 1, "tester", Now, state: RundownVersionState.Published,
            publishedBy: "tester", publishedAt: Now, validationSummaryJson: version.ValidationSummaryJson,
            contentHash: version.ContentHash, blocks: Draft(("event-a", "clip-a", 300)).Blocks);

        var error = Assert.Throws<ScheduleCompilationException>(() => Compile(tampered, channel, validation));
        Assert.Equal("rundown.integrity_mismatch", error.Code);
    }

    [Fact]
    public void A_trim_ending_on_the_last_frame_of_its_source_is_in_range()
    {
        var channel = Fixtures.Configuration();
        var rate = new Rational(25, 1);
        // 1.16 s at 25 fps is exactly 29 frames, so frame 29 is the last valid exclusive out point.
        var validation = new ScheduleValidationContext(channel, Date, [KeyValuePair.Create(Media("clip-a"),
            new ScheduleSourceStatus(ScheduleSourceReadiness.Ready, SourceDuration: TimeSpan.FromMilliseconds(1160)))]);
        // Builds one event whose duration equals the out point, trimmed from frame 0 to outPoint
        // at 25 fps.
        RundownVersion Trimmed(long outPoint)
        {
            var version = new RundownVersion("version-1", "rundown-1", 1, "tester", Now);
            version.AddBlock(new PlayoutBlock("block-1", "Morning", ScheduleOrderKey.First, events:
            [
                new PlayoutEvent("event-a", "block-1", ScheduleOrderKey.First, PlayoutEventKind.File, "event-a", Media("clip-a"),
                    EventTriggerType.Follow, outPoint, trim: new MediaTrim(new MediaPosition(0, rate), new MediaPosition(outPoint, rate)))
            ]), 0);
            return version;
        }

        Assert.DoesNotContain(ScheduleValidator.Validate(Trimmed(29), validation).Issues,
            issue => issue.Code == "event.trim.out_of_range");
        // An out point of 30 passes the 29 frames the 1.16 s source holds, so it is a blocking
        // issue.
        Assert.Contains(ScheduleValidator.Validate(Trimmed(30), validation).Issues,
            issue => issue is { Code: "event.trim.out_of_range", Severity: ScheduleIssueSeverity.Blocking });
    }

    [Fact]
    public void A_block_update_refused_for_an_over_long_category_changes_nothing()
    {
        var block = new PlayoutBlock("block-1", "Morning", ScheduleOrderKey.First, category: "News");

        // An 81-character category makes Update throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => block.Update("Evening", new string('c', 81), ScheduleOrderKey.First,
            null, null, BlockHardEndPolicy.None, null, 0));

        // Name, category and revision are all unchanged, so Update checks its arguments before it
        // assigns anything.
        Assert.Equal(("Morning", "News", 0L), (block.Name, block.Category, block.Revision));
    }
}
