/*
 * Defines the records and exception exchanged with a playout host, covering status snapshots,
 * update readiness, schedule-day deletion and shutdown.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// The same message string feeds both the base exception message and HostMessage, so Code is the
/// only extra data this exception adds.
/// </summary>
public sealed class PlayoutHostCommandException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public string HostMessage { get; } = message;
}

public sealed record PlayoutHostSnapshot(
    string HostInstanceId, int ProcessId, int ProtocolVersion, string HostVersion, HostOperationalState State,
    HostStartupPhase StartupPhase, HealthSeverity Severity, string StatusCode, string StatusMessage,
    bool MediaRuntimeVerified, string MediaRuntimeVersion, bool DatabaseReady, int DatabaseSchemaVersion,
    long EventSequence, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt, string? LogDirectory = null);

public sealed record PlayoutUpdateReadiness(string HostInstanceId, bool CanProceed);

public sealed record DeletePlayoutScheduleDayRequest(string ChannelId, string? BroadcastDate = null);
public sealed record DeletePlayoutScheduleDayResponse(string ChannelId, string[] DeletedBroadcastDates, int DeletedVersionCount, string[] DeletedPublishedVersionIds);

/// <summary>
/// Omitting Force yields a non-forced shutdown request.
/// </summary>
public sealed record ShutdownPlayoutHostRequest(bool Force = false);
/// <summary>
/// Code stays null unless a caller supplies one.
/// </summary>
public sealed record ShutdownPlayoutHostResponse(bool Accepted, string? Code = null);
