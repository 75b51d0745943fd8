namespace LantaNix.Playout.Domain.Schedule;

/// <summary>What an event or gap asks to play: a kind and the id of that kind's item.</summary>
public sealed record ScheduleSourceReference(ScheduleSourceKind Kind, string ReferenceId);
