/*
 * Immutable record that ties a channel, variant and endpoint to a start and end string span, a
 * failure policy and a confidence.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputOutageDto(
    string Id,
    string ChannelId,
    string VariantId,
    string EndpointId,
    string StartedAt,
    string EndedAt,
    string FailurePolicy,
    string Confidence,
    string ErrorCode,
    string CorrelationId);
