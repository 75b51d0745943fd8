/*
 * Process priority levels, ordered from lowest (Idle = 0) to highest (RealTime = 5).
 */
namespace LantaNix.Core.Abstractions.Platform;

public enum ProcessPriority
{
    Idle = 0,
    BelowNormal = 1,
    Normal = 2,
    AboveNormal = 3,
    High = 4,
    RealTime = 5
}
