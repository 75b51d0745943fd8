/*
 * Immutable records asking to copy one channel's schedule from a source broadcast date onto a
 * target date, plus a coded note tied to a target kind and id.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Blocks, events and decoration copy by default, and ExpectedTarget defaults to null.
/// </summary>
public sealed record CopyPlayoutScheduleDayRequest(
    string ChannelId,
    string TargetBroadcastDate,
    string SourceBroadcastDate,
    bool CopyBlocks = true,
    bool CopyEvents = true,
    bool CopyDecoration = true,
    PlayoutScheduleTargetExpectation ExpectedTarget = null);

public sealed record PlayoutScheduleCopyNoteDto(string Code, string TargetKind, string TargetId, string Detail);
