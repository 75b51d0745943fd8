/*
 * Records for one broadcast day in a week view: its state, its counts and the blocks placed along
 * it by fractional start and width.
 */
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

public sealed record ScheduleWeekBlock(
    string BlockId,
    string Name,
    string Category,
    double StartFraction,
    double WidthFraction);

public sealed record ScheduleWeekDay(
    DateOnly BroadcastDate,
    ScheduleWeekDayState State,
    int BlockCount,
    int EventCount,
    int BlockingCount,
    IReadOnlyList<ScheduleWeekBlock> Blocks);
