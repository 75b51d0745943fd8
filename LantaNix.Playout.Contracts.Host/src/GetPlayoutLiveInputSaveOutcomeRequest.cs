/*
 * Request carrying one save operation key, the host id, database generation and operation id,
 * whose outcome is to be fetched.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record GetPlayoutLiveInputSaveOutcomeRequest(PlayoutLiveInputSaveOperation Operation);
