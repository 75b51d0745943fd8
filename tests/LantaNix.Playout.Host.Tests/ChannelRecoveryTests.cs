/*
 * Tests the recovery decision for a channel whose policy is ResumeWithDisclosedGap. It calls the
 * non-public ChannelRuntimeSupervisor.ApplyRecoveryDecision by reflection, on an instance made
 * without running a constructor, and passes a start context built from a private nested type. It
 * then reads the returned context's Plan, StartingPlanFrame and WaitsForPublishedPlan. Because
 * everything is reached by name and argument position, renaming or reordering those members fails
 * only when the test runs.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host.Tests;

public class ChannelRecoveryTests
{
    [Fact]
    public void A_disclosed_gap_recovery_puts_its_slate_at_the_saved_outage_boundary()
    {
        var rate = new Rational(25, 1);
        // A 25 fps UTC channel whose day starts at 06:00 and whose recovery policy is
        // ResumeWithDisclosedGap.
        var configuration = new PlayoutChannelConfiguration(
            "Channel One", "UTC", new TimeOnly(6, 0),
            new ChannelFormat(1920, 1080, rate, VideoScanModeSetting.Progressive, "yuv420p",
                ChannelColorProfile.SdrRec709, ChannelHdrMode.Sdr, 48000, "stereo"),
            "rev-slate", "rev-fallback", "rev-filler", TimeSpan.FromMinutes(5),
            PlayoutRecoveryPolicy.ResumeWithDisclosedGap, PlayoutAutoStartPolicy.Never);
        var channel = new PlayoutChannel("channel-1", "default", configuration, 0, PlayoutChannelState.Stopped);
        var date = new DateOnly(2030, 1, 7);
        var slate = new ResolvedScheduleSource(new ScheduleSourceReference(ScheduleSourceKind.MediaAssetRevision, "rev-slate"),
            "rev-slate", new string('a', 64), "/media/slate.mxf");
        // The incoming plan is a slate-only day built for this channel's broadcast window.
        var plan = BroadcastDayPlan.SlateDay("channel-1", BroadcastClock.GetWindow(date, "UTC", new TimeOnly(6, 0)),
            new string('b', 64), 1, slate, rate, []);
        // The channel went off air at frame 9000 and comes back at frame 9500 of the same day.
        var checkpoint = new PlayoutEngineCheckpoint("channel-1", true, false, "2030-01-07", "plan-before", "action", "event",
            9000, 9000, DateTimeOffset.UnixEpoch);
        var contextType = typeof(ChannelRuntimeSupervisor).GetNestedType("ChannelStartContext", BindingFlags.NonPublic)!;
        // Positional constructor arguments: the day, the plan, 9500 as the frame to start from,
        // the slate source twice, and null or false for the rest.
        var context = contextType.GetConstructors().Single().Invoke(
            [date, plan, 9500L, slate, slate, null, null, null, null, null, null, null, false]);
        // The array is kept so its fourth element can be read after Invoke.
        object?[] arguments = [channel, context, checkpoint, false];

        var recovered = typeof(ChannelRuntimeSupervisor)
            .GetMethod("ApplyRecoveryDecision", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(RuntimeHelpers.GetUninitializedObject(typeof(ChannelRuntimeSupervisor)), arguments)!;

        var recoveryPlan = (ExecutionPlan)contextType.GetProperty("Plan")!.GetValue(recovered)!;
        Assert.False((bool)arguments[3]!);
        // The start moves back from 9500 to the saved boundary 9000, so the recovery plan is one
        // action starting at 9000 that discloses the gap, and the context waits for a published
        // plan.
        Assert.Equal(9000L, contextType.GetProperty("StartingPlanFrame")!.GetValue(recovered));
        Assert.Equal(9000L, Assert.Single(recoveryPlan.Actions).StartFrame);
        Assert.True((bool)contextType.GetProperty("WaitsForPublishedPlan")!.GetValue(recovered)!);
    }
}
