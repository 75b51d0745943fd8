/*
 * Immutable snapshot of one channel's live inputs, stamped with the time they were last updated.
 */
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Both certificate-authority fields are left out of the JSON while they are false or null.
/// </summary>
public sealed record PlayoutLiveInputWorkspaceSnapshot(
    string ChannelId,
    PlayoutLiveInputDto[] Inputs,
    DateTimeOffset UpdatedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SupportsCertificateAuthorities = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] string[]? CertificateAuthorityProtocols = null);
