namespace LantaNix.Playout.Host;

/// <summary>
/// Reads a runtime-owned snapshot through a weak handle and falls back to the last value
/// returned while the current owner was live.
/// </summary>
/// <remarks>
/// HTTP state routes may read after reload has stopped one runtime and installed the next.
/// They must not infer availability from which owner the process-wide coordinator happens
/// to reference at that instant: dormant starts no live owner, while keeping the stopped
/// runtime beyond reload would leak terminal playout resources
/// (operator-control-requirement.md §10.1). A last-known *running* snapshot is retained
/// without the owner because its producing runtime is now reporting that control is blocked.
/// </remarks>
internal sealed class RuntimeSnapshotReadCache<TOwner, TSnapshot> where TOwner : class
{
    /// <summary>
    /// Held weakly so this cache never keeps a stopped runtime alive after reload.
    /// </summary>
    private readonly System.WeakReference<TOwner>? _owner;
    private readonly Func<TOwner, TSnapshot>? _read;

    internal TSnapshot LastKnown { get; }

    internal RuntimeSnapshotReadCache(TSnapshot lastKnown, TOwner? owner, Func<TOwner, TSnapshot>? read)
    {
        // The owner and reader must be both present or both absent. A cache with neither only ever
        // returns LastKnown.
        if ((owner is null) != (read is null))
            throw new ArgumentException("A live reader requires its owner.");
        LastKnown = lastKnown;
        if (owner is not null) _owner = new System.WeakReference<TOwner>(owner);
        _read = read;
    }

    internal TSnapshot Read(Func<TOwner?> currentOwner)
    {
        var owner = currentOwner();
        // A live read happens only when the coordinator's current owner is the very instance
        // captured at construction. After a reload installs a new runtime, or after collection,
        // the cached value is returned.
        if (owner is null || _owner is null || !_owner.TryGetTarget(out var observed)
            || !ReferenceEquals(owner, observed))
            return LastKnown;

        try
        {
            var snapshot = _read!(owner);
            // The owner is checked again after the read, because a reload may swap runtimes during
            // it. A snapshot from an owner that has since been replaced is discarded.
            return ReferenceEquals(currentOwner(), owner) ? snapshot : LastKnown;
        }
        catch (ObjectDisposedException)
        {
            return LastKnown;
        }
    }
}
