/*
 * Application-layer operations on a channel's output profile, made of encode variants and the
 * endpoints that deliver each variant. Every write first loads the channel, and for endpoints the
 * owning variant as well. It refuses the change while the channel is in an active or faulted state
 * and checks RTMP codec compatibility wherever an endpoint is involved. It then passes the entity,
 * the caller's expected revision and an audit record to the output repository in a single call.
 * Reads build a workspace listing each variant with its endpoints, and ids, actor and command id
 * are trimmed and must not be blank.
 */
using System.Text.Json;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Srt;

namespace LantaNix.Playout.Application.Outputs;

/// <summary>
/// Pairs one variant with the endpoints the repository lists for it.
/// </summary>
public sealed record OutputVariantWorkspace(OutputVariant Variant, IReadOnlyList<OutputEndpoint> Endpoints);
/// <summary>
/// UpdatedAt is stamped when the workspace is assembled, not read from storage.
/// </summary>
public sealed record OutputProfileWorkspace(string ChannelId, IReadOnlyList<OutputVariantWorkspace> Variants, DateTimeOffset UpdatedAt);

public sealed class OutputProfileApplicationService(
    IPlayoutChannelRepository channels,
    IOutputProfileRepository outputs)
{
    /// <summary>
    /// Loads the channel first, so an unknown or blank id fails before any output query. It then
    /// issues one endpoint query per variant, awaited one after another, and keeps the repository's
    /// variant order.
    /// </summary>
    public async Task<OutputProfileWorkspace> GetWorkspaceAsync(string channelId, CancellationToken cancellationToken = default)
    {
        var channel = await RequireChannelAsync(channelId, cancellationToken);
        var variants = await outputs.ListOutputVariantsAsync(channel.Id, cancellationToken);
        var result = new List<OutputVariantWorkspace>(variants.Count);
        foreach (var variant in variants)
        {
            result.Add(new OutputVariantWorkspace(variant, await outputs.ListOutputEndpointsAsync(variant.Id, cancellationToken)));
        }

        // Uses the stored channel id rather than the caller's untrimmed argument.
        return new OutputProfileWorkspace(channel.Id, result, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Checks only that the owning channel exists and is not locked. The audit details record just
    /// the variant name.
    /// </summary>
    public async Task<OutputVariant> CreateVariantAsync(OutputVariant variant, string actor, string commandId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(variant);
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(variant.ChannelId, cancellationToken));
        await outputs.CreateOutputVariantAsync(
            variant,
            Audit(actor, "output.variant.create", variant.Id, commandId, new { variant.Name }),
            cancellationToken);
        return variant;
    }

    public async Task<OutputVariant> SaveVariantAsync(
        OutputVariant variant,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(variant);
        var current = await outputs.GetOutputVariantAsync(variant.Id, cancellationToken)
            ?? throw new KeyNotFoundException($"Output variant '{variant.Id}' no longer exists.");
        // The incoming variant must keep the stored channel, and the lock check below uses the
        // stored channel id.
        if (current.ChannelId != variant.ChannelId)
        {
            throw new ArgumentException("An output variant cannot move to another channel.", nameof(variant));
        }

        EnsureOutputConfigurationAllowed(await RequireChannelAsync(current.ChannelId, cancellationToken));
        // Every endpoint already attached is checked against the new codecs. Changing the video
        // codec away from H.264 therefore fails while the variant still feeds an RTMP endpoint.
        foreach (var endpoint in await outputs.ListOutputEndpointsAsync(current.Id, cancellationToken))
        {
            EnsureCompatible(variant, endpoint);
        }

        // expectedRevision is not compared here; it is passed on to the repository together with
        // the audit record.
        await outputs.SaveOutputVariantAsync(
            variant,
            expectedRevision,
            Audit(actor, "output.variant.update", variant.Id, commandId, new { variant.Name }),
            cancellationToken);
        return variant;
    }

    public async Task DeleteVariantAsync(
        string variantId,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        var current = await outputs.GetOutputVariantAsync(Required(variantId, nameof(variantId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Output variant '{variantId}' no longer exists.");
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(current.ChannelId, cancellationToken));
        // Deletes by the stored id and audits the stored name, not values taken from the caller.
        await outputs.DeleteOutputVariantAsync(
            current.Id,
            expectedRevision,
            Audit(actor, "output.variant.delete", current.Id, commandId, new { current.Name }),
            cancellationToken);
    }

    /// <summary>
    /// The endpoint's variant is loaded both to find the channel and to check codecs. The audit
    /// details hold the name, the protocol as text and the required flag.
    /// </summary>
    public async Task<OutputEndpoint> CreateEndpointAsync(OutputEndpoint endpoint, string actor, string commandId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var variant = await RequireVariantAsync(endpoint.VariantId, cancellationToken);
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(variant.ChannelId, cancellationToken));
        EnsureCompatible(variant, endpoint);
        await outputs.CreateOutputEndpointAsync(
            endpoint,
            Audit(actor, "output.endpoint.create", endpoint.Id, commandId, new { endpoint.Name, Protocol = endpoint.Protocol.ToString(), endpoint.IsRequired }),
            cancellationToken);
        return endpoint;
    }

    public async Task<OutputEndpoint> SaveEndpointAsync(
        OutputEndpoint endpoint,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var current = await outputs.GetOutputEndpointAsync(endpoint.Id, cancellationToken)
            ?? throw new KeyNotFoundException($"Output endpoint '{endpoint.Id}' no longer exists.");
        // An endpoint cannot be re-parented. The owning variant and channel are looked up from the
        // stored record, not the incoming one.
        if (current.VariantId != endpoint.VariantId)
        {
            throw new ArgumentException("An output endpoint cannot move to another encode variant.", nameof(endpoint));
        }

        var variant = await RequireVariantAsync(current.VariantId, cancellationToken);
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(variant.ChannelId, cancellationToken));
        // Checks the incoming endpoint, so switching an endpoint to RTMP on a variant without
        // H.264 video and AAC audio is rejected.
        EnsureCompatible(variant, endpoint);
        await outputs.SaveOutputEndpointAsync(
            endpoint,
            expectedRevision,
            Audit(actor, "output.endpoint.update", endpoint.Id, commandId, new { endpoint.Name, Protocol = endpoint.Protocol.ToString(), endpoint.IsRequired }),
            cancellationToken);
        return endpoint;
    }

    /// <summary>
    /// A non-null passphrase is validated before any lookup. A null passphrase skips validation and
    /// is forwarded as null.
    /// </summary>
    public async Task<OutputEndpoint> ChangeEndpointPassphraseAsync(
        string endpointId,
        long expectedRevision,
        string? passphrase,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        if (passphrase is not null)
        {
            SrtPassphraseValidation.Validate(passphrase);
        }

        var current = await outputs.GetOutputEndpointAsync(Required(endpointId, nameof(endpointId)), cancellationToken)
            ?? throw new KeyNotFoundException("Output destination no longer exists.");
        var variant = await RequireVariantAsync(current.VariantId, cancellationToken);
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(variant.ChannelId, cancellationToken));
        // Checks the stored endpoint, because the only change here is the passphrase.
        EnsureCompatible(variant, current);
        // Requires the injected repository to also implement IAtomicOutputSecretRepository; if it
        // does not, NotSupportedException is thrown only after all the checks above have passed.
        // The returned endpoint comes from the repository, and the audit details leave out the
        // passphrase.
        return await (outputs as IAtomicOutputSecretRepository
                ?? throw new NotSupportedException("Atomic output password storage is unavailable."))
            .ChangeOutputEndpointPassphraseAsync(
                current.Id, expectedRevision, passphrase,
                Audit(actor, "output.endpoint.update", current.Id, commandId, new { current.Name, Protocol = current.Protocol.ToString(), current.IsRequired }),
                cancellationToken);
    }

    /// <summary>
    /// Deletion checks only that the endpoint, variant and channel exist and that the channel is
    /// not locked.
    /// </summary>
    public async Task DeleteEndpointAsync(
        string endpointId,
        long expectedRevision,
        string actor,
        string commandId,
        CancellationToken cancellationToken = default)
    {
        var current = await outputs.GetOutputEndpointAsync(Required(endpointId, nameof(endpointId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Output endpoint '{endpointId}' no longer exists.");
        var variant = await RequireVariantAsync(current.VariantId, cancellationToken);
        EnsureOutputConfigurationAllowed(await RequireChannelAsync(variant.ChannelId, cancellationToken));
        await outputs.DeleteOutputEndpointAsync(
            current.Id,
            expectedRevision,
            Audit(actor, "output.endpoint.delete", current.Id, commandId, new { current.Name, Protocol = current.Protocol.ToString() }),
            cancellationToken);
    }

    /// <summary>
    /// A blank id fails with ArgumentException before any repository call, and a missing channel
    /// becomes KeyNotFoundException.
    /// </summary>
    private async Task<PlayoutChannel> RequireChannelAsync(string channelId, CancellationToken cancellationToken)
    {
        return await channels.GetAsync(Required(channelId, nameof(channelId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Playout channel '{channelId}' no longer exists.");
    }

    private async Task<OutputVariant> RequireVariantAsync(string variantId, CancellationToken cancellationToken)
    {
        return await outputs.GetOutputVariantAsync(Required(variantId, nameof(variantId)), cancellationToken)
            ?? throw new KeyNotFoundException($"Output variant '{variantId}' no longer exists.");
    }

    /// <summary>
    /// Outputs are locked in five states: Arming, Running, Degraded, Stopping and Faulted. Any
    /// other state lets the change through.
    /// </summary>
    private static void EnsureOutputConfigurationAllowed(PlayoutChannel channel)
    {
        if (channel.State is PlayoutChannelState.Arming or PlayoutChannelState.Running or PlayoutChannelState.Degraded
            or PlayoutChannelState.Stopping or PlayoutChannelState.Faulted)
        {
            throw new OutputConfigurationLockedException(channel.Id, channel.State);
        }
    }

    /// <summary>
    /// Only RTMP endpoints carry a codec rule: they need H.264 video and AAC audio. Any other
    /// protocol returns without looking at the variant.
    /// </summary>
    private static void EnsureCompatible(OutputVariant variant, OutputEndpoint endpoint)
    {
        if (endpoint.Protocol != OutputProtocol.Rtmp)
        {
            return;
        }

        if (variant.VideoCodec != OutputVideoCodec.H264 || variant.AudioCodec != OutputAudioCodec.Aac)
        {
            throw new OutputCompatibilityException(variant.Id, endpoint.Id,
                "RTMP delivery requires an H.264 video stream and AAC audio stream.");
        }
    }

    /// <summary>
    /// Builds the audit record with a fixed outcome of "Succeeded" and the details object
    /// serialized to JSON. Actor and command id are trimmed and must not be blank, while action and
    /// target pass through unchanged.
    /// </summary>
    private static OperatorAuditWrite Audit(string actor, string action, string target, string commandId, object details)
        => new(Required(actor, nameof(actor)), action, target, Required(commandId, nameof(commandId)), "Succeeded",
            JsonSerializer.Serialize(details));

    /// <summary>
    /// Throws ArgumentException for null, empty or whitespace-only input and otherwise returns the
    /// value trimmed, so " ch1 " becomes "ch1".
    /// </summary>
    private static string Required(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }
}

/// <summary>
/// Derives from InvalidOperationException and exposes the channel and the blocking state to
/// callers.
/// </summary>
public sealed class OutputConfigurationLockedException(string channelId, PlayoutChannelState state)
    : InvalidOperationException($"Channel '{channelId}' cannot change outputs while it is {state}.")
{
    public string ChannelId { get; } = channelId;
    public PlayoutChannelState State { get; } = state;
}

/// <summary>
/// Derives from ArgumentException, so a handler for ArgumentException also catches it. The two ids
/// identify the mismatched pair.
/// </summary>
public sealed class OutputCompatibilityException(string variantId, string endpointId, string message)
    : ArgumentException(message)
{
    public string VariantId { get; } = variantId;
    public string EndpointId { get; } = endpointId;
}
