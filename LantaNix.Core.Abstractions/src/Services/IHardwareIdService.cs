namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Generates a stable, hardware-bound identifier for the current machine.
/// </summary>
public interface IHardwareIdService
{
    /// <summary>
    /// Expected to stay the same across calls on one machine, because licenses are bound to it.
    /// </summary>
    string GetMachineId();

    /// <summary>
    /// True when OS identity sources were available for machine ID generation.
    /// </summary>
    bool IsMachineIdReliable { get; }
}
