namespace LantaNix.Playout.Host;

/// <summary>
/// The physical scope of this host process (persistent host id and process identity) within which
/// transfer runs of an earlier lifetime may be recovered. It is Idle until start-up has verified the
/// scope, and recovery of a pending release needs the permit granted with that verification.
/// </summary>
internal sealed class TransferRecoveryScope(string hostId, string processIdentity)
{
    private ChannelRuntimeSupervisor? _owner;
    private volatile bool _verified;
    private volatile bool _permitted;

    public string ProcessIdentity { get; } = processIdentity;

    public void Attach(ChannelRuntimeSupervisor owner)
    {
        if (Interlocked.CompareExchange(ref _owner, owner, null) is { } existing && !ReferenceEquals(existing, owner))
            throw new InvalidOperationException("The recovery scope belongs to another supervisor.");
    }

    /// <summary>Start-up has checked the scope; <paramref name="permitRecovery"/> also grants the permit.</summary>
    public void MarkVerified(bool permitRecovery)
    {
        _permitted = permitRecovery;
        _verified = true;
    }

    public void Require(ChannelRuntimeSupervisor owner, string journalHostId, bool requirePermit = false, bool allowIdle = false)
    {
        if (!ReferenceEquals(Volatile.Read(ref _owner), owner) || !string.Equals(hostId, journalHostId, StringComparison.Ordinal))
            throw new OutputReleaseUnconfirmedException(new IOException("The recovery scope belongs to another host or supervisor."));
        if (!allowIdle && !_verified)
            throw new OutputReleaseUnconfirmedException(new IOException("The physical recovery scope has not been verified."));
        if (requirePermit && !_permitted)
            throw new OutputReleaseUnconfirmedException(new IOException("The physical recovery scope grants no permit."));
    }
}
