namespace LantaNix.Playout.Contracts.Host;

/// <summary>Hostens försvarade svar på att en output-variant uppdaterats.</summary>
/// <param name="Variant">Den uppdaterade och validerade varianten.</param>
public sealed record UpdatePlayoutOutputVariantResponse(PlayoutOutputVariantDto Variant);
