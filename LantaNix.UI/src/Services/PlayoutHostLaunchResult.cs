namespace LantaNix.UI.Services;

/// <summary>
/// Outcome of an attempt to make sure the Playout host process is running.
/// </summary>
public sealed record PlayoutHostLaunchResult(
    bool Succeeded,
    bool AlreadyRunning,
    string? ExecutablePath,
    int? ProcessId,
    string? ErrorCode = null,
    string? ErrorMessage = null);
