using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

public interface IBackupService
{
    Task PerformBackupAsync(CancellationToken ct = default);
    Task CleanupOldBackupsAsync(CancellationToken ct = default);

    /// <summary>
    /// Optional writer used to produce an external snapshot during a backup.
    /// </summary>
    System.Func<string, CancellationToken, Task>? ExternalSnapshotWriter { get; set; }

    /// <summary>Lists backup archives.</summary>
    IReadOnlyList<BackupInfo> ListBackups();

    /// <summary>
    /// Restore from a named archive.
    /// </summary>
    Task<bool> RestoreBackupAsync(string snapshotName, CancellationToken ct = default);
}
