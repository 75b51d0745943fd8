namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>Delivery state of one output endpoint.</summary>
public enum OutputDeliveryState
{
    Stopped,
    Connecting,
    Writing,
    Healthy,
    Degraded,
    Reconnecting,
    Failed
}
