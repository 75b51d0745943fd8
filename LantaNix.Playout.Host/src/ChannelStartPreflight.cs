/*
 * Decides whether a channel may start playout by turning a snapshot of facts about its published
 * execution plan, fallback and slate assets, sources and output reservations into a list of
 * issues. Evaluate runs all of its checks and collects every issue instead of stopping at the
 * first, and IsBlocked then reports whether any collected issue blocks. CheckStartingFrame and
 * LivePassphraseUnavailable build single issues for checks the caller makes outside Evaluate.
 * Whether a media file exists is decided by the delegate the caller passes in.
 */
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Host;

internal sealed record PreflightIssue(string Severity, string Code, string Detail)
{
    /// <summary>
    /// Severity is compared ordinally, so only the exact text "Blocking" blocks; "Warning" or any
    /// differently cased text does not.
    /// </summary>
    public bool IsBlocking => string.Equals(Severity, "Blocking", StringComparison.Ordinal);
    public static PreflightIssue Block(string code, string detail) => new("Blocking", code, detail);
    public static PreflightIssue Warn(string code, string detail) => new("Warning", code, detail);
}

/// <summary>
/// A null Plan means no published plan; the two optional variant-id sets decide which reservation
/// check runs, if any.
/// </summary>
internal sealed record ChannelStartPreflightFacts(
    string ChannelId,
    ExecutionPlan? Plan,
    bool SlateWhenUnpublished,
    bool RundownVersionAvailable,
    int HostProtocolVersion,
    string ChannelFormatHash,
    ScheduleSourceInspection Fallback,
    ScheduleSourceInspection Slate,
    IReadOnlySet<string>? EnabledVariantIds,
    IReadOnlySet<string>? ReusedVariantIds);

internal static class ChannelStartPreflight
{
    internal const string ScheduleNotPublished = "channel.preflight.schedule_not_published";
    internal const string ScheduleVersionMissing = "channel.preflight.schedule_version_missing";
    internal const string ProtocolTooNew = "channel.preflight.protocol_too_new";
    internal const string FormatChanged = "channel.preflight.format_changed";
    internal const string FallbackUnavailable = "channel.preflight.fallback_unavailable";
    internal const string SlateUnavailable = "channel.preflight.slate_unavailable";
    internal const string OutsideExecutionPlan = "channel.preflight.outside_execution_plan";
    internal const string LiveInputInvalid = "channel.preflight.live_input_invalid";
    internal const string SourceAdapterUnavailable = "channel.preflight.source_adapter_unavailable";
    internal const string SourceOffline = "channel.preflight.source_offline";
    internal const string OutputReservationMissing = "channel.preflight.output_reservation_missing";
    internal const string OutputReservationChanged = "channel.preflight.output_reservation_changed";
    internal const string LiveInputPassphraseUnavailable = "channel.live_input.passphrase_unavailable";

    public static IReadOnlyList<PreflightIssue> Evaluate(ChannelStartPreflightFacts facts, Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(fileExists);
        var issues = new List<PreflightIssue>();
        // A missing plan blocks only when the channel is not set to show its slate while
        // unpublished; otherwise the start proceeds, and the plan and reservation checks below are
        // skipped.
        if ((facts.Plan is null) && !facts.SlateWhenUnpublished)
        {
            issues.Add(PreflightIssue.Block(ScheduleNotPublished, "Publish the current broadcast-day schedule before going on air."));
        }
        if (facts.Plan is not null)
        {
            if (!facts.RundownVersionAvailable)
            {
                issues.Add(PreflightIssue.Block(ScheduleVersionMissing, "The published schedule version is unavailable; publish the schedule again."));
            }
            // For example, a plan needing protocol 3 on a host at 2 blocks, while equal versions
            // pass.
            if (facts.Plan.MinimumProtocolVersion > facts.HostProtocolVersion)
            {
                issues.Add(PreflightIssue.Block(ProtocolTooNew, "The published execution plan requires a newer Playout host."));
            }
            if (!string.Equals(facts.Plan.ChannelFormatHash, facts.ChannelFormatHash, StringComparison.Ordinal))
            {
                issues.Add(PreflightIssue.Block(FormatChanged, "The channel format changed after schedule publication; publish the schedule again."));
            }
        }
        if (!IsUsable(facts.Fallback))
        {
            // The inspection's detail code, when present, replaces the default text as the issue
            // detail.
            issues.Add(PreflightIssue.Block(FallbackUnavailable, facts.Fallback.Status.DetailCode ?? "The channel fallback asset is unavailable."));
        }
        if (!IsUsable(facts.Slate))
        {
            issues.Add(PreflightIssue.Block(SlateUnavailable, facts.Slate.Status.DetailCode ?? "The channel slate asset is unavailable."));
        }
        // Every plan action's source plus the slate and fallback sources are checked, with null
        // resolved sources dropped. Duplicates are collapsed by kind, revision and URI, so three
        // actions playing the same media revision from the same URI produce one check and at most
        // one issue.
        var sources = (facts.Plan?.Actions.Select(action => action.Source) ?? [])
            .Append(facts.Slate.ResolvedSource)
            .Append(facts.Fallback.ResolvedSource)
            .Where(item => item is not null)
            .Cast<ResolvedScheduleSource>()
            .DistinctBy(item => (item.RequestedSource.Kind, item.ImmutableRevisionId, item.ResolvedUri));
        foreach (var source in sources)
        {
            issues.AddRange(CheckSource(facts.ChannelId, source, fileExists));
        }
        if (facts.Plan is not null)
        {
            issues.AddRange(CheckReservations(facts.Plan.RequiredOutputReservations, facts.EnabledVariantIds, facts.ReusedVariantIds));
        }
        return issues;
    }
    public static PreflightIssue? CheckStartingFrame(ExecutionPlan plan, long startingFrame)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Actions must be non-empty, or the indexing throws. The range is half-open: with a first
        // action starting at 100 and a last ending at 500, frames 100 and 499 pass and 500 blocks.
        return startingFrame >= plan.Actions[0].StartFrame && startingFrame < plan.Actions[^1].EndFrameExclusive
            ? null
            : PreflightIssue.Block(OutsideExecutionPlan, "The current time is outside the broadcast day of the execution plan.");
    }

    /// <summary>
    /// The action id becomes the issue detail.
    /// </summary>
    public static PreflightIssue LivePassphraseUnavailable(string actionId) =>
        PreflightIssue.Block(LiveInputPassphraseUnavailable, actionId);

    /// <summary>
    /// An empty issue list is not blocked.
    /// </summary>
    public static bool IsBlocked(IEnumerable<PreflightIssue> issues) => issues.Any(issue => issue.IsBlocking);

    /// <summary>
    /// A source with no resolved source, or whose readiness is Duplicate, Invalid
    /// or Offline, is unusable; any other readiness counts as usable.
    /// </summary>
    private static bool IsUsable(ScheduleSourceInspection inspection) => inspection.ResolvedSource is not null
        && inspection.Status.Readiness is not (ScheduleSourceReadiness.Duplicate or ScheduleSourceReadiness.Invalid
            or ScheduleSourceReadiness.Offline);

    /// <summary>
    /// Yields at most one issue per source. Because this is an iterator, its checks run only when
    /// Evaluate enumerates it through AddRange.
    /// </summary>
    private static IEnumerable<PreflightIssue> CheckSource(string channelId, ResolvedScheduleSource source, Func<string, bool> fileExists)
    {
        if (source.RequestedSource.Kind == ScheduleSourceKind.LiveInput)
        {
            // A live input is accepted only if its resolved URI parses as a descriptor for this
            // same channel whose integrity hash matches the published hash; no file check is made
            // for it.
            if (!LiveInputExecutionDescriptor.TryParse(source.ResolvedUri, out var descriptor)
                || descriptor is null
                || !string.Equals(descriptor.ChannelId, channelId, StringComparison.Ordinal)
                || !string.Equals(descriptor.IntegrityHash(), source.IntegrityHash, StringComparison.Ordinal))
            {
                yield return PreflightIssue.Block(LiveInputInvalid, $"Published live input {source.RequestedSource.ReferenceId} is invalid or belongs to another channel.");
            }
            yield break;
        }
        // Any kind other than live input or media is blocked outright.
        if (source.RequestedSource.Kind != ScheduleSourceKind.Media)
        {
            yield return PreflightIssue.Block(SourceAdapterUnavailable, $"Source type {source.RequestedSource.Kind} has no active runtime adapter.");
            yield break;
        }
        // The delegate is called only for an absolute file URI; a URI that fails to parse, or one
        // with any other scheme such as http, is reported offline without a lookup.
        if (!Uri.TryCreate(source.ResolvedUri, UriKind.Absolute, out var uri)
            || !uri.IsFile
            || !fileExists(uri.LocalPath))
        {
            yield return PreflightIssue.Block(SourceOffline, $"Published media revision {source.ImmutableRevisionId} is offline.");
        }
    }

    private static IEnumerable<PreflightIssue> CheckReservations(
        IReadOnlyList<string> required,
        IReadOnlySet<string>? enabled,
        IReadOnlySet<string>? reused)
    {
        // When the reused set is present, it takes precedence and the enabled set is ignored: each
        // required id missing from it blocks as changed.
        if (reused is not null)
        {
            foreach (var item in required.Where(item => !reused.Contains(item)))
            {
                yield return PreflightIssue.Block(OutputReservationChanged, $"Published output reservation {item} is not among the outputs the channel is on air with.");
            }
            yield break;
        }
        // With neither set given, no reservation check is made.
        if (enabled is null)
        {
            yield break;
        }
        // For example, required {a, b} with enabled {a} yields one missing-reservation issue, for
        // b.
        foreach (var item in required.Where(item => !enabled.Contains(item)))
        {
            yield return PreflightIssue.Block(OutputReservationMissing, $"Published output reservation {item} is no longer enabled.");
        }
    }
}
