namespace LantaNix.Playout.Domain.Media;

/// <summary>Colour description of a video stream as the probe reports it; unknown fields stay null.</summary>
public sealed record ColorMetadata(string? Range, string? Space, string? Transfer, string? Primaries);
