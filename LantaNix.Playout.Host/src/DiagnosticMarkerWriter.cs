/*
 * Writes a host snapshot as JSON. The data goes into a sibling ".tmp" file with write-through and
 * is flushed, and then that file is moved over the target path, so the target is replaced in one
 * move instead of being written in place.
 */
using System.Text.Json;
using LantaNix.Playout.Contracts.Host;
namespace LantaNix.Playout.Host;

internal sealed class DiagnosticMarkerWriter(string path)
{
    public async Task WriteAsync(PlayoutHostSnapshot snapshot, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        // A bare file name yields an empty directory, so creation is skipped.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, snapshot, PlayoutContractsJsonContext.Default.PlayoutHostSnapshot, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        // The stream is already closed here, and overwrite replaces an existing marker.
        File.Move(temporary, path, true);
    }
}
