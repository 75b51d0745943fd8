using System;
using System.Diagnostics.CodeAnalysis;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Local host Rundown draft snapshot used by the admin shell.
/// </summary>
/// <param name="Rundown">The editable Rundown identity.</param>
/// <param name="Versions">Saved Rundown versions.</param>
/// <param name="DraftValidation">Validation for the selected editable Draft version.</param>
/// <param name="UpdatedAt">Snapshot timestamp.</param>
/// <param name="Timeline">Filled timestamp preview for the selected Rundown version.</param>
/// <param name="Capabilities">Explicit runtime input affordances for the admin shell.</param>
public sealed record PlayoutScheduleSnapshot(
    PlayoutRundownDto Rundown,
    PlayoutRundownVersionDto[] Versions,
    PlayoutScheduleValidationDto DraftValidation,
    DateTimeOffset UpdatedAt,
    PlayoutScheduleTimelineDto? Timeline = null,
    PlayoutScheduleCapabilitiesDto? Capabilities = null);

/// <summary>
/// Operator form data for a temporary protected-item edit unlock.
/// </summary>
/// <param name="ChannelId">Routed playout channel id.</param>
/// <param name="BroadcastDate">Local broadcast date for the Rundown Draft.</param>
public sealed record UnlockProtectedScheduleEditRequest(
    string ChannelId,
    string BroadcastDate);

/// <summary>
/// Local host response for a temporary protected-item edit unlock.
/// </summary>
/// <param name="Token">Opaque temporary unlock token.</param>
/// <param name="ExpiresAt">Expiration instant in ISO 8601 format.</param>
/// <param name="ProtectedEventIds">Protected event ids available for the scoped edit.</param>
public sealed record UnlockProtectedScheduleEditResponse(
    string Token,
    string ExpiresAt,
    string[] ProtectedEventIds);

/// <summary>
/// Runtime capabilities needed by dynamic schedule UI buckets.
/// </summary>
/// <param name="LiveInputs">True when a live input endpoint is available.</param>
/// <param name="ExternalTriggers">True when an external source can schedule immediate playout.</param>
/// <param name="CommandEvents">True when schedule blocks can emit project/channel commands.</param>
public sealed record PlayoutScheduleCapabilitiesDto(
    bool LiveInputs,
    bool ExternalTriggers,
    bool CommandEvents);

/// <summary>
/// Timestamp preview for one schedule event.
/// </summary>
/// <param name="BlockId">Source block id.</param>
/// <param name="EventId">Event id.</param>
/// <param name="StartFrame">Estimated start frame on the broadcast clock.</param>
/// <param name="EndFrameExclusive">Estimated end frame, exclusive.</param>
/// <param name="EstimatedStart">Estimated ISO 8601 LocalDateTime start.</param>
/// <param name="EstimatedEnd">Estimated ISO 8601 LocalDateTime end.</param>
/// <param name="GapFramesBefore">Hard gap before this event in frames.</param>
/// <param name="OverlapFramesBefore">Hard overlap before this event in frames.</param>
/// <param name="BoundaryDecision">Diagnostic decision for the next boundary.</param>
/// <param name="TrimmedByNextBoundary">True when this item was shortened by a hard next item.</param>
/// <param name="SkippedByNextBoundary">True when a prior phase prepare deadline skipped this phase.</param>
/// <param name="IsProtected">True when the event has a protected lifecycle state.</param>
/// <param name="WaitsForOperator">True when the scheduler should wait for an operator GO.</param>
public sealed record PlayoutScheduleTimelineEntryDto(
    string BlockId,
    string EventId,
    long StartFrame,
    long EndFrameExclusive,
    string EstimatedStart,
    string EstimatedEnd,
    long GapFramesBefore,
    long OverlapFramesBefore,
    string BoundaryDecision,
    bool TrimmedByNextBoundary,
    bool SkippedByNextBoundary,
    bool IsProtected = false,
    bool WaitsForOperator = false);
