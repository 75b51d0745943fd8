/*
 * Records describe a schedule week as per-day summaries that include their blocks, and report the
 * outcome of copying one schedule day.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// BroadcastDate and State are plain strings, so no date or state format is enforced here.
/// </summary>
public sealed record PlayoutScheduleWeekDayDto(
    string BroadcastDate,
    string State,
    int BlockCount,
    int EventCount,
    int BlockingCount,
    PlayoutScheduleWeekBlockDto[] Blocks
);

public sealed record PlayoutScheduleWeekSnapshot(
    string WeekStartDate,
    PlayoutScheduleWeekDayDto[] Days
);

/// <summary>
/// The copied counts and UnresolvedCount are returned with the resulting Schedule snapshot and its
/// copy notes.
/// </summary>
public sealed record CopyPlayoutScheduleDayResponse(
    PlayoutScheduleSnapshot Schedule,
    int CopiedBlockCount,
    int CopiedEventCount,
    int CopiedDecorationCount,
    int UnresolvedCount,
    PlayoutScheduleCopyNoteDto[] Notes
);
