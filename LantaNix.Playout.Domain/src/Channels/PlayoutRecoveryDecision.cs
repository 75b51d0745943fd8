namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Pure policy that decides whether playout should start automatically after a restart.
/// </summary>
public static class PlayoutRecoveryDecision
{
    public static bool ShouldAutoStart(PlayoutAutoStartPolicy policy, bool wasOnAir, bool cleanShutdown)
    {
        if (!Enum.IsDefined(policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        // A channel that was not on air is never started, whatever the policy; an undefined policy
        // value throws before this.
        if (!wasOnAir) return false;
        return policy switch
        {
            PlayoutAutoStartPolicy.Never => false,
            PlayoutAutoStartPolicy.AfterCleanRestart => cleanShutdown,
            PlayoutAutoStartPolicy.AlwaysIfWasOnAir => true,
            _ => false
        };
    }
}
