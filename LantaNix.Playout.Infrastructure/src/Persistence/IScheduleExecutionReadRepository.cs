using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>What the execution side reads from the schedule store: published plans and media restrictions.</summary>
public interface IScheduleExecutionReadRepository
{
    long MediaRestrictionGeneration { get; }

    Task<ExecutionPlan?> GetPublishedExecutionPlanAsync(string channelId, DateOnly broadcastDate,
        CancellationToken cancellationToken = default);

    Task<MediaRestrictionSnapshot?> ReadMediaRestrictionsAsync(string revisionId, CancellationToken cancellationToken = default);
}
