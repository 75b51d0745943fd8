namespace LantaNix.Playout.Domain.Journals;

/// <summary>How many days each journal keeps its rows before a sweep may delete them.</summary>
public sealed record JournalRetentionSettings(
    int AsRunDays,
    int ResolvedAlertDays,
    int AuditDays,
    int OutageDays,
    int AvailabilityObservationDays)
{
    public static JournalRetentionSettings Default { get; } = new(90, 30, 365, 90, 30);
}

/// <summary>What one sweep deleted, journal by journal.</summary>
public sealed record JournalSweepReport(DateTimeOffset SweptAt, IReadOnlyDictionary<string, int> DeletedRows);
