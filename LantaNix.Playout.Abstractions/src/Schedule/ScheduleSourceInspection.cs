using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Abstractions.Schedule;

/// <summary>One source's state at the moment it is examined.</summary>
public sealed record ScheduleSourceInspection(
    ScheduleSourceReference Source,
    ScheduleSourceStatus Status,
    ResolvedScheduleSource? ResolvedSource);
