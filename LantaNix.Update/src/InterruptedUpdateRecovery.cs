/*
 * Recovers an update operation whose updater was interrupted: it checks that an independently
 * supplied full release matches the operation's journal and that the installed files match that
 * release, then writes a durable proof file. RecoverAsync takes the installation's recovery
 * barrier and reads and validates a journal of 3 to 5 JSON lines. It then checks that the recorded
 * owner, parent and updater processes are gone, verifies Update.exe and the package against their
 * hashes, and verifies the current directory against the package contents. Completion is confirmed
 * on the barrier only after the proof is flushed, so any exception before that leaves the recovery
 * unconfirmed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions.Platform;
using Velopack;

namespace LantaNix.Update;

[SupportedOSPlatform("windows")]
internal static class InterruptedUpdateRecovery
{
    /// <summary>
    /// Every failed check throws rather than returning a status, so a returned Result means all
    /// checks passed and the barrier was confirmed.
    /// </summary>
    internal static async Task<Result> RecoverAsync(
        string installationRoot,
        Guid operationId,
        VelopackAsset authenticatedRelease,
        string channel,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(authenticatedRelease);
        ct.ThrowIfCancellationRequested();
        // The package is later read as the source of the expected installed files, so only a full
        // release is accepted.
        if (authenticatedRelease.Type != VelopackAssetType.Full)
        {
            throw new InvalidDataException("Recovery requires an independently authenticated full release.");
        }

        var barrier = InstallationUpdateBarrier.ForExecutableDirectory(installationRoot);
        // The recovery scope stays open for the whole method and is confirmed only on the last
        // step, so an early throw disposes it unconfirmed.
        using var recovery = barrier.BeginRecovery(operationId);
        var root = barrier.RootDirectory;
        // The operation id is formatted as 32 hex digits without hyphens, the same text that each
        // record's OperationId must equal.
        var journalPath = Path.Combine(root, "lantanix-update-" + operationId.ToString("N") + ".jsonl");
        using var journal = OpenRegular(journalPath);
        var records = await ReadJournalAsync(journal, ct).ConfigureAwait(false);
        // Indexing before validation cannot go out of range because ReadJournalAsync returns at
        // least three records.
        var first = records[0];
        ValidateRecords(records, operationId, root);

        // Package identity comes from the authenticated release, while the updater hash and parent
        // process come from the journal, which must then agree with that release.
        var selected = new DetachedUpdateRequest(
            1,
            root,
            authenticatedRelease.FileName,
            authenticatedRelease.Size,
            authenticatedRelease.SHA256,
            first.UpdaterSha256,
            authenticatedRelease.PackageId,
            authenticatedRelease.Version?.ToString() ?? string.Empty,
            channel,
            first.ParentProcessId,
            first.ParentStartTimeUtcTicks,
            TerminateAlreadyValidatedOwner: false);
        DetachedUpdateOwner.Validate(selected);
        // The hash is compared case-insensitively here because both sides are hex text, while
        // records inside the journal must match each other exactly.
        if (first.ApplicationId != selected.ApplicationId ||
            first.Version != selected.Version ||
            first.Channel != selected.Channel ||
            first.PackageFileName != selected.PackageFileName ||
            first.PackageSize != selected.PackageSize ||
            !first.PackageSha256.Equals(selected.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The independent release does not match this interrupted operation.");
        }

        // Each recorded process must no longer exist. records[2] is the applying record, the only
        // one whose updater fields are validated as present, so the null-forgiving reads hold.
        EnsureTerminated(first.OwnerProcessId, first.OwnerStartTimeUtcTicks);
        EnsureTerminated(first.ParentProcessId, first.ParentStartTimeUtcTicks);
        var launched = records[2];
        EnsureTerminated(launched.UpdaterProcessId!.Value, launched.UpdaterStartTimeUtcTicks!.Value);
        var updaterPath = Path.Combine(root, "Update.exe");
        // Update.exe is checked only against the hash recorded in the journal; null is passed
        // where the package call passes its size.
        using var updater = await DetachedUpdateOwner.OpenVerifiedAsync(
            updaterPath,
            null,
            selected.UpdaterSha256,
            ct).ConfigureAwait(false);
        // This check runs here and again after the installed tree is verified, so an updater that
        // starts while verification runs is also caught.
        EnsureNoInstalledUpdaterIsRunning(root);
        using var package = await DetachedUpdateOwner.OpenVerifiedAsync(
            Path.Combine(root, "packages", selected.PackageFileName),
            selected.PackageSize,
            selected.PackageSha256,
            ct).ConfigureAwait(false);
        var expected = await InstalledUpdateVerifier.ReadAsync(
            package,
            selected.ApplicationId,
            selected.Version,
            selected.Channel,
            ct).ConfigureAwait(false);
        // The returned handle lives until the method returns, so whatever it holds spans the proof
        // write and the confirmation.
        using var installed = await expected.VerifyAndHoldAsync(
            Path.Combine(root, "current"),
            ct).ConfigureAwait(false);
        EnsureNoInstalledUpdaterIsRunning(root);
        ct.ThrowIfCancellationRequested();

        // A fresh GUID name with CreateNew means no existing file is overwritten, and each
        // recovery gets its own proof.
        var proofPath = Path.Combine(root, "lantanix-recovery-" + Guid.NewGuid().ToString("N") + ".json");
        using var proof = new FileStream(
            proofPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            4096,
            FileOptions.WriteThrough);
        DetachedUpdateOwner.VerifyOpenedPath(proof, proofPath);
        // The proof repeats the release identity and the file count that is also returned in
        // Result. atUtc is the time of writing the proof, not any journal time.
        var proofBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            operationId = operationId.ToString("N"),
            state = "verified-before-admission",
            installationRoot = root,
            atUtc = DateTimeOffset.UtcNow,
            applicationId = selected.ApplicationId,
            releaseVersion = selected.Version,
            channel = selected.Channel,
            packageFileName = selected.PackageFileName,
            packageSize = selected.PackageSize,
            packageSha256 = selected.PackageSha256,
            filesVerified = expected.FileCount,
        });
        await proof.WriteAsync(proofBytes, ct).ConfigureAwait(false);
        // Flushing before confirmation means a confirmed recovery has its proof on disk. A
        // cancellation after this point leaves the proof file but skips confirmation.
        proof.Flush(flushToDisk: true);
        ct.ThrowIfCancellationRequested();
        recovery.ConfirmVerifiedCompletion();
        return new Result(operationId, expected.FileCount, proofPath);
    }

    private static FileStream OpenRegular(string path)
    {
        // Directories and reparse points, such as symbolic links or junctions, are rejected before
        // the file is opened.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("A recovery journal must be a regular file.");
        }

        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            DetachedUpdateOwner.VerifyOpenedPath(stream, path);
            return stream;
        }
        catch
        {
            // The stream is disposed when path verification throws, so no open handle escapes to
            // the caller.
            stream.Dispose();
            throw;
        }
    }

    internal static async Task<Record[]> ReadJournalAsync(FileStream stream, CancellationToken ct)
    {
        // Empty journals and any journal over 262,144 bytes are rejected, which also keeps the int
        // cast below from overflowing.
        if (stream.Length is <= 0 or > 256 * 1024)
        {
            throw new InvalidDataException("The recovery journal is not bounded.");
        }

        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        // Decoding throws on invalid UTF-8. Every record must end in '\n', so three records give
        // four pieces with an empty last one; 4 to 6 pieces means 3 to 5 records, and a missing
        // final newline fails.
        var lines = new UTF8Encoding(false, true).GetString(bytes).Split('\n');
        if (lines.Length is < 4 or > 6 || lines[^1] != "")
        {
            throw new InvalidDataException("The recovery journal is incomplete.");
        }

        var records = new List<Record>();
        foreach (var line in lines[..^1])
        {
            if (line.Length > 16 * 1024)
            {
                throw new InvalidDataException("The recovery record is too large.");
            }
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 4 });
            // A line that repeats a property name is rejected: with two State fields, for example,
            // the distinct-name count falls below the total.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                document.RootElement.EnumerateObject().Select(static p => p.Name).Distinct(StringComparer.Ordinal).Count() !=
                    document.RootElement.EnumerateObject().Count())
            {
                throw new InvalidDataException("The recovery record is ambiguous.");
            }
            // Unknown properties and absent constructor parameters fail deserialization, and a
            // bare JSON null yields null, which is rejected.
            records.Add(JsonSerializer.Deserialize<Record>(line, new JsonSerializerOptions
            {
                MaxDepth = 4,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                RespectRequiredConstructorParameters = true,
            }) ?? throw new InvalidDataException("Missing recovery record."));
        }
        return records.ToArray();
    }

    /// <summary>
    /// Checks the first record's package and process identities, then the state sequence, then that
    /// every record repeats the first record's identity and names physicalRoot, compared
    /// case-insensitively.
    /// </summary>
    internal static void ValidateRecords(Record[] records, Guid operationId, string physicalRoot)
    {
        var first = records[0];
        // The four names must be non-blank, and both hashes must be exactly 64 hex digits in
        // either case, the length of a hex SHA-256.
        if (new[] { first.ApplicationId, first.Version, first.Channel, first.PackageFileName }
                .Any(string.IsNullOrWhiteSpace) ||
            first.PackageSha256 is not { Length: 64 } packageHash ||
            !packageHash.All(Uri.IsHexDigit) ||
            first.UpdaterSha256 is not { Length: 64 } updaterHash ||
            !updaterHash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Invalid recovery package identity.");
        }

        // Accepted sequences are prepared, committed, applying, then optionally verified or
        // failed, or verified then failed. Four records may end in either state, but with five the
        // fourth must be verified.
        if (records[0].State != "prepared" ||
            records[1].State != "committed" ||
            records[2].State != "applying" ||
            records.Length >= 4 && records[3].State is not ("verified" or "failed") ||
            records.Length == 5 && (records[3].State != "verified" || records[4].State != "failed"))
        {
            throw new InvalidDataException("The interrupted updater launch is not fully recorded.");
        }
        if (first.ParentProcessId <= 0 ||
            first.OwnerProcessId <= 0 ||
            first.ParentProcessId == first.OwnerProcessId ||
            first.ParentStartTimeUtcTicks <= 0 ||
            first.OwnerStartTimeUtcTicks <= 0)
        {
            throw new InvalidDataException("Invalid recovery process identity.");
        }

        for (var index = 0; index < records.Length; index++)
        {
            var record = records[index];
            // Schema version 2 is required on every line. The operation id is compared as plain
            // hex text, so a hyphenated form of the same GUID fails.
            if (record.SchemaVersion != 2 ||
                record.OperationId != operationId.ToString("N") ||
                !string.Equals(record.InstallationRoot, physicalRoot, StringComparison.OrdinalIgnoreCase) ||
                record.AtUtc == default ||
                record.ApplicationId != first.ApplicationId ||
                record.Version != first.Version ||
                record.Channel != first.Channel ||
                record.PackageFileName != first.PackageFileName ||
                record.PackageSize != first.PackageSize ||
                record.PackageSha256 != first.PackageSha256 ||
                record.UpdaterSha256 != first.UpdaterSha256 ||
                record.ParentProcessId != first.ParentProcessId ||
                record.ParentStartTimeUtcTicks != first.ParentStartTimeUtcTicks ||
                record.OwnerProcessId != first.OwnerProcessId ||
                record.OwnerStartTimeUtcTicks != first.OwnerStartTimeUtcTicks)
            {
                throw new InvalidDataException("Recovery journal identities do not agree.");
            }

            // Only the applying record carries the updater's process id and start time, which must
            // be positive and differ from the parent and owner ids.
            if (index == 2)
            {
                if (record.UpdaterProcessId is not > 0 ||
                    record.UpdaterStartTimeUtcTicks is not > 0 ||
                    record.UpdaterProcessId == first.ParentProcessId ||
                    record.UpdaterProcessId == first.OwnerProcessId)
                {
                    throw new InvalidDataException("The updater identity is not recorded.");
                }
                continue;
            }

            if (record.UpdaterProcessId is not null || record.UpdaterStartTimeUtcTicks is not null)
            {
                throw new InvalidDataException("Unexpected updater identity outside its launch record.");
            }
        }
    }

    /// <summary>
    /// Returns when no process has this id. If one does, a different start time means the id now
    /// belongs to another process, which stops recovery instead of counting as terminated; a
    /// matching process must have exited.
    /// </summary>
    private static void EnsureTerminated(int pid, long startTimeUtcTicks)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return;
        }

        using (process)
        {
            // Reading SafeHandle opens a handle to the process, which the StartTime and HasExited
            // queries then use.
            _ = process.SafeHandle;
            if (process.StartTime.ToUniversalTime().Ticks != startTimeUtcTicks)
            {
                throw new IOException("A recovery process identity is ambiguous; manual repair is required.");
            }
            if (!process.HasExited)
            {
                throw new IOException("An interrupted update participant is still running.");
            }
        }
    }

    /// <summary>
    /// Fails when any process named Update runs from this installation's Update.exe. Module paths
    /// are put in \\?\ form before a case-insensitive comparison, so a match needs physicalRoot in
    /// that same form.
    /// </summary>
    private static void EnsureNoInstalledUpdaterIsRunning(string physicalRoot)
    {
        var expected = Path.Combine(physicalRoot, "Update.exe");
        foreach (var process in Process.GetProcessesByName("Update"))
        {
            using (process)
            {
                try
                {
                    _ = process.SafeHandle;
                    if (process.HasExited)
                    {
                        continue;
                    }
                    // A process whose image path cannot be read causes a failure instead of being
                    // skipped.
                    var fileName = process.MainModule?.FileName ??
                        throw new IOException("A native updater image cannot be identified safely.");
                    var normalized = Path.GetFullPath(fileName);
                    if (!normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
                    {
                        normalized = @"\\?\" + normalized;
                    }
                    // HasExited is checked again because the process may have ended while its path
                    // was being read.
                    if (normalized.Equals(expected, StringComparison.OrdinalIgnoreCase) && !process.HasExited)
                    {
                        throw new IOException("The installation's native updater is still running.");
                    }
                }
                catch (Win32Exception ex)
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    throw new IOException("A native updater process cannot be inspected safely.", ex);
                }
                catch (InvalidOperationException)
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    throw;
                }
            }
        }
    }

    internal sealed record Result(Guid OperationId, int FilesVerified, string ProofPath);

    /// <summary>
    /// Models one journal line. Every record repeats the identity fields of the first, and only the
    /// applying record sets the updater process fields.
    /// </summary>
    internal sealed record Record(
        int SchemaVersion,
        string OperationId,
        string State,
        DateTimeOffset AtUtc,
        string InstallationRoot,
        string ApplicationId,
        string Version,
        string Channel,
        string PackageFileName,
        long PackageSize,
        string PackageSha256,
        string UpdaterSha256,
        int ParentProcessId,
        long ParentStartTimeUtcTicks,
        int OwnerProcessId,
        long OwnerStartTimeUtcTicks,
        int? UpdaterProcessId,
        long? UpdaterStartTimeUtcTicks,
        string ErrorType);
}
