namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>Why a transfer run was registered; stored by name.</summary>
public enum PlayoutTransferRunPurpose
{
    None = 0,
    Target,
    Transfer,
    Inbound,
    PlannedInbound,
    Startup,
    Prepare,
    Preroll,
    Observe,
    Ownership,
    OwnershipTransfer,
    ChannelMigration,
    ColdReconstruction,
    Activation,
    Deactivation,
    SourceAfterAbort,
    SourceAfterRevert
}
