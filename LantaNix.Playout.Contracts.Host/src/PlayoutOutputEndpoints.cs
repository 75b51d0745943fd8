/*
 * Records that carry an endpoint id and expected revision for a delete, and return the id.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record DeletePlayoutOutputEndpointRequest(
    string Id,
    long ExpectedRevision);

public sealed record DeletePlayoutOutputEndpointResponse(string Id);
