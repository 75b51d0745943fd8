/*
 * Preflight result for one channel: a start flag, the issue list and check time.
 */
using System;

namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputPreflightSnapshot(
    string ChannelId,
    bool CanStart,
    PlayoutOutputPreflightIssueDto[] Issues,
    DateTimeOffset CheckedAt);
