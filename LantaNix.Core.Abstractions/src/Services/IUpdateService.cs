using System;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNix.Core.Abstractions.Services;

/// <summary>
/// Checks for newer builds and downloads and installs them.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks for updates. Returns true if a newer version than
    /// <see cref="CurrentVersion"/> is available.
    /// </summary>
    Task<bool> CheckForUpdateAsync(CancellationToken ct = default);

    /// <summary>
    /// Downloads the selected release installer and runs it.
    /// </summary>
    Task<UpdateInstallOutcome> DownloadAndInstallAsync(CancellationToken ct = default);

    /// <summary>Download only; does not launch the installer.</summary>
    Task<bool> DownloadAsync(CancellationToken ct = default);

    /// <summary>
    /// Optional runtime gate consulted before handing off to the installer.
    /// </summary>
    Func<CancellationToken, Task<MaintenanceVerdict>>? MaintenanceGate { get; set; }

    /// <summary>
    /// Optional backend-side preparation step before the installer hand-off.
    /// </summary>
    Func<CancellationToken, Task<UpdateMaintenanceAdmission>>? PrepareHandoff { get; set; }

    /// <summary>
    /// Optional UI exit routine used when the installer takes over.
    /// </summary>
    Action? RequestExitForUpdate { get; set; }

    /// <summary>
    /// AvailableVersion and Available are null when no newer build was found.
    /// </summary>
    string CurrentVersion { get; }
    string? AvailableVersion { get; }
    UpdateInstallReport? PreviousInstall { get; }
    AvailableUpdate? Available { get; }

    /// <summary>UTC time of the last successful check; null before the first.</summary>
    DateTimeOffset? LastSuccessfulCheckUtc { get; }

    /// <summary>True when update checks are failing.</summary>
    bool IsChecksFailing { get; }

    /// <summary>Operator-facing reason when <see cref="IsChecksFailing"/> is true.</summary>
    string? LastCheckFailure { get; }

    event EventHandler? Checked;
    /// <summary>
    /// Reports download progress as an int; the unit is not stated here.
    /// </summary>
    event Action<int>? DownloadProgress;

    /// <summary>Starts the periodic background check loop.</summary>
    void StartPeriodicChecks();

    /// <summary>Postpones the update prompt.</summary>
    void RemindLater();

    /// <summary>Records <see cref="AvailableVersion"/> as skipped so the next check no longer prompts for it.</summary>
    void SkipAvailableVersion();

    /// <summary>
    /// Marks the update prompt as shown for this process.
    /// </summary>
    void ReportPromptShown();

    /// <summary>
    /// Stable code for the most recent blocking outcome, or null.
    /// </summary>
    string? LastBlockingCode { get; }

}

/// <summary>
/// Values are explicit because callers branch on the outcome; HandedOff means the installer has
/// taken over from the app. The update service and the UI name the same values their own way.
/// </summary>
public enum UpdateInstallOutcome
{
    NothingToDo = 0,
    Applied = 1,
    Queued = 2,
    Failed = 3,
    HandedOff = 4,
    None = NothingToDo,
    Applying = Applied,
    Blocked = Queued,
    NotReady = Queued,
    StartedSilently = HandedOff,
    InstallerLaunched = HandedOff
}
