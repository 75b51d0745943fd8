/*
 * Request and response records for validating, starting, stopping, holding and resuming a playout
 * channel. Each request names the channel by its id, and each response returns the channel's
 * runtime state.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record ValidatePlayoutChannelRequest(
    string ChannelId,
    bool SlateUntilPublished = false);

/// <summary>
/// Reports whether the channel can start, together with the issues found and its current runtime
/// state.
/// </summary>
public sealed record ValidatePlayoutChannelResponse(
    bool CanStart,
    PlayoutChannelRuntimeIssueDto[] Issues,
    PlayoutChannelRuntimeDto Runtime);

public sealed record StartPlayoutChannelRequest(
    string ChannelId,
    bool SlateUntilPublished = false);

public sealed record StartPlayoutChannelResponse(
    PlayoutChannelRuntimeDto Runtime);

public sealed record StopPlayoutChannelRequest(
    string ChannelId,
    bool WaitForOutputs = false);

/// <summary>
/// OutputsStopped is false unless set explicitly.
/// </summary>
public sealed record StopPlayoutChannelResponse(
    PlayoutChannelRuntimeDto Runtime,
    bool OutputsStopped = false);

public sealed record HoldPlayoutChannelRequest(
    string ChannelId);

public sealed record HoldPlayoutChannelResponse(
    PlayoutChannelRuntimeDto Runtime);

public sealed record ResumePlayoutChannelRequest(
    string ChannelId);

public sealed record ResumePlayoutChannelResponse(
    PlayoutChannelRuntimeDto Runtime);
