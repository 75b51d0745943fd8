using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Abstractions.Schedule;

/// <summary>
/// Inspects a versioned schedule source before its Plan or Play range becomes active.
/// </summary>
public interface IScheduleSourceCatalog
{
    /// <summary>Verifies identity, provider, format/capability, coverage, concrete references and staleness.</summary>
    Task<ScheduleSourceInspection> InspectAsync(
        ScheduleSourceReference source,
        DateTimeOffset requiredFrom,
        DateTimeOffset requiredUntil,
        CancellationToken cancellationToken = default,
        ChannelFormat? requiredFormat = null);
}
