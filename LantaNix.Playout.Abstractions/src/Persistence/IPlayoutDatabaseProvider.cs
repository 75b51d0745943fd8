/*
 * Defines the exceptions persistence code raises when protected output or live-input storage is
 * unavailable, when a channel must be stopped before its configuration can change, or when a save
 * operation is reused. LiveInputSaveOperation pairs a database generation with an operation ID,
 * and LiveInputSaveReceipt records the channel, input and revision for such a save, and whether it
 * created the input.
 */
namespace LantaNix.Playout.Abstractions.Persistence;

public sealed class OutputSecretProtectionException : InvalidOperationException
{
    public OutputSecretProtectionException()
        : base("Protected output password storage is unavailable.")
    {
    }
}

public sealed class OutputSecretPersistenceLockedException : InvalidOperationException
{
    public OutputSecretPersistenceLockedException()
        : base("Stop the channel before changing its output configuration.")
    {
    }
}

public sealed class LiveInputAuthenticationProtectionException : InvalidOperationException
{
    public LiveInputAuthenticationProtectionException()
        : base("Protected live-input authentication storage is unavailable.")
    {
    }
}

public sealed class LiveInputPersistenceLockedException : InvalidOperationException
{
    public LiveInputPersistenceLockedException()
        : base("Stop the channel before changing its live-input configuration.")
    {
    }
}

public sealed record LiveInputSaveOperation(
    string DatabaseGeneration,
    string OperationId)
{
    /// <summary>
    /// Throws ArgumentException if either ID is null, fails to parse, is the all-zero GUID, or is
    /// not already in its exact 32-digit "N" form; on success it returns without changing anything.
    /// </summary>
    public void Validate()
    {
        foreach (var value in new[] { DatabaseGeneration, OperationId })
        {
            // Comparing against ToString("N") rejects non-canonical text that still parses: an
            // uppercase ID parses to a GUID, but ToString("N") gives lowercase, so the strings
            // differ and the ID is refused.
            if (!Guid.TryParseExact(value, "N", out var guid)
                || guid == Guid.Empty
                || value != guid.ToString("N"))
            {
                throw new ArgumentException(
                    "Save identities must be nonempty canonical IDs.");
            }
        }
    }
}

public sealed record LiveInputSaveReceipt(
    LiveInputSaveOperation Operation,
    string ChannelId,
    string InputId,
    long Revision,
    bool IsCreate);

public sealed class LiveInputSaveOperationAlreadyUsedException : InvalidOperationException
{
    public LiveInputSaveOperationAlreadyUsedException()
        : base("This save operation already exists. Read its outcome before making another change.")
    {
    }
}

/// <summary>
/// Content is the master-schedule JSON (block/event tree).
/// </summary>
public sealed record ScheduleTemplateRecord(
    string Id,
    string ChannelId,
    string Name,
    int BlockCount,
    int EventCount,
    string ContentJson,
    DateTimeOffset CreatedAt,
    long Revision);

/// <summary>
/// Confirmation payload for rundown deletion.
/// </summary>
public sealed record RundownDeletion(
    string RundownId,
    DateOnly BroadcastDate,
    int VersionCount,
    string? PublishedVersionId);
