namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Delivery state of a channel's program session, as its runtime snapshot reports it.</summary>
public enum ChannelProgramRuntimeState
{
    Ready,
    Standby,
    Loading,
    Opening,
    Primed,
    Starting,
    Playing,
    Running,
    Paused,
    Ending,
    Ended,
    Stopping,
    Stopped,
    Failed,
    Error
}
