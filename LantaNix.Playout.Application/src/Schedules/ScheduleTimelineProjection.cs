using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

/// <summary>Presentation model for one-day schedule timelines.</summary>
public sealed record ScheduleTimelineProjection(
    ScheduleTimelineResult Result,
    Rational FrameRate);
