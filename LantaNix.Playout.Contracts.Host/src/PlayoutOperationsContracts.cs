/*
 * Declares immutable record types for requesting and returning a channel's playout alerts, as-run
 * entries and output outages, an overview across channels, and a backup.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutAlertDto(
    string Id,
    string ChannelId,
    string Severity,
    string State,
    string Code,
    string MessageKey,
    string Detail,
    string FirstOccurredAt,
    string LastOccurredAt,
    int OccurrenceCount,
    string AcknowledgedBy,
    string AcknowledgedAt,
    string AcknowledgementComment,
    string ResolvedAt,
    string CorrelationId);

/// <summary>
/// Unless set, resolved alerts are left out and the history limit is 200; the record does not check
/// the limit's range.
/// </summary>
public sealed record GetPlayoutOperationsRequest(string ChannelId, bool IncludeResolved = false, int HistoryLimit = 200);

public sealed record PlayoutOperationsSnapshot(
    PlayoutAlertDto[] Alerts,
    PlayoutAsRunEntryDto[] AsRun,
    PlayoutOutputOutageDto[] OutputOutages,
    string GeneratedAt);

/// <summary>
/// Has no fields, so any two overview requests compare equal under record equality.
/// </summary>
public sealed record GetPlayoutOperationsOverviewRequest;

public sealed record PlayoutOperationsOverviewSnapshot(
    PlayoutChannelRuntimeDto[] Channels,
    PlayoutAlertDto[] ActiveAlerts,
    string GeneratedAt);

public sealed record CreatePlayoutBackupRequest(string DestinationPath, bool ForReplication = false);
