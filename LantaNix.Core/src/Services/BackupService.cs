using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using FluentFTP;
using Renci.SshNet;

namespace LantaNix.Core.Services;

/// <summary>
/// Snapshots the full Layout3 config + assets into /data/backups/backup_{ts}/
/// Supports local rotation and optional FTP / SFTP remote upload.
/// </summary>
public sealed class BackupService : IBackupService
{
    private readonly string _dataPath;
    private readonly IConfigurationStore _configStore;
    private readonly ILoggerService _logger;
    private readonly IWebhookService _webhookService;
    private readonly IAuthService? _authService;
    private readonly System.Threading.SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Extension point: a provider-specific database export writer (the
    /// Playout database cannot be read by this class without crossing the
    /// component boundary). When set, the hourly snapshot calls it with the
    /// snapshot folder to write its export. Null keeps the file-only behaviour
    /// (copy app files only, hot database left in place).
    /// </summary>
    public Func<string, CancellationToken, Task>? ExternalSnapshotWriter { get; set; }

    private const string SnapshotFormat = "yyyy-MM-dd_HH-mm-ss-fff";

    public BackupService(
        string dataPath,
        IConfigurationStore configStore,
        ILoggerService logger,
        IWebhookService webhookService,
        IAuthService? authService = null)
    {
        _dataPath = dataPath;
        _configStore = configStore;
        _logger = logger;
        _webhookService = webhookService;
        _authService = authService;
    }

    public async Task PerformBackupAsync(CancellationToken ct = default)
    {
        // Wait(0) never blocks: a second caller returns at once and does not queue, so an
        // overlapping timer tick is dropped rather than run after the current backup.
        if (!_lock.Wait(0))
        {
            return;   // another backup is in flight
        }
        try
        {
            var settings = _configStore.LoadSettings();
            // A relative LocalPath is taken under the data folder, a rooted one as given;
            // ResolveBackupRoot and CleanupOldBackupsAsync repeat this rule and must stay in step
            // with it.
            var backupRoot = Path.IsPathRooted(settings.Backups.LocalPath)
                ? settings.Backups.LocalPath
                : Path.Combine(_dataPath, settings.Backups.LocalPath);

            if (!Directory.Exists(backupRoot))
            {
                Directory.CreateDirectory(backupRoot);
            }

            // Include a per-instance token in the snapshot name so that two
            // overlapping runs (or a clock step-back) cannot map onto the same folder
            // and silently overwrite a peer's backup.
            var snapshotName = $"backup_{DateTime.UtcNow.ToString(SnapshotFormat, System.Globalization.CultureInfo.InvariantCulture)}_{Guid.NewGuid():N}";
            // The name is "backup_" plus a 23-character UTC timestamp, "_" and 32 hex characters,
            // e.g. backup_2024-01-02_03-04-05-678_<32 hex>; ParseSnapshotTimestamp relies on
            // exactly this shape.
            var snapshotDir = Path.Combine(backupRoot, snapshotName);
            Directory.CreateDirectory(snapshotDir);

            // Any unknown or empty scope value becomes "all", so a typo in settings backs up
            // everything rather than nothing.
            var scope = NormalizeScope(settings.Backups.Scope);

            // config.json is copied under both "all" and "db" but not under "configs", while the
            // .ffc files and attachments are copied only under "all" and "configs".
            if (scope is "all" or "db" && File.Exists(Path.Combine(_dataPath, "config.json")))
            {
                File.Copy(Path.Combine(_dataPath, "config.json"), Path.Combine(snapshotDir, "config.json"), overwrite: true);
            }
            if (scope is "all" or "configs")
            {
                foreach (var ffcFile in Directory.GetFiles(_dataPath, "*.ffc"))
                {
                    var dest = Path.Combine(snapshotDir, Path.GetFileName(ffcFile));
                    File.Copy(ffcFile, dest, overwrite: true);
                }

                // Module extraConfig attachments
                CopyModuleAttachments(snapshotDir);

                // Include Nginx/RTMP settings (kept alongside the Layout3
                // configuration). Non-fatal, but the RTMP part is not allowed to
                // vanish silently: a missing or unreadable nginx.conf is data the
                // operator will miss at restore.
                try
                {
                    // Write runs on the thread pool, and the token is passed both to it and to
                    // Task.Run so a cancel stops the work either before it starts or while it
                    // runs.
                    await Task.Run(() => NginxSettingsBackup.Write(_dataPath, snapshotDir, ct), ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancel requested by the caller is rethrown so the outer catch logs it as a
                    // failed backup; any other error only marks the RTMP part as missing.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error("Backup", "RTMP settings were not included; the configuration backup is still available", ex);
                    await _webhookService.SendNotificationAsync(
                        "backup_error",
                        new { message = "RTMP settings backup incomplete" },
                        "notifyBackupError",
                        "RTMP settings backup incomplete");
                }
            }

            // Database portion of the hourly snapshot — the provider
            // contributes its export file(s) (e.g. a rowset-level pg_dump for Postgres).
            if (scope is "all" or "db" && ExternalSnapshotWriter != null)
            {
                try
                {
                    // An export error is reported but does not abort the run: the file copies
                    // already made stay in the snapshot and rotation and upload still happen.
                    await ExternalSnapshotWriter(snapshotDir, ct);
                }
                catch (Exception ex)
                {
                    _logger.Error("Backup", "The Playout database could not be added to the backup", ex);
                    await _webhookService.SendNotificationAsync(
                        "backup_error",
                        new { message = ex.Message }, "notifyBackupError", ex.Message);
                }
            }

            // Rotation runs before the upload and never removes the snapshot just written, since
            // its name timestamp is now and the cutoff is at least 3 days back.
            RotateBackups(backupRoot, settings.Backups.KeepDays);

            // A missing auth service counts as allowed, because null != false; only an explicit
            // false from IsFeatureAllowed blocks the upload.
            if (settings.Backups.RemoteEnabled && _authService?.IsFeatureAllowed("remote_backup") != false)
            {
                try
                {
                    // An upload failure is caught here, so the local snapshot is kept and the run
                    // is still logged as completed.
                    await UploadRemoteBackupAsync(settings.Backups, snapshotDir, snapshotName, ct);
                }
                catch (Exception ex)
                {
                    _logger.Error("Backup", "Remote backup failed", ex);
                    await _webhookService.SendNotificationAsync(
                        "backup_error",
                        new { message = ex.Message }, "notifyBackupError", ex.Message);
                }
            }

            _logger.Info("Backup", $"Backup completed: {snapshotName}");
        }
        catch (Exception ex)
        {
            _logger.Error("Backup", "Backup failed", ex);
            await _webhookService.SendNotificationAsync(
                "backup_error",
                new { message = ex.Message }, "notifyBackupError", ex.Message);
        }
        finally
        {
            // Release runs only on the path that took the lock, because the early return sits
            // before the try.
            _lock.Release();
        }
    }

    // === Restore ===

    /// <summary>
    /// Enumerate the local snapshots (the same layout the hourly backup and pull-import use:
    /// backup_{time}_{instance} folders under the configured backup root), newest first.
    /// The instance name Settings → Backups shows is the pull-mode source label, not a
    /// production environment — no environment class/prefix/state is derived from it.
    /// </summary>
    public IReadOnlyList<BackupInfo> ListBackups()
    {
        try
        {
            var root = ResolveBackupRoot();
            if (!Directory.Exists(root))
            {
                return Array.Empty<BackupInfo>();
            }
            // A folder that has neither config.json nor any .ffc file, such as a database-only
            // snapshot, is left out of the list because restore would have nothing to copy from
            // it.
            return Directory.GetDirectories(root, "backup_*")
                .Select(d => new DirectoryInfo(d))
                .Select(di =>
                {
                    var ts = ParseSnapshotTimestamp(di.Name);
                    // A name that does not parse falls back to the folder creation time, which a
                    // copy or move can reset.
                    return new BackupInfo(di.Name, ts ?? di.CreationTime, di.FullName);
                })
                .Where(b => File.Exists(Path.Combine(b.Path, "config.json")) || Directory.GetFiles(b.Path, "*.ffc").Length > 0)
                .OrderByDescending(b => b.Timestamp)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.Error("Backup", "Failed to list backups", ex);
            return Array.Empty<BackupInfo>();
        }
    }

    /// <summary>
    /// Copy the files of a snapshot back into the data folder (config.json + *.ffc).
    /// One-way and explicit — used by the Settings → Backups "Restore" action and as the
    /// supervised-upgrade rollback step (the previous config is copied to .prerestore first).
    /// </summary>
    public Task<bool> RestoreBackupAsync(string snapshotName, CancellationToken ct = default)
    {
        try
        {
            // Only a bare snapshot folder name is accepted — never a path, never a
            // traversal. The endpoint sanitises too; this is the core-side backstop.
            if (string.IsNullOrWhiteSpace(snapshotName)
                || Path.GetFileName(snapshotName) != snapshotName
                || !snapshotName.StartsWith("backup_", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Warning("Backup", $"Restore rejected: invalid snapshot name '{snapshotName}'");
                return Task.FromResult(false);
            }
            var root = ResolveBackupRoot();
            var snapshotDir = Path.Combine(root, snapshotName);
            if (!Directory.Exists(snapshotDir))
            {
                _logger.Warning("Backup", $"Restore failed: snapshot not found '{snapshotDir}'");
                return Task.FromResult(false);
            }
            var configSrc = Path.Combine(snapshotDir, "config.json");
            // Only the top-level config.json and *.ffc files are restored; modules/ attachments
            // and any database export in the snapshot are not copied back.
            var ffcSrcs = Directory.GetFiles(snapshotDir, "*.ffc");
            var restored = false;
            if (File.Exists(configSrc))
            {
                var configDst = Path.Combine(_dataPath, "config.json");
                // Preserve the prior config as .prerestore so an operator can roll back a bad restore
                if (File.Exists(configDst))
                {
                    // A failed .prerestore copy does not stop the restore, so the rollback copy
                    // may be missing or out of date.
                    try { File.Copy(configDst, configDst + ".prerestore", overwrite: true); } catch { /* best-effort */ }
                }
                // The files are copied one by one with no rollback, so an error partway leaves
                // some files restored; the method then returns false.
                File.Copy(configSrc, configDst, overwrite: true);
                restored = true;
            }
            foreach (var ffc in ffcSrcs)
            {
                File.Copy(ffc, Path.Combine(_dataPath, Path.GetFileName(ffc)), overwrite: true);
                restored = true;
            }
            if (!restored)
            {
                _logger.Warning("Backup", $"Restore skipped: snapshot '{snapshotName}' contains nothing restorable");
                return Task.FromResult(false);
            }
            _logger.Info("Backup", $"Restored backup '{snapshotName}' (config.json: {File.Exists(configSrc)}, .ffc files: {ffcSrcs.Length})");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.Error("Backup", $"Restore of '{snapshotName}' failed", ex);
            return Task.FromResult(false);
        }
    }

    /// <summary>Resolve the configured local backup root (same rule PerformBackupAsync uses).</summary>
    private string ResolveBackupRoot()
    {
        var settings = _configStore.LoadSettings();
        return Path.IsPathRooted(settings.Backups.LocalPath)
            ? settings.Backups.LocalPath
            : Path.Combine(_dataPath, settings.Backups.LocalPath);
    }

    /// <summary>
    /// Recover the snapshot timestamp the backup_{yyyy}-{MM}-dd_HH-mm-ss-fff[_{instance}] folder name
    /// was written with (UTC → local), so retention ages a snapshot by when it was TAKEN rather than
    /// when it was COPIED — a restore or a move onto another disk would otherwise reset the clock and
    /// strand a 30-day retention at zero. Returns null for a name this code did not write.
    /// </summary>
    private static DateTime? ParseSnapshotTimestamp(string folderName)
    {
        // A name of just "backup_" or shorter gives an empty body, which fails the parse and
        // returns null.
        var body = folderName.Length > "backup_".Length ? folderName["backup_".Length..] : "";
        // backup_<timestamp>_<32 hex> — the instance token is always 32 hex characters, while the
        // timestamp body is 19 (legacy seconds form) or 23 (fractional seconds). The length check rejects
        // a 32-hex-character LEGACY timestamp fragment coincidentally parsing as a Guid. Folders written
        // before the token was added carry the body alone.
        const int TokenLength = 33;   // "_" + 32 hex
        // For the current format the body length is 23 + 33 = 56, so ts is 23; for the
        // seconds-only form with a token, 19 + 33 = 52 gives 19.
        var ts = body.Length - TokenLength;
        // The ts >= 0 test can never fail once ts is 19 or 23, but it guards body[ts] if the
        // allowed lengths change.
        if ((ts == 19 || ts == 23) && ts >= 0 && body[ts] == '_'
            && Guid.TryParseExact(body[(ts + 1)..], "N", out _))
        {
            body = body[..ts];
        }
        // The stamp is read as UTC and returned as local time; callers that compare with UTC
        // clocks must call ToUniversalTime, as RotateBackups does.
        return DateTime.TryParseExact(body, new[] { SnapshotFormat, "yyyy-MM-dd_HH-mm-ss" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var stamp)
            ? stamp.ToLocalTime()
            : null;
    }

    public Task CleanupOldBackupsAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = _configStore.LoadSettings();
            var backupRoot = Path.IsPathRooted(settings.Backups.LocalPath)
                ? settings.Backups.LocalPath
                : Path.Combine(_dataPath, settings.Backups.LocalPath);
            if (Directory.Exists(backupRoot))
            {
                RotateBackups(backupRoot, settings.Backups.KeepDays);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Backup", "Cleanup failed", ex);
        }
        return Task.CompletedTask;
    }

    private static void RotateBackups(string backupRoot, int keepDays)
    {
        // Never reduce retention below 3 days even if misconfigured.
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(keepDays, 3));
        var dirs = Directory.GetDirectories(backupRoot, "backup_*");
        foreach (var dir in dirs)
        {
            try
            {
                var info = new DirectoryInfo(dir);
                // Age by the timestamp in the snapshot name (authoritative when the name
                // carries one). The creation time is the COPY time on most filesystems, so a
                // restored backup would look brand new and be retained forever.
                var taken = ParseSnapshotTimestamp(info.Name);
                var age = taken?.ToUniversalTime() ?? info.CreationTimeUtc;
                if (age < cutoff)
                {
                    info.Delete(recursive: true);
                }
            }
            catch { /* skip locked dirs */ }
        }
    }

    private async Task UploadRemoteBackupAsync(BackupSettings backup, string snapshotDir, string snapshotName, CancellationToken ct)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(backup.Host)) missing.Add("Host");
        if (string.IsNullOrWhiteSpace(backup.User)) missing.Add("User");
        if (string.IsNullOrWhiteSpace(backup.Password)) missing.Add("Password");
        // Fields that are missing or zero skip the upload with only a warning: no exception is
        // thrown, so no backup_error notification is sent.
        if (backup.Port <= 0) missing.Add("Port");
        if (missing.Count > 0)
        {
            _logger.Warning("Backup", $"Remote {backup.RemoteType} backup skipped — missing required field(s): {string.Join(", ", missing)}. Fill them in Settings → Backups or disable Remote backup.");
            return;
        }

        // Any RemoteType other than "SFTP", in any case, including empty, uploads over plain FTP.
        if (backup.RemoteType.Equals("SFTP", StringComparison.OrdinalIgnoreCase))
        {
            await UploadViaSftpAsync(backup, snapshotDir, snapshotName, ct);
        }
        else
        {
            await UploadViaFtpAsync(backup, snapshotDir, snapshotName, ct);
        }
    }

    private async Task UploadViaFtpAsync(BackupSettings backup, string snapshotDir, string snapshotName, CancellationToken ct)
    {
        using var ftp = new AsyncFtpClient(backup.Host, backup.User, backup.Password, backup.Port);
        await ftp.Connect(ct);
        // Only the top-level files are uploaded; the modules/ subfolder and any folders the export
        // writer made are not sent.
        var remotePath = $"{backup.RemotePath.TrimEnd('/')}/{snapshotName}";
        await ftp.CreateDirectory(remotePath, ct);

        foreach (var file in Directory.GetFiles(snapshotDir))
        {
            var remoteFile = $"{remotePath}/{Path.GetFileName(file)}";
            // createRemoteDir is false because the snapshot folder was created just above.
            await ftp.UploadFile(file, remoteFile, FtpRemoteExists.Overwrite, createRemoteDir: false, FtpVerify.None, progress: null, token: ct);
        }

        await ftp.Disconnect(ct);
    }

    private async Task UploadViaSftpAsync(BackupSettings backup, string snapshotDir, string snapshotName, CancellationToken ct)
    {
        using var sftp = new SftpClient(backup.Host, backup.Port, backup.User, backup.Password);
        sftp.Connect();

        var remoteDir = $"{backup.RemotePath.TrimEnd('/')}/{snapshotName}";
        // Any error from CreateDirectory is ignored, so a real permission problem shows up only at
        // the first UploadFile.
        try { sftp.CreateDirectory(remoteDir); } catch { /* may exist */ }

        foreach (var file in Directory.GetFiles(snapshotDir))
        {
            var remoteFile = $"{remoteDir}/{Path.GetFileName(file)}";
            using var src = File.OpenRead(file);
            sftp.UploadFile(src, remoteFile);
        }

        sftp.Disconnect();
        await Task.CompletedTask;
    }

    // === Module-config attachments ===

    private static string NormalizeScope(string? scope) => (scope ?? "").Trim().ToLowerInvariant() switch
    {
        "configs" => "configs",
        "db" => "db",
        _ => "all"
    };

    /// <summary>
    /// Walks Layout3 config.json for every product module's extraConfig (string-valued properties).
    /// For each property value pointing at an existing file inside our backup-worthy extension
    /// allow-list, copies the file to snapshotDir/modules/{productId}/{filename}. Allow-list
    /// prevents leaking secrets/keys (.pfx, .pem, .key, .pub, .pgp, etc.) into backups.
    /// </summary>
    private void CopyModuleAttachments(string snapshotDir)
    {
        var configPath = Path.Combine(_dataPath, "config.json");
        if (!File.Exists(configPath)) return;

        System.Text.Json.JsonDocument doc;
        try
        {
            doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
        }
        catch (Exception ex)
        {
            _logger.Warning("Backup", $"CopyModuleAttachments: cannot parse config.json — {ex.Message}");
            return;
        }

        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("modules", out var modules) || modules.ValueKind != System.Text.Json.JsonValueKind.Array) return;

            foreach (var product in modules.EnumerateArray())
            {
                var productId = product.TryGetProperty("id", out var idElement) ? idElement.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(productId)) continue;
                if (!product.TryGetProperty("moduleConfig", out var moduleConfigEl) || moduleConfigEl.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                if (!moduleConfigEl.TryGetProperty("extraConfig", out var extraEl) || extraEl.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                foreach (var prop in extraEl.EnumerateObject())
                {
                    if (prop.Value.ValueKind != System.Text.Json.JsonValueKind.String) continue;
                    var val = prop.Value.GetString() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;
                    if (!IsBackupWorthyFile(val)) continue;

                    try
                    {
                        // A value is taken as a file path only when it has an allowed extension
                        // and the file exists; any other string in extraConfig is skipped.
                        if (!File.Exists(val)) continue;
                        var dest = Path.Combine(snapshotDir, "modules", productId);
                        Directory.CreateDirectory(dest);
                        // Only the file name is kept, so two properties of one module that point
                        // to same-named files in different folders overwrite each other, and the
                        // last one wins.
                        var destFile = Path.Combine(dest, Path.GetFileName(val));
                        File.Copy(val, destFile, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Backup", $"Failed to copy attachment '{val}' for module '{productId}': {ex.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The match ignores case, so ".PNG" counts; a file with no extension is never copied.
    /// </summary>
    private static readonly HashSet<string> BackupableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // App config + text
        ".ffc", ".txt", ".cfg", ".conf", ".config",
        // Images
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".ico",
        // Metadata
        ".json", ".xml", ".yaml", ".yml",
        // Playlist files
        ".m3u", ".m3u8",
        // Intentionally excluded: .pfx, .p12, .pem, .key, .pub, .pgp, .gpg, .crt, .cer, .id_rsa, .csr (secrets / public-key/signing material)
    };

    private static bool IsBackupWorthyFile(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && BackupableExtensions.Contains(ext);
    }
}
