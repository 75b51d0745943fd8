/*
 * Starts and runs the playout host process, and holds the free-edition refusal rules and the
 * records for a channel ownership transfer. HostCoordinator.RunAsync follows a fixed start-up
 * order: it takes the single-instance lock on the data folder, starts the IPC server so status can
 * be read at once, verifies the media runtime, and opens the database and ownership journal. It
 * then starts quality control, probes encoders and recovers channels. Each phase is published to
 * the shared HostSnapshotStore, and the diagnostic marker is written at milestones. A verification
 * failure or a database or journal open failure leads to a degraded state that keeps serving IPC
 * until it ends.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;

namespace LantaNix.Playout.Host;

/// <summary>One requested move of a channel's ownership from one host to another.</summary>
internal sealed record OwnershipTransferRequest(string OperationId, string ChannelId, string SourceHostId, string TargetHostId, long ExpectedEpoch);

/// <summary>A tracked channel ownership transfer and its current state.</summary>
internal sealed record ChannelOwnershipTransfer(OwnershipTransferRequest Request, OwnershipTransferState State, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Read from the request on every access, so it always matches the request this record holds.
    /// </summary>
    internal string ChannelId => Request.ChannelId;
}

/// <summary>Explains why this edition refuses an operation.</summary>
internal static class FreeEditionPolicy
{
    /// <summary>
    /// RefusedCommand can return only Redundancy, Reports, Automation or Remote; the other five
    /// codes are not produced by any member of this class.
    /// </summary>
    public const string Redundancy = "entitlement.free.redundancy";
    public const string Reports = "entitlement.free.reports";
    public const string Automation = "entitlement.free.automation";
    public const string Remote = "entitlement.free.remote";
    public const string Outputs = "entitlement.free.outputs";
    public const string LiveInputs = "entitlement.free.live_inputs";
    public const string Graphics = "entitlement.free.graphics";
    public const string AdMarkers = "entitlement.free.ad_markers";
    public const string Recording = "entitlement.free.recording";

    /// <summary>Case-insensitively so "free" and "FREE" in a hand-edited schema file do not
    /// become an unlimited edition.</summary>
    public static bool IsFree(PlayoutEntitlementGrant? grant)
        => string.Equals(grant?.Edition, "Free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a request kind to the reason it is refused with, or null when the kind is allowed; for
    /// example startAutomation yields Automation, and any unlisted kind falls through to null. It
    /// does not look at the grant, so it says nothing about whether the edition is free.
    /// </summary>
    public static string? RefusedCommand(IpcRequestKind kind) => kind switch
    {
        IpcRequestKind.SwitchToStandby or IpcRequestKind.takeOver
            or IpcRequestKind.stabilizeOnStandby or IpcRequestKind.ReturnToPrimary => Redundancy,
        IpcRequestKind.extractReport or IpcRequestKind.extractHoldoverDisclosures => Reports,
        IpcRequestKind.convertPlaylist or IpcRequestKind.convertPlaylistFile
            or IpcRequestKind.startAutomation or IpcRequestKind.stopAutomation => Automation,
        IpcRequestKind.pairRemoteDevice or IpcRequestKind.revokeRemoteDevice => Remote,
        _ => null
    };

    /// <summary>One output endpoint at most.</summary>
    public static bool RefusesAnotherEndpoint(int existingEndpoints) => existingEndpoints >= 1;
    /// <summary>
    /// Same limit as endpoints: with 0 existing variants the first is allowed, and with 1 or more
    /// the next is refused.
    /// </summary>
    public static bool RefusesAnotherVariant(int existingVariants) => existingVariants >= 1;
    /// <summary>
    /// With 0 inputs the first live input is allowed, and a second is refused.
    /// </summary>
    public static bool RefusesAnotherLiveInput(int existingInputs) => existingInputs >= 1;

    /// <summary>One graphics layer; a channel already over the limit may still save its own plan
    /// back, so only an increase is refused.</summary>
    public static bool RefusesGraphics(int requestedLayers, int savedLayers)
        => requestedLayers > 1 && requestedLayers > savedLayers;

    /// <summary>No armed SCTE-35 block; same save-back rule as graphics.</summary>
    public static bool RefusesArmedBlocks(int requestedArmed, int savedArmed)
        => requestedArmed > 0 && requestedArmed > savedArmed;

    /// <summary>
    /// Any named folder is refused; null, empty or whitespace-only means no recording and passes.
    /// </summary>
    public static bool RefusesRecording(string? folder) => !string.IsNullOrWhiteSpace(folder);
}

/// <summary>Owns the host lifecycle contract: bootstrap, single instance, early named IPC and safe diagnostic status.</summary>
internal sealed class HostCoordinator
{
    private readonly HostOptions _options;
    /// <summary>
    /// Shared status that every start-up phase, the reprobe loop and the safe state publish into,
    /// and that the IPC server is given to read.
    /// </summary>
    private readonly HostSnapshotStore _snapshots;
    /// <summary>
    /// Called with the current snapshot once media verification begins, at readiness, after a
    /// successful reprobe and on entering the safe state.
    /// </summary>
    private readonly DiagnosticMarkerWriter _marker;
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// When null, the IPC server is given no shutdown hook.
    /// </summary>
    private readonly Action? _requestShutdown;

    public HostCoordinator(HostOptions options, HostSnapshotStore snapshots, DiagnosticMarkerWriter marker, Serilog.ILogger logger, Action? requestShutdown = null)
    {
        _options = options;
        _snapshots = snapshots;
        _marker = marker;
        _logger = logger;
        _requestShutdown = requestShutdown;
    }

    /// <summary>
    /// Starts the host and serves until shutdown: the single-instance lock on the data folder, the
    /// IPC server (answering status at once), media runtime verification, database and ownership
    /// journal initialisation, the encoder probe and channel recovery. A failure after the IPC server
    /// is up leaves the host diagnosable (exit 21); a second host on the same data exits 23.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken)
    {
        // A stop that arrives during start-up ends the host as cleanly as one while it serves.
        try { return await StartAndServeAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation while this host's own token is cancelled is treated as a clean
            // stop; one from any other source propagates.
            _logger.Information("Playout host stopped during start-up");
            return 0;
        }
    }

    private async Task<int> StartAndServeAsync(CancellationToken cancellationToken)
    {
        // Each phase is published before its work begins, so a status read during a stall shows
        // the step that stalls.
        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.AcquiringSingleInstance, HealthSeverity.Info,
            "host.starting", "Acquiring the single-instance lock.");
        // The using declaration holds the lock for the whole method, including serving and the
        // final worker wait, so it is released only once the host has stopped.
        using var instance = StartupSequence.TryAcquireSingleInstance(_options.DataDirectory);
        if (instance is null)
        {
            _logger.Error("Another Playout host already uses {DataDirectory}", _options.DataDirectory);
            return StartupSequence.DuplicateInstanceExitCode;
        }

        // The database object is built here but initialised only after media verification, so the
        // IPC server can be given it before the pipe opens.
        var database = new SqlitePlayoutDatabase(_options.DatabasePath);
        var server = new PlayoutIpcServer(_options.PipeName, _snapshots, database, _options.MaximumChannels, _logger, _options.DataDirectory)
        {
            ServiceMode = _options.ServiceMode,
        };
        if (_requestShutdown is not null) server.AttachShutdown(_requestShutdown);
        server.AttachRuntimeDirectory(_options.RuntimeDirectory);
        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.StartingIpc, HealthSeverity.Info,
            "host.starting", "Opening the IPC pipe.");
        // Not awaited here: the server runs concurrently with the rest of start-up, and this task
        // is awaited at the end or in the safe state.
        var ipcTask = server.RunAsync(cancellationToken);
        _logger.Information("Playout host serving pipe {PipeName} with data in {DataDirectory}", _options.PipeName, _options.DataDirectory);

        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.VerifyingMediaRuntime, HealthSeverity.Info,
            "host.starting", "Verifying the media runtime.");
        await _marker.WriteAsync(_snapshots.Get(), cancellationToken).ConfigureAwait(false);
        MediaRuntimeVerificationResult verification;
        using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The linked source adds a time budget on top of the host token. The catch filter
            // tells the two apart: only an expired budget becomes a timeout failure, while a host
            // stop reaches RunAsync.
            budget.CancelAfter(StartupSequence.MediaRuntimeBudget);
            try { verification = await new BundledMediaRuntimeVerifier(_options.RuntimeDirectory).VerifyAsync(budget.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                verification = MediaRuntimeVerificationResult.Failure(MediaRuntimeFailureKind.ToolUnavailable, "runtime.verify.timeout", null!);
            }
        }
        // A result without a runtime means verification failed; its own message is preferred, and
        // otherwise the catalog text for its error code is used.
        if (verification.Runtime is not { } runtime)
            return await RemainDiagnosableAsync(verification.ErrorCode!, verification.ErrorMessage ?? PlayoutCodeText.Catalog[verification.ErrorCode!].Text, ipcTask, cancellationToken).ConfigureAwait(false);
        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.InitializingDatabase, HealthSeverity.Info,
            "host.starting", "Opening the Playout database.", runtimeVerified: true, runtimeVersion: runtime.RuntimeVersion);
        server.AttachMediaGeneration(runtime.Ffmpeg.ExecutablePath, _options.DataDirectory);

        DurableOutputReleaseJournal journal;
        try
        {
            await HostStartupTiming.MeasureAsync(_logger, HostStartupStage.DatabaseInitialization,
                () => database.InitializeAsync(cancellationToken)).ConfigureAwait(false);
            journal = DurableOutputReleaseJournal.Open(_options.DataDirectory);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.Error(error, "The Playout database or ownership journal could not be opened");
            // The journal opens inside the same try, so its failure also enters the safe state. An
            // InvalidDataException from either step is reported as ownership unavailable, and any
            // other error as a generic start-up failure.
            return await RemainDiagnosableAsync(error is InvalidDataException ? "host.ownership.unavailable" : "host.startup.failed",
                "The Playout database could not be opened.", ipcTask, cancellationToken).ConfigureAwait(false);
        }
        server.AttachOwnershipJournal(journal);
        var decoder = new FfmpegMediaDecoder(runtime.Ffmpeg.ExecutablePath);
        var qcService = new MediaQualityControlApplicationService(database, decoder, decoder, runtime.ManifestSha256);
        // Declared with await using, so the queue worker is disposed when this method returns,
        // after the workers have finished.
        await using var qcQueue = new MediaQualityControlQueueWorker(database, qcService);
        await qcQueue.StartAsync(cancellationToken).ConfigureAwait(false);
        server.AttachMediaQualityControl(qcService, qcQueue);
        // The identity combines the journal's host id with one derived from the data folder.
        var processIdentity = PlayoutProcessMarker.IdentityForHost(journal.HostId, PlayoutProcessMarker.IdentityFor(_options.DataDirectory));
        // Checked before Configure installs the new identity; the result reaches the recovery
        // scope only after the supervisor has been built.
        var earlierProcessesGone = StartupSequence.NoMarkedProcessRuns(processIdentity);
        PlayoutProcessMarker.Configure(processIdentity);
        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.InitializingDatabase, HealthSeverity.Info,
            "host.encoders.checking", PlayoutCodeText.Catalog["host.encoders.checking"].Text,
            databaseReady: true, databaseSchemaVersion: SqlitePlayoutDatabase.CurrentSchemaVersion);
        // The replica database lives under the data folder in replica/playout.db.
        var replicator = new StandbyReplicator(server, database,
            Path.Combine(_options.DataDirectory, "replica", "playout.db"), _logger);
        server.AttachStandbyReplicator(replicator);

        var probe = new FfmpegOutputCapabilityProbe(runtime.Ffmpeg.ExecutablePath);
        var capabilities = await HostStartupTiming.MeasureAsync(_logger, HostStartupStage.EncoderProbe,
            () => probe.ProbeAsync(_options.EncoderProbeBudget, cancellationToken)).ConfigureAwait(false);
        server.AttachOutputCapabilities(capabilities);

        // The same scope goes to the supervisor and is then marked with whether earlier marked
        // processes are gone, before the supervisor is attached and recovery runs.
        var scope = new TransferRecoveryScope(journal.HostId, processIdentity);
        await using var supervisor = new ChannelRuntimeSupervisor(database, runtime.Ffmpeg.ExecutablePath, runtime.Ffprobe.ExecutablePath,
            Path.Combine(_options.DataDirectory, "previews"), capabilities, _logger,
            new OutputReleaseFailureFence(journal, _logger), scope);
        scope.MarkVerified(earlierProcessesGone);
        await server.AttachChannelRuntimeAsync(supervisor, cancellationToken).ConfigureAwait(false);
        _snapshots.Update(HostOperationalState.Starting, HostStartupPhase.InitializingDatabase, HealthSeverity.Info,
            "host.channels.recovering", PlayoutCodeText.Catalog["host.channels.recovering"].Text);
        // A recovery failure is logged and start-up still goes on to the ready status, so the host
        // serves with channels stopped instead of entering the safe state.
        try
        {
            await HostStartupTiming.MeasureAsync(_logger, HostStartupStage.ChannelRecovery,
                () => supervisor.RecoverPersistedChannelsAsync(cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.Error(error, "Channel recovery failed; channels stay stopped");
        }

        // The final status is derived from the probe result and budget, so a partial probe can
        // publish something other than a plain ready status.
        var ready = StartupSequence.AfterEncoderProbe(capabilities, _options.EncoderProbeBudget);
        _snapshots.Update(ready.State, ready.Phase, ready.Severity, ready.Code, ready.Message);
        await _marker.WriteAsync(_snapshots.Get(), cancellationToken).ConfigureAwait(false);
        // Replication, the web monitor and media ingest run alongside IPC serving and are awaited
        // only after IPC stops.
        var workers = new List<Task> { replicator.RunAsync(cancellationToken), new WebMonitorServer(server, database, _logger).RunAsync(cancellationToken),
            new MediaIngestWorker(database, new FfprobeMediaProbe(runtime.Ffprobe.ExecutablePath), decoder, runtime.ManifestSha256).RunAsync(cancellationToken) };
        // The reprobe loop is added only when the first probe was partial; otherwise capabilities
        // stay fixed for the life of the host.
        if (capabilities.IsPartial) workers.Add(ReprobeEncodersAsync(probe, server, supervisor, cancellationToken));

        // Serving ends when the IPC task completes. A cancellation by the host token counts as
        // normal, and any other exception leaves RunAsync before the workers are awaited.
        try { await ipcTask.ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        _snapshots.Update(HostOperationalState.ShuttingDown, HostStartupPhase.ShuttingDown, HealthSeverity.Info,
            "host.shutdown", "Playout host is stopping.");
        // Each worker receives the same token, so this wait lasts until every one of them has
        // returned.
        await Task.WhenAll(workers).ConfigureAwait(false);
        _logger.Information("Playout host stopped");
        return 0;
    }

    /// <summary>
    /// Re-measures output probing after a probe that did not complete, until a complete measurement
    /// arrives or the host stops. That measured pass replaces the capabilities in the IPC server and
    /// the channel supervisor, republishes the host status and writes the marker.
    /// </summary>
    private async Task ReprobeEncodersAsync(
        FfmpegOutputCapabilityProbe probe,
        PlayoutIpcServer server,
        ChannelRuntimeSupervisor supervisor,
        CancellationToken cancellationToken)
    {
        // Each failed or partial attempt continues the loop, and only a complete probe or
        // cancellation ends it.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so no attempt runs straight after the partial probe that
                // started this loop.
                await Task.Delay(StartupSequence.EncoderProbeRetryInterval, cancellationToken).ConfigureAwait(false);
                var capabilities = await probe.ProbeAsync(_options.EncoderProbeBudget, cancellationToken).ConfigureAwait(false);
                if (capabilities.IsPartial)
                {
                    // Still unknown: keep re-measuring.
                    _logger.Warning("The encoder probe did not finish inside {Budget}s again; trying later", _options.EncoderProbeSeconds);
                    // A partial result changes nothing: the capabilities already in the server and
                    // supervisor stay in place.
                    continue;
                }

                // Every surface: the IPC server and the supervisor that brings channels on air.
                server.ReplaceOutputCapabilities(capabilities);
                supervisor.UpdateOutputCapabilities(capabilities);
                var outcome = StartupSequence.AfterEncoderProbe(capabilities, _options.EncoderProbeBudget);
                _snapshots.Update(outcome.State, outcome.Phase, outcome.Severity, outcome.Code, outcome.Message);
                await _marker.WriteAsync(_snapshots.Get(), cancellationToken).ConfigureAwait(false);
                _logger.Information("The encoder probe completed on a later attempt; the host's status is back to ready");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                _logger.Error(error, "The encoder probe failed on a later attempt; trying later");
                // A failed attempt leaves the earlier capabilities in use and waits another
                // interval.
                continue;
            }

            // Reached only after a complete probe has been applied, which ends the loop.
            return;
        }
    }

    /// <summary>Keeps diagnostics serviceable after an infrastructure failure; no plaintext secret or stack trace is returned.</summary>
    private async Task<int> RemainDiagnosableAsync(string code, string message, Task ipcTask, CancellationToken cancellationToken)
    {
        // Published as degraded and critical with the failure's code, replacing the starting phase
        // that was last shown.
        _snapshots.Update(HostOperationalState.Degraded, HostStartupPhase.DiagnosticSafeState, HealthSeverity.Critical, code, message);
        await _marker.WriteAsync(_snapshots.Get(), cancellationToken).ConfigureAwait(false);
        _logger.Error("Playout host entered diagnostic safe state: {Code}: {Message}", code, message);
        // Serving continues until IPC ends, so status stays readable. An IPC error is logged
        // instead of thrown, so the safe-state exit code is still returned.
        try { await ipcTask.ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception error) { _logger.Error(error, "Playout diagnostic IPC stopped"); }
        return 21;
    }
}
