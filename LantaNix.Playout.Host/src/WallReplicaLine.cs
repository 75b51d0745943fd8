/*
 * Pairs a replica summary with a flag marking whether that replica is standby.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>
/// A positional record, so two lines with equal flags and equal summaries compare equal.
/// </summary>
internal sealed record WallReplicaLine(
    bool IsStandby,
    PlayoutReplicaSummary Summary
);
