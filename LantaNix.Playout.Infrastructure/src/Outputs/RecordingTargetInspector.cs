namespace LantaNix.Playout.Infrastructure.Outputs;

using System.IO;

/// <summary>Asks the disk whether a recording folder can take a show.</summary>
/// <remarks>
/// <para>
/// "Writable" is proven by creating and then removing a file rather than by
/// inspecting ACLs — those say what the account is granted, while the disk says
/// what it will actually allow (read-only media, a quota, a network drive that
/// dropped out). Creating the folder is part of the check because a first run
/// records into directories that do not exist yet.
/// </para>
/// </remarks>
public static class RecordingTargetInspector
{
    /// <summary>
    /// A null, empty or blank folder is reported as unwritable, and the disk is never touched.
    /// </summary>
    public static RecordingTargetState Inspect(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new RecordingTargetState(false, null, "No recording folder is configured.");
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".lantanix-write-probe-{Guid.NewGuid():N}");
            // A one-byte buffer is used, and DeleteOnClose removes the probe file when the stream
            // is disposed, even after a failed write. The GUID name keeps concurrent probes apart.
            using (var probeStream = File.Create(probe, 1, FileOptions.DeleteOnClose))
                // One byte, not zero: a filesystem that accepts an empty write is
                // not a reliable signal either way.
                probeStream.WriteByte(0);

            long? free = null;
            try { free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace; }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // A folder we can write but whose volume we cannot read (some UNC
                // and subst arrangements) is still usable.
            }
            // A writable folder can still have an unknown amount of free space.
            return new RecordingTargetState(true, free, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // The exception message is passed through as the detail shown to the operator.
            return new RecordingTargetState(false, null, exception.Message);
        }
    }
}
