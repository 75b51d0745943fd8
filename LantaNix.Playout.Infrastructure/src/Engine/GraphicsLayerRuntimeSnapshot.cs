using System.Collections.Concurrent;
using LantaNix.Playout.Domain.Schedule;
namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>On-air overlay layer state exposed to admin projections without leaking host-provider state.</summary>
public sealed record GraphicsLayerRuntimeSnapshot(
    string LayerId,
    string EventId,
    SecondaryEventKind Kind,
    bool IsOnAir,
    bool HasFailed,
    string? ErrorCode,
    string? ErrorDetail,
    string? WarningCode = null,
    string? WarningDetail = null);
