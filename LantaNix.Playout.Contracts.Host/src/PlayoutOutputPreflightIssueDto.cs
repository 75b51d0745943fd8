/*
 * One preflight finding: free-text severity and code, the variant and endpoint ids, and detail.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputPreflightIssueDto(
    string Severity,
    string Code,
    string VariantId,
    string EndpointId,
    string Detail);
