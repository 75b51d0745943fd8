/*
 * Carries a secret's reference, version ID and last update time, not its value.
 */
namespace LantaNix.Playout.Abstractions.Security;

public sealed record PlayoutSecretDescriptor(
    string Reference,
    string VersionId,
    DateTimeOffset UpdatedAt);
