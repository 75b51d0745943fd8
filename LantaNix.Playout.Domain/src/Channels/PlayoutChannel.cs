namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// A playout channel: its configuration, where it sits in the channel list and its runtime state.
/// Every change checks the revision the caller last read and bumps it.
/// </summary>
public sealed class PlayoutChannel
{
    public PlayoutChannel(
        string id,
        string installationId,
        PlayoutChannelConfiguration configuration,
        long revision,
        PlayoutChannelState state,
        string? failureCode = null,
        string? groupId = null,
        int sortOrder = 0)
    {
        Id = Identifier(id, nameof(id));
        InstallationId = Identifier(installationId, nameof(installationId));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        if (!Enum.IsDefined(state)) throw new ArgumentOutOfRangeException(nameof(state));
        Revision = revision;
        State = state;
        FailureCode = Optional(failureCode);
        GroupId = string.IsNullOrWhiteSpace(groupId) ? null : Identifier(groupId, nameof(groupId));
        SortOrder = ValidateSortOrder(sortOrder);
    }

    public string Id { get; }
    public string InstallationId { get; }
    public PlayoutChannelConfiguration Configuration { get; private set; }
    public long Revision { get; private set; }
    public PlayoutChannelState State { get; private set; }
    public string? FailureCode { get; private set; }
    public string? GroupId { get; private set; }
    public int SortOrder { get; private set; }

    /// <summary>
    /// Moves to another state when <see cref="PlayoutChannelStateMachine"/> allows it; the failure
    /// code given is kept, and a transition without one clears the old code. A forced move (start-up
    /// recovery) skips the state machine.
    /// </summary>
    public void TransitionTo(PlayoutChannelState state, long expectedRevision, string? failureCode = null, bool force = false)
    {
        EnsureRevision(expectedRevision);
        if (!force && !PlayoutChannelStateMachine.CanTransition(State, state))
            throw new InvalidOperationException($"Channel '{Id}' cannot move from {State} to {state}.");
        State = state;
        FailureCode = Optional(failureCode);
        Revision++;
    }

    /// <summary>Replaces the failure code of a channel that stays in its state.</summary>
    public void UpdateFailureCode(string? failureCode, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        FailureCode = Optional(failureCode);
        Revision++;
    }

    /// <summary>A failed channel that is reconfigured is set back to Idle and its failure cleared.</summary>
    public void Reconfigure(PlayoutChannelConfiguration configuration, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        ApplyConfiguration(configuration);
        Revision++;
    }

    public void ReconfigureAndMove(PlayoutChannelConfiguration configuration, string? groupId, int sortOrder, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        var group = string.IsNullOrWhiteSpace(groupId) ? null : Identifier(groupId, nameof(groupId));
        var order = ValidateSortOrder(sortOrder);
        ApplyConfiguration(configuration);
        GroupId = group;
        SortOrder = order;
        Revision++;
    }

    public void MoveToGroup(string? groupId, int sortOrder, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        var group = string.IsNullOrWhiteSpace(groupId) ? null : Identifier(groupId, nameof(groupId));
        SortOrder = ValidateSortOrder(sortOrder);
        GroupId = group;
        Revision++;
    }

    public void ChangeSortOrder(int sortOrder, long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        SortOrder = ValidateSortOrder(sortOrder);
        Revision++;
    }

    /// <summary>Only an Idle channel at the expected revision may be deleted.</summary>
    public void EnsureCanDelete(long expectedRevision)
    {
        EnsureRevision(expectedRevision);
        if (State != PlayoutChannelState.Idle)
            throw new InvalidOperationException($"Channel '{Id}' is {State} and cannot be deleted until it is Idle.");
    }

    private void ApplyConfiguration(PlayoutChannelConfiguration configuration)
    {
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        if (State == PlayoutChannelState.Failed)
        {
            State = PlayoutChannelState.Idle;
            FailureCode = null;
        }
    }

    private void EnsureRevision(long expectedRevision)
    {
        if (expectedRevision != Revision) throw new DomainConcurrencyException(Id, expectedRevision, Revision);
    }

    private static string Identifier(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var trimmed = value.Trim();
        if (trimmed.Length > 128) throw new ArgumentOutOfRangeException(parameterName);
        return trimmed;
    }

    private static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static int ValidateSortOrder(int value) =>
        value is < 0 or > 1_000_000 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
}
