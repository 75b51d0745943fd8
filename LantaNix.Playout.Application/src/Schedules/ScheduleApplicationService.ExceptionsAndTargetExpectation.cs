/*
 * Exceptions raised by schedule operations, plus the target expectation an editor sends with a
 * schedule change. Lookups that find nothing derive from KeyNotFoundException, while conflicts and
 * blocked publications derive from InvalidOperationException. ScheduleTargetExpectation compares
 * the caller's view of a rundown and its draft against the current workspace.
 */
namespace LantaNix.Playout.Application.Schedules;

/// <summary>
/// The message carries only the code; the detail and any inner exception stay available on the
/// exception.
/// </summary>
public sealed class SchedulePublicationCompileFailedException(string versionId, string code, string detail, Exception? innerException = null)
    : InvalidOperationException("The schedule could not be compiled for publication (" + code + ").", innerException)
{
    public string VersionId { get; } = versionId;
    public string Code { get; } = code;
    public string Detail { get; } = detail;
}
public sealed class ScheduleChannelNotFoundException(string channelId)
    : System.Collections.Generic.KeyNotFoundException($"Playout channel '{channelId}' was not found.");
public sealed class ScheduleNotFoundException(string channelId, DateOnly broadcastDate)
    : System.Collections.Generic.KeyNotFoundException($"Schedule for channel '{channelId}' and {broadcastDate:yyyy-MM-dd} was not found.");
public sealed class ScheduleVersionNotFoundException(string versionId)
    : System.Collections.Generic.KeyNotFoundException($"Schedule version '{versionId}' was not found.");
public sealed class ScheduleAlreadyExistsException(string channelId, DateOnly broadcastDate)
    : InvalidOperationException($"Schedule for channel '{channelId}' and {broadcastDate:yyyy-MM-dd} already exists.");
public sealed class ScheduleDraftAlreadyExistsException(string rundownId, string draftVersionId)
    : InvalidOperationException($"Rundown '{rundownId}' already has draft '{draftVersionId}'.");
public sealed class ScheduleNotPublishedException(string rundownId)
    : InvalidOperationException($"Rundown '{rundownId}' has no published version to branch from.");
/// <summary>
/// Keeps the full validation report so callers can show why publication was refused.
/// </summary>
public sealed class SchedulePublicationBlockedException(string versionId, global::LantaNix.Playout.Domain.Schedule.ScheduleValidationReport validation)
    : InvalidOperationException($"Schedule version '{versionId}' cannot be published.")
{
    public string VersionId { get; } = versionId;
    public global::LantaNix.Playout.Domain.Schedule.ScheduleValidationReport Validation { get; } = validation;
}

public sealed record ScheduleTargetExpectation(
    string RundownId,
    long? RundownRevision,
    string? PublishedVersionId,
    string? DraftId,
    long? DraftRevision)
{
    // Rejects stale-by-anything editor workspaces before they can replace newer work.
    public void EnsureMatches(ScheduleWorkspace current)
    {
        // All five values must match, including nulls. With no rundown and no draft in the
        // workspace, an expectation whose five fields are all null passes.
        ArgumentNullException.ThrowIfNull(current);
        if (RundownId != current.Rundown?.Id
            || RundownRevision != current.Rundown?.Revision
            || PublishedVersionId != current.Rundown?.PublishedVersionId
            || DraftId != current.Draft?.Id
            || DraftRevision != current.Draft?.Revision)
        {
            // Reports the expected and actual revisions, preferring the draft's, then the
            // rundown's, then -1. For example, an expectation with DraftRevision 3 against a
            // current draft at revision 4 throws with 3 and 4, and a missing rundown id is
            // reported as "absent-day".
            throw new global::LantaNix.Playout.Domain.Schedule.ScheduleConcurrencyException(
                RundownId ?? current.Rundown?.Id ?? "absent-day", DraftRevision ?? RundownRevision ?? -1,
                current.Draft?.Revision ?? current.Rundown?.Revision ?? -1);
        }
    }
}
