namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>What an output's failure policy decides for the channel.</summary>
public enum OutputPolicyDecision
{
    Healthy,
    Degraded,
    Slate,
    Stop
}
