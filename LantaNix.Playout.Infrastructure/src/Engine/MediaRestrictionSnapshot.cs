namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>A media revision's airing restrictions: the do-not-air flag and the rights window.</summary>
public sealed record MediaRestrictionSnapshot(bool DoNotAir, DateTimeOffset? RightsStart, DateTimeOffset? RightsEnd)
{
    /// <summary>Null when the revision may air throughout [from, to); otherwise the refusal code.</summary>
    public string? Check(DateTimeOffset from, DateTimeOffset to)
    {
        if (DoNotAir) return "media.do_not_air";
        if (RightsStart is { } start && start > from) return "media.rights.start_after_required_use";
        if (RightsEnd is { } end && end < to) return "media.rights.end_before_required_use";
        return null;
    }
}

/// <summary>
/// Keeps each revision's restrictions until the store's restriction generation moves on, so a
/// frame-rate permission check reads the database only after a restriction changed.
/// </summary>
public sealed class MediaRestrictionCache
{
    private readonly Func<long> _generation;
    private readonly Func<string, CancellationToken, Task<MediaRestrictionSnapshot?>> _read;
    private readonly Dictionary<string, MediaRestrictionSnapshot?> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private long _cachedGeneration = -1;

    public MediaRestrictionCache(Func<long> generation, Func<string, CancellationToken, Task<MediaRestrictionSnapshot?>> read)
    {
        _generation = generation ?? throw new ArgumentNullException(nameof(generation));
        _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    /// <summary>Null when the revision may air throughout [from, to); otherwise the refusal code.</summary>
    public async ValueTask<string?> CheckAsync(string revisionId, DateTimeOffset from, DateTimeOffset to,
        CancellationToken cancellationToken)
    {
        var generation = _generation();
        lock (_gate)
        {
            if (generation != _cachedGeneration)
            {
                _entries.Clear();
                _cachedGeneration = generation;
            }
            else if (_entries.TryGetValue(revisionId, out var cached))
                return cached is null ? "media.revision.not_found" : cached.Check(from, to);
        }
        var snapshot = await _read(revisionId, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (generation == _cachedGeneration) _entries[revisionId] = snapshot;
        }
        return snapshot is null ? "media.revision.not_found" : snapshot.Check(from, to);
    }
}
