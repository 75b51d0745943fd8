namespace LantaNix.UI.Controls;

/// <summary>An event edge dragged on the schedule timeline, as a fraction of the event's length.</summary>
public sealed record ScheduleTrimRequest(string EventId, bool FromStart, double DeltaFraction);
