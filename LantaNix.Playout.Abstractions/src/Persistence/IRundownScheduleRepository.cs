using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Provides local persistence for broadcast-day rundown identity and versions.</summary>
public interface IRundownScheduleRepository
{
	/// <summary>Returns the durable schedule identity for one channel and broadcast day.</summary>
	Task<Rundown?> GetRundownAsync(
		string channelId,
		DateOnly broadcastDate,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one immutable or mutable version by stable identifier.</summary>
	Task<RundownVersion?> GetRundownVersionAsync(
		string versionId,
		CancellationToken cancellationToken = default);

	/// <summary>Lists all draft and published versions newest first.</summary>
	Task<IReadOnlyList<RundownVersion>> ListRundownVersionsAsync(
		string rundownId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one immutable execution plan by primary key.</summary>
	Task<ExecutionPlan?> GetExecutionPlanAsync(
		string planId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns the immutable plan referenced by a published rundown.</summary>
	Task<ExecutionPlan?> GetPublishedExecutionPlanAsync(
		string channelId,
		DateOnly broadcastDate,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically creates a rundown identity and exactly its initial draft. The draft
	///     must use the matching identity with revision one and no execution plan.
	/// </summary>
	Task CreateRundownAsync(
		Rundown rundown,
		RundownVersion initialDraft,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>
	///     Atomically creates a new mutable draft. Its successor identity, new (exclusively
	///     late-joined) rundown revision, conflict-free revision, and ordering/reference
	///     tokens must additionally match the current rundown state.
	/// </summary>
	Task CreateDraftVersionAsync(
		RundownVersion draft,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null,
		long? expectedRundownRevision = null);

	/// <summary>
	///     Saves a complete replacement draft only when its revision still matches disk.
	///     After validating the supplied draft edits, the store also durably applies the
	///     shared timeline normalization that applies to live rundown editing.
	/// </summary>
	Task SaveDraftVersionAsync(
		RundownVersion draft,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>
	///     Atomically marks one compare-and-swap-guarded draft published, compare-and-swaps
	///     the channel rundown to it, and inserts its immutable execution plan. Stored data
	///     must exactly match the supplied identities, revisions, settings, rules,
	///     selections, media warnings, immutable timing, references, ordering,
	///     approvals, validation issues, playback semantics, and persisted plan.
	/// </summary>
	Task PublishRundownAsync(
		Rundown rundown,
		long expectedRundownRevision,
		RundownVersion publishedVersion,
		long expectedVersionRevision,
		ExecutionPlan executionPlan,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Lists persisted rundown dates in descending broadcast-date order.</summary>
	Task<IReadOnlyList<DateOnly>> ListRundownDatesAsync(
		string channelId,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically deletes the schedule's published and immutable execution history.
	/// </summary>
	Task<RundownDeletion?> DeleteRundownAsync(
		string channelId,
		DateOnly broadcastDate,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Lists the channel's reusable schedule templates in deterministic display order.</summary>
	Task<IReadOnlyList<ScheduleTemplateRecord>> ListScheduleTemplatesAsync(string channelId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns one schedule template or null.</summary>
	Task<ScheduleTemplateRecord?> GetScheduleTemplateAsync(string templateId,
		CancellationToken cancellationToken = default);

	/// <summary>Creates, or compare-and-swaps a newer revision of, one reusable schedule template.</summary>
	Task<ScheduleTemplateRecord> SaveScheduleTemplateAsync(ScheduleTemplateRecord template,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);

	/// <summary>Deletes a revision-matched unused schedule template.</summary>
	Task DeleteScheduleTemplateAsync(
		string templateId,
		long expectedRevision,
		CancellationToken cancellationToken = default,
		OperatorAuditWrite? audit = null);
}
