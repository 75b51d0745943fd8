namespace LantaNix.Playout.Contracts.Host;

/// <summary>A host-side failure as it may be shown: a code and a detail that carries no secret.</summary>
public sealed record PlayoutHostError(string Code, string SafeDetail);
