using System.Collections.Concurrent;
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>A channel whose outputs could not be proven stopped; it may not start again.</summary>
internal sealed class OutputReleaseUnconfirmedException(Exception? inner)
    : InvalidOperationException("The channel's outputs could not be confirmed as released.", inner);

/// <summary>
/// Remembers channels whose output release could not be confirmed, in memory and, when a journal is
/// attached, durably, so such a channel stays blocked from starting across restarts.
/// </summary>
internal sealed class OutputReleaseFailureFence(DurableOutputReleaseJournal? journal, ILogger? logger)
{
    private readonly ConcurrentDictionary<string, Exception> _failures = new(StringComparer.Ordinal);

    public DurableOutputReleaseJournal? OwnershipJournalOrNull => journal;

    public DurableOutputReleaseJournal RequireOwnershipJournal()
        => journal ?? throw new InvalidDataException("The ownership journal is unavailable.");

    /// <summary>The channels blocked in memory or in the journal.</summary>
    public IEnumerable<string> UnconfirmedChannelIds
        => journal is null ? _failures.Keys.ToArray() : _failures.Keys.Union(journal.ReadFailures(), StringComparer.Ordinal).ToArray();

    public void Record(string channelId, Exception failure)
    {
        _failures[channelId] = failure;
        try { journal?.Record(channelId); }
        catch (Exception error)
        {
            // The in-memory record still blocks the channel for this lifetime.
            logger?.Error(error, "Could not record the unconfirmed output release of {ChannelId}", channelId);
        }
    }

    public void ThrowIfUnconfirmed(string channelId)
    {
        if (_failures.TryGetValue(channelId, out var failure))
            throw new OutputReleaseUnconfirmedException(failure);
        if (journal is not null && journal.ReadFailures().Contains(channelId, StringComparer.Ordinal))
            throw new OutputReleaseUnconfirmedException(null);
    }

    /// <summary>Refuses a start of a blocked channel, or one the ownership journal does not permit;
    /// <paramref name="operationId"/> is the source command the start belongs to.</summary>
    public void ThrowIfCannotStart(string channelId, string? operationId = null)
    {
        ThrowIfUnconfirmed(channelId);
        journal?.ThrowIfOwnershipBlocksStart(channelId, operationId);
    }
}
