/*
 * Prepares channel runtimes for shutdown and for playout. Draining snapshots the active runtimes
 * and builds a cleanup list with three stages. First it asks every session to stop, then it waits
 * a bounded time for their run tasks, then it releases each runtime's resources and checks that
 * output finalization finished. Starting wires the session's permission hooks and optional
 * graphics before use. The source check runs against the database, and the frame and standby
 * checks go through a media restriction cache.
 */
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    private async ValueTask DrainAllActiveRuntimesAsync(CancellationToken cancellationToken)
    {
        // Snapshot the dictionary so later changes to _active don't affect which runtimes are
        // drained.
        ActiveChannelRuntime[] active = [.. _active.Values];
        // A runtime with no run task counts as already finished, so WhenAll still completes.
        Task[] runs = [.. active.Select(item => item.RunTask ?? Task.CompletedTask)];
        var cleanup = new List<Func<ValueTask>>();
        foreach (ActiveChannelRuntime item in active)
        {
            cleanup.Add(() =>
            {
                item.Session.RequestStop();
                return ValueTask.CompletedTask;
            });
        }
        // Waiting sits between the stop requests and resource release, so sessions get a chance to
        // wind down before their resources go.
        cleanup.Add(async () =>
        {
            try
            {
                // After 20 seconds WaitAsync throws a TimeoutException; it is logged and rethrown
                // like any run-task fault.
                await Task.WhenAll(runs).WaitAsync(TimeSpan.FromSeconds(20));
            }
            catch (Exception exception)
            {
                _logger.Warning(
                    exception,
                    "Channel run tasks did not finish cleanly before host resource cleanup");
                throw;
            }
        });
        foreach (ActiveChannelRuntime item in active)
        {
            cleanup.Add(async () =>
            {
                await ReleaseRuntimeResourcesAsync(item);
                _outputReleaseFailures.ThrowIfUnconfirmed(item.ChannelId);
                // An output release that is still incomplete after cleanup counts as a failure for
                // that channel.
                if (!item.OutputRelease.Task.IsCompleted)
                {
                    throw new InvalidOperationException(
                        "Channel finalization is still pending after host resource cleanup.");
                }
            });
        }

        await AsyncResourceRelease.RunAsync(cleanup);
    }

    private async Task StartAsync(
        PlayoutChannel channel,
        ChannelStartContext context,
        FfmpegChannelProgramSession session,
        CancellationToken cancellationToken)
    {
        // Only media revisions are inspected, over the window from now to now plus the source
        // duration; an unresolved revision throws its status detail code, or a default code when
        // there is none.
        session.BeforeSourceUseAsync = async (source, duration, token) =>
        {
            if (source.RequestedSource.Kind is not ScheduleSourceKind.MediaRevision)
            {
                return;
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            ScheduleSourceInspection inspection = await _database.InspectAsync(
                source.RequestedSource,
                now,
                now + duration,
                token);
            if (inspection.ResolvedSource is null)
            {
                throw new InvalidOperationException(
                    inspection.Status.DetailCode ?? "media.revision.not_found");
            }
        };
        var restrictions = new MediaRestrictionCache(
            () => _database.MediaRestrictionGeneration,
            _database.ReadMediaRestrictionsAsync);
        ValueTask<string?> CheckFramePermissionAsync(
            ResolvedScheduleSource source,
            CancellationToken token)
        {
            if (source.RequestedSource.Kind is not ScheduleSourceKind.MediaRevision)
            {
                return ValueTask.FromResult<string?>(null);
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return restrictions.CheckAsync(
                source.RequestedSource.ReferenceId,
                now,
                now.AddSeconds(
                    1 / channel.Configuration.Format.FrameRate.AsDouble),
                token);
        }
        session.CheckFramePermissionAsync = CheckFramePermissionAsync;
        // Standby uses the same frame check; true selects the slate source and false the fallback
        // source.
        session.CheckStandbyPermissionAsync = (slate, token) =>
            CheckFramePermissionAsync(
                slate ? context.Slate : context.Fallback, token);
        // A compositor is built only when the plan has graphics layers.
        if (context.Plan.GraphicsLayers.Count > 0)
        {
            var compositor = new ProgramGraphicsCompositor(
                channel.Configuration.Format,
                context.Plan.GraphicsLayers,
                new GraphicsLayerRasteriser(_ffmpegPath, _fonts),
                channel.Configuration.TimeZoneId,
                _crawlText,
                _fieldFeeds);
            compositor.SetProgramme(GraphicsTextFields.From(
                context.Plan.Actions.Select(action => (
                    action.StartFrame,
                    action.EndFrameExclusive,
                    action.EventId,
                    action.StartsAt)),
                context.EventTitles,
                channel.Configuration.TimeZoneId));
            // The compositor is prepared before it is attached, so the session never receives an
            // unprepared one.
            await compositor.PrepareAsync(
                    DateTimeOffset.UtcNow,
                    cancellationToken);
            session.AttachGraphics(compositor);
        }
    }
}
