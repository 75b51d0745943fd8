/*
 * Bundles a workspace's channel groups and channels with configuration limits and a timestamp.
 */
using System;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// MaximumChannels may be null, and OwnershipBoundChannelIds is null when omitted.
/// </summary>
public sealed record PlayoutWorkspaceSnapshot(
    PlayoutChannelGroupSummary[] Groups,
    PlayoutChannelSummary[] Channels,
    int? MaximumChannels,
    bool CanConfigure,
    string ConfigurationBlockCode,
    DateTimeOffset UpdatedAt,
    string[] OwnershipBoundChannelIds = null);
