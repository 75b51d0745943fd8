/*
 * Support types for the channel runtime supervisor: exceptions that carry machine-readable codes
 * for blocked starts, day rollover and operator control, start options, and state holders for
 * ownership transfers. A preparation captures the validation result, channel revision, database
 * generation and configuration fingerprint, plus the programme identity when one is known. A run
 * object is shared across threads. Other code records a first frame or a first failure on it, and
 * its completion source signals when outputs may be released.
 */
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;
internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private enum RuntimeOperatorControl { Hold, Resume, TakeNext, Skip, ReturnToLive }
}
internal sealed class ChannelRuntimeStartBlockedException : InvalidOperationException
{
    public ChannelRuntimeStartBlockedException(
        string code,
        string detail,
        IReadOnlyList<string>? codes = null) : base(detail)
    {
        Code = code;
        // A null or empty list falls back to a one-item list holding the primary code, so Codes is
        // never empty. For example, code "X" with codes [] gives ["X"].
        Codes = codes is { Count: > 0 } ? codes : [code];
    }

    public string Code { get; }
    public IReadOnlyList<string> Codes { get; }
}

internal sealed record ChannelStartOptions(bool SlateUntilPublished = false)
{
    /// <summary>
    /// Shared instance with SlateUntilPublished false. Records are compared by value, so it equals
    /// any new ChannelStartOptions().
    /// </summary>
    public static readonly ChannelStartOptions Default = new();
}

internal sealed class ChannelRolloverException : InvalidOperationException
{
    public ChannelRolloverException(DateOnly broadcastDate, string code, string detail, Exception? inner = null)
        : base(detail, inner)
    {
        BroadcastDate = broadcastDate;
        Code = code;
    }

    public DateOnly BroadcastDate { get; }
    public string Code { get; }
}

internal sealed class ChannelRuntimeControlException : InvalidOperationException
{
    public ChannelRuntimeControlException(string code, string detail) : base(detail) { Code = code; }
    public string Code { get; }
}
internal sealed class OwnershipTransferRun
{
    private int _firstFrame;
    private string? _failure;

    public OwnershipTransferRun(
        ChannelRuntimeSupervisor owner, OwnershipTransferRequest request,
        string? databaseGeneration = null, string? configurationFingerprint = null,
        PlayoutTransferRunPurpose purpose = PlayoutTransferRunPurpose.Transfer)
    {
        Owner = owner;
        Request = request;
        Purpose = purpose;
        // Each run gets a fresh GUID in hyphenated "D" form, so two runs for the same request
        // still have distinct ids.
        RunId = Guid.NewGuid().ToString("D");
        DatabaseGeneration = databaseGeneration;
        ConfigurationFingerprint = configurationFingerprint;
        // Continuations run asynchronously, so whoever sets the result does not run awaiting code
        // inline on its own thread.
        OutputRelease = new TaskCompletionSource<Exception?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal ChannelRuntimeSupervisor Owner { get; }
    internal OwnershipTransferRequest Request { get; }
    internal PlayoutTransferRunPurpose Purpose { get; }
    /// <summary>
    /// Computed from Request and Purpose on every read rather than stored.
    /// </summary>
    internal string OwnerHostId => TransferRunOwnership.Host(Request, Purpose);
    internal long OwnerEpoch => TransferRunOwnership.Epoch(Request, Purpose);
    internal string RunId { get; }
    internal string? DatabaseGeneration { get; }
    internal string? ConfigurationFingerprint { get; }
    internal TaskCompletionSource<Exception?> OutputRelease { get; }
    /// <summary>
    /// Volatile reads pair with the Interlocked writes below, so the flags set on one thread are
    /// visible on others.
    /// </summary>
    internal bool FirstFrameObserved => Volatile.Read(ref _firstFrame) != 0;
    internal string? FailureCode => Volatile.Read(ref _failure);
    /// <summary>
    /// The flag only goes from 0 to 1. Nothing here clears it, so repeated calls have no further
    /// effect.
    /// </summary>
    internal void ObserveFirstFrame() => Interlocked.Exchange(ref _firstFrame, 1);
    /// <summary>
    /// Only the first failure is kept: the compare-exchange writes only while the field is still
    /// null, so later codes are dropped.
    /// </summary>
    internal void Fail(string code) => Interlocked.CompareExchange(ref _failure, code, null);
}
internal sealed record OwnershipTransferRunSnapshot(
    OwnershipTransferRequest Operation, string RunId, string State,
    bool FirstFrameObserved, bool OutputsStopped, string? FailureCode,
    string? CurrentOwnerHostId, long? CurrentEpoch,
    PlayoutTransferRunPurpose Purpose = PlayoutTransferRunPurpose.Transfer,
    bool OperatorStopRequested = false);
internal sealed record ChannelRecoveryCandidate(
    Guid RuntimeScope, long ContextEpoch, PlayoutEngineCheckpoint Checkpoint,
    PlayoutRecoveryCheckpointGuard Guard);
internal sealed class OwnershipTransferPreparation
{
    public OwnershipTransferPreparation(
        ChannelRuntimeSupervisor owner,
        OwnershipTransferRequest operation,
        ValidatePlayoutChannelResponse validation,
        long channelRevision,
        string databaseGeneration,
        string configurationFingerprint,
        OwnershipTransferProgramme? programme = null)
    {
        PreparationId = Guid.NewGuid().ToString("D");
        Owner = owner;
        Operation = operation;
        Validation = validation;
        ChannelRevision = channelRevision;
        DatabaseGeneration = databaseGeneration;
        ConfigurationFingerprint = configurationFingerprint;
        Programme = programme;
    }

    internal string PreparationId { get; }
    internal ChannelRuntimeSupervisor Owner { get; }
    internal OwnershipTransferRequest Operation { get; }
    internal ValidatePlayoutChannelResponse Validation { get; }
    internal long ChannelRevision { get; }
    internal string DatabaseGeneration { get; }
    internal string ConfigurationFingerprint { get; }
    internal OwnershipTransferProgramme? Programme { get; }
}
internal sealed record OwnershipTransferProgramme(
    DateOnly BroadcastDate, string? PlanId, string? VersionId, string? IntegrityHash)
{
    /// <summary>
    /// With no published plan, the programme keeps only the day, and PlanId, VersionId and
    /// IntegrityHash are all null.
    /// </summary>
    internal static OwnershipTransferProgramme From(
        DateOnly day,
        ExecutionPlan? published) =>
        new(day, published?.Id, published?.RundownVersionId,
            published?.IntegrityHash);
}
