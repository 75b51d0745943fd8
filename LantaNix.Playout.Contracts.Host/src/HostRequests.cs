/*
 * Immutable records for the validate, publish and create-next-draft schedule operations, most with
 * nullable string fields. The expectation record captures a snapshot's rundown identity, revision
 * and published version, plus its newest draft.
 */
using System;
using System.Linq;

namespace LantaNix.Playout.Contracts.Host;

public sealed record ValidatePlayoutScheduleRequest(string? ChannelId, string? BroadcastDate, string? VersionId);

public sealed record ValidatePlayoutScheduleResponse(PlayoutScheduleValidationDto Validation);

/// <summary>
/// Unlike the nullable revisions in the expectation record, both expected revisions here are
/// required longs.
/// </summary>
public sealed record PublishPlayoutScheduleRequest(
    string? ChannelId,
    string? BroadcastDate,
    string? VersionId,
    long ExpectedRundownRevision,
    long ExpectedVersionRevision,
    string[]? RequiredOutputReservations);

public sealed record PublishPlayoutScheduleResponse(string PlanId, string IntegrityHash, int ActionCount, string PublishedVersionId);

public sealed record CreateNextPlayoutScheduleDraftRequest(string? ChannelId, string? BroadcastDate);

public sealed record CreateNextPlayoutScheduleDraftResponse(PlayoutRundownVersionDto Draft);

public sealed record PlayoutScheduleTargetExpectation(
    string? RundownId,
    long? RundownRevision,
    string? PublishedVersionId,
    string? DraftId,
    long? DraftRevision)
{
    public static PlayoutScheduleTargetExpectation FromSnapshot(PlayoutScheduleSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Matches State exactly "Draft" (case-sensitive) and keeps the highest VersionNumber, so
        // drafts numbered 2 and 5 yield 5; with no drafts, DraftId and DraftRevision become null.
        var draft = snapshot.Versions.Where(v => v.State == "Draft").OrderByDescending(v => v.VersionNumber).FirstOrDefault();
        // A null Rundown yields null for the first three fields rather than throwing.
        return new PlayoutScheduleTargetExpectation(
            snapshot.Rundown?.Id,
            snapshot.Rundown?.Revision,
            snapshot.Rundown?.PublishedVersionId,
            draft?.Id,
            draft?.Revision);
    }
}
