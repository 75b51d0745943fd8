namespace LantaNix.Playout.Contracts.Host;

/// <summary>How many catalogue items stand at each QC verdict, unchecked items apart.</summary>
public sealed record PlayoutMediaQcDistributionDto(int Pass, int Warning, int Blocking, int Unchecked);
