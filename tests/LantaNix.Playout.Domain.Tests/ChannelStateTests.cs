/*
 * Exercises the channel state machine and its revision guard: a full run from idle through on-air
 * and back, transitions that skip a phase, stale revisions, a failure code that persists until
 * reconfiguration, and configuration values marked as pending media. Every mutating call takes the
 * revision the caller expects, and a refused call leaves state, revision and other fields
 * unchanged.
 */
using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Domain.Tests;

public class ChannelStateTests
{
    [Fact]
    public void A_channel_goes_on_air_through_its_starting_states_and_back_to_idle()
    {
        var channel = Fixtures.Channel();
        PlayoutChannelState[] path =
        [
            PlayoutChannelState.Validating, PlayoutChannelState.Ready, PlayoutChannelState.Arming,
            PlayoutChannelState.OnAir, PlayoutChannelState.Stopping, PlayoutChannelState.Stopped
        ];
        // Each step passes the current revision and raises it by one, so six steps end at revision
        // 6.
        foreach (var state in path) channel.TransitionTo(state, channel.Revision);
        // The channel reads Idle after the final transition to Stopped, even though Idle was never
        // requested.
        Assert.Equal(PlayoutChannelState.Idle, channel.State);
        Assert.Equal(path.Length, channel.Revision);
    }

    [Theory]
    [InlineData(PlayoutChannelState.Idle, PlayoutChannelState.OnAir)]
    [InlineData(PlayoutChannelState.Idle, PlayoutChannelState.Failed)]
    [InlineData(PlayoutChannelState.Stopped, PlayoutChannelState.Stopping)]
    [InlineData(PlayoutChannelState.OnAir, PlayoutChannelState.Preparing)]
    [InlineData(PlayoutChannelState.OnAir, PlayoutChannelState.OnAir)]
    public void Transitions_that_skip_a_phase_are_refused(PlayoutChannelState from, PlayoutChannelState to)
    {
        // The fixture starts at revision 0, so passing 0 isolates the transition check from the
        // revision check.
        var channel = Fixtures.Channel(from);
        Assert.False(PlayoutChannelStateMachine.CanTransition(from, to));
        Assert.Throws<InvalidOperationException>(() => channel.TransitionTo(to, 0));
        Assert.Equal(from, channel.State);
        Assert.Equal(0, channel.Revision);
    }

    [Fact]
    public void A_stale_revision_changes_nothing()
    {
        var channel = Fixtures.Channel();
        channel.TransitionTo(PlayoutChannelState.Validating, 0);
        // The revision is now 1, so 0 is stale for both a transition and a sort-order change, and
        // neither is applied.
        Assert.Throws<DomainConcurrencyException>(() => channel.TransitionTo(PlayoutChannelState.Ready, 0));
        Assert.Throws<DomainConcurrencyException>(() => channel.ChangeSortOrder(3, 0));
        Assert.Equal(PlayoutChannelState.Validating, channel.State);
        Assert.Equal(0, channel.SortOrder);
    }

    [Fact]
    public void A_failure_code_lasts_until_reconfiguring_returns_the_channel_to_idle()
    {
        var channel = Fixtures.Channel(PlayoutChannelState.OnAir);
        channel.TransitionTo(PlayoutChannelState.Failed, 0, "engine.crashed");
        Assert.Equal("engine.crashed", channel.FailureCode);
        // Deletion is refused while the channel is Failed.
        Assert.Throws<InvalidOperationException>(() => channel.EnsureCanDelete(channel.Revision));

        // Reconfiguring with the current revision applies the new configuration, clears the
        // failure code and leaves the channel Idle, after which deletion is allowed.
        channel.Reconfigure(Fixtures.Configuration(slate: "rev-new-slate"), channel.Revision);
        Assert.Equal(PlayoutChannelState.Idle, channel.State);
        Assert.Null(channel.FailureCode);
        Assert.Equal("rev-new-slate", channel.Configuration.DefaultSlateAssetRevisionId);
        channel.EnsureCanDelete(channel.Revision);
    }

    [Fact]
    public void Pending_media_counts_as_not_set()
    {
        // A "pending:" revision counts as missing, while the default fallback "rev-fallback" still
        // counts as set.
        var configuration = Fixtures.Configuration(slate: "pending:default-slate");
        Assert.False(configuration.HasDefaultSlate);
        Assert.True(configuration.HasFallback);
        Assert.True(PlayoutChannelConfiguration.IsPlaceholderRevision("pending:filler"));
    }
}
