using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor
{
    /// <summary>Stops one channel for the host itself, for example at shutdown.</summary>
    private async ValueTask StopRuntimeAsync(string channelId, string reason, CancellationToken token)
    {
        HostLogging.ForChannel(_logger, channelId).Information("Stopping the channel: {Reason}", reason);
        await StopAsync(channelId, "playout-host", $"host-stop-{Guid.NewGuid():N}", token);
    }

    /// <summary>Stops listening for ad marks of an ended run.</summary>
    private static ValueTask AbortMarkMonitorAsync(ActiveChannelRuntime ended, AdMarkMonitor monitor) => monitor.DisposeAsync();

    /// <summary>Releases an ended run's session once its outputs were handed on or closed.</summary>
    private static ValueTask FinishSessionRecordingAsync(FfmpegChannelProgramSession session) => session.DisposeAsync();

    /// <summary>
    /// Releases everything a runtime holds, once: its mark monitor, the continuation candidates it
    /// prepared and its session.
    /// </summary>
    private async Task ReleaseRuntimeResourcesCoreAsync(ActiveChannelRuntime active)
    {
        var release = new List<Func<ValueTask>>();
        if (active.MarkMonitor is { } monitor)
        {
            active.MarkMonitor = null;
            release.Add(() => AbortMarkMonitorAsync(active, monitor));
        }
        release.Add(() => new ValueTask(Task.WhenAll(active.PendingReleases)));
        release.Add(() => active.Session.DisposeAsync());
        await AsyncResourceRelease.RunAsync(release);
    }

    /// <summary>
    /// A new root run of a channel may begin only once the channel's previous local run has
    /// confirmed its output release: a pending run of this lifetime is awaited, any other is
    /// judged as a start would be.
    /// </summary>
    private async Task ConfirmPreviousLocalRunBeforeNewRootAsync(string channelId, CancellationToken token)
    {
        var previous = _outputReleaseFailures.OwnershipJournalOrNull?.ReadLatestLocalTransferRun(channelId);
        if (previous is { Release: TransferRunRelease.Pending } && previous.LifetimeId == _ownershipTransferLifetime
            && _ownershipTransferRuns.TryGetValue(previous.Request.OperationId, out var run) && run.RunId == previous.RunId)
        {
            if (await run.OutputRelease.Task.WaitAsync(token) is { } failure)
                throw new OutputReleaseUnconfirmedException(failure);
            return;
        }
        await RequirePreviousTransferReleaseForStartAsync(channelId, token);
    }

    /// <summary>
    /// Prepares the session that takes over at a boundary (the next day, the slate or a join into
    /// a plan published mid-day). It reuses the running outputs, so air never drops, and is wired
    /// like a first start; a blocked preparation throws the rollover failure of its day.
    /// </summary>
    private async Task<ContinuationCandidate?> PrepareContinuationAsync(ActiveChannelRuntime active, StartContextRequest request)
    {
        var token = _lifetime.Token;
        var channel = await RequireChannelAsync(active.ChannelId, token);
        var issues = new List<RuntimeIssue>();
        var context = await BuildStartContextAsync(channel, issues, token, request);
        if (context is null)
        {
            var issue = issues.FirstOrDefault(item => item.Severity == "Blocking") ?? issues.FirstOrDefault();
            throw new ChannelRolloverException(request.BroadcastDate ?? active.NextBroadcastDate,
                issue?.Code ?? "channel.preflight.blocked", issue?.Detail ?? "The continuation could not be prepared.");
        }
        var session = await FfmpegChannelProgramSession.PrepareAsync(
            _ffmpegPath, _ffprobePath, context.Plan, channel.Configuration.Format, context.Routes, _capabilities,
            context.Fallback, PreparationBudget(channel.Configuration), token, context.StartingPlanFrame, context.Slate,
            PreviewPath(active.ChannelId), context.LiveInputSecrets, channel.Configuration.AudioNormalisation,
            active.Session.Outputs, channel.Configuration.PreparationWindow,
            context.LiveInputAuthentication, context.LiveInputCertificateAuthorities);
        await StartAsync(channel, context, session, token);
        return new ContinuationCandidate(context, session);
    }

    /// <summary>
    /// A session's background task failed: the failure is logged and kept as the channel's
    /// programme alert, and the channel is stopped (waiting for the channel gate, so this never runs
    /// inside a start that still holds it).
    /// </summary>
    private async Task StopAndPersistBackgroundFailureAsync(string channelId, Exception error)
    {
        HostLogging.ForChannel(_logger, channelId).Error(error, "A channel background task failed; the channel stops");
        if (_active.TryGetValue(channelId, out var active)) active.ProgramAlertCode ??= FailureCode(error);
        try { await StopRuntimeAsync(channelId, "background failure", CancellationToken.None); }
        catch (Exception stopFailure) { _outputReleaseFailures.Record(channelId, stopFailure); }
    }
}
