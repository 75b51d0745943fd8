namespace LantaNix.Playout.Host;

/// <summary>
/// The outcome of a day-rollover attempt that could not be executed.
/// </summary>
/// <remarks>
/// A failure to prepare the upcoming programme does not strand the operator's channel:
/// the rollover holds on the slate and states that fact, and the next boundary becomes
/// a new chance (follow-on-media-requirement.md §7.4). A failure that names the slate
/// as unavailable leaves nothing to stand in, so the runtime stops, naming the cause.
/// Either way the condition is never a silently dark channel.
/// </remarks>
/// <param name="Outcome">Continue on the slate, or fail the runtime.</param>
/// <param name="Code">The stable diagnostic code describing why (§6.6.8.1).</param>
/// <param name="Detail">Operator-facing detail.</param>
internal sealed record RolloverDecision(
    RolloverOutcome Outcome,
    string Code,
    string Detail)
{
    internal const string PrepareFailed = "schedule.next_day.prepare_failed";
    internal const string SlateUnavailable = "channel.rollover.slate_unavailable";
    internal const string Failed = "channel.rollover.failed";

    /// <summary>
    /// Resolves what a failed rollover attempt MEANS: continue on the slate, or fail.
    /// </summary>
    /// <remarks>
    /// A rollover block names <c>channel.preflight.slate_unavailable</c> in its
    /// blocking codes rather than carrying the preflight <i>finding</i> itself —
    /// preflight is not invoked during a rollover — so the naming is the signal.
    /// </remarks>
    public static RolloverDecision Decide(DateOnly nextDay, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var reason = Reason(failure);
        // Any failure that does not name the slate, including non-blocked exceptions, continues on
        // the slate. Only the explicit slate-unavailable code stops the runtime.
        if (!NamesTheSlate(failure))
            return new RolloverDecision(RolloverOutcome.ContinueOnSlate, PrepareFailed, reason);
        return new RolloverDecision(RolloverOutcome.Fail, SlateUnavailable, SlateAdvice(nextDay, reason));
    }

    /// <summary>
    /// The decision when the pinned slate has gone too: there is NOTHING acceptable
    /// left to stand in for the day.
    /// </summary>
    public static RolloverDecision AfterSlateFailed(DateOnly nextDay, Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // No inspection of the failure here: once the slate itself has failed, the outcome is
        // always Fail with the slate-unavailable code.
        return new RolloverDecision(RolloverOutcome.Fail, SlateUnavailable, SlateAdvice(nextDay, Reason(failure)));
    }

    private static bool NamesTheSlate(Exception failure) =>
        failure is ChannelRuntimeStartBlockedException blocked
        && blocked.Codes.Contains("channel.preflight.slate_unavailable", StringComparer.Ordinal);

    private static string SlateAdvice(DateOnly nextDay, string reason) =>
        $"The programme for {nextDay:yyyy-MM-dd} could not be prepared and the channel slate cannot stand in for it " +
        $"({reason}). Choose and check a slate clip for the channel, then start the channel again.";

    /// <summary>
    /// A short, operator-useful reason, not a stack trace.
    /// </summary>
    /// <remarks>
    /// The stable diagnostic code carries the identity, so the detail is cut down to
    /// its head.
    /// </remarks>
    private static string Reason(Exception failure)
    {
        // The innermost exception's message is used because it usually names the real cause rather
        // than a wrapper.
        var reason = (failure.GetBaseException().Message ?? failure.Message).Trim();
        // The blocked code is prefixed only when the message does not already contain it, which
        // avoids repeating it.
        if (failure is ChannelRuntimeStartBlockedException blocked
            && !reason.Contains(blocked.Code, StringComparison.Ordinal))
            reason = $"{blocked.Code}: {reason}";
        // Capped at 2000 characters plus an ellipsis. For example, a 2500-character message
        // becomes its first 2000 characters followed by "…".
        return reason.Length <= 2000 ? reason : reason[..2000] + "…";
    }
}
