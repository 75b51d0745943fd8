/*
 * Gathers the fixed inputs for compiling one channel's broadcast date. The constructor rejects a
 * validation context whose channel clock, format or date differs from the one being compiled. It
 * normalizes the required output reservations and indexes the resolved sources by kind and
 * reference id. Resolve looks a source up by that same key and throws ScheduleCompilationException
 * with code "source.not_resolved" when no entry matches.
 */
using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Domain.Schedule;

/// <summary>Immutable input for pure compilation. Unresolved sources deliberately have no media path or source fingerprint.</summary>
public sealed class ScheduleCompilationContext
{
    private readonly IReadOnlyDictionary<string, ResolvedScheduleSource> _sources;

    public ScheduleCompilationContext(
        string channelId,
        PlayoutChannelConfiguration channel,
        DateOnly broadcastDate,
        ScheduleValidationContext validation,
        IEnumerable<ResolvedScheduleSource> resolvedSources,
        int minimumProtocolVersion,
        IEnumerable<string>? requiredOutputReservations = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(validation);
        ArgumentNullException.ThrowIfNull(resolvedSources);
        // If both contexts share the same configuration object, the comparison is skipped.
        // Otherwise only time zone, broadcast-day start and format must match, and other channel
        // settings may differ.
        if (!ReferenceEquals(channel, validation.Channel) &&
            (channel.TimeZoneId != validation.Channel.TimeZoneId ||
             channel.BroadcastDayStart != validation.Channel.BroadcastDayStart ||
             channel.Format != validation.Channel.Format))
            throw new ArgumentException("Validation and compilation must use the same channel clock/format.", nameof(validation));
        if (broadcastDate != validation.BroadcastDate) throw new ArgumentException("Validation and compilation must use the same broadcast date.", nameof(validation));
        if (minimumProtocolVersion < 1) throw new ArgumentOutOfRangeException(nameof(minimumProtocolVersion));
        ChannelId = channelId.Trim();
        Channel = channel;
        BroadcastDate = broadcastDate;
        Validation = validation;
        MinimumProtocolVersion = minimumProtocolVersion;
        // Entries are trimmed, and null or blank entries are dropped. The rest are de-duplicated
        // and sorted ordinally, so [" b", "a", "b", null, " "] becomes ["a", "b"].
        RequiredOutputReservations = (requiredOutputReservations ?? Array.Empty<string>())
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        // ToDictionary throws ArgumentException on a duplicate key, so two resolved sources with
        // the same kind and reference id make construction fail.
        _sources = resolvedSources.ToDictionary(source => Key(source.RequestedSource), source => source, StringComparer.Ordinal);
    }

    public string ChannelId { get; }
    public PlayoutChannelConfiguration Channel { get; }
    public DateOnly BroadcastDate { get; }
    public ScheduleValidationContext Validation { get; }
    public int MinimumProtocolVersion { get; }
    public IReadOnlyList<string> RequiredOutputReservations { get; }

    public ResolvedScheduleSource Resolve(ScheduleSourceReference source)
    {
        if (!_sources.TryGetValue(Key(source), out var resolved))
            throw new ScheduleCompilationException("source.not_resolved", source.ReferenceId);
        return resolved;
    }

    /// <summary>
    /// Kind and reference id are joined with a colon, so references with the same id but different
    /// kinds get separate entries.
    /// </summary>
    private static string Key(ScheduleSourceReference source) => $"{source.Kind}:{source.ReferenceId}";
}

/// <summary>Domain-contract failure raised after existing validation. It is not surprising user input.</summary>
public sealed class ScheduleCompilationException(
    string code,
    string targetId) : InvalidOperationException(code)
{
    /// <summary>
    /// Carries the failure code, which is also passed as the exception message, while TargetId
    /// names the reference that failed.
    /// </summary>
    public string Code { get; } = code;
    public string TargetId { get; } = targetId;
}
