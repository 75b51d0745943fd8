/*
 * Tests that the live input service changes inputs only while their channel is off air, never
 * moves an input to another channel, and audits a save without the stream address. The fakes
 * return one channel in the chosen state and a stored input at revision 0, and they record every
 * repository call.
 */
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using static LantaNix.Playout.Application.Tests.Fixtures;

namespace LantaNix.Playout.Application.Tests;

public sealed class LiveInputApplicationServiceTests
{
    /// <summary>
    /// Builds the studio input for a channel with a given revision; the stored copy the fake
    /// returns is always channel-1 at revision 0.
    /// </summary>
    private static LiveInput Input(string channelId = "channel-1", long revision = 0) => new(
        "input-1", channelId, "Studio camera", true, LiveInputProtocol.Rtmp, "rtmp://127.0.0.1/live/studio",
        LiveInputAudioMode.Source, 5000, 3000, 500, LiveInputReturnPolicy.Automatic, revision: revision);

    private static (LiveInputApplicationService Service, Fake<ILiveInputRepository> Inputs) Service(PlayoutChannelState state)
    {
        var channels = Fake<IPlayoutChannelRepository>.Create()
            .On(nameof(IPlayoutChannelRepository.GetAsync), _ => Task.FromResult<PlayoutChannel?>(Channel(state)));
        var inputs = Fake<ILiveInputRepository>.Create()
            .On(nameof(ILiveInputRepository.GetLiveInputAsync), _ => Task.FromResult<LiveInput?>(Input()))
            .On(nameof(ILiveInputRepository.SaveLiveInputAsync), _ => Task.CompletedTask)
            .On(nameof(ILiveInputRepository.CreateLiveInputAsync), _ => Task.CompletedTask);
        return (new LiveInputApplicationService(channels.Object, inputs.Object), inputs);
    }

    [Fact]
    public async Task Inputs_change_only_off_air_and_never_move_to_another_channel()
    {
        var (offAir, stored) = Service(PlayoutChannelState.Ready);
        // The actor has spaces around it, and the audit record holds it trimmed.
        var saved = await offAir.SaveAsync(Input(revision: 1), 0, " operator ", "command-1");
        // The audit write is the third argument of the single save call.
        var audit = (OperatorAuditWrite)Assert.Single(stored.CallsTo(nameof(ILiveInputRepository.SaveLiveInputAsync)))[2]!;
        Assert.Equal(("operator", "live_input.update", "input-1"), (audit.Actor, audit.Action, audit.TargetId));
        // The details must not carry the input's stream address.
        Assert.DoesNotContain("rtmp://", audit.DetailsJson);
        Assert.Equal(1, saved.Revision);

        // The stored input belongs to channel-1, so saving it under channel-2 is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => offAir.SaveAsync(Input("channel-2", 1), 0, "operator", "command-2"));

        var (onAir, untouched) = Service(PlayoutChannelState.OnAir);
        // On air, creation is refused with the channel's state on the exception, and the
        // repository is never asked to create anything.
        var locked = await Assert.ThrowsAsync<LiveInputConfigurationLockedException>(
            () => onAir.CreateAsync(Input(), "operator", "command-3"));
        Assert.Equal(PlayoutChannelState.OnAir, locked.State);
        Assert.Empty(untouched.CallsTo(nameof(ILiveInputRepository.CreateLiveInputAsync)));
    }
}
