namespace LantaNix.Playout.Domain.Media;

/// <summary>A frame position in a source, counted at the source's own frame rate.</summary>
public sealed record MediaPosition(long Frame, Rational FrameRate);

/// <summary>
/// The part of a source that airs: from the in point up to, not including, the out point. Both
/// points use the same frame rate.
/// </summary>
public sealed record MediaTrim
{
    public MediaTrim(MediaPosition inPointInclusive, MediaPosition outPointExclusive)
    {
        ArgumentNullException.ThrowIfNull(inPointInclusive);
        ArgumentNullException.ThrowIfNull(outPointExclusive);
        if (!inPointInclusive.FrameRate.IsValid || inPointInclusive.FrameRate.Numerator <= 0
            || inPointInclusive.FrameRate != outPointExclusive.FrameRate)
            throw new ArgumentException("Trim points need one positive frame rate.", nameof(outPointExclusive));
        if (inPointInclusive.Frame < 0 || outPointExclusive.Frame <= inPointInclusive.Frame)
            throw new ArgumentOutOfRangeException(nameof(outPointExclusive), "The out point must follow the in point.");
        InPointInclusive = inPointInclusive;
        OutPointExclusive = outPointExclusive;
    }

    public MediaPosition InPointInclusive { get; }
    public MediaPosition OutPointExclusive { get; }

    /// <summary>Frames that air from the source: in 100, out 150 gives 50.</summary>
    public long SourceFrameCount => OutPointExclusive.Frame - InPointInclusive.Frame;
}
