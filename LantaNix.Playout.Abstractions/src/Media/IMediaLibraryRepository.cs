using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Media;

namespace LantaNix.Playout.Abstractions.Media;

/// <summary>Indicates that a media asset cannot be deleted because persisted records still use it.</summary>
public sealed class MediaAssetInUseException : InvalidOperationException
{
	/// <summary>Creates the exception with published and channel references.</summary>
	/// <param name="broadcastDates">Distinct published dates containing the asset.</param>
	/// <param name="channelNames">Distinct channels whose current rundown uses the asset.</param>
	public MediaAssetInUseException(
		IReadOnlyList<DateOnly> broadcastDates,
		IReadOnlyList<string> channelNames)
		: base("The media asset is still in use.")
	{
		// The lists are stored as given; callers receive the same references, and either list may
		// be empty when only one kind of use was found.
		BroadcastDates = broadcastDates;
		ChannelNames = channelNames;
	}

	/// <summary>Gets the distinct published dates containing the asset.</summary>
	public IReadOnlyList<DateOnly> BroadcastDates
	{
		// Get-only, so a caught exception cannot have its reported dates replaced after
		// construction.
		get;
	}

	/// <summary>Gets the distinct channels whose current rundown uses the asset.</summary>
	public IReadOnlyList<string> ChannelNames
	{
		// Holds channel names rather than identifiers, as received from the caller.
		get;
	}
}

/// <summary>
///     Stores the durable derived media catalog. The library owns searchable metadata and
///     locations; rundowns retain immutable media selections independent of the library.
/// </summary>
public interface IMediaLibraryRepository
{
	/// <summary>Returns all media storage roots in a deterministic order.</summary>
	Task<IReadOnlyList<MediaStorageRecord>> ListMediaStoragesAsync(CancellationToken cancellationToken = default);

	/// <summary>Searches the library by descriptive metadata and SHA-256 with a bounded page size.</summary>
	Task<IReadOnlyList<MediaLibraryEntry>> SearchMediaAsync(
		string? query,
		int maximumCount,
		CancellationToken cancellationToken = default);

	/// <summary>Searches media with an explicit inclusive offset.</summary>
	Task<IReadOnlyList<MediaLibraryEntry>> SearchMediaAsync(
		string? query,
		int maximumCount,
		int skip,
		CancellationToken cancellationToken = default);

	/// <summary>Lists every persisted published date that currently names an asset.</summary>
	Task<IReadOnlyList<DateOnly>> ListPublishedUsesOfMediaAsync(
		string assetId,
		CancellationToken cancellationToken = default);

	/// <summary>Lists distinct channel names whose current editable rundown names an asset.</summary>
	Task<IReadOnlyList<string>> ListChannelUsesOfMediaAsync(
		string assetId,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Deletes an unreferenced asset together with its revisions, locations, derived
	///     records, and unreferenced revision-scoped sample outcomes.
	/// </summary>
	Task DeleteMediaAssetAsync(
		string assetId,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Gets one library entry, including all known revision locations.</summary>
	Task<MediaLibraryEntry?> GetMediaAsync(string assetId, CancellationToken cancellationToken = default);

	/// <summary>Creates one asset with its initial revision and location.</summary>
	Task SaveMediaAssetAsync(
		MediaAssetRecord asset,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Lists newest media ingest jobs first.</summary>
	Task<IReadOnlyList<MediaIngestJob>> ListIngestJobsAsync(
		int maximumCount,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically creates queued jobs and a durable batch. Active or terminal-uncertain
	///     content-equal sources are linked rather than duplicated unless explicitly forced.
	/// </summary>
	Task<IReadOnlyList<MediaIngestJob>> EnqueueIngestAsync(
		IReadOnlyList<string> sourcePaths,
		string actor,
		string commandId,
		CancellationToken cancellationToken = default);

	/// <summary>Returns whether the canonical path has a current location or active ingest job.</summary>
	Task<bool> IsMediaFileCurrentOrPendingAsync(
		string canonicalPath,
		long fileSize,
		DateTimeOffset modifiedAt,
		CancellationToken cancellationToken = default);

	/// <summary>Finds the revision with the supplied content hash, or null.</summary>
	Task<string?> FindRevisionIdByHashAsync(
		string fullSha256,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Records observed availability and, when releasable, its reason on one location.
	/// </summary>
	Task RecordMediaAvailabilityAsync(
		string locationId,
		MediaAvailabilityState state,
		long? observedSize,
		DateTimeOffset? observedModifiedAt,
		string? errorCode,
		OperatorAuditWrite? audit = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Repoints an entire revision only after the CAS-required full hash has already
	///     been compared by the controller; the store double-checks the supplied values.
	/// </summary>
	Task RelinkMediaAsync(
		string assetId,
		string revisionId,
		long expectedAssetRevision,
		string canonicalPath,
		string storageRoot,
		long observedSize,
		DateTimeOffset observedModifiedAt,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Atomically stores a protected QC snapshot and optionally current approval.</summary>
	Task SaveMediaQcRunAsync(
		string revisionId,
		MediaQcRunRecord qcRun,
		bool approveForAir,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Lists newest media QC jobs first.</summary>
	Task<IReadOnlyList<MediaQcJob>> ListMediaQcJobsAsync(
		int maximumCount,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Creates a queued QC job unless an active job already analyzes the same immutable
	///     revision, in which case that existing job is returned unchanged.
	/// </summary>
	Task<MediaQcJob> EnqueueMediaQcJobAsync(
		string assetId,
		string revisionId,
		string mode,
		string actor,
		string commandId,
		CancellationToken cancellationToken = default);

	/// <summary>Atomically claims the oldest queued QC job with bounded lease concurrency.</summary>
	Task<MediaQcJob?> ClaimNextMediaQcJobAsync(CancellationToken cancellationToken = default);

	/// <summary>Requeues running QC jobs abandoned by a prior service-host instance.</summary>
	Task<int> RecoverInterruptedMediaQcJobsAsync(CancellationToken cancellationToken = default);

	/// <summary>Publishes queued, running, or operator-recoverable protected QC state.</summary>
	Task UpdateMediaQcJobAsync(
		string jobId,
		long expectedRevision,
		MediaQcJobState state,
		int progressPercent,
		string? errorCode = null,
		string? errorMessage = null,
		CancellationToken cancellationToken = default);

	/// <summary>Requests durable cancellation for a queued or running QC job.</summary>
	Task<MediaQcJob> CancelMediaQcJobAsync(
		string jobId,
		long expectedRevision,
		string actor,
		string commandId,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically claims the oldest queued ingest job when the configured bounded
	///     worker concurrency permits another lease.
	/// </summary>
	Task<MediaIngestJob?> ClaimNextIngestAsync(CancellationToken cancellationToken = default);

	/// <summary>Requeues preparing jobs that were leased by a previous process instance.</summary>
	Task<int> RecoverInterruptedIngestJobsAsync(CancellationToken cancellationToken = default);

	/// <summary>Publishes bounded progress, a queued retry, or an operator-recoverable reason.</summary>
	Task UpdateIngestAsync(
		string jobId,
		long expectedRevision,
		MediaIngestState state,
		int progressPercent,
		string stageCode,
		string? errorCode = null,
		string? errorMessage = null,
		CancellationToken cancellationToken = default);

	/// <summary>
	///     Atomically publishes a verified asset, its immutable content revision, a current
	///     locally readable location, and the terminal available job state. Writing playout
	///     packets, broadcast-day files, or similar binary payloads remains forbidden.
	/// </summary>
	Task CompleteIngestAsync(
		string jobId,
		long expectedRevision,
		MediaIngestCommit commit,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Lists watch folders sorted by their unique normalized path.</summary>
	Task<IReadOnlyList<MediaWatchFolder>> ListWatchFoldersAsync(
		CancellationToken cancellationToken = default);

	/// <summary>Creates a disabled-by-default folder request with normalized identity.</summary>
	Task CreateWatchFolderAsync(
		MediaWatchFolder folder,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Updates one folder's operator-controlled enabled state and delay.</summary>
	Task SaveWatchFolderAsync(
		MediaWatchFolder folder,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);

	/// <summary>Permanently deletes one folder request; observed files are never removed.</summary>
	Task DeleteWatchFolderAsync(
		string folderId,
		long expectedRevision,
		OperatorAuditWrite audit,
		CancellationToken cancellationToken = default);
}
