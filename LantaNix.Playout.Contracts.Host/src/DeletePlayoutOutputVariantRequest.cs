namespace LantaNix.Playout.Contracts.Host;

/// <summary>Begär borttagning av en output-variant med optimistisk revision.</summary>
/// <param name="Id">Output-variantens stabila identitet.</param>
/// <param name="ExpectedRevision">Senast kända revision för optimistisk konkurrenskontroll.</param>
public sealed record DeletePlayoutOutputVariantRequest(string Id, long ExpectedRevision);
