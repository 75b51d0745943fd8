/*
 * Handles the host's IPC requests for channel control actions (skip, take next, return to live),
 * runtime and operations queries, and database backup and restore, and builds the content used in
 * support bundles. Each request handler first checks readiness and returns a failure envelope if
 * the check fails. It then deserializes the payload through the source-generated contract context,
 * delegates to the channel runtime supervisor or the SQLite database, and wraps the serialized
 * result in a Success or Failure envelope tagged with a dotted result code. The supervisor field
 * can still be null while the host starts, so each place that reads it handles the null case.
 * Backup and restore write an audit entry for each outcome they reach.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Reporting;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Skips a scheduled action on a channel. The actor and request id are passed to the runtime so
    /// that it can attribute the change. A non-null result from RejectConfigurationIfUnavailable
    /// short-circuits the request before the payload is read.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleSkipActionAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var configurationRejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (configurationRejection is not null)
        {
            return configurationRejection;
        }

        try
        {
            // A JSON literal null deserializes to null rather than throwing, so the coalescing
            // throw turns a missing payload into a JsonException instead of passing null on to the
            // runtime.
            var payload = JsonSerializer.Deserialize<SkipPlayoutActionRequest>(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.SkipPlayoutActionRequest) ??
                          throw new JsonException("Skip payload is required.");
            // RequireChannelRuntime throws ChannelRuntimeUnavailableException if the supervisor
            // has not been assigned yet, so a skip sent during startup fails here rather than with
            // a null reference.
            var channel = await RequireChannelRuntime().SkipAsync(
                              payload.ChannelId,
                              payload.ActionId,
                              payload.Comment,
                              actor,
                              request.RequestId,
                              cancellationToken);
            var responsePayload = JsonSerializer.SerializeToElement(
                new SkipPlayoutActionResponse(channel),
                PlayoutContractsJsonContext.Default.SkipPlayoutActionResponse);
            return Success(
                request.RequestId,
                "channel.action.skipped",
                responsePayload);
        }
        catch (Exception exception) when (IsRuntimeRequestError(exception))
        {
            // Only exceptions that IsRuntimeRequestError accepts become failure envelopes. Any
            // other exception leaves the handler and propagates to the caller.
            return RuntimeFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Takes the next item on a channel. This handler has the same shape as the skip handler, but
    /// the runtime call carries no action id because no specific action is targeted.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleTakeNextAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var configurationRejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (configurationRejection is not null)
        {
            return configurationRejection;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<TakeNextPlayoutChannelRequest>(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.TakeNextPlayoutChannelRequest) ??
                          throw new JsonException("Take-next payload is required.");
            var channel = await RequireChannelRuntime().TakeNextAsync(
                              payload.ChannelId,
                              payload.Comment,
                              actor,
                              request.RequestId,
                              cancellationToken);
            var responsePayload = JsonSerializer.SerializeToElement(
                new TakeNextPlayoutChannelResponse(channel),
                PlayoutContractsJsonContext.Default.TakeNextPlayoutChannelResponse);
            return Success(
                request.RequestId,
                "channel.next.taken",
                responsePayload);
        }
        catch (Exception exception) when (IsRuntimeRequestError(exception))
        {
            return RuntimeFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// Asks the runtime to return a channel to live. Unlike skip and take-next, the request carries
    /// no operator comment.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleReturnToLiveAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        var configurationRejection = RejectConfigurationIfUnavailable(request.RequestId);
        if (configurationRejection is not null)
        {
            return configurationRejection;
        }

        try
        {
            var payload = JsonSerializer.Deserialize<ReturnToLivePlayoutChannelRequest>(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.ReturnToLivePlayoutChannelRequest) ??
                          throw new JsonException("Return-to-live payload is required.");
            var channel = await RequireChannelRuntime().ReturnToLiveAsync(
                              payload.ChannelId,
                              actor,
                              request.RequestId,
                              cancellationToken);
            var responsePayload = JsonSerializer.SerializeToElement(
                new ReturnToLivePlayoutChannelResponse(channel),
                PlayoutContractsJsonContext.Default.ReturnToLivePlayoutChannelResponse);
            return Success(
                request.RequestId,
                "channel.live.return_requested",
                responsePayload);
        }
        catch (Exception exception) when (IsRuntimeRequestError(exception))
        {
            return RuntimeFailure(request.RequestId, exception);
        }
    }


    /// <summary>
    /// Reads the current runtime snapshot for one channel. The gate is database readiness rather
    /// than the configuration check used by the control actions, because this is a read-only query.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetChannelRuntimeAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Channel data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize<GetPlayoutChannelRuntimeRequest>(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.GetPlayoutChannelRuntimeRequest) ??
                          throw new JsonException("Get channel runtime payload is required.");
            // A null supervisor still throws here, even when the database is ready.
            var channel = await RequireChannelRuntime().GetSnapshotAsync(
                              payload.ChannelId,
                              cancellationToken);
            var responsePayload = JsonSerializer.SerializeToElement(
                new GetPlayoutChannelRuntimeResponse(channel),
                PlayoutContractsJsonContext.Default.GetPlayoutChannelRuntimeResponse);
            return Success(request.RequestId, "channel.runtime.snapshot", responsePayload);
        }
        catch (Exception exception) when (IsRuntimeRequestError(exception))
        {
            return RuntimeFailure(request.RequestId, exception);
        }
    }

    /// <summary>
    /// A single accessor for the supervisor, so every caller gets the same exception type and
    /// message while the runtime is starting.
    /// </summary>
    private ChannelRuntimeSupervisor RequireChannelRuntime() =>
        _runtimeSupervisor ??
        throw new ChannelRuntimeUnavailableException("The channel runtime is still starting.");

    /// <summary>
    /// Returns alerts, as-run history and output outages for a channel in one snapshot, after
    /// validating the history limit.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleGetOperationsAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "Operations data is still loading.");
        }

        try
        {
            var payload = JsonSerializer.Deserialize<GetPlayoutOperationsRequest>(
                              request.Payload,
                              PlayoutContractsJsonContext.Default.GetPlayoutOperationsRequest) ??
                          throw new JsonException("Get operations payload is required.");
            // The bounds are inclusive: 1 and 5000 pass, while 0 and 5001 are rejected before any
            // database query runs.
            if (payload.HistoryLimit is < 1 or > 5000)
            {
                return Failure(request.RequestId, "operations.limit.invalid", "History limit must be between 1 and 5000.");
            }

            // The same HistoryLimit is passed to each of the three queries separately, so each
            // list is requested with that limit rather than sharing one total.
            var alertRecords = await _database.ListAlertsAsync(
                payload.ChannelId,
                payload.IncludeResolved,
                payload.HistoryLimit,
                cancellationToken);
            var alerts = alertRecords.Select(ToDto).ToArray();
            var asRunRecords = await _database.ListAsRunAsync(
                payload.ChannelId,
                payload.HistoryLimit,
                cancellationToken);
            var asRun = asRunRecords.Select(ToDto).ToArray();
            var outages = (await _database.ListOutputOutagesAsync(
                    payload.ChannelId,
                    payload.HistoryLimit,
                    cancellationToken))
                .Select(ToDto)
                .ToArray();
            // The snapshot time uses the round-trip "O" format in UTC, for example
            // 2000-01-01T00:00:00.0000000+00:00.
            var snapshot = new PlayoutOperationsSnapshot(
                alerts,
                asRun,
                outages,
                DateTimeOffset.UtcNow.ToString("O"));
            var responsePayload = JsonSerializer.SerializeToElement(
                snapshot,
                PlayoutContractsJsonContext.Default.PlayoutOperationsSnapshot);
            return Success(request.RequestId, "operations.snapshot", responsePayload);
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException raised while querying or mapping becomes
            // operations.request.invalid. No other exception type is caught in this handler.
            return Failure(request.RequestId, "operations.request.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Writes a database backup, or a replication snapshot, to an absolute path that must pass the
    /// root check, and audits the outcome.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleCreateDatabaseBackupAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "The database is still loading.");
        }

        CreatePlayoutBackupRequest? payload;
        // Parsing has its own try block so that JSON errors map to backup.request.invalid,
        // separately from I/O errors in the backup step.
        try
        {
            payload = JsonSerializer.Deserialize<CreatePlayoutBackupRequest>(
                          request.Payload,
                          PlayoutContractsJsonContext.Default.CreatePlayoutBackupRequest) ??
                      throw new JsonException("Backup payload is required.");
        }
        catch (JsonException exception)
        {
            return Failure(request.RequestId, "backup.request.invalid", exception.Message);
        }

        // A relative path such as backups/play.db is rejected here, before the root check and
        // before any file is touched.
        if (string.IsNullOrWhiteSpace(payload.DestinationPath) || !Path.IsPathRooted(payload.DestinationPath))
        {
            return Failure(request.RequestId, "backup.path.invalid", "The backup path must be absolute.");
        }

        // RefusePathOutsideRootsAsync returns a ready failure envelope when it refuses the path. A
        // null result lets the backup go ahead.
        var refusal = await RefusePathOutsideRootsAsync(
            request.RequestId, payload.DestinationPath, cancellationToken);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            // ForReplication selects CreateSnapshotAsync instead of CreateBackupAsync. Either call
            // returns the size that is reported in the response.
            var size = payload.ForReplication
                ? await _database.CreateSnapshotAsync(payload.DestinationPath, cancellationToken)
                : await _database.CreateBackupAsync(payload.DestinationPath, cancellationToken);
            // The success audit records only the file name, not the directory, as its target.
            await _database.AppendAuditAsync(
                Audit(actor, "playout.database.backup",
                    Path.GetFileName(payload.DestinationPath), request.RequestId, "Succeeded", null),
                cancellationToken);
            var response = new CreatePlayoutBackupResponse(
                Path.GetFullPath(payload.DestinationPath),
                size,
                DateTimeOffset.UtcNow.ToString("O"));
            return Success(
                request.RequestId,
                "backup.created",
                JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.CreatePlayoutBackupResponse));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The failure audit has a null target. Only I/O, access and SQLite exceptions reach
            // this branch; other exceptions propagate with no audit entry.
            await _database.AppendAuditAsync(
                Audit(actor, "playout.database.backup",
                    null, request.RequestId, "Failed", null), cancellationToken);
            return Failure(request.RequestId, "backup.failed", exception.Message);
        }
    }

    /// <summary>
    /// Either inspects a backup file or restores it over the live database. A restore is refused
    /// while any channel is on air and runs inside a quiescent mutation of the runtime.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleRestoreDatabaseBackupAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(request.RequestId, "workspace.database.not_ready", "The database is still loading.");
        }

        // The payload is parsed separately so that malformed JSON maps to restore.request.invalid.
        RestorePlayoutBackupRequest? payload;
        try
        {
            payload = JsonSerializer.Deserialize<RestorePlayoutBackupRequest>(
                          request.Payload,
                          PlayoutContractsJsonContext.Default.RestorePlayoutBackupRequest) ??
                      throw new JsonException("Restore payload is required.");
        }
        catch (JsonException exception)
        {
            return Failure(request.RequestId, "restore.request.invalid", exception.Message);
        }

        if (string.IsNullOrWhiteSpace(payload.BackupPath) || !Path.IsPathRooted(payload.BackupPath))
        {
            return Failure(request.RequestId, "restore.path.invalid", "The backup path must be absolute.");
        }

        var refusal = await RefusePathOutsideRootsAsync(
            request.RequestId, payload.BackupPath, cancellationToken);
        if (refusal is not null)
        {
            return refusal;
        }

        // Inspection returns before the on-air check and without quiescing the runtime, and it
        // writes no audit entry. The response is built with the restored flag set to false.
        if (payload.Inspect)
        {
            var inspection = await _database.InspectBackupAsync(
                payload.BackupPath,
                cancellationToken);
            return Success(
                request.RequestId,
                "restore.inspected",
                JsonSerializer.SerializeToElement(ToDto(inspection, false), PlayoutContractsJsonContext.Default.RestorePlayoutBackupResponse));
        }

        // A null supervisor yields an empty list, so a restore during startup is not blocked by
        // this check.
        var onAir = _runtimeSupervisor?.OnAirChannelIds ?? Array.Empty<string>();
        // For example, if the on-air ids are ch1 and ch2, the message reads "Stop ch1, ch2 before
        // restoring: …" and nothing is changed.
        if (onAir.Count > 0)
        {
            return Failure(
                request.RequestId,
                "restore.channel_on_air",
                $"Stop {string.Join(", ", onAir)} before restoring: a restore replaces the schedule the programme is running from.");
        }

        try
        {
            // The using declaration accepts a null preparation. When one exists, it is disposed at
            // the end of the try block, after the restore, the audit and the response
            // serialization have all run.
            using var preparation = _runtimeSupervisor is null
                ? null
                : await _runtimeSupervisor.BeginQuiescentMutationAsync(cancellationToken);
            // Recovery candidates are invalidated before the database is replaced, so they are
            // cleared before the restore begins.
            preparation?.InvalidateRecoveryCandidates();
            // A restore the database refuses is not an exception. It comes back as a result with
            // CanBeRestored set to false and a RejectionCode.
            var result = await _database.RestoreBackupAsync(payload.BackupPath, cancellationToken);
            await _database.AppendAuditAsync(
                Audit(
                    actor,
                    "playout.database.restore",
                    Path.GetFileName(payload.BackupPath),
                    request.RequestId,
                    result.CanBeRestored ? "Succeeded" : "Rejected",
                    result.RejectionCode),
                cancellationToken);
            // A rejected restore still returns a Success envelope. The result code
            // (restore.completed or restore.rejected) and the DTO carry the outcome.
            return Success(
                request.RequestId,
                result.CanBeRestored ? "restore.completed" : "restore.rejected",
                JsonSerializer.SerializeToElement(ToDto(result, result.CanBeRestored), PlayoutContractsJsonContext.Default.RestorePlayoutBackupResponse));
        }
        catch (ChannelRuntimeControlException exception)
        {
            // Failures to begin the quiescent mutation forward the runtime's own code and message,
            // and no audit entry is written for them.
            return Failure(request.RequestId, exception.Code, exception.Message);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Unlike the backup failure audit, this entry keeps the backup file name as its
            // target.
            await _database.AppendAuditAsync(
                Audit(
                    actor,
                    "playout.database.restore",
                    Path.GetFileName(payload.BackupPath),
                    request.RequestId,
                    "Failed",
                    null),
                cancellationToken);
            return Failure(request.RequestId, "restore.failed", exception.Message);
        }
    }

    /// <summary>
    /// Adds up to maximumFiles of the newest log files in a directory to the bundle list. Instead
    /// of throwing, it records a reason in the unavailable list when the directory is missing or
    /// blank, holds no matching files, or cannot be read.
    /// </summary>
    private static void AddLogFiles(
        ICollection<SupportBundleFile> files,
        ICollection<string> unavailable,
        string directory,
        string prefix,
        string pattern,
        int maximumFiles)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            // A blank directory string still produces an entry, with the prefix followed by an
            // empty name.
            unavailable.Add($"{prefix}: {directory} does not exist");
            return;
        }

        try
        {
            // GetFiles searches only the top directory. With maximumFiles set to 3 and five
            // matching logs, only the three with the latest LastWriteTimeUtc are kept.
            var logs = new DirectoryInfo(directory)
                .GetFiles(pattern)
                .OrderByDescending(static file => file.LastWriteTimeUtc)
                .Take(maximumFiles)
                .ToArray();
            if (logs.Length == 0)
            {
                unavailable.Add($"{prefix}: no {pattern} files in {directory}");
                return;
            }

            foreach (var log in logs)
            {
                // Each file is added under a bundle name of prefix/filename and keeps its full
                // path on disk as the source.
                files.Add(new SupportBundleFile($"{prefix}/{log.Name}", log.FullName));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            unavailable.Add($"{prefix}: {exception.Message}");
        }
    }

    /// <summary>
    /// Builds an indented JSON profile of the machine, the host snapshot, the data, runtime and log
    /// directories, and the client version that was passed in.
    /// </summary>
    private string BuildMachineProfile(PlayoutHostSnapshot snapshot, string clientVersion)
    {
        // The totalPhysicalMemoryBytes value is the garbage collector's TotalAvailableMemoryBytes
        // from this call, not a separate operating system query.
        var memory = GC.GetGCMemoryInfo();
        return new JsonObject
        {
            ["collectedAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["machineName"] = Environment.MachineName,
            ["userName"] = Environment.UserName,
            ["os"] = RuntimeInformation.OSDescription,
            ["osArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["processArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["framework"] = RuntimeInformation.FrameworkDescription,
            ["processorCount"] = Environment.ProcessorCount,
            ["totalPhysicalMemoryBytes"] = memory.TotalAvailableMemoryBytes,
            ["hostVersion"] = snapshot.HostVersion,
            ["hostInstanceId"] = snapshot.HostInstanceId,
            ["hostProcessId"] = snapshot.ProcessId,
            ["hostStartedAt"] = snapshot.StartedAt.ToString("O"),
            ["hostState"] = snapshot.State.ToString(),
            ["hostStatusCode"] = snapshot.StatusCode,
            ["hostStatusMessage"] = snapshot.StatusMessage,
            ["protocolVersion"] = snapshot.ProtocolVersion,
            ["mediaRuntimeVerified"] = snapshot.MediaRuntimeVerified,
            ["mediaRuntimeVersion"] = snapshot.MediaRuntimeVersion,
            ["dataDirectory"] = _dataDirectory,
            ["runtimeDirectory"] = _runtimeDirectory,
            ["logDirectory"] = snapshot.LogDirectory,
            ["clientVersion"] = clientVersion
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Serializes the database health record as indented JSON. Null fields such as Error are
    /// written as JSON null, not left out.
    /// </summary>
    private static string BuildDatabaseReport(SqlitePlayoutDatabase.PlayoutDatabaseHealth health)
    {
        return new JsonObject
        {
            ["path"] = health.Path,
            ["sizeBytes"] = health.SizeBytes,
            ["walSizeBytes"] = health.WalSizeBytes,
            ["schemaVersion"] = health.SchemaVersion,
            ["supportedSchemaVersion"] = health.SupportedSchemaVersion,
            ["integrityCheck"] = health.Integrity,
            ["error"] = health.Error
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Builds an as-run CSV covering all channels, or one channel, and returns the text together
    /// with the number of rows it contains.
    /// </summary>
    private async Task<(string Content, int Rows)> BuildSupportAsRunAsync(
        string? channelId,
        int limit,
        CancellationToken cancellationToken)
    {
        var rows = new List<OperationsExportRow>();
        foreach (var channel in await _database.ListAsync(cancellationToken))
        {
            // A null or empty channelId selects every channel. The match is ordinal and
            // case-sensitive, so Ch1 does not select ch1.
            if (!string.IsNullOrEmpty(channelId) &&
                !string.Equals(channel.Id, channelId, StringComparison.Ordinal))
            {
                continue;
            }

            // The limit applies to each channel's as-run and outage queries separately. For three
            // channels the database is asked for up to limit records of each kind, three times.
            var asRun = await _database.ListAsRunAsync(channel.Id, limit, cancellationToken);
            var outages = await _database.ListOutputOutagesAsync(channel.Id, limit, cancellationToken);
            // Audit entries and both lookup dictionaries are passed empty. The broadcast-date
            // lambda captures this iteration's channel, so each row's date uses that channel's
            // time zone and broadcast day start and is formatted as yyyy-MM-dd.
            rows.AddRange(OperationsExport.BuildRows(
                asRun,
                outages,
                Array.Empty<OperatorAuditEntry>(),
                new Dictionary<string, string>(StringComparer.Ordinal),
                new Dictionary<string, string>(StringComparer.Ordinal),
                instant => BroadcastClock.GetBroadcastDate(
                    instant,
                    channel.Configuration.TimeZoneId,
                    channel.Configuration.BroadcastDayStart)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                eventFacts: null,
                framesToDuration: null));
        }

        // The row count is taken from the combined list across all channels before conversion to
        // CSV.
        return (OperationsExport.ToCsv(rows), rows.Count);
    }

    /// <summary>
    /// Collects each selected channel's unresolved alerts, up to 200 per channel, into an indented
    /// JSON array, and counts them as they are added.
    /// </summary>
    private async Task<(string Content, int Rows)> BuildSupportAlertsAsync(
        string? channelId,
        CancellationToken cancellationToken)
    {
        var alerts = new JsonArray();
        var count = 0;
        // The same channel filter as the as-run export applies here: empty means all channels, and
        // matching is ordinal.
        foreach (var channel in await _database.ListAsync(cancellationToken))
        {
            if (!string.IsNullOrEmpty(channelId) &&
                !string.Equals(channel.Id, channelId, StringComparison.Ordinal))
            {
                continue;
            }

            foreach (var alert in await _database.ListAlertsAsync(
                channel.Id, includeResolved: false, limit: 200, cancellationToken))
            {
                // The count tracks the number of array entries. With two channels holding 3 and 5
                // unresolved alerts, the count returned is 8.
                count++;
                alerts.Add(new JsonObject
                {
                    ["channelId"] = channel.Id,
                    ["channelName"] = channel.Configuration.Name,
                    ["severity"] = alert.Severity.ToString(),
                    ["state"] = alert.State.ToString(),
                    ["code"] = alert.Code,
                    ["detail"] = alert.Detail,
                    ["firstOccurredAt"] = alert.FirstOccurredAt.ToString("O"),
                    ["lastOccurredAt"] = alert.LastOccurredAt.ToString("O"),
                    ["occurrenceCount"] = alert.OccurrenceCount,
                    ["acknowledgedBy"] = alert.AcknowledgedBy,
                    ["correlationId"] = alert.CorrelationId
                });
            }
        }

        // Both tuple members are produced from the same loop, so the count always matches the
        // number of entries in the serialized array.
        return (alerts.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), count);
    }
}
