/*
 * Carries the settings for creating a channel's live input, including its source, millisecond
 * timeouts and SRT or RTSP options.
 */
namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Only NormaliseLoudness may be omitted, and it defaults to false.
/// </summary>
public sealed record CreatePlayoutLiveInputRequest(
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
    bool NormaliseLoudness = false);
