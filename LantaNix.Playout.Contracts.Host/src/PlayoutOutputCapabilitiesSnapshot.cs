/*
 * Capability snapshot of encoders, protocols and audio codecs with its check time; record equality
 * compares the arrays by reference, not contents.
 */
using System;

namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutOutputCapabilitiesSnapshot(
    PlayoutOutputEncoderCapabilityDto[] Encoders,
    PlayoutOutputProtocolCapabilityDto[] Protocols,
    string[] AudioCodecs,
    DateTimeOffset CheckedAt);
