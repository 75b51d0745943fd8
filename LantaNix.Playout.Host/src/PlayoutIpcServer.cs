/*
 * Handles the two-host channel binding protocol and the server's setup and run loop. Binding
 * requests are validated against the persistent host identity, then moved through prepare, commit
 * or abort steps on the ownership journal, inside a runtime callback that re-reads the stored
 * state. Pending intents recorded in the journal are replayed by a background worker using the
 * same coordination path as fresh requests. Collaborators are attached after construction, mostly
 * only once, and RunAsync runs the listeners and workers together, then gives connected clients up
 * to five seconds to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using LantaNix.Playout.Application.Inputs;
using System.Threading.Tasks;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Security;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Context;

namespace LantaNix.Playout.Host;

/// <summary>
/// Serves the host to arbitrarily many clients over a named pipe and remote connections.
/// </summary>
internal sealed partial class PlayoutIpcServer
{
    private const int PreviewRowCount = 50;

    private const int MaximumEnforceableChannels = 64;

    private string _pipeName;
    private HostSnapshotStore _snapshots;
    private LantaNix.Playout.Infrastructure.Persistence.SqlitePlayoutDatabase _database;
    private int? _developmentMaximumChannels;
    private Serilog.ILogger _logger;
    private string _dataDirectory;
    /// <summary>
    /// Set later through AttachOwnershipJournal and always read with Volatile.Read; while it is
    /// null, binding reads and writes fail with host.ownership.unavailable and host identity
    /// lookups throw InvalidDataException.
    /// </summary>
    private DurableOutputReleaseJournal? _ownershipJournal;
    /// <summary>
    /// Gates are acquired with a request kind plus the serialized payload, so steps for the same
    /// kind and payload queue behind each other.
    /// </summary>
    private readonly IpcCommandGates _commandGates = new();
    private readonly IpcRefusalAuditWindow _refusalAudit = new();
    private readonly LantaNix.Playout.Application.Schedules.ScheduleApplicationService _scheduleService;
    private readonly LantaNix.Playout.Application.Media.MediaLibraryApplicationService _mediaService;
    private readonly LantaNix.Playout.Application.Outputs.OutputProfileApplicationService _outputService;
    private readonly LantaNix.Playout.Application.Inputs.LiveInputApplicationService _liveInputService;
    private LantaNix.Playout.Infrastructure.Outputs.OutputCapabilitySnapshot? _outputCapabilities;
    private LantaNix.Playout.Application.Media.MediaQualityControlApplicationService? _mediaQcService;
    private LantaNix.Playout.Application.Media.MediaQualityControlQueueWorker? _mediaQcQueue;
    private ChannelRuntimeSupervisor? _runtimeSupervisor;
    /// <summary>
    /// Refreshed on every LoadRedundancyAsync call; volatile so other threads see the latest
    /// settings without taking a lock.
    /// </summary>
    private volatile LantaNix.Playout.Domain.Installation.PlayoutRedundancySettings _redundancy = LantaNix.Playout.Domain.Installation.PlayoutRedundancySettings.Default;
    private X509Certificate2? _listenerCertificate;
    private volatile string? _redundancyListenerError;
    private DateTimeOffset? _lastRemotePeerAt;
    private PlayoutEntitlementGrant? _lastLocalEntitlement;
    private string? _slateFfmpegPath;
    private string? _slateDirectory;
    private string? _runtimeDirectory;
    /// <summary>
    /// Held while checking _shutdownAccepted and attaching the runtime, so the two cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _shutdownAdmissionGate = new(1, 1);
    private bool _shutdownAccepted;
    private Action? _requestShutdown;
    private readonly UnlockTokenRegistry _protectedUnlocks = new();
    private StandbyReplicator? _replicator;
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _transferCoordinators = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PlayoutEntitlementGrant> _liveTransferGrants = new(StringComparer.Ordinal);

    /// <summary>
    /// Replays journal intents: the worker proceeds only when the database is ready and the runtime
    /// is attached, and it reads intents from the journal, which throws if no journal is attached
    /// yet.
    /// </summary>
    private async Task ContinueAcceptedBindingsAsync(CancellationToken token) =>
        await new PendingChannelBindingWorker(
            () => _snapshots.Get().DatabaseReady && Volatile.Read(ref _runtimeSupervisor) is not null,
            () => (Volatile.Read(ref _ownershipJournal) ?? throw new InvalidDataException("Ownership journal is unavailable.")).ReadBindingIntents(),
            async (intent, attemptToken) =>
            {
                // Rebuilds the request from the stored intent, so the same operation ID, channel
                // and host pair are coordinated again.
                var payload = new PlayoutChannelBindingRequest(intent.OperationId, intent.ChannelId,
                    intent.InitialOwnerHostId, intent.OtherHostId);
                var outcome = await CoordinateChannelBindingAsync(intent.OperationId, payload,
                    continuingIntent: true, attemptToken);
                // A failed outcome is rethrown as a coded error, so the worker treats the attempt
                // as failed instead of finished.
                if (!outcome.Succeeded)
                {
                    throw BindingError(outcome.Code);
                }
            },
            _logger).RunAsync(token);

    /// <summary>
    /// Reports the local host ID with the authenticated ID of the configured peer; the peer
    /// connection is disposed when the method returns.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetChannelPairContextAsync(
        IpcRequestEnvelope request, CancellationToken token)
    {
        try
        {
            var localId = VerifiedLocalHostId();
            // Reloads the settings from the database, which also refreshes the cached _redundancy.
            var settings = await LoadRedundancyAsync(token);
            await using var peer = await ConnectToPeerAsync(settings, token);
            // A peer that connected without an authenticated host identity cannot form a pair
            // context.
            var peerId = peer.AuthenticatedPeerHostId
                ?? throw BindingError("redundancy.peer.identity_required");
            var context = new PlayoutChannelPairContext(localId, peerId);
            return Success(request.RequestId, "channel.binding.context",
                JsonSerializer.SerializeToElement(context, PlayoutContractsJsonContext.Default.PlayoutChannelPairContext));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation propagates unchanged; every other error becomes a coded failure
            // response.
            return BindingFailure(request.RequestId, error);
        }
    }

    // Mutating step requests are peer-only.
    private async Task<IpcResponseEnvelope> HandleChannelBindingStepAsync(
        IpcRequestEnvelope request, ClientSession session, CancellationToken token)
    {
        try
        {
            // Only GetChannelBindingStatus is read-only; every other kind routed here is handled
            // as a mutation.
            bool mutating = request.Kind != IpcRequestKind.GetChannelBindingStatus;
            // Local pipe sessions can only read status; a mutation needs a remote session whose
            // peer identity is known.
            if (mutating && (!session.IsRemote || session.PeerHostId is null))
            {
                throw BindingError("channel.ownership.binding_peer_only");
            }
            // A remote session without an identity is refused even for a status read.
            if (session.IsRemote && session.PeerHostId is null)
            {
                throw BindingError("redundancy.peer.identity_required");
            }
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.PlayoutChannelBindingRequest)
                ?? throw new JsonException("Channel binding payload is required.");
            var localId = VerifiedLocalHostId();
            // For remote sessions the caller must be the other member of the pair; local reads
            // pass null, so only the local host's membership is checked.
            ValidateBindingRequest(payload, localId, session.IsRemote ? session.PeerHostId : null);
            var status = mutating
                ? await MutateBindingStepAsync(request.Kind, payload, token)
                : ReadBindingStatus(payload);
            return Success(request.RequestId, "channel.binding.status",
                JsonSerializer.SerializeToElement(
                    status, PlayoutContractsJsonContext.Default.PlayoutChannelBindingStatus));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return BindingFailure(request.RequestId, error);
        }
    }

    /// <summary>
    /// Starts a new binding from an operator request, turning the owner and expected peer into an
    /// owner and other-host pair.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleBindChannelPairAsync(
        IpcRequestEnvelope request, CancellationToken token)
    {
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }
        try
        {
            var payload = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.BindPlayoutChannelPairRequest)
                ?? throw new JsonException("Channel pair binding payload is required.");
            var localId = VerifiedLocalHostId();
            // Without an expected peer the pair cannot be formed, so the request is invalid.
            if (payload.ExpectedPeerHostId is null)
            {
                throw BindingError("channel.ownership.binding_invalid");
            }
            var initialOwner = payload.InitialOwnerHostId;
            // The other host is whichever of local and peer is not the owner. Example: local A,
            // peer B; owner A gives other B, owner B gives other A, and owner C gives other A,
            // which validation then rejects as identity_mismatch because the peer B is not C.
            var other = initialOwner == localId ? payload.ExpectedPeerHostId : localId;
            var internalRequest = new PlayoutChannelBindingRequest(
                payload.OperationId, payload.ChannelId, initialOwner, other);
            ValidateBindingRequest(internalRequest, localId, payload.ExpectedPeerHostId);
            // continuingIntent is false because this is a fresh request rather than a replay of a
            // journal intent.
            return await CoordinateChannelBindingAsync(
                request.RequestId, internalRequest, continuingIntent: false, token);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return BindingFailure(request.RequestId, error);
        }
    }

    /// <summary>
    /// Returns the intent only when it is still pending and matches the payload's operation,
    /// channel, owner and other host exactly; a null intent or any difference is a binding
    /// conflict, so a continuation cannot change the pair.
    /// </summary>
    internal static ChannelBindingIntent RequirePendingBindingContinuation(
        ChannelBindingIntent? intent,
        PlayoutChannelBindingRequest payload)
    {
        if (intent is null
            || intent.State != BindingIntentState.Pending
            || intent.OperationId != payload.OperationId
            || intent.ChannelId != payload.ChannelId
            || intent.InitialOwnerHostId != payload.InitialOwnerHostId
            || intent.OtherHostId != payload.OtherHostId)
        {
            throw BindingError("channel.ownership.binding_conflict");
        }
        return intent;
    }

    /// <summary>
    /// Keyed by ApplyChannelBinding and the payload whatever the caller's step, so intent work for
    /// the same payload shares one gate.
    /// </summary>
    private Task<IDisposable> AcquireBindingIntentGateAsync(
        PlayoutChannelBindingRequest payload, CancellationToken token) =>
        _commandGates.AcquireAsync(
            IpcRequestKind.ApplyChannelBinding,
            JsonSerializer.SerializeToElement(
                payload, PlayoutContractsJsonContext.Default.PlayoutChannelBindingRequest),
            token);

    private async Task<PlayoutChannelBindingStatus> AdmitLocalBindingStepAsync(
        IpcRequestKind kind, PlayoutChannelBindingRequest payload, CancellationToken token)
    {
        // The gate stays held through the whole mutation and is released by the using declaration
        // when the method returns.
        using var gate = await _commandGates.AcquireAsync(
            kind, JsonSerializer.SerializeToElement(
                payload, PlayoutContractsJsonContext.Default.PlayoutChannelBindingRequest), token);
        return await MutateBindingStepAsync(kind, payload, token);
    }

    /// <summary>
    /// Finished bindings are handled before touching the runtime: a repeated commit on Committed or
    /// abort on Revoked returns the status, a prepare on either returns it unchanged, and the
    /// opposite step is a conflict.
    /// </summary>
    private async Task<PlayoutChannelBindingStatus> MutateBindingStepAsync(
        IpcRequestKind kind, PlayoutChannelBindingRequest payload, CancellationToken token)
    {
        var journal = Volatile.Read(ref _ownershipJournal) ?? throw BindingError("host.ownership.unavailable");
        // Also checks that any stored binding matches this payload, throwing a conflict if the
        // channel or hosts differ.
        var status = ReadBindingStatus(payload);
        if (status.State == "Committed")
        {
            if (kind is IpcRequestKind.AbortChannelBinding or IpcRequestKind.PeerAbortChannelBinding)
            {
                throw BindingError("channel.ownership.binding_conflict");
            }
            return status;
        }
        if (status.State == "Revoked")
        {
            if (kind is IpcRequestKind.CommitChannelBinding or IpcRequestKind.PeerCommitChannelBinding)
            {
                throw BindingError("channel.ownership.binding_conflict");
            }
            return status;
        }
        // allowCurrentAir tells the runtime whether this host becomes the owner, so it can act on
        // the local channel while the journal changes.
        return await RequireChannelRuntime().MutateInitialBindingAsync(
            payload.ChannelId,
            allowCurrentAir: payload.InitialOwnerHostId == journal.HostId,
            () =>
            {
                // Read again inside the callback because the state may have changed between the
                // first read and the runtime running this step.
                var current = ReadBindingStatus(payload);
                switch (kind)
                {
                    case IpcRequestKind.ApplyChannelBinding or IpcRequestKind.PrepareChannelBinding or IpcRequestKind.PeerPrepareChannelBinding:
                        // All three prepare kinds write the same journal record; what happens on a
                        // repeated prepare is up to the journal.
                        journal.PrepareInitialBinding(
                            payload.OperationId, payload.ChannelId,
                            payload.InitialOwnerHostId, payload.OtherHostId);
                        break;
                    case IpcRequestKind.CommitChannelBinding or IpcRequestKind.PeerCommitChannelBinding:
                        // A commit needs a prepared record: with no record (Unknown) or after an
                        // abort (Revoked) it is a conflict.
                        if (current.State is "Unknown" or "Revoked")
                        {
                            throw BindingError("channel.ownership.binding_conflict");
                        }
                        journal.CommitInitialBinding(payload.OperationId);
                        break;
                    case IpcRequestKind.AbortChannelBinding or IpcRequestKind.PeerAbortChannelBinding:
                        // An abort is refused when nothing was prepared or the binding has already
                        // committed.
                        if (current.State is "Unknown" or "Committed")
                        {
                            throw BindingError("channel.ownership.binding_conflict");
                        }
                        journal.AbortInitialBinding(payload.OperationId);
                        break;
                    default:
                        // Read-only or unrelated kinds reaching this switch are rejected instead
                        // of being written.
                        throw new ArgumentOutOfRangeException(nameof(kind));
                }
                // Returns the state after the journal write, not the state read before it.
                return ReadBindingStatus(payload);
            },
            token);
    }

    /// <summary>
    /// Looks up the binding by operation ID and channel; with no record the state is "Unknown", and
    /// the owner host and epoch are read only for a Committed binding, so they stay null for
    /// Prepared or Revoked ones.
    /// </summary>
    private PlayoutChannelBindingStatus ReadBindingStatus(PlayoutChannelBindingRequest payload)
    {
        var journal = Volatile.Read(ref _ownershipJournal) ?? throw BindingError("host.ownership.unavailable");
        var binding = journal.ReadInitialBinding(payload.OperationId, payload.ChannelId);
        if (binding is not null
            && (binding.ChannelId != payload.ChannelId
                || binding.InitialOwnerHostId != payload.InitialOwnerHostId
                || binding.OtherHostId != payload.OtherHostId))
        {
            throw BindingError("channel.ownership.binding_conflict");
        }
        // The comparisons in MutateBindingStepAsync depend on the enum name text produced by
        // ToString below, such as "Committed".
        var owner = binding?.State == InitialBindingState.Committed
            ? journal.ReadOwner(payload.ChannelId) : null;
        return new PlayoutChannelBindingStatus(
            payload.OperationId, payload.ChannelId, payload.InitialOwnerHostId,
            payload.OtherHostId, binding?.State.ToString() ?? "Unknown",
            owner?.OwnerHostId, owner?.Epoch);
    }

    /// <summary>
    /// Structural checks come first: all three IDs must be valid UUIDs, the channel non-blank with
    /// no surrounding whitespace and at most 4096 UTF-8 bytes, and owner and other must differ; "
    /// ch1" fails the trim check.
    /// </summary>
    internal static void ValidateBindingRequest(
        PlayoutChannelBindingRequest payload, string localId, string? peerId)
    {
        if (!ValidUuid(payload.OperationId)
            || !ValidUuid(payload.InitialOwnerHostId)
            || !ValidUuid(payload.OtherHostId)
            || string.IsNullOrWhiteSpace(payload.ChannelId)
            || payload.ChannelId != payload.ChannelId.Trim()
            || System.Text.Encoding.UTF8.GetByteCount(payload.ChannelId) > 4096
            || payload.InitialOwnerHostId == payload.OtherHostId)
        {
            throw BindingError("channel.ownership.binding_invalid");
        }
        // Then the local host must be one of the two hosts, and a given peer must be a valid UUID
        // other than local that equals the opposite member. Example: owner A, other B, local B
        // means the peer must be A.
        if ((localId != payload.InitialOwnerHostId && localId != payload.OtherHostId)
            || (peerId is not null
                && (!ValidUuid(peerId) || peerId == localId
                    || peerId != (payload.InitialOwnerHostId == localId
                        ? payload.OtherHostId : payload.InitialOwnerHostId))))
        {
            throw BindingError("redundancy.peer.identity_mismatch");
        }
    }

    /// <summary>
    /// Builds the exception from the code and the catalog sentence for that code.
    /// </summary>
    private static PlayoutHostCommandException BindingError(string code) =>
        new(code, PlayoutCodeText.Catalog[code].Text);

    private static IpcResponseEnvelope BindingFailure(string requestId, Exception error)
    {
        // Arms are matched top to bottom: catalogued host codes pass through, other host command
        // errors become conflicts, and network, timeout or authentication failures mean the peer's
        // agreement is unknown.
        string code = error switch
        {
            PlayoutHostCommandException known when PlayoutCodeText.Catalog.ContainsKey(known.Code) =>
                known.Code,
            PlayoutHostCommandException => "channel.ownership.binding_conflict",
            ChannelRuntimeControlException runtime => runtime.Code,
            ChannelOwnershipBlockedException blocked => blocked.Code,
            OutputReleaseUnconfirmedException => "channel.output.stop_unconfirmed",
            ChannelRuntimeUnavailableException => "channel.runtime.not_ready",
            KeyNotFoundException => "channel.not_found",
            JsonException or ArgumentException => "channel.ownership.binding_invalid",
            SqliteException or InvalidDataException or UnauthorizedAccessException => "host.ownership.unavailable",
            SocketException or IOException or TimeoutException
                or System.Security.Authentication.AuthenticationException
                    => "channel.ownership.binding_agreement_unknown",
            InvalidOperationException => "channel.ownership.binding_conflict",
            _ => "channel.ownership.binding_agreement_unknown"
        };
        // If the mapped code, such as a runtime-supplied code, has no catalog entry, the
        // agreement_unknown sentence is used as the text.
        return Failure(
            requestId, code,
            PlayoutCodeText.Catalog.TryGetValue(code, out var sentence)
                ? sentence.Text
                : PlayoutCodeText.Catalog["channel.ownership.binding_agreement_unknown"].Text);
    }

    /// <summary>
    /// Every application service is built on the same database instance, which supplies each of the
    /// stores they take.
    /// </summary>
    public PlayoutIpcServer(
        string pipeName, HostSnapshotStore snapshots,
        LantaNix.Playout.Infrastructure.Persistence.SqlitePlayoutDatabase database,
        int? developmentMaximumChannels, Serilog.ILogger logger, string dataDirectory)
    {
        _pipeName = pipeName;
        _snapshots = snapshots;
        _database = database;
        _developmentMaximumChannels = developmentMaximumChannels;
        _logger = logger;
        _dataDirectory = dataDirectory;
        _scheduleService = new LantaNix.Playout.Application.Schedules.ScheduleApplicationService(
            _database, _database, _database,
            new LantaNix.Playout.Domain.Schedule.ScheduleValidationCapabilities(
                true, true, false));
        _mediaService = new LantaNix.Playout.Application.Media.MediaLibraryApplicationService(
            _database, null);
        _outputService = new LantaNix.Playout.Application.Outputs.OutputProfileApplicationService(
            _database, _database);
        _liveInputService = new LantaNix.Playout.Application.Inputs.LiveInputApplicationService(
            _database, _database);
    }

    /// <summary>
    /// Unlike the other attach methods this one does not refuse a second call; Volatile.Write
    /// publishes the journal to readers on other threads.
    /// </summary>
    internal void AttachOwnershipJournal(DurableOutputReleaseJournal journal)
    {
        Volatile.Write(ref _ownershipJournal, journal);
    }

    /// <summary>
    /// ReadFailures is called before HostId is returned, so any exception it raises stops the
    /// caller from using the identity.
    /// </summary>
    private string VerifiedLocalHostId()
    {
        var journal = Volatile.Read(ref _ownershipJournal);
        if (journal is null)
        {
            throw new InvalidDataException("The persistent host identity is not ready.");
        }
        journal.ReadFailures();
        return journal.HostId;
    }

    private PlayoutWebMonitorState _webMonitorState = PlayoutWebMonitorState.Idle;

    /// <summary>
    /// Returns null when the path is allowed; otherwise logs the path with the allowed roots and
    /// returns a failure. The policy is resolved again on every call.
    /// </summary>
    private async Task<IpcResponseEnvelope?> RefusePathOutsideRootsAsync(
        string requestId, string path, CancellationToken cancellationToken)
    {
        var policy = await ResolvePathPolicyAsync(cancellationToken);
        if (policy.IsAllowed(path))
        {
            return null;
        }

        _logger.Warning("Refused a path outside the allowed roots: {Path}; roots: {Roots}", path, string.Join("; ", policy.Roots));
        return Failure(requestId, "path.outside_allowed_roots", "The path is outside the folders this host is allowed to use.");
    }

    /// <summary>
    /// How many channels this host build may run at once; <c>null</c> is unlimited.
    /// A development ceiling (set on the host command line) wins over the entitlement.
    /// </summary>
    private int? MaximumChannels =>
        _developmentMaximumChannels ?? RequestEntitlement.Value?.MaxChannels;

    /// <summary>
    /// Evaluated from the current request entitlement on every read.
    /// </summary>
    private static bool IsFreeEdition =>
        FreeEditionPolicy.IsFree(RequestEntitlement.Value);

    /// <summary>
    /// True while the host is running as the background service rather than an interactive
    /// session.
    /// </summary>
    public bool ServiceMode { get; set; }

    internal void ReportWebMonitorState(PlayoutWebMonitorState state) => _webMonitorState = state;

    /// <summary>
    /// Every call reads from the database and replaces the cached settings, so later readers of
    /// _redundancy see this value.
    /// </summary>
    internal async Task<PlayoutRedundancySettings> LoadRedundancyAsync(CancellationToken cancellationToken)
    {
        var settings = await _database.GetRedundancyAsync(cancellationToken);
        _redundancy = settings;
        return settings;
    }

    public void AttachMediaQualityControl(MediaQualityControlApplicationService service, MediaQualityControlQueueWorker queue)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(queue);
        // CompareExchange lets only the first attach succeed; a second call throws and leaves the
        // first service in place. The queue is stored after the service.
        if (Interlocked.CompareExchange(ref _mediaQcService, service, null) is not null)
        {
            throw new InvalidOperationException("Media quality control is already attached.");
        }
        _mediaQcQueue = queue;
    }

    /// <summary>
    /// May be called again to replace the path; generated slates go in a generated-slates folder
    /// under the given data directory.
    /// </summary>
    public void AttachMediaGeneration(string ffmpegExecutablePath, string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _slateFfmpegPath = ffmpegExecutablePath;
        _slateDirectory = Path.Combine(dataDirectory, "generated-slates");
    }

    public void AttachRuntimeDirectory(string runtimeDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeDirectory);
        _runtimeDirectory = runtimeDirectory;
    }

    public void AttachOutputCapabilities(OutputCapabilitySnapshot capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        // Attach accepts capabilities only once, while ReplaceOutputCapabilities below swaps them
        // atomically at any time.
        if (Interlocked.CompareExchange(ref _outputCapabilities, capabilities, null) is not null)
        {
            throw new InvalidOperationException("Output capabilities are already attached.");
        }
    }

    public void ReplaceOutputCapabilities(OutputCapabilitySnapshot capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        Interlocked.Exchange(ref _outputCapabilities, capabilities);
    }

    /// <summary>
    /// Runtime attachment holds the shutdown gate, so it is refused once shutdown has been accepted
    /// and cannot race that acceptance.
    /// </summary>
    public async Task AttachChannelRuntimeAsync(ChannelRuntimeSupervisor supervisor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(supervisor);
        await _shutdownAdmissionGate.WaitAsync(cancellationToken);
        try
        {
            if (_shutdownAccepted)
            {
                throw new InvalidOperationException("Host shutdown was accepted before channel runtime attachment.");
            }
            // Only the first supervisor is kept; a second attach throws.
            if (Interlocked.CompareExchange(ref _runtimeSupervisor, supervisor, null) is not null)
            {
                throw new InvalidOperationException("Channel runtime is already attached.");
            }
        }
        finally
        {
            // Released in finally so a refused attach does not block later shutdown handling.
            _shutdownAdmissionGate.Release();
        }
    }

    public void AttachShutdown(Action requestShutdown)
    {
        ArgumentNullException.ThrowIfNull(requestShutdown);
        // Only the first shutdown callback is kept; a second attach throws.
        if (Interlocked.CompareExchange(ref _requestShutdown, requestShutdown, null) is not null)
        {
            throw new InvalidOperationException("Host shutdown is already attached.");
        }
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Shared with the accept loops, which add client tasks to it; access is guarded by locking
        // the set itself.
        var clients = new HashSet<Task>();
        try
        {
            var servers = new[]
            {
                AcceptPipeClientsAsync(clients, cancellationToken),
                AcceptRemoteClientsAsync(clients, cancellationToken),
                ContinueAcceptedBindingsAsync(cancellationToken),
                ContinueAcceptedTransfersAsync(cancellationToken),
                ContinueDeferredChannelRecoveryAsync(cancellationToken)
            };
            // Waits for both listeners and all three background workers; cancellation is swallowed
            // only when this method's token was cancelled, so other failures propagate.
            await Task.WhenAll(servers);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal shutdown cancels the listener and any connected monitoring client.
        }
        finally
        {
            Task[] clientTasks;
            lock (clients)
            {
                // Copied under the lock because the accept loops may still be adding clients.
                clientTasks = clients.ToArray();
            }
            try
            {
                // WaitAsync uses CancellationToken.None so the already-cancelled token does not
                // end the wait early; clients get at most five seconds.
                await Task.WhenAll(clientTasks).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
            }
            catch (TimeoutException) when (cancellationToken.IsCancellationRequested)
            {
                // A forced host stop must not wait for every monitoring client to close.
            }
        }
    }
}
