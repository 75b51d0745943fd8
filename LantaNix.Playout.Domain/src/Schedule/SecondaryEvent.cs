namespace LantaNix.Playout.Domain.Schedule;

/// <summary>
/// A layer of work running beside a parent event — GFX, a squeezed parent, or a clock.
/// </summary>
/// <remarks>
/// Windows are relative to the parent's start, so rescheduling the parent moves its layers with it.
/// </remarks>
public sealed class SecondaryEvent
{
    /// <summary>Highest layer number allowed.</summary>
    public const int MaximumLayer = 16;

    /// <summary>Shortest supported fade at either end of a layer.</summary>
    public const int MinimumFadeFrames = 10;

    /// <summary>Longest supported fade at either end of a layer.</summary>
    public const int MaximumFadeFrames = 25;

    /// <summary>
    /// Timings and layer are refused when out of range, while fades are clamped.
    /// </summary>
    public SecondaryEvent(
        string id,
        string? parentEventId,
        SecondaryEventData data,
        long offsetFromStartFrames = 0,
        long? durationFrames = null,
        int layer = 1,
        SecondaryFailurePolicy failurePolicy = SecondaryFailurePolicy.ContinueWithoutLayer,
        bool enabled = true,
        long revision = 0,
        int fadeInFrames = 0,
        int fadeOutFrames = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(data);
        // Offsets count forward from the parent's start, so a layer can never begin before its
        // parent.
        if (offsetFromStartFrames < 0) throw new ArgumentOutOfRangeException(nameof(offsetFromStartFrames), "An offset cannot be negative.");
        // Null is allowed and means run until the parent ends, but zero and negative durations are
        // refused.
        if (durationFrames is <= 0) throw new ArgumentOutOfRangeException(nameof(durationFrames), "A duration must be positive.");
        // Layer 0 is accepted as well as 1 to 16.
        if (layer is < 0 or > MaximumLayer)
            throw new ArgumentOutOfRangeException(nameof(layer), $"A layer is between 0 and {MaximumLayer}.");
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));

        // Ids are stored trimmed, so ids that differ only by surrounding whitespace end up equal.
        Id = id.Trim();
        // A blank parent id is stored as null, which turns this into a channel layer.
        ParentEventId = string.IsNullOrWhiteSpace(parentEventId) ? null : parentEventId.Trim();
        Data = data;
        OffsetFromStartFrames = offsetFromStartFrames;
        DurationFrames = durationFrames;
        Layer = layer;
        FailurePolicy = failurePolicy;
        Enabled = enabled;
        Revision = revision;
        // Fades are normalised rather than refused, and only a negative fade throws.
        FadeInFrames = NormaliseFade(fadeInFrames, nameof(fadeInFrames));
        FadeOutFrames = NormaliseFade(fadeOutFrames, nameof(fadeOutFrames));
    }

    /// <summary>
    /// Zero means an instantaneous change. Anything else is held between the supported bounds.
    /// </summary>
    private static int NormaliseFade(int frames, string parameter)
    {
        if (frames < 0) throw new ArgumentOutOfRangeException(parameter, "A fade cannot be negative.");
        // Zero stays zero for a cut, and any other value is held between 10 and 25, so a fade of 3
        // becomes 10 and one of 40 becomes 25.
        return frames == 0 ? 0 : Math.Clamp(frames, MinimumFadeFrames, MaximumFadeFrames);
    }

    /// <summary>
    /// Id and ParentEventId are carried unchanged into every copy made by With.
    /// </summary>
    public string Id { get; }

    /// <summary>The parent this layer runs beside, or null when it is a channel layer.</summary>
    public string? ParentEventId { get; }

    public SecondaryEventData Data { get; }

    public SecondaryEventKind Kind => Data.Kind;

    /// <summary>Frames after the parent's start at which this layer begins.</summary>
    public long OffsetFromStartFrames { get; }

    /// <summary>
    /// How long the layer runs, or null to run until the parent ends.
    /// </summary>
    public long? DurationFrames { get; }

    /// <summary>
    /// A duration cannot be cleared by passing null to With, so clearDuration exists for that
    /// purpose.
    /// </summary>
    public bool UntilParentEnd => DurationFrames is null;

    /// <summary>
    /// Draw depth.
    /// </summary>
    public int Layer { get; }

    public SecondaryFailurePolicy FailurePolicy { get; }

    public bool Enabled { get; }

    /// <summary>The layer's revision.</summary>
    public long Revision { get; }

    /// <summary>Frames the layer takes to fade in at its start. Zero cuts straight in.</summary>
    public int FadeInFrames { get; }

    /// <summary>Frames the layer takes to fade out before its end. Zero cuts straight off.</summary>
    public int FadeOutFrames { get; }

    /// <summary>
    /// Channel layers run alongside channel programming itself rather than beside a particular event.
    /// </summary>
    public bool IsChannelLayer => ParentEventId is null;

    /// <summary>
    /// The interval, in channel-local frames, the layer occupies given the parent's interval.
    /// A layer that begins after its parent ends occupies nothing.
    /// </summary>
    public (long StartFrame, long EndFrameExclusive) Window(long parentStartFrame, long parentEndFrameExclusive)
    {
        // Checked arithmetic makes an offset that overflows a long throw instead of wrapping to an
        // early frame.
        var start = checked(parentStartFrame + OffsetFromStartFrames);
        // A start at or past the parent's end gives an empty window pinned to that end, never a
        // window after it.
        if (start >= parentEndFrameExclusive) return (parentEndFrameExclusive, parentEndFrameExclusive);

        // A duration is cut at the parent's end, so a start of 100, a duration of 50 and a parent
        // ending at 120 give a window of 100 to 120.
        var end = DurationFrames is { } duration
            ? Math.Min(parentEndFrameExclusive, checked(start + duration))
            : parentEndFrameExclusive;

        return (start, end);
    }

    /// <summary>
    /// Returns a copy with the named properties replaced. <paramref name="clearDuration"/> makes the
    /// copy run until its parent ends.
    /// </summary>
    public SecondaryEvent With(
        SecondaryEventData? data = null,
        long? offsetFromStartFrames = null,
        long? durationFrames = null,
        bool clearDuration = false,
        int? layer = null,
        SecondaryFailurePolicy? failurePolicy = null,
        bool? enabled = null,
        long? revision = null,
        int? fadeInFrames = null,
        int? fadeOutFrames = null) =>
        new(
            Id,
            ParentEventId,
            data ?? Data,
            offsetFromStartFrames ?? OffsetFromStartFrames,
            clearDuration ? null : durationFrames ?? DurationFrames,
            layer ?? Layer,
            failurePolicy ?? FailurePolicy,
            enabled ?? Enabled,
            revision ?? Revision,
            fadeInFrames ?? FadeInFrames,
            fadeOutFrames ?? FadeOutFrames);
}
