namespace LantaNix.Core.Abstractions.Services;

using LantaNix.Core.Abstractions.Processes;
using System.Text.Json;

/// <summary>
/// Information about a backup file.
/// </summary>
public sealed record BackupInfo(string Name, DateTime Timestamp, string Path)
{
    /// <summary>
    /// Formatted display name for UI (e.g., "2025-01-15 14:30:25")
    /// </summary>
    public string DisplayName => Timestamp.ToString(Name.Length == 63 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss");
}

/// <summary>
/// Snapshot of one module's settings. String members default to empty rather than null, so an unset
/// field reads as "".
/// </summary>
public sealed class ModuleSnapshot
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsRestart { get; set; }
    public bool IsAutostart { get; set; }
    public int RestartCounter { get; set; }
    /// <summary>
    /// Null when the snapshot carries no data. A JsonElement stays tied to the document it was
    /// parsed from.
    /// </summary>
    public JsonElement? Data { get; set; }

    /// <summary>Opaque per-module config blob captured at backup time.</summary>
    public JsonElement? ModuleConfig { get; set; }
};

/// <summary>
/// Both collections start empty, so a freshly created state never has null lists.
/// </summary>
public sealed class RuntimeState
{
    /// <summary>
    /// Process ids are stored as plain ints, with nothing tying them to the module statuses.
    /// </summary>
    public List<int> ActivePids { get; set; } = new();
    public Dictionary<string, string> ModuleStatuses { get; set; } = new();
};

/// <summary>Outcome of a maintenance admission decision.</summary>
public sealed record MaintenanceVerdict(
    bool CanApply,
    string? BlockingCode = null,
    string? Detail = null)
{
    /// <summary>Canonical "nothing wrong" verdict.</summary>
    public static MaintenanceVerdict Allowed { get; } = new(CanApply: true);
}

/// <summary>A maintenance verdict together with the reservation that holds it.</summary>
public sealed record UpdateMaintenanceAdmission(MaintenanceVerdict Verdict, IDisposable Reservation);

/// <summary>A release available to this host.</summary>
public sealed record AvailableUpdate(
    string Version,
    string Notes,
    long SizeBytes,
    bool IsImportant,
    bool IsDowngrade,
    bool ShouldPrompt,
    bool IsSkipped = false);

/// <summary>Result of downloading + staging an update. FailureCode is a machine-readable code.</summary>
public sealed record UpdateInstallReport(
    string Version,
    bool Succeeded,
    string? FailureCode);

/// <summary>
/// ModuleId must be given at creation and cannot change afterwards. Every other setting can be
/// edited.
/// </summary>
public sealed class ScheduledRestartConfig
{
    public required string ModuleId { get; init; }
    public bool Enabled { get; set; }
    /// <summary>
    /// EveryValue is read together with EveryUnit, which defaults to "hours".
    /// </summary>
    public int EveryValue { get; set; }
    public string DaysOfWeek { get; set; } = "";
    public string DaysOfMonth { get; set; } = "";
    /// <summary>
    /// Times and day lists are kept as raw strings and default to empty.
    /// </summary>
    public string At { get; set; } = "";
    public string LastRestartUtc { get; set; } = "";
    public string EveryUnit { get; set; } = "hours";
};
