/*
 * Coordinates schedule work for one channel and broadcast day: loading a rundown with its
 * versions, creating rundowns and drafts, copying a day or template into a draft, summarising a
 * week, validating and publishing. Most public methods first resolve the channel through
 * RequireChannelAsync, then load the day's workspace from the schedule repository. Every write
 * goes through a repository call that carries an audit record, and most writes also pass an
 * expected revision. Day copy and template apply share one path: RequireDraftAsync ensures an
 * editable draft, InspectSourcesAsync records source readiness, and ReplaceDraftAsync overwrites
 * the draft with rebased content. Publishing validates the draft, compiles a published copy, then
 * marks that same draft published and saves rundown, version and plan in one repository call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Application.Schedules;

/// <summary>
/// Holds no mutable state beyond the three injected stores and the validation capabilities, so each
/// call works only from what the repositories return.
/// </summary>
public sealed class ScheduleApplicationService
{
    private readonly IPlayoutChannelRepository channels;
    private readonly IRundownScheduleRepository schedules;
    private readonly IScheduleSourceCatalog sources;

    /// <summary>
    /// Stored templates are rebased onto this fixed day, and applying a template rebases from it
    /// back onto the target day, so template content never depends on the day it was taken from.
    /// </summary>
    public static readonly DateOnly TemplateAnchorDate = new(2000, 1, 1);

    public ScheduleApplicationService(
        IPlayoutChannelRepository channels,
        IRundownScheduleRepository schedules,
        IScheduleSourceCatalog sources,
        ScheduleValidationCapabilities? capabilities = null)
    {
        this.channels = channels;
        this.schedules = schedules;
        this.sources = sources;
        // When no capabilities are supplied a fixed default is used; the value is handed unchanged
        // to every validation and compilation context.
        Capabilities = capabilities ?? new(true, false, false);
    }

    public ScheduleValidationCapabilities Capabilities { get; }

    /// <summary>
    /// Does not check that the channel exists and trims the id before the lookup; a day with no
    /// rundown yields a workspace with a null rundown and no versions rather than an exception.
    /// </summary>
    public async Task<ScheduleWorkspace> GetWorkspaceAsync(string channelId, DateOnly broadcastDate, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        var rundown = await schedules.GetRundownAsync(channelId.Trim(), broadcastDate, cancellationToken);
        if (rundown is null) return new(null, Array.Empty<RundownVersion>());
        var versions = await schedules.ListRundownVersionsAsync(rundown.Id, cancellationToken);
        return new(rundown, versions);
    }

    public async Task<ScheduleWorkspace> CreateAsync(
        string channelId,
        DateOnly broadcastDate,
        string actor,
        string commandId,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken = default)
    {
        // Later calls use channel.Id from the repository, not the raw argument, so padded input
        // such as " ch1 " still addresses the stored channel.
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        // Only one rundown may exist per channel and day; creating a second one fails instead of
        // overwriting.
        if (await schedules.GetRundownAsync(channel.Id, broadcastDate, cancellationToken) is not null)
            throw new ScheduleAlreadyExistsException(channel.Id, broadcastDate);

        var entityId = Guid.NewGuid().ToString("N");
        var rundown = new Rundown($"rundown-{entityId}", channel.Id, broadcastDate);
        // The first draft of a new rundown always gets version number 1, and the ids of rundown
        // and draft come from separate GUIDs.
        var draft = new RundownVersion(
            $"rundown-version-{Guid.NewGuid():N}",
            rundown.Id,
            1,
            actor,
            createdAt);

        // Rundown and its first draft are handed to the repository together, so the caller
        // receives a workspace that already has a draft.
        await schedules.CreateRundownAsync(rundown, draft, cancellationToken, Audit(actor, "schedule.create", rundown.Id, commandId));
        return new(rundown, new[] { draft });
    }

    public async Task<RundownVersion> CreateNextDraftAsync(
        string channelId,
        DateOnly broadcastDate,
        string actor,
        string commandId,
        DateTimeOffset createdAt,
        CancellationToken cancellationToken = default)
    {
        await RequireChannelAsync(channelId, cancellationToken);
        var workspace = await RequireWorkspaceAsync(channelId, broadcastDate, cancellationToken);
        // A rundown may have at most one open draft; a second request is refused rather than
        // replacing the existing draft.
        if (workspace.Draft is not null)
            throw new ScheduleDraftAlreadyExistsException(workspace.Rundown.Id, workspace.Draft.Id);

        var source = workspace.Published ?? throw new ScheduleNotPublishedException(workspace.Rundown.Id);
        // The new number is one above the highest existing number, for example versions 1, 2 and 3
        // give 4; checked makes an int overflow throw instead of wrapping.
        var versionNumber = checked(workspace.Versions.Max(item => item.VersionNumber) + 1);
        var draft = source.CreateNextDraft($"rundown-version-{Guid.NewGuid():N}", versionNumber, actor, createdAt);
        // The rundown revision read above is passed as the expected revision, so a concurrent
        // change to the rundown between read and write is detected by the repository.
        await schedules.CreateDraftVersionAsync(
            draft,
            cancellationToken,
            Audit(actor, "schedule.draft.create", draft.Id, commandId),
            workspace.Rundown.Revision);
        return draft;
    }

    public async Task<ScheduleDayCopyOutcome> CopyDayAsync(
        string channelId,
        DateOnly sourceDate,
        DateOnly targetDate,
        ScheduleDayCopyOptions options,
        string actor,
        string commandId,
        DateTimeOffset now,
        ScheduleTargetExpectation expectedTarget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(expectedTarget);
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        // Rejected before any repository read, because rebasing a day onto itself would replace
        // the draft with a copy of its own content.
        if (sourceDate == targetDate) throw new ArgumentException("A day cannot be copied onto itself.", nameof(sourceDate));
        var sourceWorkspace = await GetWorkspaceAsync(channel.Id, sourceDate, cancellationToken);
        // Copies the published version when there is one and falls back to the draft only for days
        // never published.
        var source = sourceWorkspace.Published ?? sourceWorkspace.Draft ?? throw new ScheduleNotFoundException(channel.Id, sourceDate);
        // The caller's expectation about the target day is checked before a target rundown or
        // draft is created, so a stale request changes nothing.
        var target = await RequireDraftAsync(channel.Id, targetDate, actor, commandId, now, cancellationToken, expectedTarget);
        var known = await InspectSourcesAsync(channel, targetDate, source, cancellationToken);
        // The predicate looks up each reference by its "Kind:ReferenceId" key; a reference absent
        // from the map counts as resolved, and one present uses its readiness, so only references
        // inspected as not ready are reported.
        var copy = ScheduleDayCopy.Rebase(
            source,
            sourceDate,
            targetDate,
            channel.Configuration.TimeZoneId,
            options,
            NewId,
            reference => !known.TryGetValue($"{reference.Kind}:{reference.ReferenceId}", out var resolved) || resolved);
        // Returns the saved draft together with the raw copy result, so callers can show both the
        // stored draft and what the rebase produced.
        return new(await ReplaceDraftAsync(target, copy, options, actor, "schedule.day.copy", commandId, cancellationToken), copy);
    }

    public async Task<ScheduleDayCopyResult> BuildTemplateContentAsync(
        string channelId,
        DateOnly broadcastDate,
        CancellationToken cancellationToken = default)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var workspace = await GetWorkspaceAsync(channel.Id, broadcastDate, cancellationToken);
        var source = workspace.Published ?? workspace.Draft ?? throw new ScheduleNotFoundException(channel.Id, broadcastDate);
        // All three copy options are set and no readiness predicate is passed, so the template
        // holds the full day's content rebased onto the anchor date without source checks.
        return ScheduleDayCopy.Rebase(source, broadcastDate, TemplateAnchorDate, channel.Configuration.TimeZoneId, new(true, true, true), NewId);
    }

    public async Task<ScheduleDayCopyOutcome> ApplyTemplateAsync(
        string channelId,
        DateOnly broadcastDate,
        RundownVersion template,
        string actor,
        string commandId,
        DateTimeOffset now,
        ScheduleTargetExpectation expectedTarget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(expectedTarget);
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var target = await RequireDraftAsync(channel.Id, broadcastDate, actor, commandId, now, cancellationToken, expectedTarget);
        var known = await InspectSourcesAsync(channel, broadcastDate, template, cancellationToken);
        // Mirrors template building in reverse, rebasing from the anchor date onto the target day,
        // with source readiness judged against the target day's broadcast window.
        var applied = ScheduleDayCopy.Rebase(template, TemplateAnchorDate, broadcastDate, channel.Configuration.TimeZoneId, new(true, true, true), NewId, reference => !known.TryGetValue($"{reference.Kind}:{reference.ReferenceId}", out var resolved) || resolved);
        // The same all-true options are passed on, so the template replaces both blocks and
        // decoration of the target draft.
        return new(await ReplaceDraftAsync(target, applied, new(true, true, true), actor, "schedule.template.apply", commandId, cancellationToken), applied);
    }

    public async Task<IReadOnlyList<ScheduleWeekDay>> BuildWeekAsync(string channelId, DateOnly weekStart, CancellationToken cancellationToken = default)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var days = new List<ScheduleWeekDay>(7);
        // Produces exactly seven entries, one per day from weekStart, including empty days, so
        // callers can lay them out by position.
        for (var offset = 0; offset < 7; offset++)
        {
            var date = weekStart.AddDays(offset);
            var workspace = await GetWorkspaceAsync(channel.Id, date, cancellationToken);
            var published = workspace.Published;
            // A published version is shown in preference to a draft; the draft is shown only while
            // the day has never been published.
            var shown = published ?? workspace.Draft;
            if (shown is null)
            {
                days.Add(new(date, ScheduleWeekDayState.Empty, 0, 0, 0, Array.Empty<ScheduleWeekBlock>()));
                continue;
            }
            // Timeline entries are the exact pure-domain frame projection; no local
            // time or media duration is reconstructed in the application/UI layer.
            var timeline = ScheduleTimeline.Build(shown, channel.Configuration, date);
            // Guards the divisions below against a zero-length broadcast day.
            var dayFrames = Math.Max(1L, timeline.BroadcastDayFrameCount);
            var blocks = new List<ScheduleWeekBlock>();
            foreach (var block in shown.Blocks)
            {
                // A block's extent is taken from its timeline entries; blocks with no entries on
                // the timeline are left out of the week view.
                var entries = timeline.Entries.Where(entry => entry.BlockId == block.Id).ToArray();
                if (entries.Length == 0) continue;
                var start = entries.Min(entry => entry.StartFrame);
                var end = entries.Max(entry => entry.EndFrameExclusive);
                // Offset and width are fractions of the day, e.g. a 2,160,000-frame day with
                // entries from 1,080,000 to 1,170,000 gives offset 0.5 and width about 0.042;
                // clamping keeps spans that run past the day inside 0..1.
                blocks.Add(new(block.Id, block.Name, block.Category, Math.Clamp((double)start / dayFrames, 0, 1), Math.Clamp((double)(end - start) / dayFrames, 0, 1)));
            }
            var readiness = 0;
            // Only unpublished drafts are validated here, and each such day runs a full
            // ValidateAsync with its own source inspections; published days report zero blocking
            // issues.
            if (published is null && workspace.Draft is { } draft)
                readiness = (await ValidateAsync(channel.Id, date, draft, cancellationToken)).Validation.BlockingCount;
            days.Add(new(
                date,
                published is null ? ScheduleWeekDayState.Draft : ScheduleWeekDayState.Published,
                shown.Blocks.Count,
                shown.Blocks.Sum(block => block.Events.Count),
                readiness,
                blocks));
        }
        return days;
    }

    /// <summary>
    /// Gives each generated id a readable prefix and a 32-hex-digit GUID with no dashes.
    /// </summary>
    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    private async Task<RundownVersion> RequireDraftAsync(string channelId, DateOnly broadcastDate, string actor, string commandId, DateTimeOffset now, CancellationToken cancellationToken, ScheduleTargetExpectation expectedTarget)
    {
        var workspace = await GetWorkspaceAsync(channelId, broadcastDate, cancellationToken);
        // Runs before any creation, so a caller whose view of the target day is out of date fails
        // without side effects.
        expectedTarget.EnsureMatches(workspace);
        if (workspace.Rundown is null)
            workspace = await CreateAsync(channelId, broadcastDate, actor, commandId, now, cancellationToken);
        if (workspace.Draft is null)
        {
            // Same rule as CreateNextDraftAsync: a rundown without an open draft must have a
            // published version to branch from.
            var source = workspace.Published ?? throw new ScheduleNotPublishedException(workspace.Rundown.Id);
            var created = source.CreateNextDraft(NewId("rundown-version"), checked(workspace.Versions.Max(v => v.VersionNumber) + 1), actor, now);
            await schedules.CreateDraftVersionAsync(created, cancellationToken, Audit(actor, "schedule.draft.create", created.Id, commandId), workspace.Rundown.Revision);
            return created;
        }
        return workspace.Draft;
    }

    private async Task<IReadOnlyDictionary<string, bool>> InspectSourcesAsync(PlayoutChannel channel, DateOnly targetDate, RundownVersion source, CancellationToken cancellationToken)
    {
        // One window, the target day's full broadcast day in the channel's time zone, is used for
        // every reference, unlike ValidateAsync, which inspects each source only over the span it
        // is needed.
        var window = BroadcastClock.GetWindow(targetDate, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart);
        var known = new Dictionary<string, bool>(StringComparer.Ordinal);
        // References are de-duplicated by "Kind:ReferenceId" with ordinal comparison, so a clip
        // used by many events is inspected once.
        foreach (var reference in source.Blocks.SelectMany(block => block.Events).Select(item => item.Source).DistinctBy(item => $"{item.Kind}:{item.ReferenceId}", StringComparer.Ordinal))
        {
            var inspection = await sources.InspectAsync(reference, window.StartsAt, window.EndsAt, cancellationToken, channel.Configuration.Format);
            // Ready and NotRequired both count as usable; every other readiness state is stored as
            // false.
            known[$"{reference.Kind}:{reference.ReferenceId}"] = inspection.Status.Readiness is ScheduleSourceReadiness.Ready or ScheduleSourceReadiness.NotRequired;
        }
        return known;
    }

    private async Task<RundownVersion> ReplaceDraftAsync(RundownVersion target, ScheduleDayCopyResult content, ScheduleDayCopyOptions options, string actor, string action, string commandId, CancellationToken cancellationToken)
    {
        // Each option picks between the rebased content and what the target draft already holds,
        // so a copy can replace blocks, decoration, or both.
        var blocks = options.Blocks ? content.Blocks : target.Blocks;
        var decoration = options.Decoration ? content.Decoration : target.SecondaryEvents;
        if (!options.Blocks)
        {
            // Preserving coherent blocks while replacing schedule content must not
            // leave visuals attached to parent events missing from the kept block set.
            var eventIds = blocks.SelectMany(block => block.Events).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            var kept = new List<SecondaryEvent>();
            // Layers without a parent event are kept unconditionally; parented layers survive only
            // when their parent event is in the kept blocks.
            kept.AddRange(decoration.Where(layer => layer.ParentEventId is null || eventIds.Contains(layer.ParentEventId)));
            decoration = kept;
        }
        // Keeps the target draft's identity and version number, raises its revision by one and
        // stamps content hash version 2 on the rewritten content.
        var replaced = new RundownVersion(
            target.Id, target.RundownId, target.VersionNumber, target.CreatedBy, target.CreatedAt, target.BasedOnVersionId,
            blocks: blocks, secondaryEvents: decoration, revision: checked(target.Revision + 1), contentHashVersion: 2);
        // The old revision is sent as the expected one, so a draft edited elsewhere since it was
        // read causes the save to fail.
        await schedules.SaveDraftVersionAsync(
            replaced,
            target.Revision,
            cancellationToken,
            Audit(actor, action, replaced.Id, commandId));
        return replaced;
    }

    /// <summary>
    /// Performs no channel lookup or validation; the caller must supply the revision it last read,
    /// which the repository compares for concurrency.
    /// </summary>
    public async Task SaveDraftAsync(
        RundownVersion draft,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        await schedules.SaveDraftVersionAsync(
            draft,
            expectedRevision,
            cancellationToken,
            Audit(actor, "schedule.draft.save", draft.Id, commandId));
    }

    public async Task<SchedulePreflight> ValidateAsync(
        string channelId,
        DateOnly broadcastDate,
        RundownVersion version,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(version);
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        // Requirements for the same source are merged into one, keeping the first item's target
        // and the widest span, e.g. uses from 06:00 to 07:00 and 18:00 to 18:30 become one
        // inspection from 06:00 to 18:30.
        var requirements = ScheduleSourceRequirements
            .Collect(version, channel.Configuration, broadcastDate)
            .GroupBy(item => $"{item.Source.Kind}:{item.Source.ReferenceId}", StringComparer.Ordinal)
            .Select(group => new RequiredScheduleSource(
                group.First().Source,
                group.First().TargetKind,
                group.First().TargetId,
                group.Min(item => item.StartsAt),
                group.Max(item => item.EndsAt)))
            .ToArray();
        var inspections = new List<ScheduleSourceInspection>(requirements.Length);
        var statuses = new List<KeyValuePair<ScheduleSourceReference, ScheduleSourceStatus>>(requirements.Length);
        foreach (var requirement in requirements)
        {
            var inspection = await sources.InspectAsync(requirement.Source, requirement.StartsAt, requirement.EndsAt, cancellationToken, channel.Configuration.Format);
            inspections.Add(inspection);
            statuses.Add(new(requirement.Source, inspection.Status));
        }
        // Validation sees only the statuses gathered here, plus the channel configuration, day and
        // capabilities held by this service.
        var report = ScheduleValidator.Validate(version, new(channel.Configuration, broadcastDate, statuses, Capabilities));
        return new(report, inspections);
    }

    public async Task<ScheduleTimelineProjection> BuildTimelineAsync(
        string channelId,
        DateOnly broadcastDate,
        RundownVersion version,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(version);
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        // The frame rate travels with the timeline so callers can turn frame counts into times
        // without looking up the channel again.
        return new(ScheduleTimeline.Build(version, channel.Configuration, broadcastDate), channel.Configuration.Format.FrameRate);
    }

    public async Task<ExecutionPlan> PublishAsync(
        string channelId,
        DateOnly broadcastDate,
        string versionId,
        long expectedRundownRevision,
        long expectedVersionRevision,
        int minimumProtocolVersion,
        IReadOnlyList<string> requiredOutputReservations,
        string actor,
        string commandId,
        DateTimeOffset publishedAt,
        CancellationToken cancellationToken = default)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var workspace = await RequireWorkspaceAsync(channel.Id, broadcastDate, cancellationToken);
        var rundown = workspace.Rundown;
        // Both revisions are checked against what the caller last saw before any validation or
        // compilation work is done.
        if (rundown.Revision != expectedRundownRevision)
            throw new ScheduleConcurrencyException(rundown.Id, expectedRundownRevision, rundown.Revision);
        // SingleOrDefault throws if two versions share the id; a missing id raises the
        // schedule-specific not-found exception.
        var version = workspace.Versions.SingleOrDefault(item => item.Id == versionId)
            ?? throw new ScheduleVersionNotFoundException(versionId);
        if (version.Revision != expectedVersionRevision)
            throw new ScheduleConcurrencyException(version.Id, expectedVersionRevision, version.Revision);
        if (workspace.Draft?.Id != version.Id)
            throw new InvalidOperationException("Only the current draft can be published.");

        // Validation runs again here rather than trusting an earlier result, and any blocking
        // issue stops publication before compilation.
        var preflight = await ValidateAsync(channel.Id, broadcastDate, version, cancellationToken);
        if (preflight.Validation.HasBlockingIssues)
            throw new SchedulePublicationBlockedException(version.Id, preflight.Validation);

        // Rebuilds the statuses from the preflight inspections so the compiler sees the same
        // readiness the validator judged.
        var validationContext = new ScheduleValidationContext(
            channel.Configuration,
            broadcastDate,
            preflight.SourceInspections.Select(inspection => new KeyValuePair<ScheduleSourceReference, ScheduleSourceStatus>(inspection.Source, inspection.Status)),
            Capabilities);
        var context = new ScheduleCompilationContext(
            channel.Id,
            channel.Configuration,
            broadcastDate,
            validationContext,
            preflight.ResolvedSources,
            minimumProtocolVersion,
            requiredOutputReservations);
        ExecutionPlan plan;
        try
        {
            // Compiles a published copy rather than the draft itself, so a compile failure leaves
            // the stored draft object unchanged.
            plan = ScheduleCompiler.Compile(AsPublished(version, preflight.Validation, actor, publishedAt), context);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new SchedulePublicationCompileFailedException(version.Id, (exception as ScheduleCompilationException)?.Code, exception.Message, exception);
        }
        // Apply the same object that was validated, keeping the database aggregate
        // and the compiled native plan on one validation report/content hash.
        version.Publish(preflight.Validation, actor, publishedAt, expectedVersionRevision);
        // The plan must carry the content hash of the version now marked published; a mismatch
        // stops the save.
        if (!string.Equals(plan.RundownContentHash, version.ContentHash, StringComparison.Ordinal))
            throw new InvalidOperationException("The compiled plan does not describe the version being published.");
        // The rundown is moved to the new version in memory and then saved with the version and
        // plan in one repository call, each with its expected revision.
        rundown.PointToPublishedVersion(version, expectedRundownRevision);
        await schedules.PublishRundownAsync(
            rundown,
            expectedRundownRevision,
            version,
            expectedVersionRevision,
            plan,
            cancellationToken,
            Audit(actor, "schedule.publish", version.Id, commandId));
        return plan;
    }

    /// <summary>
    /// Blank or null ids throw before any lookup; the not-found exception carries the trimmed id
    /// that was actually searched.
    /// </summary>
    private async Task<PlayoutChannel> RequireChannelAsync(string channelId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        return await channels.GetAsync(channelId.Trim(), cancellationToken)
            ?? throw new ScheduleChannelNotFoundException(channelId.Trim());
    }

    /// <summary>
    /// Unlike GetWorkspaceAsync, a day without a rundown is an error here, so callers can rely on a
    /// non-null rundown.
    /// </summary>
    private async Task<ScheduleWorkspace> RequireWorkspaceAsync(string channelId, DateOnly broadcastDate, CancellationToken cancellationToken)
    {
        var workspace = await GetWorkspaceAsync(channelId, broadcastDate, cancellationToken);
        return workspace.Rundown is null
            ? throw new ScheduleNotFoundException(channelId, broadcastDate)
            : workspace;
    }

    /// <summary>
    /// Builds the published form as a new object with revision one higher and a content hash
    /// computed from the draft's own content, without mutating the draft.
    /// </summary>
    private static RundownVersion AsPublished(RundownVersion draft, ScheduleValidationReport validation, string actor, DateTimeOffset publishedAt)
        => new(
            draft.Id, draft.RundownId, draft.VersionNumber, draft.CreatedBy, draft.CreatedAt, draft.BasedOnVersionId,
            RundownVersionState.Published, actor, publishedAt, validation.ToCanonicalJson(), RundownContentHasher.Compute(draft),
            checked(draft.Revision + 1), draft.Blocks, draft.SecondaryEvents, draft.ContentHashVersion);

    /// <summary>
    /// Every audit record built here is marked "Succeeded" with an empty JSON object as detail, and
    /// is handed to the repository together with the write it describes.
    /// </summary>
    private static OperatorAuditWrite Audit(string actor, string action, string target, string commandId)
        => new(actor, action, target, commandId, "Succeeded", "{}");
}
