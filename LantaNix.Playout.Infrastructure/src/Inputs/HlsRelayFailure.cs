/*
 * Pairs a relay failure code with its human-readable message.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed record HlsRelayFailure(string Code, string Message);
