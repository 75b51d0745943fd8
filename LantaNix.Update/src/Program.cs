/*
 * Records an update operation in an append-only journal file and runs an owned updater process
 * inside an installation barrier. It then decides whether the result is verified, unchanged or in
 * need of recovery. Each journal line carries the request, the owning process's identity and,
 * optionally, the updater's identity, and is flushed to disk. Both RunAsync overloads turn their
 * verifier into a function that returns a hold and pass it to RunCoreAsync. RunCoreAsync begins
 * the barrier, starts the process and waits for it to exit, then confirms completion only after a
 * verified success or a failure the caller reports as untouched.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.IO.Compression;
using LiveTv.Updates;
using LantaNix.Core.Abstractions.Platform;
using Velopack;
using Velopack.Sources;

namespace LantaNix.Update;

/// <summary>
/// Each instance writes one newly created JSON-lines file named after its own operation id.
/// </summary>
sealed class UpdateOperationJournal : IDisposable
{
    private readonly FileStream _file;
    private readonly DetachedUpdateRequest _request;
    private readonly string _root;
    private readonly int _ownerPid;
    private readonly long _ownerStart;
    internal Guid OperationId { get; } = Guid.NewGuid();

    internal UpdateOperationJournal(string root, DetachedUpdateRequest request)
    {
        _request = request;
        _root = root;
        using var process = Process.GetCurrentProcess();
        _ownerPid = process.Id;
        // Recording the start time as well as the pid distinguishes this owner from a later
        // process that reuses the same pid.
        _ownerStart = process.StartTime.ToUniversalTime().Ticks;
        var path = Path.Combine(root, "lantanix-update-" + OperationId.ToString("N") + ".jsonl");
        // CreateNew throws if the file already exists, WriteThrough bypasses the OS write cache,
        // and FileShare.Read lets readers watch the records while writing continues.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        // If verification fails the constructor never returns an object, so the stream is disposed
        // here before rethrowing.
        try { DetachedUpdateOwner.VerifyOpenedPath(_file, path); } catch { _file.Dispose(); throw; }
    }

    /// <summary>
    /// Updater fields are null when no process is given, and only the exception's type name is
    /// stored.
    /// </summary>
    internal void Append(string state, Process? updater = null, Exception? failure = null)
    {
        var record = new {
            SchemaVersion = 2, OperationId = OperationId.ToString("N"), State = state, AtUtc = DateTimeOffset.UtcNow,
            InstallationRoot = _root, _request.ApplicationId, _request.Version, _request.Channel,
            _request.PackageFileName, _request.PackageSize, _request.PackageSha256,
            _request.UpdaterSha256, _request.ParentProcessId, _request.ParentStartTimeUtcTicks,
            OwnerProcessId = _ownerPid, OwnerStartTimeUtcTicks = _ownerStart, UpdaterProcessId = updater?.Id, UpdaterStartTimeUtcTicks = updater?.StartTime.ToUniversalTime().Ticks,
            ErrorType = failure?.GetType().Name
        };
        var json = JsonSerializer.Serialize(record);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json + "\n");
        _file.Write(bytes);
        // Flush(true) forces the line to disk, so each recorded state survives a crash right after
        // Append returns.
        _file.Flush(true);
    }

    public void Dispose() => _file.Dispose();
}

[SupportedOSPlatform("windows")]
internal static class UpdateProcessLifetime
{
    internal static async Task RunAsync(InstallationUpdateBarrier installation, Func<Process> startOwnedProcess,
        Func<Task<bool>> verifyInstalledResult, CancellationToken cancellationToken,
        Action<Process>? processStarted = null, Action? beforeVerifiedCompletion = null, Guid? operationId = null, Func<bool>? untouchedAfterFailure = null)
    {
        ArgumentNullException.ThrowIfNull(verifyInstalledResult);
        await RunCoreAsync(installation, startOwnedProcess, async () =>
        {
            // A false result becomes an IOException demanding recovery, and no hold object is
            // returned.
            if (!await verifyInstalledResult().ConfigureAwait(false)) throw new IOException("The installed result could not be verified; installation recovery is required.");
            return null;
        }, cancellationToken, processStarted, beforeVerifiedCompletion, operationId, untouchedAfterFailure).ConfigureAwait(false);
    }

    internal static Task RunAsync(InstallationUpdateBarrier installation, Func<Process> startOwnedProcess,
        InstalledUpdateVerifier expectedPayload, string currentDirectory, CancellationToken cancellationToken,
        Action<Process>? processStarted = null, Action? beforeVerifiedCompletion = null, Guid? operationId = null, Func<bool>? untouchedAfterFailure = null)
    {
        ArgumentNullException.ThrowIfNull(expectedPayload);
        // Verification ignores the caller's token, so a late cancellation cannot skip checking the
        // installed result.
        return RunCoreAsync(installation, startOwnedProcess, async () => await expectedPayload.VerifyAndHoldAsync(currentDirectory, CancellationToken.None).ConfigureAwait(false),
            cancellationToken, processStarted, beforeVerifiedCompletion, operationId, untouchedAfterFailure);
    }

    private static async Task RunCoreAsync(InstallationUpdateBarrier installation, Func<Process> startOwnedProcess,
        Func<Task<IDisposable?>> verifyAndHold, CancellationToken cancellationToken,
        Action<Process>? processStarted = null, Action? beforeVerifiedCompletion = null, Guid? operationId = null, Func<bool>? untouchedAfterFailure = null)
    {
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(startOwnedProcess);
        // Cancellation is honoured only before the barrier begins, because the later wait uses
        // CancellationToken.None.
        cancellationToken.ThrowIfCancellationRequested();
        using var update = installation.BeginUpdate(operationId ?? Guid.NewGuid());
        using var process = startOwnedProcess() ?? throw new InvalidOperationException("The updater did not return an owned process.");
        Exception? observationFailure = null;
        // A failing observer is recorded and only rethrown after exit, so the updater is still
        // waited for.
        try { processStarted?.Invoke(process); }
        catch (Exception ex) { observationFailure = ex; }
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        if (observationFailure is not null) throw new IOException("The update process observation could not be recorded; recovery is required.", observationFailure);
        if (process.ExitCode != 0)
        {
            // Only when the caller confirms nothing changed is the barrier confirmed and
            // UpdateNotAppliedException thrown; otherwise the IOException leaves it unconfirmed.
            if (untouchedAfterFailure?.Invoke() == true)
            {
                update.ConfirmVerifiedCompletion();
                throw new UpdateNotAppliedException(process.ExitCode);
            }
            throw new IOException($"Updater exited with code {process.ExitCode}; installation recovery is required.");
        }
        // The verified hold is still held when completion is confirmed and is released on return.
        using var installed = await verifyAndHold().ConfigureAwait(false);
        beforeVerifiedCompletion?.Invoke();
        update.ConfirmVerifiedCompletion();
    }
}
