using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>
/// Read-only access to the immutable execution plans that published rundowns point at, for the
/// parts of the host that run a schedule but never edit one.
/// </summary>
public interface IScheduleExecutionReadRepository
{
	/// <summary>Returns one immutable execution plan by primary key.</summary>
	Task<ExecutionPlan?> GetExecutionPlanAsync(
		string planId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns the immutable plan referenced by a published rundown.</summary>
	Task<ExecutionPlan?> GetPublishedExecutionPlanAsync(
		string channelId,
		DateOnly broadcastDate,
		CancellationToken cancellationToken = default);
}
