namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>The outcome of examining a backup file before offering it as a restoration source.</summary>
public sealed record PlayoutBackupInspection(bool IsReadable, bool PassesIntegrityCheck, int SchemaVersion, int ChannelCount, long SizeBytes, string? RejectionCode = null, string? RejectionDetail = null)
{
    /// <summary>
    /// Restorable only when the file opens, passes the integrity check, and no rejection code was
    /// recorded.
    /// </summary>
    public bool CanBeRestored => IsReadable && PassesIntegrityCheck && RejectionCode is null;
}
