/*
 * Immutable record pairing an hour count with blocking and warning totals.
 */
namespace LantaNix.Playout.Contracts.Host;

public sealed record PlayoutScheduleReadinessWindowDto(int Hours, int BlockingCount, int WarningCount);
