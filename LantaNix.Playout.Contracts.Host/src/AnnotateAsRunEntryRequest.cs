namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Operator note applied to an as-run row.
/// </summary>
public sealed record AnnotateAsRunEntryRequest(
    string EntryId,
    string Note);
