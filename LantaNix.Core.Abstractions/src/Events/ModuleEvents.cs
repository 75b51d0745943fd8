/*
 * Immutable records describe module process start, stop, failover, output-line and SCTE-35 ad
 * events; each one implements IEvent and compares by value.
 */
namespace LantaNix.Core.Abstractions.Events;

// Strongly typed events, not (string, object) anonymous tuples

public sealed record ProcessStartedEvent(
    string ModuleId,
    int Pid) : IEvent;

public sealed record ProcessStoppedEvent(
    string ModuleId,
    int ExitCode,
    bool WasManualStop) : IEvent;

public sealed record ProcessFailoverEvent(
    string ModuleId,
    bool OnBackup,
    string Reason) : IEvent;

public sealed record ProcessOutputLineEvent(
    string ModuleId,
    string ModuleName,
    string Line,
    DateTime TimestampUtc) : IEvent;

/// <summary>
/// EventId is a uint, matching the 32-bit SCTE-35 splice event id, and Duration may be null.
/// </summary>
public sealed record Scte35AdEvent(
    string ModuleId,
    bool IsAdStart,
    uint EventId,
    double? Duration) : IEvent;
