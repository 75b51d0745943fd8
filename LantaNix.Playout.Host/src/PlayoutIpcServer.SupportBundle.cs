/*
 * Handles a support-bundle request. It validates the payload and the absolute destination path. It
 * then gathers text parts (machine profile and database check, plus as-run, open alerts and
 * channel list when the database is open) and file parts (host logs, client logs, runtime
 * manifest), and writes them through SupportBundle.Write on a worker thread. A part that cannot be
 * gathered adds a reason to the skipped list instead of ending the request, and the writer's own
 * skipped entries are merged in.
 */
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Infrastructure.Reporting;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Collects a support bundle at the client's chosen absolute path. Parts that
    /// cannot be read are listed as skipped instead of failing the whole bundle.
    /// </summary>
    private async Task<IpcResponseEnvelope> CollectSupportBundleAsync(
        IpcRequestEnvelope request, string actor, CancellationToken cancellationToken)
    {
        CollectPlayoutSupportBundleRequest payload;
        try
        {
            // A null deserialization result is turned into a JsonException, so the same catch
            // reports it as support_bundle.request.invalid.
            payload = JsonSerializer.Deserialize(request.Payload, PlayoutContractsJsonContext.Default.CollectPlayoutSupportBundleRequest)
                ?? throw new JsonException("Support bundle payload is required.");
        }
        catch (JsonException exception)
        {
            return Failure(request.RequestId, "support_bundle.request.invalid", exception.Message);
        }

        // Relative or blank paths are refused before the root check runs.
        if (string.IsNullOrWhiteSpace(payload.DestinationPath) || !Path.IsPathRooted(payload.DestinationPath))
        {
            return Failure(request.RequestId, "support_bundle.path.invalid", "The bundle path must be absolute.");
        }

        // A non-null result is returned unchanged; null means the request may proceed.
        var refusal = await RefusePathOutsideRootsAsync(request.RequestId, payload.DestinationPath, cancellationToken);
        if (refusal is not null)
        {
            return refusal;
        }

        // The snapshot is read once, so readiness, status code and log directory stay consistent
        // across every later step.
        var snapshot = _snapshots.Get();
        // For example, 0 becomes 1, 10000 becomes 5000, and 200 stays 200.
        var asRunLimit = Math.Clamp(payload.AsRunLimit, 1, 5000);
        var texts = new List<SupportBundleText>();
        var files = new List<SupportBundleFile>();
        var skipped = new List<string>();
        texts.Add(new SupportBundleText("machine-profile.json", BuildMachineProfile(snapshot, payload.ClientVersion)));

        // The integrity check runs whether or not the database is ready, and its schema version
        // and integrity also go into the response.
        var health = await _database.CheckIntegrityAsync(cancellationToken);
        texts.Add(new SupportBundleText("database-check.json", BuildDatabaseReport(health)));

        var asRunRows = 0;
        var openAlerts = 0;
        if (snapshot.DatabaseReady)
        {
            // The three queries share one try. If the alerts query throws, as-run.csv stays in
            // texts and asRunRows keeps its count, while the skipped entry still names all three
            // parts.
            try
            {
                var (asRun, asRunCount) = await BuildSupportAsRunAsync(payload.ChannelId, asRunLimit, cancellationToken);
                asRunRows = asRunCount;
                texts.Add(new SupportBundleText("as-run.csv", asRun));

                var (alerts, alertCount) = await BuildSupportAlertsAsync(payload.ChannelId, cancellationToken);
                openAlerts = alertCount;
                texts.Add(new SupportBundleText("open-alerts.json", alerts));

                texts.Add(new SupportBundleText("channel-list.json", await BuildSupportChannelsAsync(cancellationToken)));
            }
            catch (Exception exception) when (exception is SqliteException or IOException or InvalidOperationException)
            {
                skipped.Add("as-run.csv, open-alerts.json, channel-list.json: " + exception.Message);
            }
        }
        else
        {
            skipped.Add($"as-run.csv, open-alerts.json, channel-list.json: the database is not open ({snapshot.StatusCode})");
        }

        // The snapshot's log directory wins; the default under the data directory is used only
        // when it is null.
        AddLogFiles(files, skipped, snapshot.LogDirectory ?? HostLogging.LogDirectory(_dataDirectory), "host-logs", "*.log", 7);

        if (string.IsNullOrWhiteSpace(payload.ClientLogDirectory))
        {
            skipped.Add("ui-logs: the control application did not say where it writes its log");
        }
        else if ((await ResolvePathPolicyAsync(cancellationToken)).IsAllowed(payload.ClientLogDirectory))
        {
            AddLogFiles(files, skipped, payload.ClientLogDirectory, "ui-logs", "*.log", 7);
        }
        else
        {
            skipped.Add("ui-logs: the control application's log folder is outside the host's allowed roots");
        }

        // A null or empty runtime directory yields no manifest path, which falls through to the
        // skipped entry.
        var manifestPath = string.IsNullOrEmpty(_runtimeDirectory)
            ? null
            : Path.Combine(_runtimeDirectory, "runtime-manifest.json");
        if (manifestPath is not null && File.Exists(manifestPath))
        {
            files.Add(new SupportBundleFile("runtime-manifest.json", manifestPath));
        }
        else
        {
            skipped.Add("runtime-manifest.json: the pinned media runtime manifest was not found");
        }

        try
        {
            // The token only stops the write from starting; a write already running is not
            // interrupted by cancellation.
            var result = await Task.Run(() => SupportBundle.Write(payload.DestinationPath, texts, files), cancellationToken);
            // Reasons gathered during collection come first, followed by the writer's.
            string[] allSkipped = [.. skipped, .. result.Skipped];
            if (snapshot.DatabaseReady)
            {
                // The audit row records only the bundle's file name, not its full path.
                await _database.AppendAuditAsync(
                    Audit(actor, "playout.support_bundle", Path.GetFileName(result.Path), request.RequestId, "Succeeded", null),
                    cancellationToken);
            }

            _logger.Information("Support bundle written to {Path} ({Bytes} bytes, {Entries} entries, {Skipped} skipped)",
                result.Path, result.SizeBytes, result.Entries.Count, allSkipped.Length);

            var response = new CollectPlayoutSupportBundleResponse(
                result.Path,
                result.SizeBytes,
                result.Entries.ToArray(),
                allSkipped,
                asRunRows,
                openAlerts,
                health.SchemaVersion,
                health.Integrity,
                DateTimeOffset.UtcNow.ToString("O"));
            return Success(request.RequestId, "support_bundle.created",
                JsonSerializer.SerializeToElement(response, PlayoutContractsJsonContext.Default.CollectPlayoutSupportBundleResponse));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error(exception, "The support bundle could not be written to {Path}", payload.DestinationPath);
            return Failure(request.RequestId, "support_bundle.failed", exception.Message);
        }
    }
}
