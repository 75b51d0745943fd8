namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>One library revision a spreadsheet row could name.</summary>
public sealed record ImportMediaCandidate(
    string RevisionId,
    string Title,
    string FileName,
    string? ExternalId,
    long? DurationFrames);
