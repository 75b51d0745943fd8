namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>How far an endpoint's delivery has been confirmed: not at all, produced by the encoder,
/// accepted locally, or acknowledged by the peer.</summary>
public enum OutputConfidenceLevel
{
    None,
    Produced,
    Local,
    Peer
}
