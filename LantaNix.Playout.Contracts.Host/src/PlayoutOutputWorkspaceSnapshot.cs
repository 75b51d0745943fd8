/*
 * Channel output variants with their update time; record equality compares the array by reference.
 */
using System;

namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputWorkspaceSnapshot(
    string ChannelId,
    PlayoutOutputVariantDto[] Variants,
    DateTimeOffset UpdatedAt);
