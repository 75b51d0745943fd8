/*
 * Drives a backup through a real named pipe against a scripted host that answers the handshake,
 * the snapshot request and the backup request. The client takes a staging folder under the host's
 * data folder (the snapshot carries a logs path beneath it), asks the host to write the backup
 * there, then moves the result to the destination. Afterwards the destination holds the bytes the
 * host wrote, staging is empty (including a file left from earlier), and no temporary file remains
 * beside the destination.
 */
using System.IO.Pipes;
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.Playout.Contracts.Host.Tests;

public class PlayoutDatabaseBackupTransferTests
{
    private static readonly PlayoutContractsJsonContext Json = PlayoutContractsJsonContext.Default;

    [Fact]
    public async Task A_backup_is_staged_in_the_hosts_data_folder_published_at_the_destination_and_unstaged()
    {
        string root = Directory.CreateTempSubdirectory("lantanix-backup-").FullName;
        string staging = Path.Combine(root, "data", PlayoutDatabaseBackupTransfer.StagingFolderName);
        Directory.CreateDirectory(staging);
        string stale = Path.Combine(staging, "playout-abandoned.db");
        File.WriteAllText(stale, "old");
        // Backdated by two hours; the check on an empty staging folder later shows that this old
        // file is removed as well.
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddHours(-2));
        var snapshot = new PlayoutHostSnapshot("host", 1, 49, "1.0", HostOperationalState.Ready, HostStartupPhase.Ready, HealthSeverity.Normal,
            "host.ready", "Ready", true, "7", true, 1, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, Path.Combine(root, "data", "logs"));
        string pipe = "lantanix-test-" + Guid.NewGuid().ToString("N");
        // The server loop stops once ReadAsync returns null, which happens after the client is
        // disposed, so awaiting this task only completes after the using block below.
        var serving = Task.Run(async () =>
        {
            await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync();
            while (await IpcFrameCodec.ReadAsync(server, Json.IpcRequestEnvelope) is { } request)
            {
                // Every kind other than handshake and snapshot is treated as the backup request,
                // whose payload names the path the client wants written.
                JsonElement payload = request.Kind switch
                {
                    IpcRequestKind.Handshake => JsonSerializer.SerializeToElement(new HostHandshakeResponse(true, 49, 1, null, snapshot), Json.HostHandshakeResponse),
                    IpcRequestKind.GetSnapshot => JsonSerializer.SerializeToElement(snapshot, Json.PlayoutHostSnapshot),
                    _ => WriteBackup(request.Payload.Deserialize(Json.CreatePlayoutBackupRequest)!.DestinationPath),
                };
                await IpcFrameCodec.WriteAsync(server, new IpcResponseEnvelope(request.RequestId, true, "ok", null, payload), Json.IpcResponseEnvelope);
            }
        });
        string destination = Path.Combine(root, "out", "copy.db");

        await using (var client = new PlayoutHostClient(pipe))
        {
            await client.ConnectAsync("Tests", "1.0", TimeSpan.FromSeconds(10));
            var published = await PlayoutDatabaseBackupTransfer.CopyToAsync(client, destination);
            Assert.Equal(destination, published!.Path);
        }
        await serving;

        Assert.Equal("database", File.ReadAllText(destination));
        Assert.Empty(Directory.EnumerateFiles(staging));
        // No leftover ".tmp" file may remain next to the destination once the copy is published.
        Assert.False(File.Exists(destination + ".tmp"));
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Writes the 8-byte text "database" at the path the client requested and reports that path,
    /// the matching size 8 and a round-trip "O" timestamp.
    /// </summary>
    private static JsonElement WriteBackup(string path)
    {
        File.WriteAllText(path, "database");
        return JsonSerializer.SerializeToElement(new CreatePlayoutBackupResponse(path, 8, DateTimeOffset.UtcNow.ToString("O")), Json.CreatePlayoutBackupResponse);
    }
}
