/*
 * Records that carry requests to update a live input's settings, to set or clear its secret, and
 * to set its authentication, plus the update response. Each request carries an expected revision.
 * The records that hold secret values override ToString.
 */
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// NormaliseLoudness defaults to false when omitted; SrtLatencyMilliseconds alone among the timings
/// may be null.
/// </summary>
public sealed record UpdatePlayoutLiveInputRequest(
    string Id,
    string ChannelId,
    string Name,
    bool Enabled,
    string Protocol,
    string SourceUri,
    string AudioMode,
    int ConnectTimeoutMilliseconds,
    int LossTimeoutMilliseconds,
    int PrerollMilliseconds,
    string ReturnPolicy,
    string SrtMode,
    int? SrtLatencyMilliseconds,
    string SrtStreamId,
    string PassphraseSecretReference,
    string RtspTransport,
    long ExpectedRevision,
    bool NormaliseLoudness = false);

public sealed record UpdatePlayoutLiveInputResponse(PlayoutLiveInputDto Input);

public sealed record SetPlayoutLiveInputSecretRequest(string Id, long ExpectedRevision, string Value)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print Value.
    /// </summary>
    public override string ToString() => "SetPlayoutLiveInputSecretRequest ([redacted])";
}

public sealed record ClearPlayoutLiveInputSecretRequest(string Id, long ExpectedRevision);

public sealed record SetPlayoutLiveInputAuthenticationRequest(
    string Id,
    long ExpectedRevision,
    string Mode,
    string Value,
    string? Username = null,
    string? ParameterName = null,
    string? CookiePath = null)
{
    /// <summary>
    /// Hides every member, including Value and Username, from the generated output.
    /// </summary>
    public override string ToString() => "SetPlayoutLiveInputAuthenticationRequest ([redacted])";
}
