/*
 * Pairs a URI with its resource kind, keeping the URI out of JSON and ToString.
 */
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed record HlsRelayResource(
    [property: JsonIgnore] Uri Uri,
    HlsRelayResourceKind Kind)
{
    public override string ToString() => nameof(HlsRelayResource) + " ([redacted])";
}
