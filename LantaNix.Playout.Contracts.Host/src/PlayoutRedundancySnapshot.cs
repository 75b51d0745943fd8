/*
 * Defines an empty request message and the immutable reply describing redundancy role, listener
 * and peer endpoints, replication settings and the latest replication results.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Carries no fields, so its type alone identifies the query.
/// </summary>
public sealed record GetPlayoutRedundancyRequest;

/// <summary>
/// Timestamps travel as nullable strings, and the three replica fields default to null when callers
/// omit them.
/// </summary>
public sealed record PlayoutRedundancySnapshot(
    string Role,
    bool ListenerEnabled,
    string ListenerAddress,
    int ListenerPort,
    string PeerAddress,
    int PeerPort,
    bool ReplicationEnabled,
    int ReplicationIntervalSeconds,
    bool HasPreSharedKey,
    bool SecretStorageAvailable,
    string? LastDatabaseReplicationAt,
    string? LastMediaReplicationAt,
    string LastReplicationCode,
    string? LastReplicationDetail,
    long PendingWalBytes,
    int MediaFilesCopied,
    long MediaBytesCopied,
    bool? PeerReachable,
    string? PeerCheckedAt,
    int? ReplicaChannelCount = null,
    int? ReplicaPublishedDayCount = null,
    string? ReplicaCapturedAt = null);
