/*
 * Fixed-answer implementations of the auth, logger, backup and webhook service interfaces, for
 * tests that need such a service to return at once with a set result while writing, sending or
 * restoring nothing. The only state kept is UnlicensedAuth's Attempts count and the settable
 * ExternalSnapshotWriter on NoBackups.
 */
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;

namespace LantaNix.UI.Tests;

/// <summary>An unactivated licence: every activation is refused, licensed features are off.</summary>
internal sealed class UnlicensedAuth : IAuthService
{
    public bool IsAuthenticated => false;
    public LicenseTier Tier => LicenseTier.Free;
    public string MachineId => "TEST-MACHINE";
    /// <summary>
    /// The empty accessors drop every handler, so no subscriber is ever told of a change, and the
    /// licence state here never changes anyway.
    /// </summary>
    public event Action? IsAuthenticatedChanged { add { } remove { } }
    /// <summary>
    /// Raised by each Authenticate call even though every call fails, so a test can check that an
    /// activation code was actually tried.
    /// </summary>
    public int Attempts { get; private set; }
    public bool Authenticate(string code) { Attempts++; return false; }
    public void Deactivate() { }
    public void Reload() { }
    /// <summary>
    /// Every module type passes while the limit is three, so a refusal comes from the module count
    /// and not from the type.
    /// </summary>
    public bool IsModuleTypeAllowed(string moduleType) => true;
    public int GetModuleLimit() => 3;
    public bool IsFeatureAllowed(string feature) => false;
    public PlayoutAccess GetPlayoutAccess() => PlayoutAccess.Denied;
}

internal sealed class QuietLogger : ILoggerService
{
    /// <summary>
    /// Each logging call, including both Error overloads, discards its message and exception.
    /// </summary>
    public void Log(string source, int logLevel, string message, Exception? exception = null) { }
    public void Trace(string source, string message) { }
    public void Debug(string source, string message) { }
    public void Info(string source, string message) { }
    public void Warning(string source, string message) { }
    public void Error(string source, string message, Exception? exception = null) { }
    public void Fatal(string source, string message, Exception? exception = null) { }
    public void Error(string source, string message, Exception exception, object context) { }
    public void Reconfigure() { }
}

internal sealed class NoBackups : IBackupService
{
    public Task PerformBackupAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task CleanupOldBackupsAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// A writer assigned here is only stored; PerformBackupAsync never calls it.
    /// </summary>
    public Func<string, CancellationToken, Task>? ExternalSnapshotWriter { get; set; }
    public IReadOnlyList<BackupInfo> ListBackups() => [];
    /// <summary>
    /// Restores report failure and ListBackups is empty, so nothing can be restored.
    /// </summary>
    public Task<bool> RestoreBackupAsync(string snapshotName, CancellationToken ct = default) => Task.FromResult(false);
}

internal sealed class NoWebhooks : IWebhookService
{
    public Task SendNotificationAsync(string eventType, object data, string? messageKey, params object[] messageArgs) => Task.CompletedTask;
    /// <summary>
    /// Both test sends report false, as a failed send would, without any network traffic.
    /// </summary>
    public Task<bool> SendTestTelegramAsync(NotificationSettings notifications, string serverName) => Task.FromResult(false);
    public Task<bool> SendTestWebhookAsync(string url, string serverName) => Task.FromResult(false);
}
