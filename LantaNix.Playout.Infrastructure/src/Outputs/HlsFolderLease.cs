namespace LantaNix.Playout.Infrastructure.Outputs;

using System.Diagnostics;
using System.Text.Json;

/// <summary>
/// Holds an exclusive lock file inside an HLS output folder. Ownership depends
/// on the operating system's exclusive file lock; recorded identity explains a stale crash.
/// </summary>
internal sealed class HlsFolderLease : IDisposable
{
    // A writer record contains a few short fields; anything substantially larger is not trusted.
    private const int MaximumRecordBytes = 2048;

    private readonly FileStream file;
    private WriterIdentity? writer;
    private int disposed;

    private HlsFolderLease(FileStream file)
    {
        this.file = file;
    }

    internal string Folder => Path.GetDirectoryName(file.Name)!;

    internal void AssertHeld()
    {
        // Any use after Dispose would make the lifetime contract ambiguous.
        ObjectDisposedException.ThrowIf(disposed != 0, this);
    }

    internal void AssertNoLiveWriter()
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        // Existing files are never published until the recorded writer has stopped.
        if (writer is not null && IsAlive(writer))
        {
            throw new HlsFolderInUseException(Folder, new IOException($"HLS writer PID {writer.ProcessId} is still running."));
        }
    }

    internal static HlsFolderLease Acquire(string folder)
    {
        try
        {
            return AcquireCore(folder);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            && exception is not HlsFolderInUseException and not HlsFolderOwnershipUnverifiedException)
        {
            // Narrow the outcome so status and startup can explain that the other channel was never displaced.
            throw new HlsFolderUnavailableException(folder, exception);
        }
    }

    private static HlsFolderLease AcquireCore(string folder)
    {
        // The folder is canonicalised before locking, so link spellings of one destination lock
        // the same file.
        var path = HlsDestinationConflicts.CanonicalFolder(folder);
        Directory.CreateDirectory(path);
        FileStream lockFile;
        try
        {
            // FileShare.None makes the operating system lock the real ownership token for as long
            // as this stream stays open.
            lockFile = new(Path.Combine(path, ".lantanix-hls.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
        {
            throw new HlsFolderInUseException(path, exception);
        }

        try
        {
            // A stale record from a crashed writer is allowed. Only a live matching process blocks
            // acquisition.
            var previous = ReadWriter(lockFile);
            // A held lock with a live identity is authoritative, even if another process changed files.
            if (previous is not null && IsAlive(previous))
            {
                throw new HlsFolderInUseException(path, new IOException($"Previous HLS writer PID {previous.ProcessId} is still running."));
            }

            return new(lockFile);
        }
        catch (IOException exception) when (exception is not HlsFolderInUseException)
        {
            lockFile.Dispose();
            throw new HlsFolderOwnershipUnverifiedException(path, exception);
        }
        catch
        {
            lockFile.Dispose();
            throw;
        }
    }

    internal void RegisterWriter(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        // Status can explain a lost startup race; the owner is never displaced.
        WriterIdentity identity = new(1, Environment.MachineName, process.Id, process.StartTime.ToUniversalTime().Ticks);
        // Registering the same process again leaves the file untouched.
        if (writer == identity)
        {
            return;
        }

        // Another live process may have claimed the folder while FFmpeg was starting.
        if (writer is not null && IsAlive(writer))
        {
            throw new HlsFolderInUseException(Folder, new IOException($"Previous HLS writer PID {writer.ProcessId} is still running."));
        }

        // Record the writer's identity in the held lock file.
        file.Position = 0;
        // The file is truncated before writing, so leftover bytes from a longer earlier record
        // cannot corrupt the JSON.
        file.SetLength(0);
        JsonSerializer.Serialize(file, identity);
        // The record is flushed to disk, so a crash still leaves an identity that the next start
        // can check.
        file.Flush(flushToDisk: true);
        writer = identity;
    }

    private static WriterIdentity? ReadWriter(FileStream file)
    {
        if (file.Length == 0)
        {
            return null;
        }

        // Oversized records are rejected before parsing.
        if (file.Length > MaximumRecordBytes)
        {
            throw new IOException("The previous HLS writer record is too large to verify safely.");
        }

        try
        {
            var identity = JsonSerializer.Deserialize<WriterIdentity>(file);
            // Reject any record whose identity cannot be compared exactly.
            if (identity is null || identity.Version != 1 || string.IsNullOrWhiteSpace(identity.Machine)
                || identity.ProcessId <= 0 || identity.StartedUtcTicks <= 0 || identity.StartedUtcTicks > DateTime.MaxValue.Ticks)
            {
                throw new IOException("The previous HLS writer record is not valid. Ownership could not be verified.");
            }

            return identity;
        }
        catch (JsonException exception)
        {
            throw new IOException("The previous HLS writer record is unreadable. Ownership could not be verified.", exception);
        }
    }

    private static bool IsAlive(WriterIdentity writer)
    {
        // A lock on another machine cannot be diagnosed here; refuse to steal it.
        if (!writer.Machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("The previous HLS writer belongs to another computer. Ownership could not be verified.");
        }

        try
        {
            using var process = Process.GetProcessById(writer.ProcessId);
            // The start time is compared too, so a reused PID counts as dead rather than alive.
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == writer.StartedUtcTicks;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no such process exists, which means the
            // writer is gone.
            return false;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new IOException("The previous HLS writer could not be inspected. Ownership could not be verified.", exception);
        }
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes concurrent or repeated Dispose calls run the release only
        // once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Clear only this writer's metadata; never remove a live writer's identity.
            if (writer is not null && !IsAlive(writer))
            {
                file.SetLength(0);
                file.Flush(flushToDisk: true);
            }
        }
        catch (IOException)
        {
            // Releasing the lock still lets a later process verify an unreadable or stale file.
        }
        finally
        {
            file.Dispose();
        }
    }

    private sealed record WriterIdentity(
        int Version,
        string Machine,
        int ProcessId,
        long StartedUtcTicks);
}
