using System.Diagnostics.CodeAnalysis;

namespace LantaNix.Playout.Contracts.Host;

/// <param name="Apply">When false, the host returns a preview result without persisting a revision.</param>
/// <param name="ExpectedDraftRevision">Optimistic concurrency for the editing draft produced by this operation.</param>
public sealed record GeneratePlayoutScheduleRequest(string ChannelId, string BroadcastDate, bool Apply, long ExpectedDraftRevision);

/// <summary>
/// Placement positions are carried twice: StartFrame as a frame count and ClockTime as display
/// text. Consumers that compute timing should use the frame fields, since ClockTime is only a
/// formatted string.
/// </summary>
public sealed record PlayoutSchedulePlacementDto(
    string RuleId,
    string Kind,
    string RevisionId,
    string Title,
    long DurationFrames,
    long StartFrame,
    string ClockTime,
    bool IsPromise);

/// <summary>
/// Per-clock-slot audit row from the schedule engine. <c>RuleId</c> identifies the slot,
/// <c>Code</c> is the outcome category, and <c>Detail</c> is the engine-authored message.
/// </summary>
public sealed record PlayoutScheduleRuleNoteDto(string RuleId, string Code, string Detail);

/// <summary>
/// The suppression covers only analyzer rule CA1506 and has no effect on serialization, so the
/// response shape can change without touching it.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "Contract DTO; nested placement and snapshot shapes are required for orchestration JSON.")]
public sealed record GeneratePlayoutScheduleResponse(
    PlayoutSchedulePlacementDto[] Placements,
    PlayoutScheduleRuleNoteDto[] Notes,
    bool Applied,
    PlayoutScheduleSnapshot Schedule);

/// <summary>
/// Revision is a long, matching ExpectedDraftRevision on the generate request.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "Contract DTO; mirrors the canonical rundown row schema.")]
public sealed record PlayoutRundownDto(
    string Id,
    string ChannelId,
    string BroadcastDate,
    string? PublishedVersionId,
    string? ArchivedAt,
    long Revision);
