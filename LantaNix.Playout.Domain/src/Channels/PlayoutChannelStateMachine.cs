namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Which channel state may follow which. States fall into four phases: at rest, starting, on air
/// and stopping. A channel reaches air only through a starting state, and fails only while it is
/// doing something; every at-rest state other than Failed can be entered from anywhere, and a failed channel
/// is stopped through Stopping.
/// </summary>
public static class PlayoutChannelStateMachine
{
    public static bool CanTransition(PlayoutChannelState from, PlayoutChannelState to)
    {
        if (from == to || !Enum.IsDefined(from) || !Enum.IsDefined(to)) return false;
        return to switch
        {
            PlayoutChannelState.Failed => !IsAtRest(from) || from is PlayoutChannelState.Interrupted or PlayoutChannelState.Suspended,
            PlayoutChannelState.Stopping => IsStarting(from) || IsOnAir(from) || from == PlayoutChannelState.Failed,
            _ when IsAtRest(to) => true,
            _ when IsStarting(to) => IsAtRest(from) || IsStarting(from),
            _ => IsStarting(from) || IsOnAir(from)
        };
    }

    /// <summary>Idle, configured, stopped, interrupted, suspended, failed validation or failed.</summary>
    public static bool IsAtRest(PlayoutChannelState state) => state is PlayoutChannelState.Idle
        or PlayoutChannelState.Configured or PlayoutChannelState.ValidationFailed or PlayoutChannelState.Stopped
        or PlayoutChannelState.Interrupted or PlayoutChannelState.Suspended or PlayoutChannelState.Failed;

    public static bool IsStarting(PlayoutChannelState state) => state is PlayoutChannelState.Validating
        or PlayoutChannelState.Ready or PlayoutChannelState.Committed or PlayoutChannelState.Arming
        or PlayoutChannelState.Starting or PlayoutChannelState.Preparing;

    public static bool IsOnAir(PlayoutChannelState state) =>
        Enum.IsDefined(state) && !IsAtRest(state) && !IsStarting(state) && state != PlayoutChannelState.Stopping;
}
