
/*
 * Holds a playout channel's saved engine state, an optional transfer identity and a recovery guard
 * record. Only the transfer record checks itself: Validate throws InvalidDataException at the
 * first field that fails.
 */
namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed record PlayoutEngineCheckpoint(string ChannelId, bool WasOnAir, bool CleanShutdown, string BroadcastDate, string ExecutionPlanId, string CurrentActionId, string CurrentEventId, long PlanFrame, long FramesDelivered, DateTimeOffset RecordedAt, PlayoutCheckpointTransfer? Transfer = null);

public sealed record PlayoutCheckpointTransfer(
    string HostId,
    string OperationId,
    string RunId,
    string DatabaseGeneration,
    PlayoutCheckpointRecoveryClaim? RecoveryClaim = null,
    PlayoutTransferRunPurpose Purpose = PlayoutTransferRunPurpose.Target)
{
    public void Validate()
    {
        if (!Enum.IsDefined(Purpose)) throw new InvalidDataException("Invalid checkpoint run purpose.");
        // An uppercase GUID still parses, but it differs from its lowercase "D" form in the
        // comparison, so it throws.
        foreach (var value in new[] { HostId, OperationId, RunId })
            if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty || value != id.ToString("D")) throw new InvalidDataException("Invalid checkpoint transfer identity.");
        // The database generation uses the "N" form instead: 32 lowercase hex digits with no
        // hyphens. An all-zero value is rejected.
        if (!Guid.TryParseExact(DatabaseGeneration, "N", out var generation) || generation == Guid.Empty || DatabaseGeneration != generation.ToString("N")) throw new InvalidDataException("Invalid checkpoint database generation.");
        if (RecoveryClaim is { } claim)
        {
            foreach (var value in new[] { claim.ParentRunId, claim.LifetimeId })
                if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty || value != id.ToString("D")) throw new InvalidDataException("Invalid checkpoint recovery claim identity.");
            // A claim cannot name its own run as its parent. The fingerprint must be exactly 64
            // lowercase hex characters, and a null fingerprint fails the length pattern.
            if (claim.ParentRunId == RunId || claim.ConfigurationFingerprint is not { Length: 64 } || claim.ConfigurationFingerprint.Any(ch => ch is not (>= '0' and <= '9' or >= 'a' and <= 'f'))) throw new InvalidDataException("Invalid checkpoint recovery claim origin.");
        }
    }
}

public sealed record PlayoutCheckpointRecoveryClaim(
    string ParentRunId,
    string LifetimeId,
    string ConfigurationFingerprint);

public sealed record PlayoutRecoveryCheckpointGuard(long ChannelRevision, DateOnly BroadcastDate, string RundownId, long? RundownRevision, string PublishedVersionId);
