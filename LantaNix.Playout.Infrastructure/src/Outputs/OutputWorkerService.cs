/*
 * Decides how a running program should react to the health of its output endpoints, and holds the
 * data of pre-start output checks. Evaluate keeps only required endpoints and asks IsLost about
 * each one. It then raises a baseline decision to Stop, Slate or Degraded according to the failure
 * policies of the lost endpoints. A preflight result allows a start only when none of its issues
 * is Blocking.
 */
using LantaNix.Playout.Domain.Outputs;

namespace LantaNix.Playout.Infrastructure.Outputs;


public static class OutputPolicyRule
{
    public const int StartupDeliveryGraceMilliseconds = 8_000;
    public const int ReconnectMinimumGraceMilliseconds = 2_000;

    public static OutputPolicyDecision Evaluate(
        bool anyVariantPermanentlyFailed,
        IReadOnlyList<OutputEndpointPolicySnapshot> endpoints,
        DateTimeOffset now,
        DateTimeOffset? programStartedAt)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // A permanently failed variant alone yields Degraded, even when every endpoint is fine.
        var baseline = anyVariantPermanentlyFailed
            ? OutputPolicyDecision.Degraded
            : OutputPolicyDecision.Healthy;

        var required = endpoints.Where(static item => item.IsRequired).ToArray();
        if (required.Length == 0)
        {
            return baseline;
        }

        var lost = required.Where(item => IsLost(item, now, programStartedAt)).ToArray();
        if (lost.Length == 0)
        {
            return baseline;
        }

        // Stop needs every required endpoint lost and at least one required endpoint with
        // StopProgram; with two required and one lost, control falls through to Slate or Degraded.
        if (lost.Length == required.Length && required.Any(static item => item.FailurePolicy == OutputFailurePolicy.StopProgram))
        {
            return OutputPolicyDecision.Stop;
        }

        if (lost.Any(static item => item.FailurePolicy == OutputFailurePolicy.Slate))
        {
            return OutputPolicyDecision.Slate;
        }

        return OutputPolicyDecision.Degraded;
    }

    private static bool IsLost(OutputEndpointPolicySnapshot item, DateTimeOffset now, DateTimeOffset? programStartedAt)
    {
        var runtime = item.Runtime;
        if (runtime.State == OutputDeliveryState.Failed)
        {
            return true;
        }

        var neverProducedOutput = runtime.LastWriteAt is null && runtime.BytesWritten == 0;
        var outageStart = runtime.OutageStartedAt ?? runtime.UpdatedAt;
        // An endpoint that never wrote anything measures its outage from program start, or from a
        // later recorded outage start, so startup connection time counts against the startup
        // grace.
        if (neverProducedOutput && programStartedAt is { } start)
        {
            outageStart = runtime.OutageStartedAt is { } outage && outage > start ? outage : start;
        }

        var elapsed = now - outageStart;
        // Example: with ReconnectMaximumMilliseconds 5000, an endpoint that has delivered before
        // gets max(2000, 5000) = 5000 ms, and one that never delivered gets 8000 ms.
        var grace = TimeSpan.FromMilliseconds(Math.Max(
            neverProducedOutput ? StartupDeliveryGraceMilliseconds : ReconnectMinimumGraceMilliseconds,
            item.ReconnectMaximumMilliseconds));
        // Apart from Failed, only Connecting or Reconnecting past the grace counts as lost.
        return runtime.State is OutputDeliveryState.Connecting or OutputDeliveryState.Reconnecting
            && elapsed >= grace;
    }
}


public sealed record OutputPreflightIssue(
    OutputPreflightSeverity Severity,
    string Code,
    string VariantId,
    string EndpointId,
    string Detail);

public sealed record RecordingTargetState(
    bool Writable,
    long? FreeBytes,
    string? ErrorDetail = null);

public sealed record OutputPreflightResult(
    IReadOnlyList<OutputPreflightIssue> Issues,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// An empty issue list allows a start.
    /// </summary>
    public bool CanStart => Issues.All(item => item.Severity != OutputPreflightSeverity.Blocking);
    public IReadOnlyList<OutputPreflightIssue> BlockingIssues => Issues
        .Where(item => item.Severity == OutputPreflightSeverity.Blocking)
        .ToArray();
}
