namespace LantaNix.Playout.Contracts.Host;

/// <summary>Hostens försvarade svar på att en output-variant skapats.</summary>
/// <param name="Variant">Den skapade och validerade varianten.</param>
public sealed record CreatePlayoutOutputVariantResponse(PlayoutOutputVariantDto Variant);
