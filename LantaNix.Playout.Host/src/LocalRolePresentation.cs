namespace LantaNix.Playout.Host;

/// <summary>The side this host plays in one ownership transfer.</summary>
internal enum LantaNixPlayoutRole { Source, Target }

/// <summary>The operator-facing phase a transfer step is presented under.</summary>
internal enum PlayoutTransferPhase { Cancelled }

/// <summary>How a late or repeated transfer step is presented on this host.</summary>
internal static class LocalRolePresentation
{
    /// <summary>
    /// True when a cancel meets a transfer that already ended in Aborted or Reverted here (and, with
    /// a peer proof, in the same outcome there): the host keeps the channel and nothing is left to do.
    /// </summary>
    public static bool AlreadyActionableTerminalOutcome(LantaNixPlayoutRole role, PlayoutTransferPhase phase, string localState, string? peerState) =>
        phase == PlayoutTransferPhase.Cancelled
        && localState is "Aborted" or "Reverted"
        && (peerState is null || peerState == localState);
}
