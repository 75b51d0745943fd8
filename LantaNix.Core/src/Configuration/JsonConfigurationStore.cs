using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.Core.Configuration;

/// <summary>
/// Keeps settings, license and modules together in config.json under the "settings" and "modules"
/// keys, and runtime state apart in state.json. Config calls share _configLock and state calls use
/// _stateLock, so a state save never waits on a config write.
/// </summary>
public sealed class JsonConfigurationStore : IConfigurationStore
{
  private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
  };

  private readonly string _configPath;
  private readonly string _statePath;
  private readonly object _configLock = new object();
  private readonly object _stateLock = new object();
  /// <summary>
  /// Set once per instance. It is only read and written inside WriteConfig, which runs under
  /// _configLock.
  /// </summary>
  private bool _sessionBackupDone;

  // Optional hook the host wires to its log pipeline so config corruption /
  // recovery events are reported. Nullable so callers that construct the
  // store directly keep working — if unset, failures are swallowed. A
  // [ThreadStatic] guard prevents a failing report from re-entering the
  // store and cascading.
  [ThreadStatic]
  private static bool _reporting;

  public Action<string, Exception>? ErrorReporter { get; set; }

  private void Report(string message, Exception? ex = null)
  {
    if (_reporting) return;
    var reporter = ErrorReporter;
    if (reporter == null) return;
    _reporting = true;
    try { reporter(message, ex); }
    catch {}
    finally { _reporting = false; }
  }

  private static void Trace(string message)
  {
    System.Diagnostics.Debug.WriteLine($"[JsonStore DIAG] {message}");
  }

  /// <summary>
  /// The file names are fixed, so two stores built on the same folder share the same files.
  /// </summary>
  public JsonConfigurationStore(string dataPath)
  {
    if (!Directory.Exists(dataPath))
    {
      Directory.CreateDirectory(dataPath);
    }

    _configPath = Path.Combine(dataPath, "config.json");
    _statePath = Path.Combine(dataPath, "state.json");
  }

  public AppSettings LoadSettings()
  {
    lock (_configLock)
    {
      try
      {
        var settings = TryLoadSettingsFromFile();
        if (settings != null)
          return settings;
        // Covers a missing or corrupt config.json.
        if (TryRecoverConfigFile())
        {
          settings = TryLoadSettingsFromFile();
          if (settings != null)
            return settings;
        }
        // A missing file is the normal first-run case and returns defaults silently. Only an
        // existing but unusable file is reported.
        if (File.Exists(_configPath))
          Report("config.json is unreadable and no recovery source worked — returning default settings");
        return new AppSettings();
      }
      catch (Exception ex)
      {
        Report("Failed to load settings — returning defaults", ex);
        return new AppSettings();
      }
    }
  }

  /// <summary>
  /// Returns null only when the file is missing or a read, parse or deserialize step throws. A
  /// non-object root throws in TryGetProperty and so also yields null. A readable object without
  /// "settings" yields defaults and does not trigger recovery.
  /// </summary>
  private AppSettings? TryLoadSettingsFromFile()
  {
    try
    {
      if (!File.Exists(_configPath)) return null;
      var json = File.ReadAllText(_configPath);
      using var doc = JsonDocument.Parse(json);
      if (doc.RootElement.TryGetProperty("settings", out var settingsElement))
      {
        var settings = JsonSerializer.Deserialize<AppSettings>(
          settingsElement.GetRawText(), JsonOptions);
        return settings ?? new AppSettings();
      }
      return new AppSettings();
    }
    catch { return null; }
  }

  public void SaveSettings(AppSettings settings)
  {
    lock (_configLock)
    {
      try
      {
        // The whole root is loaded so that rewriting "settings" keeps "modules" and any other
        // top-level keys.
        var fullConfig = LoadFullConfig();

        // License is owned by SaveLicense. When the on-disk file already
        // has a license object, it wins, so a stale in-memory license never
        // overwrites a freshly activated one.
        var diskLicense = TryReadLicenseFromRoot(fullConfig);
        // This mutates the caller's settings object. After the call, its License is the one from
        // disk.
        if (diskLicense != null)
          settings.License = diskLicense;

        // Uses the same options as the file, so DeepEquals compares like with like.
        var newSettingsElement = JsonSerializer.SerializeToElement(settings, JsonOptions);

        // Flush-guard: skip the write when nothing actually changed.
        if (fullConfig.TryGetValue("settings", out var cur)
            && JsonElement.DeepEquals(cur, newSettingsElement))
          return;

        fullConfig["settings"] = newSettingsElement;
        WriteConfig(fullConfig);
      }
      catch (Exception ex)
      {
        Report("Failed to save settings", ex);
      }
    }
  }

  public void SaveLicense(LicenseSettings license)
  {
    // A null license is ignored and nothing is written.
    if (license == null) return;

    lock (_configLock)
    {
      try
      {
        var fullConfig = LoadFullConfig();

        AppSettings settings;
        // Only License is replaced; every other field keeps its on-disk value. A missing or
        // non-object "settings" value starts from defaults.
        if (fullConfig.TryGetValue("settings", out var existing)
            && existing.ValueKind == JsonValueKind.Object)
        {
          settings = JsonSerializer.Deserialize<AppSettings>(existing.GetRawText(), JsonOptions)
                     ?? new AppSettings();
        }
        else
        {
          settings = new AppSettings();
        }

        settings.License = license;
        // No flush-guard here, so a license save always rewrites the file.
        fullConfig["settings"] = JsonSerializer.SerializeToElement(settings, JsonOptions);
        WriteConfig(fullConfig);
      }
      catch (Exception ex)
      {
        Report("Failed to save license", ex);
      }
    }
  }

  // The `settings.license` element of a LoadFullConfig() root, or null.
  private static LicenseSettings? TryReadLicenseFromRoot(
    Dictionary<string, JsonElement> root)
  {
    try
    {
      if (!root.TryGetValue("settings", out var settingsEl) ||
          settingsEl.ValueKind != JsonValueKind.Object)
        return null;
      if (!settingsEl.TryGetProperty("license", out var licEl) ||
          licEl.ValueKind != JsonValueKind.Object)
        return null;
      return JsonSerializer.Deserialize<LicenseSettings>(licEl.GetRawText(), JsonOptions);
    }
    catch { return null; }
  }

  public List<ModuleSnapshot> LoadModules()
  {
    lock (_configLock)
    {
      try
      {
        // Check primary config.json
        var modules = TryLoadModulesFromFile(_configPath);
        // An empty list counts as a failure. A file saved with no modules is replaced by the
        // recovery and backup chain on the next load.
        if (modules != null && modules.Count > 0)
          return modules;

        // Primary is corrupt or empty — attempt recovery from .tmp / .bak
        if (TryRecoverConfigFile())
        {
          modules = TryLoadModulesFromFile(_configPath);
          if (modules != null && modules.Count > 0)
            return modules;
        }

        // null with an existing file means unreadable. A missing file or an empty list is only
        // traced.
        if (modules == null && File.Exists(_configPath))
          Report("Config unreadable — trying backup fallback chain");
        else
          Trace("Config has no modules — trying backup fallback chain");
        return LoadModulesWithFallback();
      }
      catch (Exception ex)
      {
        Report("Failed to load modules — trying backup fallback chain", ex);
        return LoadModulesWithFallback();
      }
    }
  }

  // Fallback chain when config.json is missing or corrupt:
  // 1. backup_* snapshot folders (backups/ first, then the data folder)
  // 2. Legacy backup_*.json flat files (same order)
  // 3. backup_db.json (legacy export)
  private List<ModuleSnapshot> LoadModulesWithFallback()
  {
    var dataDir = Path.GetDirectoryName(_configPath)!;
    var backupsRoot = Path.Combine(dataDir, "backups");

    var modules =
      TryRestoreFromSnapshotDirs(backupsRoot) ??
      TryRestoreFromSnapshotDirs(dataDir);
    if (modules != null) return modules;

    modules =
      TryRestoreFromLegacyBackups(backupsRoot) ??
      TryRestoreFromLegacyBackups(dataDir);
    if (modules != null) return modules;

    // backup_db.json: last-resort fallback.
    modules = TryLoadModulesFromFile(Path.Combine(dataDir, "backup_db.json"));
    if (modules != null && modules.Count > 0)
      return modules;

    Trace("No backup found — returning empty module list");
    return new List<ModuleSnapshot>();
  }

  // Restore order: scan the timestamped folders (ordered descending) and copy
  // the first valid `config.json` to primary. Prefers the most recent backup;
  // falls back to older ones if newer is corrupt.
  private List<ModuleSnapshot>? TryRestoreFromSnapshotDirs(string rootDir)
  {
    try
    {
      if (!Directory.Exists(rootDir)) return null;
      // Folders whose suffix matches neither timestamp format are skipped entirely.
      var dirs = new DirectoryInfo(rootDir)
        .GetDirectories("backup_*")
        .Select(d => new { Dir = d, Ts = ParseSnapshotTimestamp(d.Name) })
        .Where(x => x.Ts.HasValue)
        .OrderByDescending(x => x.Ts!.Value)
        .ToList();

      foreach (var entry in dirs)
      {
        var candidate = Path.Combine(entry.Dir.FullName, "config.json");
        var modules = TryLoadModulesFromFile(candidate);
        if (modules != null && modules.Count > 0)
        {
          // A failed write is ignored, and the modules are still returned. A readable config
          // keeps its settings and only its modules are replaced.
          if (IsParseableJsonObject(_configPath))
            SaveModules(modules);
          else
            CopyFileToConfig(candidate);
          return modules;
        }
      }
    }
    catch { }
    return null;
  }

  private List<ModuleSnapshot>? TryRestoreFromLegacyBackups(string rootDir)
  {
    try
    {
      if (!Directory.Exists(rootDir)) return null;
      var files = new DirectoryInfo(rootDir)
        .GetFiles("backup_*.json")
        .OrderByDescending(f => f.CreationTime)
        .ToList();
      foreach (var file in files)
      {
        var modules = TryLoadModulesFromFile(file.FullName);
        if (modules != null && modules.Count > 0)
        {
          if (IsParseableJsonObject(_configPath))
            SaveModules(modules);
          else
            CopyFileToConfig(file.FullName);
          return modules;
        }
      }
    }
    catch { }
    return null;
  }

  /// <summary>
  /// When both "modules" and "items" are present, "modules" wins. A JSON null list yields null.
  /// </summary>
  private static List<ModuleSnapshot>? TryLoadModulesFromFile(string path)
  {
    try
    {
      if (!File.Exists(path)) return null;
      var json = File.ReadAllText(path);
      using var doc = JsonDocument.Parse(json);
      if (doc.RootElement.TryGetProperty("modules", out var elt))
        return JsonSerializer.Deserialize<List<ModuleSnapshot>>(elt.GetRawText(), JsonOptions);
      // Legacy files store the list under "items".
      if (doc.RootElement.TryGetProperty("items", out var legacyElt))
        return JsonSerializer.Deserialize<List<ModuleSnapshot>>(legacyElt.GetRawText(), JsonOptions);
    }
    catch { }
    return null;
  }

  private void CopyFileToConfig(string sourcePath)
  {
    try { File.Copy(sourcePath, _configPath, overwrite: true); }
    catch { }
  }

  // "backup_2026-01-24_15-43-38[-fff][_<32 hex>]" -> DateTime | "backup_20260124_154338" -> DateTime.
  private static DateTime? ParseSnapshotTimestamp(string folderName)
  {
    if (!folderName.StartsWith("backup_", StringComparison.OrdinalIgnoreCase))
      return null;
    var raw = folderName.Substring("backup_".Length);
    // BackupService's snapshots carry milliseconds and a 32-hex instance token after the time.
    if (raw.Length > 33 && raw[^33] == '_' && Guid.TryParseExact(raw[^32..], "N", out _))
      raw = raw[..^33];
    // The dashed and compact forms parse to the same DateTime, so folders of both styles sort
    // together. AssumeLocal only affects the ordering.
    if (DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd_HH-mm-ss", "yyyy-MM-dd_HH-mm-ss-fff" },
          System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.AssumeLocal, out var dashed))
      return dashed;
    if (DateTime.TryParseExact(raw, "yyyyMMdd_HHmmss",
          System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.AssumeLocal, out var compact))
      return compact;
    return null;
  }

  public void SaveModules(List<ModuleSnapshot> modules)
  {
    lock (_configLock)
    {
      try
      {
        var fullConfig = LoadFullConfig();
        var newModulesElement = JsonSerializer.SerializeToElement(modules, JsonOptions);

        // Flush-guard: skip the write when nothing changed.
        if (fullConfig.TryGetValue("modules", out var cur)
            && JsonElement.DeepEquals(cur, newModulesElement))
          return;

        fullConfig["modules"] = newModulesElement;
        WriteConfig(fullConfig);
      }
      catch (Exception ex)
      {
        Report("Failed to save modules", ex);
      }
    }
  }

  public RuntimeState LoadState()
  {
    lock (_stateLock)
    {
      try
      {
        // State has no recovery path. A missing, corrupt or null file yields defaults, and a
        // leftover state.json.tmp is never read.
        if (!File.Exists(_statePath)) return new RuntimeState();
        var json = File.ReadAllText(_statePath);
        return JsonSerializer.Deserialize<RuntimeState>(json, JsonOptions) ?? new RuntimeState();
      }
      catch (Exception)
      {
        return new RuntimeState();
      }
    }
  }

  public void SaveState(RuntimeState state)
  {
    lock (_stateLock)
    {
      try
      {
        AtomicWrite(_statePath, state);
      }
      catch (Exception)
      {
        // Non-fatal: state is best-effort.
      }
    }
  }

  private Dictionary<string, JsonElement> LoadFullConfig()
  {
    // One retry after a recovery attempt; a file that STILL fails to parse
    // is reported before an empty root is returned.
    for (var attempt = 0; attempt < 2; attempt++)
    {
      try
      {
        if (!File.Exists(_configPath))
          return new Dictionary<string, JsonElement>();
        // A root of JSON null deserializes to null and becomes an empty root without triggering
        // recovery. A non-object root throws and does trigger recovery.
        var config = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
          File.ReadAllText(_configPath), JsonOptions);
        return config ?? new Dictionary<string, JsonElement>();
      }
      catch (Exception ex)
      {
        // Recovery is tried only on the first failure. The second pass re-reads whatever recovery
        // put in place.
        if (attempt == 0 && TryRecoverConfigFile()) continue;
        Report("Failed to load full config — proceeding with empty root", ex);
        return new Dictionary<string, JsonElement>();
      }
    }
    return new Dictionary<string, JsonElement>();
  }

  // Attempts to restore a valid config.json from writer-owned siblings:
  // .tmp (a write the previous process crashed before flipping over) first,
  // then .bak (prior generation). Returns true if the primary is now parseable.
  private bool TryRecoverConfigFile()
  {
    try
    {
      // True here does not guarantee typed deserialization will succeed. A parseable object with
      // badly typed members passes this check and fails again in the caller.
      if (IsParseableJsonObject(_configPath))
        return true;

      // Current content is bad — stash it as .corrupt for forensics BEFORE
      // any restore overwrites it.
      if (File.Exists(_configPath))
      {
        // Fixed name, so only the latest corrupt copy is kept.
        try { File.Copy(_configPath, _configPath + ".corrupt", overwrite: true); }
        catch { }
      }

      // Order matters in a crash race: a good .tmp means the process died
      // before the rename — promoting it restores the last COMPLETE write.
      // Only when .tmp is broken do we fall back to .bak.
      foreach (var candidate in new[] { _configPath + ".tmp", _configPath + ".bak" })
      {
        if (!IsParseableJsonObject(candidate))
          continue;
        // The candidate file stays on disk after the copy.
        File.Copy(candidate, _configPath, overwrite: true);
        Report($"config.json was missing or corrupt — recovered from " +
               $"{Path.GetFileName(candidate)}");
        return true;
      }
    }
    catch (Exception ex)
    {
      Report("config.json recovery attempt failed", ex);
    }
    return false;
  }

  private static bool IsParseableJsonObject(string path)
  {
    try
    {
      if (!File.Exists(path)) return false;
      using var doc = JsonDocument.Parse(File.ReadAllText(path));
      return doc.RootElement.ValueKind == JsonValueKind.Object;
    }
    catch
    {
      return false;
    }
  }

  private void WriteConfig(Dictionary<string, JsonElement> root)
  {
    // One config.bak per process run, copied from the current file only if
    // it parses. Taken BEFORE AtomicWrite so the .bak always predates the
    // write it guards.
    if (!_sessionBackupDone)
    {
      // Set before the try, so a failed backup is not retried later in this run.
      _sessionBackupDone = true;
      try
      {
        // An unparseable primary never overwrites an existing .bak.
        if (IsParseableJsonObject(_configPath))
        {
          File.Copy(_configPath, _configPath + ".bak", overwrite: true);
          RestrictUnixPermissions(_configPath + ".bak");
        }
      }
      catch
      {
        // .bak is a best-effort extra copy; the primary write still proceeds.
      }
    }

    AtomicWrite(_configPath, root);
  }

  // Write to tmp, flush, then rename. Prevents partial writes + lets us recover
  // if the process crashes mid-write (we can read .tmp on next load).
  private static void AtomicWrite(string path, object data)
  {
    var dir = Path.GetDirectoryName(path)!;
    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

    // Fixed sibling name. Writers to the same path are serialized only by the per-file lock, and
    // FileShare.None makes any overlapping open fail instead of interleaving.
    var tmpPath = path + ".tmp";
    var json = JsonSerializer.Serialize(data, JsonOptions);

    using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
    using (var sw = new StreamWriter(fs))
    {
      sw.Write(json);
      sw.Flush();
      // Pushes OS buffers to storage before the rename. Without this, a power loss after the
      // rename could leave the renamed file empty or partial.
      fs.Flush(flushToDisk: true);
    }

    // Set on the temp file so the mode travels with the rename, and the final file is never
    // replaced with broader permissions.
    RestrictUnixPermissions(tmpPath);
    // overwrite: true is required because the target normally exists.
    File.Move(tmpPath, path, overwrite: true);
  }

  // Restrict a file to owner-only (0600) on Unix, since config.json carries
  // the license. No-op on Windows.
  private static void RestrictUnixPermissions(string path)
  {
    if (System.OperatingSystem.IsWindows()) return;
    try
    {
      File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    catch (PlatformNotSupportedException) { /* exotic FS without permission bits */ }
    catch (UnauthorizedAccessException) { /* not our file / not permitted */ }
    catch (IOException) { /* best-effort hardening only */ }
  }
}
