/*
 * Immutable record shapes for IPC with the playout host: envelopes carry raw JSON payloads,
 * alongside handshake, entitlement and ping messages.
 */
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

// Request kinds are deliberately explicit. A missing enum value is an
// unsupported command, never a string-dispatch accident.
public sealed record IpcRequestEnvelope(
    string RequestId,
    int ProtocolVersion,
    IpcRequestKind Kind,
    JsonElement Payload);

/// <summary>
/// Code and Message are nullable, so a response may carry neither beside its success flag.
/// </summary>
public sealed record IpcResponseEnvelope(
    string RequestId,
    bool Succeeded,
    string? Code,
    string? Message,
    JsonElement Payload);

/// <summary>
/// Edition becomes "Full" when construction omits it.
/// </summary>
public sealed record PlayoutEntitlementGrant(
    string State,
    int MaxChannels,
    bool AllowStartInGrace,
    string Edition = "Full");

public sealed record HostHandshakeRequest(
    string ClientName,
    string ClientVersion,
    int MinimumProtocolVersion,
    int MaximumProtocolVersion,
    PlayoutEntitlementGrant? Entitlement = null);

/// <summary>
/// Snapshot may be null; SupportsFirstAirSrtPreflight defaults to false when omitted.
/// </summary>
public sealed record HostHandshakeResponse(
    bool CommandsAccepted,
    int HostProtocolVersion,
    int MinimumReadableProtocolVersion,
    string? RejectionReason,
    PlayoutHostSnapshot? Snapshot,
    bool SupportsFirstAirSrtPreflight = false);

public sealed record HostPingResponse(
    DateTimeOffset HostTime,
    long EventSequence);
