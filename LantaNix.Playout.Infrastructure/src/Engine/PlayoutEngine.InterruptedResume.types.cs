/*
 * Two immutable records, each holding a frame range with its start and end times, compared by
 * value.
 */
namespace LantaNix.Playout.Infrastructure.Engine;

public sealed record InterruptedProgramSpan(
    long StartFrame,
    long EndFrame,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt);

/// <summary>
/// Adds an action id and flags for fallback and slate use.
/// </summary>
public sealed record ProgramDeliveryTail(
    string ActionId,
    long StartFrame,
    long EndFrame,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    bool UsedFallback,
    bool UsedSlate);
