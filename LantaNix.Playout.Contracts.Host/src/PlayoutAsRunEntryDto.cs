/*
 * Immutable record that pairs an entry's planned frame range with its actual start and end, given
 * both as strings and as frame numbers.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutAsRunEntryDto(
    string Id,
    string ChannelId,
    string BroadcastDate,
    string ExecutionPlanId,
    string ActionId,
    string EventId,
    long PlannedStartFrame,
    long PlannedEndFrame,
    string ActualStartAt,
    string ActualEndAt,
    long ActualStartFrame,
    long ActualEndFrame,
    string Result,
    string ErrorCode,
    string CorrelationId,
    string? Note = null);
