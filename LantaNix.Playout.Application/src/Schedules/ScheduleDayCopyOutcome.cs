using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

/// <summary>Rehomed draft and the atomic operation report.</summary>
public sealed record ScheduleDayCopyOutcome(RundownVersion Draft, ScheduleDayCopyResult Report);
