/*
 * Accepts operator wire-log batches sent by the verified peer over a remote application session.
 * The batch must match the session's hosts and id and start within the window of sequences the
 * session expects.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Infrastructure.Persistence;
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private IpcResponseEnvelope ReceiveWireLogs(IpcRequestEnvelope request, ClientSession session)
    {
        SessionAuthority authority = session.Authority;
        OperatorWireLogBatch batch = DeserializeRequestPayload<OperatorWireLogBatch>(request.Payload);
        // The first sequence must fall between Expected and Expected + AcceptedCount, inclusive.
        // For example, Expected 10 with 5 accepted allows 10 through 15.
        if (!session.IsRemote
            || authority.LocalHostId is null
            || authority.PeerHostId is null
            || batch.EmitterHostId != authority.PeerHostId
            || batch.ReceiverHostId != authority.LocalHostId
            || batch.SessionId != authority.ApplicationSessionId
            || batch.FirstSequence < authority.ExpectedWireLogSequence
            || batch.FirstSequence > authority.ExpectedWireLogSequence
                + authority.AcceptedWireLogCount)
        {
            return Failure(request.RequestId, "diagnostics.session_scope_rejected",
                "Operator diagnostics do not match this verified application session.");
        }
        // A batch the log store refuses is counted as rejected on the session authority before the
        // failure is returned.
        if (!_operatorWireLogs.TryAppend(batch, request.RequestId))
        {
            authority.RejectWireLogBatch();
            return Failure(request.RequestId, "diagnostics.wire_log_replay_rejected",
                "The operator wire-log batch was already received for a different frame.");
        }
        // Only after a successful append does the session advance its wire-log sequence state.
        authority.RecordAcceptedWireLogs(batch.FirstSequence, batch.Entries.Length);
        return Success(request.RequestId, "diagnostics.wire_log_recorded");
    }
}
