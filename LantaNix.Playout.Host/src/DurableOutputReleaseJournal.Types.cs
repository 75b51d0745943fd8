using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using LantaNix.Playout.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Host;

/// <summary>
/// Prepares and finalizes the internal handoff records required for durable
/// explicit/fallback output request evidence.
/// Cleanup failures remain redacted diagnostics and never alter the outcome.
/// </summary>
internal sealed partial class DurableOutputReleaseJournal
{
    private sealed partial record TransferRunRegistration;

    /// <summary>
    /// Carries the request, the optional peer proof and the owning journal into the abort decision.
    /// </summary>
    private sealed class AbortTransferScope
    {
        public ChannelOwnershipTransfer peerProof;

        public OwnershipTransferRequest request;

        public DurableOutputReleaseJournal journal;

        /// <summary>
        /// Returns the state to record for an abort request, or throws when the transfer can no
        /// longer be aborted; the transfers map is not read here.
        /// </summary>
        internal OwnershipTransferState ResolveAbortedState(ChannelOwnershipTransfer current, ChannelCurrentOwner owner, Dictionary<string, ChannelOwnershipTransfer> transfers)
        {
            // When a peer proof is supplied, its request must match this request before its state
            // is trusted.
            if (peerProof is not null)
            {
                DurableOutputReleaseJournal.RequireTransferPayload(peerProof.Request, request);
            }
            // Aborting an already aborted transfer returns Aborted again without repeating the
            // ownership check, so a retried abort does not throw.
            if (current.State == OwnershipTransferState.Aborted)
            {
                return current.State;
            }
            // Checked before deciding, so an abort is refused unless the source host still owns
            // the channel at the expected epoch.
            DurableOutputReleaseJournal.RequireCurrentTransferOwner(request, owner, request.SourceHostId, request.ExpectedEpoch);
            // The source host may abort only a Reserved or Released transfer, and only once the peer's
            // proof already shows it Aborted; any other host may abort only while the transfer is
            // still Reserved.
            var cannotAbort = journal.HostId == request.SourceHostId ?
                    current.State is not (OwnershipTransferState.Reserved or
                        OwnershipTransferState.Released) ||
                        peerProof?.State != OwnershipTransferState.Aborted :
                    current.State != OwnershipTransferState.Reserved;
            if (cannotAbort)
            {
                // The message stays generic so the caller learns only that the abort was refused.
                throw new InvalidOperationException("An unconfirmed or committed transfer cannot be aborted.");
            }
            return OwnershipTransferState.Aborted;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ReaderScope
    {
        public SqliteDataReader reader;
    }
}

/// <summary>Durable operator decision to bind or deliberately move a channel.</summary>
/// <param name="State">Starting until live resources commit or a verified release is recorded.</param>
internal sealed record ChannelBindingIntent(
    string OperationId,
    string ChannelId,
    string InitialOwnerHostId,
    string OtherHostId,
    BindingIntentState State,
    DateTimeOffset CreatedAt,
    string FailureCode
);

/// <summary>Durable initial owner for a fleet that has no prior ownership evidence.</summary>
/// <param name="State">Recorded after commit or after a verified release.</param>
internal sealed record InitialChannelBinding(
    string OperationId,
    string ChannelId,
    string InitialOwnerHostId,
    string OtherHostId,
    InitialBindingState State,
    DateTimeOffset CreatedAt
);

/// <summary>Owner of one channel, addressed by HostId and never by host name alone.</summary>
/// <param name="Epoch">One monotonic fencing number for both copies on this host.</param>
internal sealed record ChannelCurrentOwner(
    string ChannelId,
    string PeerHostId,
    string OwnerHostId,
    long Epoch,
    string BindingOperationId
);

/// <summary>Ownership evidence is missing, unauthenticated, or a move is still transferring.</summary>
internal sealed class ChannelOwnershipBlockedException(string code) :
    InvalidOperationException(
        "Channel ownership does not authorize this start. Resolve the pending binding or use a confirmed ownership transfer."
    )
{
    /// <summary>Stable non-secret reason suitable for the channel start response and registry.</summary>
    internal string Code { get; } = code;
}

/// <summary>
/// Single-use owner-signed redemption of the fixed-source operator's valid request.
/// </summary>
/// <param name="Request">Authentic peer request from the authenticated valid operator.</param>
internal sealed record TargetOperatorStop(OwnershipTransferRequest Request, DateTimeOffset CreatedAt);

/// <summary>
/// The exact host identity, database lifetime, and configured fleet under which a
/// background cleanup command was accepted. Recovery may run only in the next
/// lifetime of that same host while this registration remains authentic.
/// </summary>
internal sealed record TransferCommandRegistration(
    string RequesterHostId,
    string DatabaseGeneration,
    string ConfigurationFingerprint
);
