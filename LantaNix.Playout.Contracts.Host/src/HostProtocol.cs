/*
 * Validates the messages exchanged when a channel's playout ownership moves from a source host to
 * a target host. Each public validator first checks the request identity with ValidateRequest. It
 * then checks that an observed status echoes that exact request and reporter, uses only known
 * state names, and keeps its flags, identifiers and failure code consistent with one another. Bad
 * request or purpose arguments throw ArgumentException, while contradictory observations throw
 * JsonException. Expected epochs are derived from the request's ExpectedEpoch: plus one for the
 * target, plus zero after an abort and plus two after a revert.
 */
using System.Text;
using System.Text.Json;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Server half of the transport handshake; HostId and AuthenticationVersion are optional positional
/// parameters that default to null and 1.
/// </summary>
public sealed record PlayoutTransportChallenge(
    string ServerNonce,
    string CertificateThumbprint,
    int ProtocolVersion,
    string? HostId = null,
    int AuthenticationVersion = 1);

/// <summary>
/// Client half of the handshake, answering the challenge with its own nonce and proof, with the
/// same optional HostId and AuthenticationVersion defaults.
/// </summary>
public sealed record PlayoutTransportResponse(
    string ClientNonce,
    string ClientProof,
    string? HostId = null,
    int AuthenticationVersion = 1);

/// <summary>
/// Source host's report of a transfer command, checked field by field in ValidateCommandStatus.
/// </summary>
public sealed record PlayoutOwnershipTransferCommandStatus(
    PlayoutOwnershipTransferRequest Operation,
    string ReporterHostId,
    string State,
    string? TargetPreparationId,
    bool ReleaseRequested,
    bool RollbackRequested,
    bool ResumeRevoked,
    string? OutcomeRunId,
    string? FailureCode);

public static class PlayoutOwnershipTransferProtocol
{
    /// <summary>
    /// Command observations are accepted only from the source host named in the request.
    /// </summary>
    public static void ValidateCommandStatus(
        PlayoutOwnershipTransferRequest expected,
        PlayoutOwnershipTransferCommandStatus actual)
    {
        ValidateRequest(expected);
        ArgumentNullException.ThrowIfNull(actual);
        // Rejects malformed shapes: a state outside the eight names, identifiers failing IsHostId,
        // release without a preparation id, revoked resume without rollback, or a failure code
        // that is not 1 to 256 ASCII letters, digits, '-', '.' or '_'. FailureCode must be present
        // exactly when State is "Failed". OutcomeRunId must be present exactly for "Transferred",
        // "Restored" and "Superseded".
        if (actual.Operation != expected || actual.ReporterHostId != expected.SourceHostId ||
            actual.State is not ("Unknown" or "Pending" or "Stopped" or "Transferred" or
                "Stayed" or "Failed" or "Restored" or "Superseded") ||
            actual.TargetPreparationId is not null && !PlayoutTransportAuthentication.IsHostId(actual.TargetPreparationId) ||
            actual.OutcomeRunId is not null && !PlayoutTransportAuthentication.IsHostId(actual.OutcomeRunId) ||
            actual.ReleaseRequested && actual.TargetPreparationId is null ||
            actual.ResumeRevoked && !actual.RollbackRequested ||
            actual.FailureCode is { } failure && (failure.Length is < 1 or > 256 || failure.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')) ||
            (actual.State == "Failed") != (actual.FailureCode is not null) ||
            ((actual.State is "Transferred" or "Restored" or "Superseded") !=
                (actual.OutcomeRunId is not null)))
        {
            throw new JsonException("The accepted command observation does not match its source, operation or durable fields.");
        }

        // Ties each outcome to its decisions. Unknown carries no preparation or flags, Transferred
        // needs release without rollback, and Stayed or Restored need rollback without revoke.
        // Stopped needs rollback and revoke, Superseded needs all three flags, and Failed needs
        // rollback. Pending has no extra constraint.
        if ((actual.State is "Unknown" &&
                (actual.TargetPreparationId is not null || actual.ReleaseRequested || actual.RollbackRequested || actual.ResumeRevoked)) ||
            (actual.State is "Transferred" && (!actual.ReleaseRequested || actual.RollbackRequested)) ||
            (actual.State is "Stayed" or "Restored" && (!actual.RollbackRequested || actual.ResumeRevoked)) ||
            (actual.State is "Stopped" && (!actual.RollbackRequested || !actual.ResumeRevoked)) ||
            (actual.State is "Superseded" &&
                (!actual.ReleaseRequested || !actual.RollbackRequested || !actual.ResumeRevoked)) ||
            (actual.State is "Failed" && !actual.RollbackRequested))
        {
            throw new JsonException("The command outcome contradicts its durable release, rollback or withdrawal decision.");
        }
    }

    /// <summary>
    /// Target runs are checked against the target host at ExpectedEpoch + 1.
    /// </summary>
    public static void ValidateRunStatus(
        PlayoutOwnershipTransferRequest expected,
        string? expectedReporter,
        PlayoutOwnershipTransferRunStatus actual)
        => ValidateRunStatusCore(expected, expectedReporter, "Target", actual);

    /// <summary>
    /// Validates authoritative source resume evidence. Abort expects the source at
    /// <c>ExpectedEpoch</c>, while revert expects it at <c>ExpectedEpoch + 2</c>.
    /// </summary>
    public static void ValidateSourceRunStatus(
        PlayoutOwnershipTransferRequest expected,
        string? expectedReporter,
        string purpose,
        PlayoutOwnershipTransferRunStatus actual)
    {
        // Keeps callers from passing "Target" through this entry point, since the core also
        // accepts that purpose.
        if (purpose is not ("SourceAfterAbort" or "SourceAfterRevert"))
            throw new ArgumentException("A source resume purpose is required.", nameof(purpose));
        ValidateRunStatusCore(expected, expectedReporter, purpose, actual);
    }

    private static void ValidateRunStatusCore(
        PlayoutOwnershipTransferRequest expected,
        string? expectedReporter,
        string purpose,
        PlayoutOwnershipTransferRunStatus actual)
    {
        ValidateRequest(expected);
        ArgumentNullException.ThrowIfNull(actual);
        // A run counts as prepared only once it has a RunId.
        bool prepared = actual.RunId is not null;
        string expectedOwner = purpose == "Target" ? expected.TargetHostId : expected.SourceHostId;
        // With ExpectedEpoch 5: Target expects 6, SourceAfterAbort 5 and SourceAfterRevert 7.
        // ValidateRequest caps ExpectedEpoch at long.MaxValue - 2, so adding 2 cannot overflow.
        long expectedEpoch = expected.ExpectedEpoch + (purpose == "Target" ? 1 : purpose == "SourceAfterAbort" ? 0 : 2);
        bool authorityEpochValid = actual.CurrentOwnerHostId == expectedOwner && actual.CurrentEpoch == expectedEpoch;
        // The reporter must be non-null and equal the host expected to own the run. Owner and
        // epoch must be both present or both absent, and a null epoch passes the < 1 test because
        // the lifted comparison is false. An unprepared run may only be Unknown, with no frame
        // seen and outputs not stopped.
        if (expectedReporter is null || expectedReporter != expectedOwner || actual.Purpose != purpose ||
            actual.ReporterHostId != expectedReporter || actual.Operation != expected ||
            actual.State is not ("Unknown" or "Stopped" or "Starting" or "Airing" or "Failed" or
                "ReleaseUnconfirmed" or "Superseded") ||
            (prepared && !PlayoutTransportAuthentication.IsHostId(actual.RunId)) ||
            (actual.CurrentOwnerHostId is not null) != (actual.CurrentEpoch is not null) ||
            actual.CurrentEpoch < 1 ||
            actual.CurrentOwnerHostId is not null && actual.CurrentOwnerHostId != expected.SourceHostId &&
                actual.CurrentOwnerHostId != expected.TargetHostId ||
            prepared && actual.CurrentEpoch is null ||
            (!prepared && (actual.State != "Unknown" || actual.FirstFrameObserved || actual.OutputsStopped)) ||
            actual.FailureCode is { } failure && (failure.Length is < 1 or > 256 ||
                failure.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')))
        {
            throw new JsonException("The runtime observation does not match the expected target and operation.");
        }

        // Unknown and Superseded are exempt. Every other state must belong to a prepared run whose
        // reported owner and epoch match the derived authority.
        if (actual.State is "Starting" or "Airing" or "Failed" or "Stopped" or "ReleaseUnconfirmed" &&
            (!prepared || !authorityEpochValid))
        {
            throw new JsonException("A current runtime observation has stale ownership.");
        }

        // Operator withdrawal is reported only for target runs that also report a current owner.
        if (actual.OperatorStopRequested && (purpose is not "Target" || actual.CurrentOwnerHostId is null))
        {
            throw new JsonException("Only a reserved target operation can report its operator withdrawal.");
        }

        // Airing needs a first frame, and Starting must not have one. Stopped needs stopped
        // outputs, and only Failed may carry a failure code among these three. ReleaseUnconfirmed
        // and Unknown must not claim stopped outputs, and Superseded needs a prepared run.
        if ((actual.State == "Airing" && (!actual.FirstFrameObserved || actual.OutputsStopped || actual.FailureCode is not null)) ||
            (actual.State == "Starting" && (actual.FirstFrameObserved || actual.OutputsStopped || actual.FailureCode is not null)) ||
            (actual.State == "Stopped" && (!actual.OutputsStopped || actual.FailureCode is not null)) ||
            (actual.State is "Failed" && actual.FailureCode is null) ||
            (actual.State == "ReleaseUnconfirmed" && actual.OutputsStopped) ||
            (actual.State == "Unknown" && actual.OutputsStopped) ||
            (actual.State == "Superseded" && !prepared))
        {
            throw new JsonException("The runtime observation contradicts its frame, failure or release evidence.");
        }
    }

    /// <summary>
    /// Standalone form of the purpose guard in ValidateSourceRunStatus.
    /// </summary>
    public static void ValidateSourceRunPurpose(string purpose)
    {
        if (purpose is not ("SourceAfterAbort" or "SourceAfterRevert"))
            throw new ArgumentException("A source resume purpose is required.", nameof(purpose));
    }

    public static void ValidateRequest(PlayoutOwnershipTransferRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Source and target must be distinct valid host ids. ChannelId must be non-blank, have no
        // surrounding whitespace and fit in 4096 UTF-8 bytes.
        if (!PlayoutTransportAuthentication.IsHostId(request.OperationId) ||
            !PlayoutTransportAuthentication.IsHostId(request.SourceHostId) ||
            !PlayoutTransportAuthentication.IsHostId(request.TargetHostId) ||
            request.SourceHostId == request.TargetHostId ||
            string.IsNullOrWhiteSpace(request.ChannelId) || request.ChannelId != request.ChannelId.Trim() ||
            Encoding.UTF8.GetByteCount(request.ChannelId) > 4096 ||
            request.ExpectedEpoch is < 1 or > long.MaxValue - 2)
        {
            throw new ArgumentException("The ownership transfer identity is invalid.", nameof(request));
        }
    }

    public static void ValidateStatus(
        PlayoutOwnershipTransferRequest expected,
        string? expectedReporter,
        PlayoutOwnershipTransferStatus actual)
    {
        ValidateRequest(expected);
        ArgumentNullException.ThrowIfNull(actual);
        // Either host may report, but only the source may report Released. Only the target may
        // report an operator stop, and not while Unknown. Every state except Unknown must carry a
        // current owner and epoch.
        if ((expectedReporter != expected.SourceHostId && expectedReporter != expected.TargetHostId) ||
            actual.Operation != expected || actual.ReporterHostId != expectedReporter ||
            actual.State is not ("Unknown" or "Reserved" or "Released" or "Committed" or "Aborted" or "Reverted") ||
            actual.State == "Released" && expectedReporter != expected.SourceHostId ||
            actual.OperatorStopRequested && (expectedReporter != expected.TargetHostId || actual.State == "Unknown") ||
            (actual.CurrentOwnerHostId is null) != (actual.CurrentEpoch is null) ||
            actual.CurrentEpoch < 1 ||
            actual.CurrentOwnerHostId is not null && actual.CurrentOwnerHostId != expected.SourceHostId &&
                actual.CurrentOwnerHostId != expected.TargetHostId ||
            actual.CurrentEpoch is null && actual.State != "Unknown")
        {
            throw new JsonException("The transfer status does not match the expected operation and server.");
        }

        // A pending transfer has not moved ownership yet, so the source must still hold
        // ExpectedEpoch. The early return skips the historical check.
        if (actual.State is "Reserved" or "Released")
        {
            if (actual.CurrentEpoch != expected.ExpectedEpoch || actual.CurrentOwnerHostId != expected.SourceHostId)
                throw new JsonException("A pending transfer has inconsistent ownership.");
            return;
        }
        if (actual.State != "Unknown")
        {
            // With ExpectedEpoch 5: Committed expects target at 6, Reverted source at 7 and
            // Aborted source at 5. A later epoch is accepted as subsequent history, but at exactly
            // that epoch the owner must match.
            long historicalEpoch = expected.ExpectedEpoch + (actual.State == "Committed" ? 1 : actual.State == "Reverted" ? 2 : 0);
            string expectedOwner = actual.State == "Committed" ? expected.TargetHostId : expected.SourceHostId;
            if (actual.CurrentEpoch < historicalEpoch ||
                actual.CurrentEpoch == historicalEpoch && actual.CurrentOwnerHostId != expectedOwner)
                throw new JsonException("The transfer's historical result contradicts current ownership.");
        }
    }
}
