using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Host;

/// <summary>One requested move of a channel's ownership from one host to another.</summary>
internal sealed record OwnershipTransferRequest(string OperationId, string ChannelId, string SourceHostId, string TargetHostId, long ExpectedEpoch);

/// <summary>A tracked channel ownership transfer and its current state.</summary>
internal sealed record ChannelOwnershipTransfer(OwnershipTransferRequest Request, OwnershipTransferState State, DateTimeOffset CreatedAt)
{
    internal string ChannelId => Request.ChannelId;
}

/// <summary>Explains why this edition refuses an operation.</summary>
internal static class FreeEditionPolicy
{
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
    /// Null means the command is allowed; any other value is the reason code the refusal carries.
    /// </summary>
    public static string? RefusedCommand(IpcRequestKind kind) => kind switch
    {
        IpcRequestKind.switchToStandby or IpcRequestKind.takeOver
            or IpcRequestKind.stabilizeOnStandby or IpcRequestKind.returnToPrimary => Redundancy,
        IpcRequestKind.extractReport or IpcRequestKind.extractHoldoverDisclosures => Reports,
        IpcRequestKind.convertPlaylist or IpcRequestKind.convertPlaylistFile
            or IpcRequestKind.startAutomation or IpcRequestKind.stopAutomation => Automation,
        IpcRequestKind.pairRemoteDevice or IpcRequestKind.revokeRemoteDevice => Remote,
        _ => null
    };

    /// <summary>One output endpoint at most.</summary>
    public static bool RefusesAnotherEndpoint(int existingEndpoints) => existingEndpoints >= 1;
    /// <summary>
    /// As with endpoints, the first variant is allowed and a second is refused.
    /// </summary>
    public static bool RefusesAnotherVariant(int existingVariants) => existingVariants >= 1;
    public static bool RefusesAnotherLiveInput(int existingInputs) => existingInputs >= 1;

    /// <summary>One graphics layer; a channel already over the limit may still save its own plan
    /// back, so only an increase is refused.</summary>
    public static bool RefusesGraphics(int requestedLayers, int savedLayers)
        => requestedLayers > 1 && requestedLayers > savedLayers;

    /// <summary>No armed SCTE-35 block; same save-back rule as graphics.</summary>
    public static bool RefusesArmedBlocks(int requestedArmed, int savedArmed)
        => requestedArmed > 0 && requestedArmed > savedArmed;

    /// <summary>
    /// Any non-blank folder counts as a recording request, so only an empty, whitespace or null
    /// folder is allowed.
    /// </summary>
    public static bool RefusesRecording(string? folder) => !string.IsNullOrWhiteSpace(folder);
}

/// <summary>Owns the host lifecycle contract: bootstrap, single instance, early named IPC and safe diagnostic status.</summary>
internal sealed class HostCoordinator
{
    private readonly HostOptions _options;
    private readonly HostSnapshotStore _snapshots;
    private readonly DiagnosticMarkerWriter _marker;
    private readonly Serilog.ILogger _logger;
    private readonly Action? _requestShutdown;

    /// <summary>
    /// The shutdown callback is optional, so a coordinator without one cannot ask the host to stop.
    /// </summary>
    public HostCoordinator(HostOptions options, HostSnapshotStore snapshots, DiagnosticMarkerWriter marker, Serilog.ILogger logger, Action? requestShutdown = null)
    {
        _options = options;
        _snapshots = snapshots;
        _marker = marker;
        _logger = logger;
        _requestShutdown = requestShutdown;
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
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the first attempt, so a re-probe never runs straight
                // after the incomplete startup probe.
                await Task.Delay(StartupSequence.EncoderProbeRetryInterval, cancellationToken).ConfigureAwait(false);
                var capabilities = await probe.ProbeAsync(_options.EncoderProbeBudget, cancellationToken).ConfigureAwait(false);
                if (capabilities.IsPartial)
                {
                    // Still unknown: keep re-measuring.
                    _logger.Warning("The encoder probe did not finish inside {Budget}s again; trying later", _options.EncoderProbeSeconds);
                    continue;
                }

                // Every surface: the IPC server and the supervisor that brings channels on air.
                server.ReplaceOutputCapabilities(capabilities);
                supervisor.UpdateOutputCapabilities(capabilities);
                var outcome = StartupSequence.AfterEncoderProbe(capabilities, _options.EncoderProbeBudget);
                // Null arguments leave the hardware inventory, package path and entitlement fields
                // as they were, so only the startup outcome changes.
                _snapshots.Update(outcome.State, outcome.Phase, outcome.Severity, outcome.Code, outcome.Message, hardwareInventoryComplete: null, diagnosticPackagePath: null, entitlementVerified: null);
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
                continue;
            }

            // Reached only after a complete measurement was applied; partial results and failures
            // loop back to the delay instead.
            return;
        }
    }

    /// <summary>Keeps diagnostics serviceable after an infrastructure failure; no plaintext secret or stack trace is returned.</summary>
    private async Task<int> RemainDiagnosableAsync(string code, string message, Task ipcTask, CancellationToken cancellationToken)
    {
        // The snapshot is updated before the marker is written, so the marker always carries the
        // degraded state.
        _snapshots.Update(HostOperationalState.Degraded, HostStartupPhase.DiagnosticSafeState, HealthSeverity.Critical, code, message,
            hardwareInventoryComplete: null, diagnosticPackagePath: null, entitlementVerified: null);
        await _marker.WriteAsync(_snapshots.Get(), cancellationToken).ConfigureAwait(false);
        _logger.Error("Playout host entered diagnostic safe state: {Code}: {Message}", code, message);
        // Waiting on the IPC task keeps the named pipe answering status requests until it stops,
        // instead of returning as soon as the failure is recorded.
        try { await ipcTask.ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception error) { _logger.Error(error, "Playout diagnostic IPC stopped"); }
        // The process exit code for the diagnostic safe state; it is returned however the IPC task
        // ends.
        return 21;
    }
}
