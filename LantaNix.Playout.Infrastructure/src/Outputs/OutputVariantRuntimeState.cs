namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>State of one output variant's encoder process.</summary>
public enum OutputVariantRuntimeState
{
    Ready,
    Stopped,
    Failed
}
