namespace LantaNix.Playout.Domain.Media;

/// <summary>
/// Turns a measured programme loudness into one gain.
/// </summary>
/// <remarks>
/// <see href="https://tech.ebu.ch/docs/r/r128.pdf">EBU R128</see>: programme is
/// brought to <see cref="TargetLufs"/>. The true peak is taken from the same
/// analysis and is not pushed past <see cref="MaximumTruePeakDbtp"/>. A very
/// quiet item is raised no further than its peak allows.
/// </remarks>
public static class LoudnessNormalisation
{
    /// <summary>EBU R128: -23 LUFS programme loudness.</summary>
    public const double TargetLufs = -23d;

    /// <summary>
    /// The true-peak ceiling programme audio is held to (EBU R128). The measured
    /// peak is never pushed past it: a normalisation that clips is not one.
    /// </summary>
    public const double MaximumTruePeakDbtp = -1d;

    /// <summary>
    /// A gain smaller than this is left alone.
    /// </summary>
    public const double NegligibleGainDb = 0.1d;

    /// <summary>
    /// The gain, in dB, that takes a measured item to <see cref="TargetLufs"/>,
    /// or <c>null</c> when there is nothing to apply: the policy is not EBU R128,
    /// the loudness is missing or not a finite negative value, or the gain is
    /// negligible.
    /// </summary>
    /// <remarks>
    /// The gain is lowered, never raised, when raising it would put the true
    /// peak over <see cref="MaximumTruePeakDbtp"/>. An item that is simply quiet
    /// stays quiet rather than being brought up past its own peaks.
    /// </remarks>
    public static double? GainDb(
        AudioNormalisationPolicy policy,
        double? integratedLufs,
        double? truePeakDbtp)
    {
        // Any other policy, or no measurement, means no gain at all.
        if (policy != AudioNormalisationPolicy.EbuR128 || integratedLufs is not { } measured)
        {
            return null;
        }

        // -inf is silence: there is no programme to normalise, and a very
        // large gain would do nothing but amplify the noise floor.
        if (double.IsNaN(measured) || double.IsInfinity(measured) || measured >= 0)
        {
            return null;
        }

        double gain = TargetLufs - measured;
        // A missing or non-finite peak leaves the gain set by loudness alone. E.g. -30 LUFS with a
        // -4 dBTP peak: 7 dB wanted, capped at -1 - (-4) = 3 dB.
        if (truePeakDbtp is { } peak && !double.IsNaN(peak) && !double.IsInfinity(peak))
        {
            // Min only lowers the gain, so a loud item still gets its full cut.
            gain = Math.Min(gain, MaximumTruePeakDbtp - peak);
        }

        // The stored gain is held to ±30 dB either way.
        gain = Math.Clamp(gain, -30d, 30d);

        // Rounded to hundredths after the negligible test, so 0.099 dB is dropped while 0.1 dB is
        // kept as 0.1.
        return Math.Abs(gain) < NegligibleGainDb ? null : Math.Round(gain, 2);
    }

    /// <summary>True when the true-peak ceiling, not the loudness target, set the gain.</summary>
    public static bool IsLimitedByTruePeak(double? integratedLufs, double? truePeakDbtp)
    {
        if (integratedLufs is not { } measured || truePeakDbtp is not { } peak)
        {
            return false;
        }

        // Reports true only when the cap cut the gain by more than the negligible margin; it skips
        // the policy and finiteness checks GainDb makes.
        return measured < 0 && TargetLufs - measured > MaximumTruePeakDbtp - peak
            + NegligibleGainDb;
    }
}
