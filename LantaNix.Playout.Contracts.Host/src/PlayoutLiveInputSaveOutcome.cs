namespace LantaNix.Playout.Contracts.Host;

/// <summary>The exact settled outcome for a valid save operation.</summary>
public sealed record PlayoutLiveInputSaveOutcome(
    PlayoutLiveInputSaveOperation Operation,
    string State,
    string? ChannelId = null,
    string? InputId = null,
    long? Revision = null,
    bool? IsCreate = null);
