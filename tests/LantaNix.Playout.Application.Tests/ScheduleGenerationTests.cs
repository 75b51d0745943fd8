/*
 * Tests the schedule application service over rundowns and versions kept in two dictionaries that
 * the fake repository reads and writes, so a draft saved by one call is seen by the next. The fake
 * source catalogue reports every revision as ready except rev-gone. The tests copy a day's content
 * into a template and apply it to a later day, project a draft's timeline for the rule generator,
 * and build a week overview that places blocks as fractions of the broadcast day.
 */
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using static LantaNix.Playout.Application.Tests.Fixtures;

namespace LantaNix.Playout.Application.Tests;

public sealed class ScheduleGenerationTests
{
    private static readonly DateOnly Monday = new(2026, 3, 9);
    /// <summary>
    /// All-null expectation, passed by a caller who believes the target day has no rundown; once a
    /// draft exists there, applying with it fails on concurrency.
    /// </summary>
    private static readonly ScheduleTargetExpectation AbsentDay = new(null!, null, null, null, null);
    /// <summary>
    /// Rundowns keyed by broadcast date, so each date holds at most one and a second create on that
    /// date would replace the first.
    /// </summary>
    private readonly Dictionary<DateOnly, Rundown> _rundowns = [];
    /// <summary>
    /// Versions per rundown id; creating a rundown starts the list with its first version, and
    /// saving a draft replaces the entry with the same id.
    /// </summary>
    private readonly Dictionary<string, List<RundownVersion>> _versions = [];
    private readonly ScheduleApplicationService _service;

    public ScheduleGenerationTests()
    {
        var channels = Fake<IPlayoutChannelRepository>.Create()
            .On(nameof(IPlayoutChannelRepository.GetAsync), _ => Task.FromResult<PlayoutChannel?>(Channel()));
        // GetRundownAsync looks up the date in its second argument and returns null when that date
        // has no rundown.
        var schedules = Fake<IRundownScheduleRepository>.Create()
            .On(nameof(IRundownScheduleRepository.GetRundownAsync), args => Task.FromResult(_rundowns.GetValueOrDefault((DateOnly)args[1]!)))
            .On(nameof(IRundownScheduleRepository.ListRundownVersionsAsync),
                args => Task.FromResult<IReadOnlyList<RundownVersion>>(_versions[(string)args[0]!].ToArray()))
            .On(nameof(IRundownScheduleRepository.CreateRundownAsync), args =>
            {
                var rundown = (Rundown)args[0]!;
                _rundowns[rundown.BroadcastDate] = rundown;
                _versions[rundown.Id] = [(RundownVersion)args[1]!];
                return Task.CompletedTask;
            })
            .On(nameof(IRundownScheduleRepository.SaveDraftVersionAsync), args =>
            {
                var draft = (RundownVersion)args[0]!;
                var list = _versions[draft.RundownId];
                // FindIndex gives -1 for an id never created, so saving such a draft throws
                // instead of appending.
                list[list.FindIndex(item => item.Id == draft.Id)] = draft;
                return Task.CompletedTask;
            });
        // Only revision "rev-gone" is missing from the library.
        var sources = Fake<IScheduleSourceCatalog>.Create()
            .On(nameof(IScheduleSourceCatalog.InspectAsync), args =>
            {
                var source = (ScheduleSourceReference)args[0]!;
                return Task.FromResult(new ScheduleSourceInspection(source, new ScheduleSourceStatus(
                    source.ReferenceId == "rev-gone" ? ScheduleSourceReadiness.Missing : ScheduleSourceReadiness.Ready), null));
            });
        _service = new ScheduleApplicationService(channels.Object, schedules.Object, sources.Object);
    }

    /// <summary>
    /// Creates the day's rundown, adds each block at the draft's current revision, and saves once;
    /// the returned draft is the object that was saved.
    /// </summary>
    private async Task<RundownVersion> DraftAsync(DateOnly date, params PlayoutBlock[] blocks)
    {
        var draft = (await _service.CreateAsync("channel-1", date, "operator", "command-1", DateTimeOffset.UtcNow)).Draft!;
        foreach (var block in blocks) draft.AddBlock(block, draft.Revision);
        await _service.SaveDraftAsync(draft, 0, "operator", "command-2");
        return draft;
    }

    /// <summary>
    /// A 60 s clip, 25 × 60 = 1,500 frames. With a time it is a hard-time event that fills an
    /// underrun and trims the current item on overrun; without one it follows the previous event. A
    /// position of 1 gives the order key 1/1.
    /// </summary>
    private static PlayoutEvent Clip(string id, string revisionId, ScheduledLocalTime? at = null, int position = 0) => new(
        id, "block-1", ScheduleOrderKey.Parse(position + "/1"), PlayoutEventKind.File, id,
        new ScheduleSourceReference(ScheduleSourceKind.MediaItem, revisionId),
        at is null ? EventTriggerType.Follow : EventTriggerType.HardTime, 25 * 60, at,
        hardTimeUnderrunPolicy: at is null ? null : HardTimeUnderrunPolicy.Fill,
        hardTimeOverrunPolicy: at is null ? null : HardTimeOverrunPolicy.TrimCurrent);

    [Fact]
    public async Task A_template_taken_from_one_day_lands_on_another_with_its_clock_times_moved()
    {
        var news = Clip("news", "rev-news", new ScheduledLocalTime(Monday, new TimeOnly(10, 0)));
        var lost = Clip("lost", "rev-gone", position: 1);
        await DraftAsync(Monday, new PlayoutBlock("block-1", "Morning news", ScheduleOrderKey.First, events: [news, lost]));

        // Captures Monday's blocks and decoration, which are then wrapped in a draft version so
        // the apply step can take them as a template.
        var content = await _service.BuildTemplateContentAsync("channel-1", Monday);
        var template = new RundownVersion("template-content", "template-rundown", 1, "operator", DateTimeOffset.UtcNow,
            null, RundownVersionState.Draft, null, null, null, null, 0, content.Blocks, content.Decoration);
        var thursday = Monday.AddDays(3);
        // Thursday is three days later, and clock times move by the same amount: 10:00 on Monday
        // lands at 10:00 on Thursday.
        var outcome = await _service.ApplyTemplateAsync("channel-1", thursday, template, "operator", "command-3",
            DateTimeOffset.UtcNow, AbsentDay);

        // The new day holds exactly one version, and it is the very object the outcome returns.
        var stored = Assert.Single(_versions[_rundowns[thursday].Id]);
        Assert.Same(outcome.Draft, stored);
        var events = Assert.Single(stored.Blocks).Events;
        Assert.Equal(new ScheduledLocalTime(thursday, new TimeOnly(10, 0)), events[0].PlannedStart);
        // The library inspection decides which copied sources are carried as unresolved.
        Assert.Equal(["rev-news", ScheduleDayCopy.UnresolvedSourcePrefix + "rev-gone"],
            events.Select(item => item.Source.ReferenceId).ToArray());
        // Only the rev-gone clip is counted as unresolved.
        Assert.Equal(1, outcome.Report.UnresolvedCount);

        // A caller that still believes the day is empty cannot overwrite the draft now there.
        await Assert.ThrowsAsync<ScheduleConcurrencyException>(() => _service.ApplyTemplateAsync(
            "channel-1", thursday, template, "operator", "command-4", DateTimeOffset.UtcNow, AbsentDay));
    }

    [Fact]
    public async Task Rules_fill_the_gaps_the_draft_timeline_leaves()
    {
        var anchored = Clip("news", "rev-news", new ScheduledLocalTime(Monday, new TimeOnly(8, 0)));
        var draft = await DraftAsync(Monday, new PlayoutBlock("block-1", "News", ScheduleOrderKey.First, events: [anchored]));
        // A slot rule for Mondays from 12:00 that draws from one music revision.
        var rule = new ScheduleRule("rule-1", "channel-1", "Music videos", ScheduleRuleKind.Slot,
            new ScheduleRuleSource(["rev-music"]), weekdays: [DayOfWeek.Monday], startTime: new TimeOnly(12, 0));
        // The music item runs 50 s, 25 × 50 = 1,250 frames.
        ScheduleRuleMediaItem[] library = [new("rev-music", "Summer song", 25 * 50)];

        // The host hands the service's projection of the draft to the generator, as it does here.
        var projection = await _service.BuildTimelineAsync("channel-1", Monday, draft);
        // The generator receives the projected timeline, the whole day's frame count and the frame
        // rate, and places the item into the free time at 12:00 next to the 08:00 news.
        var generated = ScheduleRuleGenerator.Generate([rule], library, projection.Result, Monday,
            projection.Result.BroadcastDayFrameCount, projection.FrameRate);

        // One broadcast day at 25 fps is 86,400 s × 25 = 2,160,000 frames.
        Assert.Equal(24L * 60 * 60 * 25, projection.Result.BroadcastDayFrameCount);
        var placement = Assert.Single(generated.Placements);
        Assert.Equal("rev-music", placement.RevisionId);
        // StartOf maps the placement back to a local time on the projected broadcast day.
        Assert.Equal(new ScheduledLocalTime(Monday, new TimeOnly(12, 0)),
            ScheduleRuleGenerator.StartOf(placement, projection.Result.BroadcastDay, projection.FrameRate));
    }

    [Fact]
    public async Task The_week_overview_places_each_drafted_block_on_its_day()
    {
        // The day starts at 06:00, so a block anchored at 12:00 sits a quarter into the day.
        var noon = Clip("news", "rev-gone", new ScheduledLocalTime(Monday, new TimeOnly(12, 0)));
        await DraftAsync(Monday, new PlayoutBlock("block-1", "News", ScheduleOrderKey.First, events: [noon]));

        // Builds seven days starting from the given Monday.
        var week = await _service.BuildWeekAsync("channel-1", Monday);

        Assert.Equal(7, week.Count);
        var monday = week[0];
        Assert.Equal((ScheduleWeekDayState.Draft, 1, 1), (monday.State, monday.BlockCount, monday.EventCount));
        var block = Assert.Single(monday.Blocks);
        Assert.Equal(0.25, block.StartFraction, 6);
        // The 60 s clip spans 60 of the day's 86,400 seconds.
        Assert.Equal(60.0 / (24 * 60 * 60), block.WidthFraction, 6);
        // The missing source keeps the unpublished draft from being ready.
        Assert.True(monday.BlockingCount > 0);
        // Only Monday was drafted, so the other six days are Empty.
        Assert.All(week.Skip(1), day => Assert.Equal(ScheduleWeekDayState.Empty, day.State));
    }
}
