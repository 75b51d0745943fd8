namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Updated as-run entry with the new note applied.
/// </summary>
public sealed record AnnotateAsRunEntryResponse(PlayoutAsRunEntryDto Entry);
