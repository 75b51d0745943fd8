using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Reads redacted embedded-web-monitor configuration, listener state and
/// whether a token is currently set. Named pipe method
/// <c>GetPlayoutWebMonitor</c>. Returns <see cref="PlayoutWebMonitorSnapshot"/>.
/// </summary>
public sealed record GetPlayoutWebMonitorRequest;

/// <summary>
/// Redacted monitor configuration. The token value is NEVER returned;
/// instead the snapshot indicates whether a token is currently set.
/// </summary>
/// <param name="Enabled">Persisted switch value (atomic).</param>
/// <param name="BindAddress">Effective bind string: 127.0.0.1, ::1, or *.</param>
/// <param name="Port">Fixed port; 58710 in v1.</param>
/// <param name="RequiresToken">True when bind is not loopback-only.</param>
/// <param name="HasToken">True when a token is set for the current bind requirement.</param>
/// <param name="SecretStorageAvailable">
/// True when secret storage (Credential Manager) is reachable for this user.
/// </param>
/// <param name="Listening">True when the monitor host is currently bound and accepting requests.</param>
/// <param name="Url">Effective browser URL or <see langword="null"/> when not listening.</param>
/// <param name="LastErrorCode">
/// Bounded error code (for example <c>'TokenRequired'</c>, <c>'BindOrTokenInvalid'</c>,
/// <c>'PortInUse'</c>, <c>'InvalidToken'</c>) or <see langword="null"/>.
/// </param>
public sealed record PlayoutWebMonitorSnapshot(
    bool Enabled,
    string BindAddress,
    int Port,
    bool RequiresToken,
    bool HasToken,
    bool SecretStorageAvailable,
    bool Listening,
    string? Url,
    string? LastErrorCode);

/// <summary>
/// Persists monitor switch, bind and port. The token is intentionally not
/// part of this request; use <see cref="SetPlayoutWebMonitorTokenRequest"/>
/// or <see cref="ClearPlayoutWebMonitorTokenRequest"/>.
/// </summary>
/// <param name="Enabled">Switch state.</param>
/// <param name="BindAddress">One of 127.0.0.1, ::1, or *.</param>
/// <param name="Port">In 1-65535; v1 only accepts 58710.</param>
public sealed record SavePlayoutWebMonitorRequest(
    bool Enabled,
    string BindAddress,
    int Port);

/// <summary>
/// Result of saving monitor settings.
/// </summary>
/// <param name="Monitor">Redacted snapshot reflecting applied state (may be partially applied).</param>
public sealed record SavePlayoutWebMonitorResponse(
    PlayoutWebMonitorSnapshot Monitor);

/// <summary>
/// Replaces the persisted monitor token. Non-loopback bind requires a token
/// (32-256 printable ASCII chars, no spaces); loopback bind rejects this call.
/// Named pipe method <c>SetPlayoutWebMonitorToken</c>.
/// </summary>
/// <param name="Value">New token value; never logged.</param>
public sealed record SetPlayoutWebMonitorTokenRequest(
    string Value);

/// <summary>
/// Clears the persisted monitor token. Rejected for non-loopback bind.
/// Named pipe method <c>ClearPlayoutWebMonitorToken</c>.
/// </summary>
public sealed record ClearPlayoutWebMonitorTokenRequest;
