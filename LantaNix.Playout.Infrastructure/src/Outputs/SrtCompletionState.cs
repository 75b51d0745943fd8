/*
 * Holds one immutable reading of SRT connection status, pending and dropped packet counts, and
 * peer delay.
 */
using System.Text.Json;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Outputs;

internal readonly record struct SrtCompletionState(
    bool Connected,
    int PendingPackets,
    long DroppedPackets,
    int PeerDelayMilliseconds);
