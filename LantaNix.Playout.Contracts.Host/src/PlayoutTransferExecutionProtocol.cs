/*
 * Checks the target side of a channel ownership transfer: the target's admission observation, a
 * step request, and the target's result for that step. Each check first delegates the shared
 * request or status rules to PlayoutOwnershipTransferProtocol, then adds step-specific ones, and
 * the result check begins by re-validating its own request. The rules written here throw
 * ArgumentException for a bad request and JsonException for an incoherent reply.
 */
using System;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
namespace LantaNix.Playout.Contracts.Host;

// Validates target-step requests, the target's intake observation and its step
// results; any mismatch throws.
public static class PlayoutTransferExecutionProtocol
{
    public static void ValidateAdmission(PlayoutOwnershipTransferRequest request,
        PlayoutTransferTargetAdmission actual)
    {
        PlayoutOwnershipTransferProtocol.ValidateRequest(request);
        ArgumentNullException.ThrowIfNull(actual);
        // The observation must carry the same operation, come from the request's target host, and
        // be in one of three exact states; any other state string, including one in different
        // casing, is rejected.
        if (actual.Operation != request || actual.ReporterHostId != request.TargetHostId
            || actual.State is not ("Unknown" or "Received" or "Withdrawn"))
            throw new JsonException("The target intake observation has a foreign operation, reporter or state.");
    }

    public static void Validate(PlayoutTransferTargetStep request)
    {
        ArgumentNullException.ThrowIfNull(request);
        PlayoutOwnershipTransferProtocol.ValidateRequest(request.Operation);
        // Commit is the only step that carries a PreparationId, and it must be a canonical
        // non-empty GUID; Prepare, Abort and Revert must send null.
        if (request.Step is not ("Prepare" or "Commit" or "Abort" or "Revert")
            || (request.Step == "Commit" && !PlayoutTransportAuthentication.IsHostId(request.PreparationId))
            || (request.Step != "Commit" && request.PreparationId is not null))
            throw new ArgumentException("An exact target step and Commit preparation identity are required.");
    }

    public static void Validate(PlayoutTransferTargetStep request, PlayoutTransferTargetResult actual)
    {
        Validate(request);
        ArgumentNullException.ThrowIfNull(actual);
        PlayoutOwnershipTransferProtocol.ValidateStatus(request.Operation, request.Operation.TargetHostId, actual.Status);
        // Validate(request) has already limited Step to four values, so the discard arm maps only
        // Revert.
        var expectedState = request.Step switch { "Prepare" => "Reserved", "Commit" => "Committed", "Abort" => "Aborted", _ => "Reverted" };
        // Every step except Prepare must come back with a run observation.
        if (actual.Status.State != expectedState || (request.Step != "Prepare" && actual.Run is null))
            throw new JsonException("The target did not confirm the requested step's phase and runtime observation.");
        if (actual.Run is {} run)
            PlayoutOwnershipTransferProtocol.ValidateRunStatus(request.Operation, request.Operation.TargetHostId, run);
        if (actual.Run is {} observed && (observed.CurrentOwnerHostId != actual.Status.CurrentOwnerHostId ||
            observed.CurrentEpoch != actual.Status.CurrentEpoch))
            throw new JsonException("The target step response contradicts its preparation or ownership observation.");

        // A preparation identity and an admission verdict belong only to Prepare;
        // a positive verdict requires a Reserved phase without an operator stop.
        var admissionCoherent =
            ((request.Step != "Prepare" && actual.PreparationId is null && actual.CanStart is null) ||
            (request.Step == "Prepare" && actual.CanStart.HasValue &&
                PlayoutTransportAuthentication.IsHostId(actual.PreparationId))) &&
            (actual.CanStart != true || (actual.Status.State == "Reserved" &&
                !actual.Status.OperatorStopRequested));
        // For example, Prepare answered with CanStart true and a Reserved state but with an
        // operator stop fails here, as does Commit answered with any non-null CanStart.
        if (!admissionCoherent)
            throw new JsonException("The target step response contradicts its preparation or ownership observation.");
    }
}
