namespace LantaNix.Playout.Contracts.Host;

/// <summary>Hostens försvarade svar på att en output-variant borttagits.</summary>
/// <param name="Id">Identifiern på den borttagna varianten.</param>
public sealed record DeletePlayoutOutputVariantResponse(string Id);
