/*
 * Manages live-input profiles that belong to playout channels, putting a channel lookup and an
 * off-air check in front of every repository write. Plain saves and deletes go through
 * ILiveInputRepository with the caller's expected revision. Writes that carry protected access
 * edits go to the atomic or receipted repository view, which the same inputs object must also
 * implement. Each write hands the repository an audit record built from the input. Changes to an
 * existing input take their channel from the stored record.
 */
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;

namespace LantaNix.Playout.Application.Inputs;

/// <summary>
/// Channel-owned live-input profiles: every change checks that the parent channel exists and is
/// off air, keeps the input under its stored channel, and is audited with the change itself.
/// </summary>
public sealed class LiveInputApplicationService(
    IPlayoutChannelRepository channels,
    ILiveInputRepository inputs)
{
    public async Task<IReadOnlyList<LiveInput>> ListAsync(string channelId, CancellationToken cancellationToken = default)
    {
        // Looking the channel up first turns an unknown channel into KeyNotFoundException instead
        // of an empty list, and the stored channel's Id is used for the query.
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        return await inputs.ListLiveInputsAsync(channel.Id, cancellationToken);
    }

    /// <summary>
    /// The returned input is the same instance the caller passed in, not one reloaded from storage.
    /// </summary>
    public async Task<LiveInput> CreateAsync(LiveInput input, string actor, string commandId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // There is no stored record yet, so the channel comes from the new input itself.
        EnsureConfigurationAllowed(await RequireChannelAsync(input.ChannelId, cancellationToken));
        await inputs.CreateLiveInputAsync(input, Audit(actor, "live_input.create", input, commandId), cancellationToken);
        return input;
    }

    public async Task<LiveInput> SaveAsync(
        LiveInput input,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Runs before the save, so a channel move or a locked channel throws before anything is
        // written; expectedRevision is not checked here, only passed on.
        await RequireEditableAsync(input, cancellationToken);
        await inputs.SaveLiveInputAsync(input, expectedRevision, Audit(actor, "live_input.update", input, commandId), cancellationToken);
        return input;
    }

    public async Task DeleteAsync(
        string inputId,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        // The stored input is read first so the lock check and the audit use its channel and
        // fields rather than anything the caller names; an inputId of "  in-7 " is trimmed to
        // "in-7" before the lookup.
        var current = await inputs.GetLiveInputAsync(Required(inputId, nameof(inputId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Live input '{inputId}' no longer exists.");
        EnsureConfigurationAllowed(await RequireChannelAsync(current.ChannelId, cancellationToken));
        await inputs.DeleteLiveInputAsync(current.Id, expectedRevision, Audit(actor, "live_input.delete", current, commandId), cancellationToken);
    }

    /// <summary>
    /// Creates the profile together with its protected access data. With a save operation the
    /// write is receipted, so a replayed form submission is answered from its receipt instead of
    /// creating a second input.
    /// </summary>
    public async Task<LiveInput> CreateWithProtectedEditsAsync(
        LiveInput input,
        LiveInputProtectedEdits edits,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default,
        LiveInputSaveOperation? operation = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(edits);
        // All argument checks come before any repository read, so a bad edit set or save operation
        // fails without touching storage.
        edits.ValidateForSource(input);
        operation?.Validate();
        EnsureConfigurationAllowed(await RequireChannelAsync(input.ChannelId, cancellationToken));
        var audit = Audit(actor, "live_input.create", input, commandId);
        // A null operation takes the atomic path and any operation takes the receipted path.
        // Either cast happens only after the channel checks, so a locked channel is reported
        // before a missing storage capability.
        return operation is null
            ? await Atomic().CreateLiveInputWithProtectedEditsAsync(input, edits, audit, cancellationToken)
            : await Receipted().CreateReceiptedLiveInputAsync(input, edits, audit, operation, cancellationToken);
    }

    /// <summary>Saves the profile and its protected access edits in one commit.</summary>
    public async Task<LiveInput> SaveWithProtectedEditsAsync(
        LiveInput input,
        long expectedRevision,
        LiveInputProtectedEdits edits,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default,
        LiveInputSaveOperation? operation = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(edits);
        edits.ValidateForSource(input);
        operation?.Validate();
        await RequireEditableAsync(input, cancellationToken);
        var audit = Audit(actor, "live_input.update", input, commandId);
        return operation is null
            ? await Atomic().SaveLiveInputWithProtectedEditsAsync(input, expectedRevision, edits, audit, cancellationToken)
            : await Receipted().SaveReceiptedLiveInputAsync(input, expectedRevision, edits, audit, operation, cancellationToken);
    }

    /// <summary>
    /// The stored input decides the channel: an input never moves to another channel, and the lock
    /// is checked on the channel it belongs to.
    /// </summary>
    private async Task RequireEditableAsync(LiveInput input, CancellationToken cancellationToken)
    {
        var current = await inputs.GetLiveInputAsync(input.Id, cancellationToken)
            ?? throw new KeyNotFoundException($"Live input '{input.Id}' no longer exists.");
        // Ordinal comparison is case-sensitive: a stored "news" and an incoming "News" count as a
        // move and are refused.
        if (!string.Equals(current.ChannelId, input.ChannelId, StringComparison.Ordinal))
        {
            throw new ArgumentException("A live input cannot move to another channel.", nameof(input));
        }
        EnsureConfigurationAllowed(await RequireChannelAsync(current.ChannelId, cancellationToken));
    }

    /// <summary>
    /// Both capabilities are optional interfaces on the single injected repository, probed at call
    /// time; ListAsync, CreateAsync, SaveAsync and DeleteAsync never need them.
    /// </summary>
    private IAtomicLiveInputRepository Atomic() => inputs as IAtomicLiveInputRepository
        ?? throw new NotSupportedException("Atomic live-input storage is unavailable.");

    private ILiveInputSaveReceiptRepository Receipted() => inputs as ILiveInputSaveReceiptRepository
        ?? throw new NotSupportedException("Receipted live-input storage is unavailable.");

    private async Task<PlayoutChannel> RequireChannelAsync(string channelId, CancellationToken cancellationToken)
    {
        return await channels.GetAsync(Required(channelId, nameof(channelId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Playout channel '{channelId}' no longer exists.");
    }

    /// <summary>Live-input changes are refused in the same on-air and transitional states as outputs.</summary>
    private static void EnsureConfigurationAllowed(PlayoutChannel channel)
    {
        // Only the five listed states lock; any other state, including one later added to the
        // enum, lets changes through.
        if (channel.State is PlayoutChannelState.Arming or PlayoutChannelState.Running or PlayoutChannelState.Degraded
            or PlayoutChannelState.Stopping or PlayoutChannelState.Faulted)
        {
            throw new LiveInputConfigurationLockedException(channel.Id, channel.State);
        }
    }

    /// <summary>Audit details name the input and protocol only; no address or secret is written.</summary>
    private static OperatorAuditWrite Audit(string actor, string action, LiveInput input, string commandId)
        => new(Required(actor, nameof(actor)), action, input.Id, Required(commandId, nameof(commandId)), "Succeeded",
            JsonSerializer.Serialize(new { input.Name, Protocol = input.Protocol.ToString(), input.ChannelId }));

    /// <summary>
    /// Returns the trimmed value; null throws ArgumentNullException and empty or whitespace-only
    /// input throws ArgumentException, each naming the parameter.
    /// </summary>
    private static string Required(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }
}

/// <summary>
/// Carries the channel id and the state that blocked the change, so a caller can report both
/// without parsing the message.
/// </summary>
public sealed class LiveInputConfigurationLockedException(string channelId, PlayoutChannelState state)
    : InvalidOperationException($"Channel '{channelId}' cannot change live inputs while it is {state}.")
{
    public string ChannelId { get; } = channelId;
    public PlayoutChannelState State { get; } = state;
}
