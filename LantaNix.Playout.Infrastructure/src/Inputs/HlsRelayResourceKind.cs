namespace LantaNix.Playout.Infrastructure.Inputs;

/// <summary>Kind of resource an HLS relay route serves.</summary>
internal enum HlsRelayResourceKind
{
    Playlist,
    Media,
    Key,
    Data
}
