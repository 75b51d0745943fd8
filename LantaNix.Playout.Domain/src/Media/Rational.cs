using System.Globalization;

namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// An exact ratio such as a frame rate (30000/1001) or a time base. Its text form is
/// "numerator/denominator", the form ffmpeg reads for rates.
/// </summary>
public readonly record struct Rational(long Numerator, long Denominator)
{
    /// <summary>A ratio is usable when its denominator is positive and its numerator not negative.</summary>
    public bool IsValid => Denominator > 0 && Numerator >= 0;

    /// <summary>The ratio as a number; 0 when the denominator is 0 (ffprobe reports unknown rates as 0/0).</summary>
    public double AsDouble => Denominator == 0 ? 0 : (double)Numerator / Denominator;

    public override string ToString() =>
        Numerator.ToString(CultureInfo.InvariantCulture) + "/" + Denominator.ToString(CultureInfo.InvariantCulture);
}
