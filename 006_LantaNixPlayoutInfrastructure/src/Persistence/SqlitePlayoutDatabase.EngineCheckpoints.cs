using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
{
    /// <summary>Removes a channel's engine checkpoint, so no stale position is resumed; absent is fine.</summary>
    public async Task DeleteEngineCheckpointAsync(string channelId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        await EnsureInitializedAsync(cancellationToken);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM engine_checkpoint WHERE channel_id = $channel;";
        command.Parameters.AddWithValue("$channel", channelId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
