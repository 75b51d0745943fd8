/*
 * Maps the public paths of an HLS relay to upstream playlist, key and media resources, and decides
 * how long each mapping stays servable. The root playlist is registered at construction. Acquire
 * turns a public path into a Lease, and Rewrite uses a playlist lease to swap each URI in a
 * fetched playlist for a catalog path, registering new entries and recording which resources that
 * playlist references. Entries reachable from the root, from immutable playlists or from leased
 * entries are kept; others are stamped retired and removed once their grace has passed. All state
 * is guarded by one lock, and Clear shuts the catalog permanently.
 */
namespace LantaNix.Playout.Infrastructure.Inputs;

internal sealed class HlsRelayRouteCatalog
{
    private readonly object _gate = new();
    /// <summary>
    /// Both dictionaries hold the same Entry objects, one keyed by upstream resource and one by
    /// public path, and entries are added to and removed from both together.
    /// </summary>
    private readonly Dictionary<HlsRelayResource, Entry> _resources = [];
    private readonly Dictionary<string, Entry> _paths = new(StringComparer.Ordinal);
    private readonly Entry _root;
    private readonly Uri _local;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _minimumGrace;
    private readonly int _maximum;
    /// <summary>
    /// Set by Clear and never reset; afterwards Acquire returns null, Rewrite refuses, Prune does
    /// nothing and LastFailure is null.
    /// </summary>
    private bool _cleared;

    internal HlsRelayRouteCatalog(
        Uri source,
        Uri local,
        TimeProvider? clock = null,
        TimeSpan? minimumGrace = null,
        int maximum = 65_536)
    {
        // The root counts toward the limit, so a maximum of 2 leaves room for exactly one routed
        // resource beyond it.
        if (maximum < 2) throw new ArgumentOutOfRangeException(nameof(maximum));
        _local = local;
        _clock = clock ?? TimeProvider.System;
        _minimumGrace = minimumGrace ?? TimeSpan.FromSeconds(30);
        _maximum = maximum;
        if (_minimumGrace < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(minimumGrace));
        // The root is served at the local URI's own path and starts with the minimum grace.
        _root = new Entry(new HlsRelayResource(source, HlsRelayResourceKind.Playlist), local.AbsolutePath)
        {
            Grace = _minimumGrace,
        };
        _resources.Add(_root.Resource, _root);
        _paths.Add(_root.Path, _root);
    }

    internal int Count
    {
        get
        {
            lock (_gate) return _resources.Count;
        }
    }

    internal HlsRelayFailure? LastFailure
    {
        get
        {
            lock (_gate)
            {
                if (_cleared) return null;
                // Refreshes retirement stamps as a side effect, and only entries that are still
                // reachable are searched for failures.
                var reachable = RefreshRetirementLocked();
                var newest = 0L;
                HlsRelayFailure? result = null;
                foreach (var entry in reachable)
                {
                    var snapshot = entry.Failures.Snapshot;
                    // Picks the failure with the highest sequence; a sequence of 0 never wins
                    // because newest starts at 0.
                    if (snapshot.Failure is not null && snapshot.Sequence > newest)
                    {
                        newest = snapshot.Sequence;
                        result = snapshot.Failure;
                    }
                }
                return result;
            }
        }
    }

    public override string ToString() => "HlsRelayRouteCatalog ([redacted])";

    internal Lease? Acquire(string path)
    {
        lock (_gate)
        {
            if (_cleared) return null;
            // Pruning first means a path whose grace has already run out cannot be leased again.
            PruneLocked();
            if (!_paths.TryGetValue(path, out var entry)) return null;
            // A positive Active count makes the entry a reachability root until every lease on it
            // is disposed.
            entry.Active++;
            RefreshRetirementLocked();
            // Generations start at 1 and rise with each lease, which lets Rewrite tell a newer
            // fetch of this playlist from an older one.
            return new Lease(this, entry.Resource, ++entry.NextGeneration, entry.Failures);
        }
    }

    internal byte[] Rewrite(
        Lease parent,
        byte[] body,
        Uri effectiveUri,
        Action<Uri> validate,
        bool allowPinnedIgnoredTags = false)
    {
        HashSet<HlsRelayResource> references;
        Dictionary<HlsRelayResource, Entry> staged;
        lock (_gate)
        {
            // The lease must come from this catalog and must not be disposed, because Dispose
            // nulls Owner. Its entry must still exist and be active, and only playlists can be
            // rewritten.
            if (_cleared || !ReferenceEquals(parent.Owner, this) || !_resources.TryGetValue(parent.Resource, out var owner) || owner.Active == 0 || owner.Resource.Kind != HlsRelayResourceKind.Playlist)
                throw Refused("route_unavailable");
            PruneLocked();
            staged = [];
            references = [];
            // New entries go into staged and join the catalog only after the whole playlist and
            // its grace are accepted. A throw from validate, from the route limit or from Grace
            // therefore leaves the catalog unchanged.
            var rewritten = HlsRelayPlaylist.Rewrite(body, effectiveUri, (uri, kind) =>
            {
                validate(uri);
                var resource = new HlsRelayResource(uri, kind);
                references.Add(resource);
                // A URI repeated within one playlist, or one that is already known, reuses its
                // entry and path.
                if (!_resources.TryGetValue(resource, out var entry) && !staged.TryGetValue(resource, out entry))
                {
                    // Staged entries are counted too, so one large playlist cannot push the
                    // catalog past the maximum.
                    if (_resources.Count + staged.Count >= _maximum) throw Refused("route_limit");
                    var extension = kind switch
                    {
                        HlsRelayResourceKind.Playlist => ".m3u8",
                        HlsRelayResourceKind.Key => ".key",
                        HlsRelayResourceKind.Media => MediaExtension(uri),
                        _ => ".ts",
                    };
                    // Keeps the local path's directory, including the trailing slash. For a local
                    // path of /relay/x/index.m3u8, a new entry becomes /relay/x/ followed by 32
                    // random uppercase hex characters and the extension.
                    var prefix = _local.AbsolutePath[..(_local.AbsolutePath.LastIndexOf('/') + 1)];
                    var publicPath = prefix + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)) + extension;
                    staged.Add(resource, entry = new Entry(resource, publicPath) { Grace = _minimumGrace });
                }
                return new Uri(_local, entry.Path);
            }, out var info, allowPinnedIgnoredTags);
            var childGrace = Grace(info);
            foreach (var entry in staged.Values)
            {
                _resources.Add(entry.Resource, entry);
                _paths.Add(entry.Path, entry);
            }
            // Only a rewrite from the newest generation seen so far publishes the reference set.
            // If leases 3 and 4 both fetch and 4 publishes first, lease 3 still registers its
            // entries but leaves the published references alone.
            if (parent.Generation >= owner.PublishedGeneration)
            {
                owner.References = references;
                owner.Immutable = info.Immutable;
                owner.PublishedGeneration = parent.Generation;
            }
            // Grace only ever increases, so each resource keeps the longest grace of any playlist
            // that listed it.
            foreach (var resource in references)
            {
                var entry = _resources[resource];
                if (entry.Grace < childGrace) entry.Grace = childGrace;
            }
            // Entries that no root reaches, including ones added by an older generation, are
            // stamped retired here and are removed by a later prune once their grace has passed.
            RefreshRetirementLocked();
            PruneLocked();
            return rewritten;
        }
    }

    /// <summary>
    /// Grace is the playlist window plus its longest segment, never less than the minimum; for
    /// example, a 60 s window with 6 s segments gives 66 s. A sum that would overflow TimeSpan is
    /// refused.
    /// </summary>
    private TimeSpan Grace(HlsRelayPlaylistInfo info)
    {
        var segment = info.LongestSegment.Ticks;
        var window = info.WindowDuration.Ticks;
        if (window > TimeSpan.MaxValue.Ticks - segment)
            throw Refused("playlist_refused");
        return TimeSpan.FromTicks(Math.Max(_minimumGrace.Ticks, window + segment));
    }

    /// <summary>
    /// Depth-first walk over References. The visited set stops cycles, and references that have no
    /// entry are skipped.
    /// </summary>
    private HashSet<Entry> Closure(IEnumerable<Entry> roots)
    {
        var reachable = new HashSet<Entry>();
        var pending = new Stack<Entry>(roots);
        while (pending.TryPop(out var entry))
        {
            if (!reachable.Add(entry)) continue;
            foreach (var resource in entry.References)
                if (_resources.TryGetValue(resource, out var child))
                    pending.Push(child);
        }
        return reachable;
    }

    private HashSet<Entry> RefreshRetirementLocked()
    {
        // Roots are the root playlist, every immutable entry and every entry with a live lease, so
        // these and everything they reference are never retired.
        var reachable = Closure(_resources.Values.Where(entry => ReferenceEquals(entry, _root) || entry.Immutable || entry.Active > 0));
        var now = _clock.GetTimestamp();
        foreach (var entry in _resources.Values)
        {
            if (reachable.Contains(entry)) entry.RetiredAt = null;
            else entry.RetiredAt ??= now;
        }
        return reachable;
    }

    /// <summary>
    /// Unretired entries never expire; an entry with a 30 s grace that was retired at t expires at
    /// exactly t + 30 s.
    /// </summary>
    private bool Expired(Entry entry, long now) =>
        entry.RetiredAt is { } retired && _clock.GetElapsedTime(retired, now) >= entry.Grace;

    private void PruneLocked()
    {
        var now = _clock.GetTimestamp();
        var current = RefreshRetirementLocked();
        // An entry whose own grace has passed is still kept while a reachable or not-yet-expired
        // playlist references it.
        var held = Closure(_resources.Values.Where(entry => current.Contains(entry) || !Expired(entry, now)));
        // ToArray snapshots the entries to remove, so removing them does not disturb the
        // enumeration.
        foreach (var entry in _resources.Values.Where(entry => !held.Contains(entry) && Expired(entry, now)).ToArray())
        {
            _resources.Remove(entry.Resource);
            _paths.Remove(entry.Path);
        }
    }

    internal void Prune()
    {
        lock (_gate)
            if (!_cleared) PruneLocked();
    }

    /// <summary>
    /// Called from Lease.Dispose. If Clear or pruning has already removed the entry, there is
    /// nothing to release.
    /// </summary>
    private void Release(HlsRelayResource resource)
    {
        lock (_gate)
            if (_resources.TryGetValue(resource, out var entry))
            {
                entry.Active--;
                RefreshRetirementLocked();
                PruneLocked();
            }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            // Permanent: after this every lookup misses, and later Release calls find no entry.
            _cleared = true;
            foreach (var entry in _resources.Values) entry.References.Clear();
            _resources.Clear();
            _paths.Clear();
        }
    }

    /// <summary>
    /// Fragmented-MP4-style extensions become .m4s, the listed audio and subtitle extensions keep
    /// their lowercased form, and anything else becomes .ts. For example, SEG.M4V gives .m4s, a.VTT
    /// gives .vtt and x.jpg gives .ts. Only the unescaped path is read, so the query string plays
    /// no part.
    /// </summary>
    private static string MediaExtension(Uri uri) => Path.GetExtension(uri.GetComponents(UriComponents.Path, UriFormat.Unescaped)).ToLowerInvariant() switch
    {
        ".mp4" or ".m4s" or ".m4a" or ".m4v" or ".fmp4" or ".cmfv" or ".cmfa" => ".m4s",
        ".aac" or ".ac3" or ".ec3" or ".eac3" or ".mpegts" or ".webvtt" or ".vtt" => Path.GetExtension(uri.GetComponents(UriComponents.Path, UriFormat.Unescaped)).ToLowerInvariant(),
        _ => ".ts",
    };

    /// <summary>
    /// An unknown code throws ArgumentOutOfRangeException here instead of producing an exception
    /// for the caller to throw.
    /// </summary>
    private static LantaNix.Playout.Infrastructure.Engine.PreparedMediaSourceException Refused(string code) => new(code switch
    {
        "route_unavailable" => "engine.live.authentication.route_unavailable",
        "route_limit" => "engine.live.authentication.route_limit",
        "playlist_refused" => "engine.live.authentication.playlist_refused",
        _ => throw new ArgumentOutOfRangeException(nameof(code)),
    }, "The protected HLS routing request was refused.");

    private sealed class Entry(HlsRelayResource resource, string path)
    {
        internal readonly HlsRelayResource Resource = resource;
        internal readonly string Path = path;
        /// <summary>
        /// Shared with every lease on the entry, so failures recorded through a lease surface in
        /// LastFailure.
        /// </summary>
        internal readonly HlsRelayFailureState Failures = new();
        internal HashSet<HlsRelayResource> References = [];
        internal bool Immutable;
        internal int Active;
        internal long? RetiredAt;
        internal TimeSpan Grace;
        /// <summary>
        /// NextGeneration hands out lease generations, and PublishedGeneration records the
        /// generation whose references are current.
        /// </summary>
        internal long NextGeneration;
        internal long PublishedGeneration;
    }

    /// <summary>
    /// Disposing returns the hold to the catalog once. Later Dispose calls find Owner null and do
    /// nothing, and Rewrite refuses a disposed lease.
    /// </summary>
    internal sealed class Lease(HlsRelayRouteCatalog owner, HlsRelayResource resource, long generation, HlsRelayFailureState failures) : IDisposable
    {
        internal HlsRelayRouteCatalog? Owner { get; private set; } = owner;
        internal HlsRelayResource Resource { get; } = resource;
        internal long Generation { get; } = generation;
        internal HlsRelayFailureState Failures { get; } = failures;

        public void Dispose()
        {
            HlsRelayRouteCatalog? owner;
            // Swapping Owner under the lease's own lock lets only one of several concurrent
            // Dispose calls see the owner.
            lock (this)
            {
                owner = Owner;
                Owner = null;
            }
            owner?.Release(Resource);
        }

        public override string ToString() => "HlsRelayRouteLease ([redacted])";
    }
}
