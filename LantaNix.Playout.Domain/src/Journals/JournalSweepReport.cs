namespace LantaNix.Playout.Domain.Journals;

/// <summary>Rows removed from each journal by one retention sweep.</summary>
public sealed record JournalSweepReport(
    DateTimeOffset SweptAt,
    int AsRunDeleted,
    int ResolvedAlertsDeleted,
    int AuditDeleted,
    int OutagesDeleted,
    int AvailabilityObservationsDeleted)
{
    public int TotalDeleted =>
        AsRunDeleted + ResolvedAlertsDeleted + AuditDeleted + OutagesDeleted + AvailabilityObservationsDeleted;
}
