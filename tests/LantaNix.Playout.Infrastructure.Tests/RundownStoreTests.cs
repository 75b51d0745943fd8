/*
 * Walks one rundown through the SQLite store from draft to published execution plan. The test
 * creates a channel, saves a rundown whose version holds one block with one file event, and reads
 * it back to compare content hashes and tags. It then validates and publishes the draft and
 * compiles a plan in which the clip and the channel's fallback and filler revisions are resolved.
 * Rundown, version and plan are saved together. Finally it checks the stored plan, the version's
 * Published state and the listed dates, and that saving the published version again throws.
 */
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Tests;

public sealed class RundownStoreTests : IDisposable
{
    private static readonly DateOnly Date = new(2026, 6, 1);
    /// <summary>
    /// Now falls before Date, so the schedule is drafted and published ahead of the day it covers.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 30, 12, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("playout-rundown-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The fallback and filler revision ids here reappear below as ready, resolved sources next to
    /// the clip; the slate id does not.
    /// </summary>
    private static PlayoutChannelConfiguration Configuration() => new(
        "Channel One", "Europe/Berlin", new TimeOnly(6, 0),
        new ChannelFormat(1920, 1080, new Rational(25, 1), VideoScanModeSetting.Progressive, "yuv420p",
            ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo"),
        "rev-slate", "rev-fallback", "rev-filler", TimeSpan.FromMinutes(5),
        PlayoutRecoveryPolicy.ResumeCurrent, PlayoutAutoStartPolicy.Never);

    private static ScheduleSourceReference Media(string id) => new(ScheduleSourceKind.MediaAssetRevision, id);

    [Fact]
    public async Task A_rundown_is_drafted_published_with_its_plan_and_then_immutable()
    {
        var database = new SqlitePlayoutDatabase(Path.Combine(_folder, "playout.db"));
        var configuration = Configuration();
        await database.CreateAsync(new PlayoutChannel("channel-1", "default", configuration, 0, PlayoutChannelState.Idle), 4);
        var rundown = new Rundown("rundown-1", "channel-1", Date);
        var draft = new RundownVersion("version-1", "rundown-1", 1, "tester", Now);
        draft.AddBlock(new PlayoutBlock("block-1", "Morning", ScheduleOrderKey.First, events:
        [
            new PlayoutEvent("event-a", "block-1", ScheduleOrderKey.First, PlayoutEventKind.File, "Opener", Media("clip-a"),
                EventTriggerType.Follow, 250, tags: ["news"])
        ]), 0);
        await database.CreateRundownAsync(rundown, draft);

        var stored = (await database.GetRundownVersionAsync("version-1"))!;
        // Comparing RundownContentHasher results for the in-memory draft and the read-back version
        // checks the stored block and event tree as a whole.
        Assert.Equal(RundownContentHasher.Compute(draft), RundownContentHasher.Compute(stored));
        Assert.Equal(["news"], stored.Blocks[0].Events[0].Tags);

        var validation = new ScheduleValidationContext(configuration, Date, new[] { "clip-a", "rev-fallback", "rev-filler" }
            .Select(id => KeyValuePair.Create(Media(id), new ScheduleSourceStatus(ScheduleSourceReadiness.Ready))));
        // The revision is captured before Publish because the store is later given the revision
        // the stored version had, while Publish itself receives draft.Revision as its expected
        // revision.
        var expectedVersionRevision = draft.Revision;
        draft.Publish(ScheduleValidator.Validate(draft, validation), "tester", Now, draft.Revision);
        var plan = ScheduleCompiler.Compile(draft, new ScheduleCompilationContext("channel-1", configuration, Date, validation,
            new[] { "clip-a", "rev-fallback", "rev-filler" }.Select(id =>
                new ResolvedScheduleSource(Media(id), id, new string('a', 64), "/media/" + id + ".mxf")), 1));
        rundown.PointToPublishedVersion(draft, 0);
        await database.PublishRundownAsync(rundown, 0, draft, expectedVersionRevision, plan);

        var published = (await database.GetPublishedExecutionPlanAsync("channel-1", Date))!;
        Assert.Equal((plan.Id, plan.IntegrityHash), (published.Id, published.IntegrityHash));
        Assert.Equal(RundownVersionState.Published, (await database.GetRundownVersionAsync("version-1"))!.State);
        Assert.Equal([Date], await database.ListRundownDatesAsync("channel-1"));
        // Published content stays as it was: a further save of that version is refused.
        await Assert.ThrowsAnyAsync<Exception>(() => database.SaveDraftVersionAsync(
            new RundownVersion("version-1", "rundown-1", 1, "tester", Now, revision: draft.Revision + 1), draft.Revision));
    }
}
