/*
 * Wraps a single PlayoutLiveInputDto as the reply to creating a live input.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record CreatePlayoutLiveInputResponse(PlayoutLiveInputDto Input);
