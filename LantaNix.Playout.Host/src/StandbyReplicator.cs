using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Infrastructure.Persistence;
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>
/// On a standby with replication switched on, copies the primary's database into the local replica
/// file at the configured interval and records each pass in the replication state.
/// </summary>
internal sealed class StandbyReplicator(PlayoutIpcServer server, SqlitePlayoutDatabase database, string replicaPath, ILogger logger)
{
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);

    public Task<PlayoutReplicaSummary?> InspectReplicaAsync(CancellationToken cancellationToken)
        => SqlitePlayoutDatabase.InspectReplicaAsync(replicaPath, cancellationToken);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var interval = IdleInterval;
            try
            {
                var settings = await server.LoadRedundancyAsync(cancellationToken);
                if (settings.Role == PlayoutHostRole.Standby && settings.ReplicationEnabled)
                {
                    interval = TimeSpan.FromSeconds(settings.ReplicationIntervalSeconds);
                    await ReplicateOnceAsync(settings, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception error) { logger.Warning(error, "The standby replication pass could not run"); }
            try { await Task.Delay(interval, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ReplicateOnceAsync(PlayoutRedundancySettings settings, CancellationToken cancellationToken)
    {
        var state = await database.GetReplicationStateAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(replicaPath))!);
            await using var primary = await server.ConnectToPeerForReplicationAsync(settings, cancellationToken);
            var copied = await PlayoutDatabaseBackupTransfer.CopyToAsync(primary, replicaPath, cancellationToken);
            state = copied is null
                ? state with { LastResultCode = "replication.primary_path_unknown", LastResultDetail = "The primary did not report its data folder." }
                : state with { LastDatabaseAt = DateTimeOffset.UtcNow, LastResultCode = "replication.completed", LastResultDetail = null };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.Warning(error, "The standby could not copy the primary's database");
            state = state with { LastResultCode = "replication.failed", LastResultDetail = error.GetType().Name };
        }
        await database.SaveReplicationStateAsync(state, cancellationToken);
    }
}
