/*
 * Keeps the host's latest status snapshot behind one lock. The constructor seeds a Starting,
 * ProcessStarted record stamped with the current time, and each Update swaps in a modified copy.
 * Get therefore returns whichever whole snapshot was stored last, never one half-updated.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Host;

internal sealed class HostSnapshotStore
{
    private PlayoutHostSnapshot _snapshot;
    private readonly object _sync = new();
    public HostSnapshotStore(string instanceId, string? logDirectory = null)
    {
        var now = DateTimeOffset.UtcNow;
        _snapshot = new PlayoutHostSnapshot(
            instanceId, Environment.ProcessId, 49,
            typeof(HostSnapshotStore).Assembly.GetName().Version?.ToString() ?? "unknown",
            HostOperationalState.Starting, HostStartupPhase.ProcessStarted, HealthSeverity.Info,
            "host.starting", "Playout host process started.",
            false, null, false, 0,
            0L, now, now,
            logDirectory);
    }

    public PlayoutHostSnapshot Get() { lock (_sync) { return _snapshot; } }
    public PlayoutHostSnapshot Update(HostOperationalState state, HostStartupPhase phase,
        HealthSeverity severity, string code, string message,
        bool? runtimeVerified = null, string? runtimeVersion = null,
        bool? databaseReady = null, int? databaseSchemaVersion = null)
    {
        lock (_sync)
        {
            // A null optional argument keeps the previous value, so a caller can change only the
            // state without clearing runtime or database facts. EventSequence rises by one per
            // update, and checked arithmetic throws instead of wrapping at long.MaxValue.
            _snapshot = _snapshot with {
                State = state, StartupPhase = phase, Severity = severity, StatusCode = code, StatusMessage = message,
                MediaRuntimeVerified = runtimeVerified ?? _snapshot.MediaRuntimeVerified, MediaRuntimeVersion = runtimeVersion ?? _snapshot.MediaRuntimeVersion,
                DatabaseReady = databaseReady ?? _snapshot.DatabaseReady, DatabaseSchemaVersion = databaseSchemaVersion ?? _snapshot.DatabaseSchemaVersion,
                EventSequence = checked(_snapshot.EventSequence + 1), UpdatedAt = DateTimeOffset.UtcNow };
            return _snapshot;
        }
    }
}
