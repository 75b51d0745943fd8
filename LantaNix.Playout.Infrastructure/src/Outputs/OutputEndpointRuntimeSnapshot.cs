/*
 * Immutable record of one output endpoint's delivery state, confidence, counters, reconnects,
 * timestamps and errors, as of UpdatedAt.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// The last three parameters have defaults, so callers may omit them; changed copies come from a
/// with-expression.
/// </summary>
public sealed record OutputEndpointRuntimeSnapshot(
    string EndpointId,
    OutputDeliveryState State,
    OutputConfidenceLevel Confidence,
    int? ProcessId,
    long BytesWritten,
    long DroppedTransportPackets,
    int ReconnectCount,
    DateTimeOffset? LastWriteAt,
    DateTimeOffset? OutageStartedAt,
    string? ErrorCode,
    string? ErrorDetail,
    DateTimeOffset UpdatedAt,
    long Scte35SectionsInjected = 0,
    bool Scte35RewriteUnsupported = false,
    string? HlsCleanupErrorDetail = null);
