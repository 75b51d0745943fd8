/*
 * Tests that the library snapshot inspects each configured storage root on the local file system.
 * An existing enabled root is Available with space figures, an enabled root that does not exist is
 * Unavailable with a missing code, and a disabled root is Disabled. The snapshot also names the
 * identity of the running process and offers no next page when the list is short.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Application.Tests;

public sealed class MediaStorageInspectionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-storage-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task The_library_snapshot_reports_each_storage_as_the_host_process_sees_it()
    {
        File.WriteAllText(Path.Combine(_root, "clip.mxf"), "media");
        // This path lies under the temporary root but is never created.
        var missing = Path.Combine(_root, "unplugged");
        IReadOnlyList<MediaStorageRecord> storages =
        [
            new("storage-local", MediaStorageKind.LocalVolume, _root, true, 1),
            new("storage-gone", MediaStorageKind.LocalVolume, missing, true, 1),
            // A disabled root is reported without being touched, even when it does not exist.
            new("storage-off", MediaStorageKind.Unc, missing, false, 1),
        ];
        IReadOnlyList<MediaLibraryEntry> noEntries = [];
        // Every list the snapshot reads except storages is answered empty, so only the storage
        // inspection shapes the result.
        var repository = Fake<IMediaLibraryRepository>.Create()
            .On(nameof(IMediaLibraryRepository.ListMediaStoragesAsync), _ => Task.FromResult(storages))
            .On(nameof(IMediaLibraryRepository.SearchMediaAsync), _ => Task.FromResult(noEntries))
            .On(nameof(IMediaLibraryRepository.ListIngestJobsAsync), _ => Task.FromResult<IReadOnlyList<MediaIngestJob>>([]))
            .On(nameof(IMediaLibraryRepository.ListWatchFoldersAsync), _ => Task.FromResult<IReadOnlyList<MediaWatchFolder>>([]))
            .On(nameof(IMediaLibraryRepository.ListMediaQcJobsAsync), _ => Task.FromResult<IReadOnlyList<MediaQcJob>>([]));

        var snapshot = await new MediaLibraryApplicationService(repository.Object).GetSnapshotAsync(null);

        var local = snapshot.Storages.Single(item => item.Storage.Id == "storage-local");
        Assert.Equal(MediaStorageState.Available, local.State);
        // Exact sizes depend on the host, so only their relation is checked: total above zero and
        // available no larger than total.
        Assert.True(local.TotalBytes > 0 && local.AvailableBytes <= local.TotalBytes);
        Assert.Null(local.ErrorCode);
        var gone = snapshot.Storages.Single(item => item.Storage.Id == "storage-gone");
        // The missing enabled root is reported with its error code instead of failing the
        // snapshot.
        Assert.Equal((MediaStorageState.Unavailable, "media.storage.missing"), (gone.State, gone.ErrorCode));
        Assert.Equal(MediaStorageState.Disabled, snapshot.Storages.Single(item => item.Storage.Id == "storage-off").State);
        Assert.Equal(MediaStorageInspector.CurrentProcessIdentity, snapshot.HostIdentity);
        // The identity must end with the user name this process runs as.
        Assert.EndsWith(Environment.UserName, snapshot.HostIdentity);
        // A short page means there is nothing further to fetch.
        Assert.Null(snapshot.NextSkip);
    }
}
