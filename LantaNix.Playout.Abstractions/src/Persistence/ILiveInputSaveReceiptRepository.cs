using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Abstractions.Persistence;

/// <summary>Commits input mutation, audit, journal access, and bounded receipt atomically.</summary>
public interface ILiveInputSaveReceiptRepository
{
	/// <summary>Reads the current installation restoration-generation token.</summary>
	Task<string> GetLiveInputSaveGenerationAsync(CancellationToken token = default);

	/// <summary>
	///     Reads a bounded immutable response for an operator/channel/critical-form/key replay.
	/// </summary>
	Task<LiveInputSaveReceipt?> ReadLiveInputSaveReceiptAsync(
		LiveInputSaveOperation operation,
		CancellationToken token = default);

	/// <summary>Inserts a profile and a protected disabled plan once, then commits any staged journal.</summary>
	Task<LiveInput> CreateReceiptedLiveInputAsync(
		LiveInput input,
		LiveInputProtectedEdits edits,
		OperatorAuditWrite audit,
		LiveInputSaveOperation operation,
		CancellationToken token = default);

	/// <summary>Compare-swaps content/credentials and commits any staged journal with the receipt.</summary>
	Task<LiveInput> SaveReceiptedLiveInputAsync(
		LiveInput input,
		long expectedRevision,
		LiveInputProtectedEdits edits,
		OperatorAuditWrite audit,
		LiveInputSaveOperation operation,
		CancellationToken token = default);
}
