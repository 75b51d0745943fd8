namespace LantaNix.Playout.Domain.Journals;

/// <summary>
/// Installation-wide age limits, in days, after which rows of each journal may be swept. A row is
/// removed only when it is older than its limit and is not among the newest
/// <see cref="RetainedEntryCount"/> rows of its journal, so a quiet installation keeps its recent
/// history however old it is.
/// </summary>
public sealed record JournalRetentionSettings
{
    public const int MinimumDays = 1;
    public const int MaximumDays = 3650;

    /// <summary>The newest rows of each journal that a sweep never deletes.</summary>
    public const int RetainedEntryCount = 1000;

    /// <summary>Defaults written into the installation row when the settings are first created.</summary>
    public static JournalRetentionSettings Default { get; } = new(400, 90, 365, 365, 30);

    /// <summary>Every limit must lie in MinimumDays..MaximumDays inclusive.</summary>
    public JournalRetentionSettings(
        int asRunDays,
        int resolvedAlertDays,
        int auditDays,
        int outageDays,
        int availabilityObservationDays)
    {
        AsRunDays = Bounded(asRunDays, nameof(asRunDays));
        ResolvedAlertDays = Bounded(resolvedAlertDays, nameof(resolvedAlertDays));
        AuditDays = Bounded(auditDays, nameof(auditDays));
        OutageDays = Bounded(outageDays, nameof(outageDays));
        AvailabilityObservationDays = Bounded(availabilityObservationDays, nameof(availabilityObservationDays));
    }

    public int AsRunDays { get; }
    public int ResolvedAlertDays { get; }
    public int AuditDays { get; }
    public int OutageDays { get; }
    public int AvailabilityObservationDays { get; }

    /// <summary>Rows that occurred before the returned instant are old enough to sweep.</summary>
    public static DateTimeOffset Cutoff(DateTimeOffset now, int days) => now.ToUniversalTime().AddDays(-days);

    private static int Bounded(int days, string name) =>
        days is < MinimumDays or > MaximumDays
            ? throw new ArgumentOutOfRangeException(name, $"Retention must be {MinimumDays} to {MaximumDays} days.")
            : days;
}
