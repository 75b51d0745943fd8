/*
 * Prepares everything a channel start needs and decides whether the start may go ahead. It fixes
 * the broadcast date and window and loads the published execution plan with its rundown's event
 * titles and advertising blocks. It then inspects the stored sources still ahead, plus the
 * fallback and slate, and loads output variants, endpoints and secrets unless routes are reused.
 * After preflight it builds the plan to play, checks the starting frame, resolves live-input
 * credentials and assembles the output routes. Problems are added to the caller's issue list, and
 * any blocking one makes the build return null. PlanMediaUseWindows supplies the source windows to
 * inspect, and ToRoute shapes each enabled variant into a route.
 */
using System.Text.Json;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor
{
    /// <summary>
    /// Gathers everything a start needs and runs the preflight: the published plan (or a slate day),
    /// fallback and slate, output routes and secrets, and live-input credentials. Null when a
    /// blocking issue was recorded.
    /// </summary>
    private async Task<ChannelStartContext?> BuildStartContextAsync(
        PlayoutChannel channel,
        List<RuntimeIssue> issues,
        CancellationToken cancellationToken,
        StartContextRequest request)
    {
        // Captured once, so every inspection window and frame calculation below uses the same
        // instant.
        var evaluatedAt = DateTimeOffset.UtcNow;
        ChannelFormat format = channel.Configuration.Format;
        // A requested date wins; otherwise the date comes from the current instant in the
        // channel's time zone and broadcast day start.
        DateOnly playDate = request.BroadcastDate
            ?? BroadcastClock.GetBroadcastDate(evaluatedAt, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart);
        var window = BroadcastClock.GetWindow(playDate, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart);
        // When the published plan is ignored or none exists, the start falls back to a slate day
        // built further down.
        ExecutionPlan? published = request.IgnorePublishedPlan
            ? null
            : await _database.GetPublishedExecutionPlanAsync(channel.Id, playDate, cancellationToken).ConfigureAwait(false);
        // Computed even from a null plan; it is attached to the context only on the path that
        // builds new routes, not when routes are reused.
        OwnershipTransferProgramme ownershipEvidence = OwnershipTransferProgramme.From(playDate, published);
        bool startsWithSlate = published is null;
        var eventTitles = new Dictionary<string, string>(StringComparer.Ordinal);
        IReadOnlyList<AdvertisingBlock> advertising = Array.Empty<AdvertisingBlock>();
        RundownVersion? advertisingRundown = null;
        if (published is not null)
        {
            advertisingRundown = await _database.GetRundownVersionAsync(published.RundownVersionId, cancellationToken).ConfigureAwait(false);
            // Without a rundown, titles and advertising stay empty, and the preflight is told the
            // rundown is unavailable. ToDictionary throws if two events share an id.
            if (advertisingRundown is not null)
            {
                eventTitles = advertisingRundown.Blocks.SelectMany(block => block.Events)
                    .ToDictionary(item => item.Id, item => item.Title, StringComparer.Ordinal);
                // Keeps only advertising-category blocks, each with its event ids in rundown order
                // and its armed flag.
                var build = new List<AdvertisingBlock>();
                build.AddRange(advertisingRundown.Blocks
                    .Where(block => BlockCategories.IsAdvertising(block.Category))
                    .Select(block => new AdvertisingBlock(
                        block.Id,
                        block.Name,
                        new List<string>(block.Events.Select(item => item.Id)),
                        block.IsArmed)));
                advertising = build;
            }
        }
        if (published is not null)
        {
            // The frame override wins; otherwise this is the frame at or before now, counted from
            // the published day's start.
            long startFrame = request.FrameOverride
                ?? FrameMath.FrameAtOrBefore(published.BroadcastDay.StartsAt, evaluatedAt, format.FrameRate);
            // Each stored source still ahead is checked for the span it must stay available. An
            // unresolved source becomes a blocking issue, using its detail code when present.
            foreach (var candidate in PlanMediaUseWindows.Remaining(published, startFrame, evaluatedAt, format.FrameRate))
            {
                ScheduleSourceInspection inspection = await _database.InspectAsync(candidate.Source, candidate.From, candidate.Until, cancellationToken).ConfigureAwait(false);
                if (inspection.ResolvedSource is null)
                    issues.Add(new RuntimeIssue("Blocking", inspection.Status.DetailCode ?? "channel.preflight.source_offline", $"{candidate.TargetId}: {inspection.Status.DetailCode ?? "Source unavailable"}"));
            }
        }

        // Fallback and slate must be usable from now to the end of the broadcast window in the
        // channel's format. A missing one stops the start below even without a recorded issue.
        ScheduleSourceInspection fallback = await _database.InspectAsync(
            new ScheduleSourceReference(ScheduleSourceKind.MediaAsset, channel.Configuration.FallbackAssetRevisionId),
            evaluatedAt,
            window.EndsAt,
            cancellationToken,
            channel.Configuration.Format).ConfigureAwait(false);
        ScheduleSourceInspection slate = await _database.InspectAsync(
            new ScheduleSourceReference(ScheduleSourceKind.MediaAsset, channel.Configuration.DefaultSlateAssetRevisionId),
            evaluatedAt,
            window.EndsAt,
            cancellationToken,
            channel.Configuration.Format).ConfigureAwait(false);
        var resolvedSecrets = new Dictionary<string, string>(StringComparer.Ordinal);
        IReadOnlyList<OutputVariant> variants = Array.Empty<OutputVariant>();
        var endpoints = new Dictionary<string, IReadOnlyList<OutputEndpoint>>(StringComparer.Ordinal);
        // Stays null when routes are reused; the preflight then receives the reused route variant
        // ids instead.
        HashSet<string>? reusedVariants = null;
        if (request.ReuseRoutes is null)
        {
            variants = await _database.ListOutputVariantsAsync(channel.Id, cancellationToken).ConfigureAwait(false);
            foreach (OutputVariant variant in variants)
            {
                IReadOnlyList<OutputEndpoint> values = await _database.ListOutputEndpointsAsync(variant.Id, cancellationToken).ConfigureAwait(false);
                endpoints[variant.Id] = values;
            }
            reusedVariants = [.. variants.Where(item => item.Enabled).Select(item => item.Id)];
        }
        // The preflight gets the enabled variant ids or the reused ones, whichever applies, and
        // File.Exists to check file paths.
        issues.AddRange(ChannelStartPreflight.Evaluate(
            new ChannelStartPreflightFacts(
                channel.Id,
                published,
                request.SlateWhenUnpublished,
                published is null || advertisingRundown is not null,
                49,
                ChannelFormatFingerprint.Compute(channel.Configuration.Format),
                fallback,
                slate,
                reusedVariants,
                request.ReuseRoutes?.Select(route => route.Variant.Id).ToHashSet(StringComparer.Ordinal)),
            File.Exists).Select(ToRuntimeIssue));

        // Reused routes already carry their endpoints and secrets, so secret resolution, output
        // validation and HLS destination checks run only for freshly loaded variants.
        if (request.ReuseRoutes is null)
        {
            (Dictionary<string, string> secrets, HashSet<string> passwordless) = await OutputSecretAvailability.ResolveAsync(
                endpoints.Values.SelectMany(item => item), _database, cancellationToken).ConfigureAwait(false);
            // Resolved secret values are kept for ToRoute. The passwordless set lets the validator
            // accept endpoints that need no secret.
            foreach ((string reference, string value) in secrets) resolvedSecrets[reference] = value;
            var outputValidation = OutputPreflightValidator.Validate(variants, endpoints, _capabilities, evaluatedAt, passwordless, RecordingTargetInspector.Inspect);
            IReadOnlyList<OutputPreflightIssue> hlsConflicts = await HlsDestinationConflicts.FindAsync(channel.Id, variants, endpoints, _database, _database, cancellationToken).ConfigureAwait(false);
            issues.AddRange(outputValidation.Issues.Concat(hlsConflicts).Select(item => new RuntimeIssue(item.Severity.ToString(), item.Code, item.Detail)));
        }

        // Stops on any blocking issue or on an unresolved fallback or slate.
        if (issues.Any(item => item.Severity == "Blocking") || fallback.ResolvedSource is null || slate.ResolvedSource is null)
        {
            return null;
        }

        // Taken from the published plan, else from the reused routes, else empty; only the
        // slate-day plan uses it.
        IReadOnlyList<string> plannedReservations = published?.RequiredOutputReservations
            ?? request.ReuseRoutes?.Select(route => route.Variant.Id).ToArray()
            ?? Array.Empty<string>();
        // A published plan is stretched to cover the whole broadcast day with the slate; without
        // one, the whole window becomes a slate day.
        ExecutionPlan plan = published is null
            ? BroadcastDayPlan.SlateDay(channel.Id, window, ChannelFormatFingerprint.Compute(channel.Configuration.Format), 49, slate.ResolvedSource, format.FrameRate, plannedReservations)
            : BroadcastDayPlan.CoverBroadcastDay(published, slate.ResolvedSource, format.FrameRate);
        // Recomputed against the plan actually built, since a slate day starts at the window's
        // start rather than a published day's.
        long startingFrame = request.FrameOverride
            ?? FrameMath.FrameAtOrBefore(plan.BroadcastDay.StartsAt, evaluatedAt, format.FrameRate);
        // A starting frame the plan cannot play records one issue and ends the build at once.
        PreflightIssue? frameIssue = ChannelStartPreflight.CheckStartingFrame(plan, startingFrame);
        if (frameIssue is not null)
        {
            issues.Add(ToRuntimeIssue(frameIssue));
            return null;
        }

        // Resolve every live-input profile before staging.
        var resolvedLiveInputPassphrases = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each dictionary below is keyed by secret or certificate reference, so actions that share
        // a profile resolve it once.
        var resolvedLiveInputAuthentication = new Dictionary<string, LiveInputAuthenticationCredentials>(StringComparer.Ordinal);
        var resolvedLiveInputTrust = new Dictionary<string, LiveInputCertificateAuthorities>(StringComparer.Ordinal);
        foreach (ExecutionPlanAction action in plan.Actions)
        {
            // Only live-input actions whose resolved URI parses as a live-input descriptor need
            // credentials; everything else is skipped.
            if (action.Source.RequestedSource.Kind != ScheduleSourceKind.LiveInput ||
                !LiveInputExecutionDescriptor.TryParse(action.Source.ResolvedUri, out LiveInputExecutionDescriptor? descriptor) ||
                descriptor is null)
            {
                continue;
            }

            string? authenticationReference = descriptor.AuthenticationSecretReference;
            // Authentication is supported only over RTSP, SRT and WHIP. Any other protocol throws
            // into the catch and becomes a blocking issue. Null credentials are not cached, so a
            // later action with the same reference resolves it again.
            if (authenticationReference is not null && !resolvedLiveInputAuthentication.ContainsKey(authenticationReference))
            {
                try
                {
                    if (descriptor.Protocol is LiveInputProtocol.Rtsp or LiveInputProtocol.Srt or LiveInputProtocol.WebRtcWhip)
                    {
                        LiveInputAuthenticationCredentials? credentials = await LiveInputAuthenticationRuntime.ResolveAsync(descriptor, _database, cancellationToken).ConfigureAwait(false);
                        if (credentials is not null) resolvedLiveInputAuthentication.Add(authenticationReference, credentials);
                    }
                    else
                    {
                        throw new PreparedMediaSourceException("engine.live.authentication_unavailable", "Protected authentication is not supported by this transport.");
                    }
                }
                catch (PreparedMediaSourceException ex)
                {
                    issues.Add(Block(ex.Code, $"The protected live-input profile cannot be used for action {action.Id}."));
                }
            }

            string? certificateAuthorityReference = descriptor.CertificateAuthorityReference;
            if (certificateAuthorityReference is not null)
            {
                try
                {
                    // The first action with a reference resolves the authorities. Later actions
                    // with that reference are validated against the cached set, and a mismatch
                    // throws into the catch.
                    if (!resolvedLiveInputTrust.TryGetValue(certificateAuthorityReference, out LiveInputCertificateAuthorities? authorities))
                    {
                        authorities = await LiveInputCertificateTrustRuntime.ResolveAsync(descriptor, _database, cancellationToken).ConfigureAwait(false);
                        if (authorities is not null) resolvedLiveInputTrust.Add(certificateAuthorityReference, authorities);
                    }
                    else
                    {
                        LiveInputCertificateTrustRuntime.Validate(descriptor, authorities);
                    }
                }
                catch (PreparedMediaSourceException ex)
                {
                    issues.Add(Block(ex.Code, $"The selected live-input certificates cannot be used for action {action.Id}."));
                }
            }

            string? reference = descriptor.PassphraseSecretReference;
            // An empty, absent or already resolved passphrase reference needs nothing more. A
            // failed lookup is not cached, so every action using that reference adds its own
            // issue.
            if (reference is null || reference.Length == 0 || resolvedLiveInputPassphrases.ContainsKey(reference)) continue;
            (string? value, PlayoutSecretFailure failure) = await _database.ResolveAsync(reference, cancellationToken).ConfigureAwait(false);
            if (failure == PlayoutSecretFailure.None && value is not null) resolvedLiveInputPassphrases[reference] = value;
            else issues.Add(ToRuntimeIssue(ChannelStartPreflight.LivePassphraseUnavailable(action.Id)));
        }
        // Live-input failures are all collected first, so one pass reports every broken profile
        // before the start is refused.
        if (issues.Any(item => item.Severity == "Blocking")) return null;

        // Reused routes are passed on unchanged with the moving preview port from the request; no
        // new port or control recording route is added.
        if (request.ReuseRoutes is not null)
            return new ChannelStartContext(
                playDate,
                plan,
                startingFrame,
                fallback.ResolvedSource,
                slate.ResolvedSource,
                request.ReuseRoutes,
                resolvedLiveInputPassphrases,
                resolvedLiveInputAuthentication,
                resolvedLiveInputTrust,
                eventTitles,
                advertising,
                request.MovingPreviewPort,
                startsWithSlate);

        // Only enabled variants become routes.
        var routes = variants.Where(item => item.Enabled).Select(variant => ToRoute(variant, endpoints, resolvedSecrets)).ToList();
        int? movingPreviewPort = null;
        if (channel.Configuration.MovingPreview == MovingPreviewPolicy.EverythingAtOnce)
        {
            // A loopback port is reserved here, and the moving preview route that uses it is added
            // beside the configured outputs.
            movingPreviewPort = MovingPreviewRoute.ReserveLoopbackPort();
            routes.Add(MovingPreviewRoute.Create(channel, movingPreviewPort.Value));
        }

        if (channel.Configuration.ControlRecording is not null)
        {
            // The control recording is opt-in. It does not gate a start: without a usable font
            // the recording is skipped, and the reason is kept.
            var font = ControlRecordingRoute.ResolveFont();
            if (font is null)
            {
                // Only a warning: the start proceeds without the control recording route.
                issues.Add(Warn("channel.control_recording.no_font", "No usable font was found for the control recording's burnt-in clock."));
            }
            else
            {
                // Create may return null, in which case nothing is added. The recording folder is
                // created before the route joins the list.
                OutputVariantRoute? recording = ControlRecordingRoute.Create(channel, font);
                if (recording is not null)
                {
                    Directory.CreateDirectory(channel.Configuration.ControlRecording.Folder);
                    routes.Add(recording);
                }
            }
        }
        OutputVariantRoute[] routesArray = routes.ToArray();
        // Only this path records the ownership evidence on the context.
        return new ChannelStartContext(
            playDate,
            plan,
            startingFrame,
            fallback.ResolvedSource,
            slate.ResolvedSource,
            routesArray,
            resolvedLiveInputPassphrases,
            resolvedLiveInputAuthentication,
            resolvedLiveInputTrust,
            eventTitles,
            advertising,
            movingPreviewPort,
            startsWithSlate)
        {
            PublishedProgramme = ownershipEvidence
        };
    }

    /// <summary>A route for one enabled variant: its enabled endpoints and their resolved passphrases by endpoint id.</summary>
    private static OutputVariantRoute ToRoute(
        OutputVariant variant,
        IReadOnlyDictionary<string, IReadOnlyList<OutputEndpoint>> endpoints,
        IReadOnlyDictionary<string, string> secrets)
    {
        // A variant with no loaded endpoints gets an empty list. Only enabled endpoints are kept,
        // and only those whose passphrase reference was resolved appear in the secret map, keyed
        // by endpoint id.
        var enabled = endpoints.GetValueOrDefault(variant.Id, []).Where(endpoint => endpoint.Enabled).ToArray();
        var endpointSecrets = enabled
            .Where(endpoint => endpoint.PassphraseSecretReference is { } reference && secrets.ContainsKey(reference))
            .ToDictionary(endpoint => endpoint.Id, endpoint => secrets[endpoint.PassphraseSecretReference!], StringComparer.Ordinal);
        return new OutputVariantRoute(variant, enabled, endpointSecrets);
    }
}

/// <summary>One stored source a plan still needs, and the time span it must stay available.</summary>
internal sealed record PlanMediaUseWindow(string TargetId, ScheduleSourceReference Source, DateTimeOffset From, DateTimeOffset Until);

/// <summary>The stored (not live) sources of a plan's actions that end after the start frame.</summary>
internal static class PlanMediaUseWindows
{
    /// <summary>
    /// Keeps stored-source actions that end after the start frame and clamps each window's start to
    /// now. For example, with now at 10:20, an action from 10:00 to 11:00 yields 10:20–11:00, while
    /// one from 12:00 to 13:00 keeps 12:00.
    /// </summary>
    public static IEnumerable<PlanMediaUseWindow> Remaining(ExecutionPlan plan, long startFrame, DateTimeOffset now, Rational frameRate) =>
        plan.Actions
            .Where(action => action.EndFrameExclusive > startFrame && action.Source.RequestedSource.Kind != ScheduleSourceKind.LiveInput)
            .Select(action => new PlanMediaUseWindow(action.Id, action.Source.RequestedSource,
                action.StartsAt > now ? action.StartsAt : now, action.EndsAt));
}
