/*
 * Tests that the demo day composer builds a broadcast day from the demo catalogue and the media
 * revisions that exist. A live input opens the daytime block and the advertising break is armed.
 * Clips without media are dropped, along with blocks left empty, and block order keys still run
 * consecutively from First. Media items are generated from the catalogue at 25 frames per second.
 */
using LantaNix.Playout.Application.Demo;
using LantaNix.Playout.Domain.Demo;
using LantaNix.Playout.Domain.Schedule;
using static LantaNix.Playout.Application.Tests.Fixtures;

namespace LantaNix.Playout.Application.Tests;

public sealed class DemoDayComposerTests
{
    private static readonly DateOnly Day = new(2026, 3, 10);

    /// <summary>
    /// Maps each catalogue slug to a media item with revision id rev- plus the slug and a length of
    /// seconds times 25 frames, leaving out the named slugs as missing media.
    /// </summary>
    private static Dictionary<string, DemoMediaItem> Media(params string[] missing) =>
        DemoContentCatalog.Clips.Where(clip => !missing.Contains(clip.Slug))
            .ToDictionary(clip => clip.Slug, clip => new DemoMediaItem(clip.Slug, "rev-" + clip.Slug, clip.Seconds * 25L));

    [Fact]
    public void A_live_input_opens_the_daytime_block_and_arms_the_advertising_break()
    {
        // Passing a live input id places a live event first in the daytime block.
        var day = DemoDayComposer.Compose(Configuration(), Day, Media(), ScheduleOrderKey.First, "rev-logo", "live-input-1");

        var live = day.Blocks.Single(block => block.Id == "block-demo-daytime").Events[0];
        Assert.Equal(DemoDayComposer.LiveEventId, live.Id);
        Assert.Equal(PlayoutEventKind.Live, live.Kind);
        Assert.Equal("live-input-1", live.Source.ReferenceId);
        // Five minutes at 25 fps is 300 × 25 = 7,500 frames.
        Assert.Equal(5 * 60 * 25, live.PlannedDurationFrames);
        var advertising = day.Blocks.Single(block => block.Id == "block-demo-advertising");
        Assert.True(advertising.IsArmed);
        // An armed block waits for its trigger, so none of its clips is tied to the clock.
        Assert.All(advertising.Events, item => Assert.Null(item.PlannedStart));
        Assert.True(day.ArmedBreak);
        // Every catalogue clip has media here, so the event count equals the catalogue's total
        // clip count.
        Assert.Equal(DemoContentCatalog.Day.Sum(block => block.ClipSlugs.Count), day.EventCount);
        Assert.Equal(3, day.Layers.Count);
    }

    [Fact]
    public void Missing_media_drops_clips_and_empty_blocks_and_anchors_the_first_clip_that_plays()
    {
        // A noon day start puts the evening block, 14 h in, at 02:00 on the next date.
        var day = DemoDayComposer.Compose(Configuration(new TimeOnly(12, 0)), Day,
            Media("news-bulletin", "spot-tea", "spot-bank"), ScheduleOrderKey.First);

        // Once the missing media leave the advertising block without clips, the whole block is
        // dropped and no armed break remains.
        Assert.DoesNotContain(day.Blocks, block => block.Id == "block-demo-advertising");
        Assert.False(day.ArmedBreak);
        var key = ScheduleOrderKey.First;
        // The surviving blocks take consecutive keys from First, with no gap where a block was
        // dropped.
        foreach (var block in day.Blocks)
        {
            Assert.Equal(key, block.OrderKey);
            key = ScheduleOrderKey.After(key);
        }
        var news = day.Blocks.Single(block => block.Id == "block-demo-news").Events;
        // With the bulletin gone, the next clip opens the news block and carries its anchored
        // start, while the clip after it has no planned start.
        Assert.Equal("event-demo-news-weather", news[0].Id);
        Assert.Equal(EventTriggerType.AnchoredTime, news[0].TriggerType);
        Assert.Equal(new ScheduledLocalTime(Day, new TimeOnly(15, 0)), news[0].PlannedStart);
        Assert.Null(news[1].PlannedStart);
        var evening = day.Blocks.Single(block => block.Id == "block-demo-evening").Events[0];
        Assert.Equal(new ScheduledLocalTime(Day.AddDays(1), new TimeOnly(2, 0)), evening.PlannedStart);
        Assert.Equal(2, day.Layers.Count);
    }
}
