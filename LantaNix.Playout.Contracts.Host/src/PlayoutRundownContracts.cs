/*
 * Carries a rundown version, including its schedule blocks and secondary events, as plain records;
 * SecondaryEvents defaults to null when omitted, so readers should handle null despite the
 * non-nullable array type.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Immutable RundownVersion.
/// </summary>
public sealed record PlayoutRundownVersionDto(
    string Id,
    string RundownId,
    int VersionNumber,
    string BasedOnVersionId,
    string State,
    string CreatedBy,
    string CreatedAt,
    string PublishedBy,
    string PublishedAt,
    string ContentHash,
    long Revision,
    PlayoutScheduleBlockDto[] Blocks,
    PlayoutSecondaryEventDto[] SecondaryEvents = null!);

/// <summary>
/// Links to its parent through ParentEventId and measures timing in frames; fades default to zero
/// when a caller omits them.
/// </summary>
public sealed record PlayoutSecondaryEventDto(
    string Id,
    string ParentEventId,
    string Kind,
    int Layer,
    long OffsetFrames,
    long? DurationFrames,
    string TemplateId,
    string FailurePolicy,
    bool Enabled,
    string DataJson,
    long Revision,
    int FadeInFrames = 0,
    int FadeOutFrames = 0);
