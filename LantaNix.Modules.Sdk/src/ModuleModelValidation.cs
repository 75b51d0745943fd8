/*
 * Puts a module model into a usable state in place rather than rejecting it. Delays, timeouts and
 * restart counts below zero become zero. Violation and error limits that are zero or negative take
 * fixed defaults. Doubles that are NaN, infinite or out of range also take defaults. A scheduled
 * restart with a bad interval or unit is turned off, and an undefined priority falls back to
 * Normal.
 */
namespace LantaNix.Modules.Sdk;

internal static class ModuleModelValidation
{
    private const int MaxRestartInterval = 1_000_000;

    internal static void Normalize(ModuleModel model)
    {
        model.ProcessStartDelay = NonNegative(model.ProcessStartDelay);
        model.ProcessExistCheckStartDelay = NonNegative(model.ProcessExistCheckStartDelay);
        model.ErrorCheckStartDelay = NonNegative(model.ErrorCheckStartDelay);
        model.FreezesCheckStartDelay = NonNegative(model.FreezesCheckStartDelay);
        model.HealthWarmupSeconds = NonNegative(model.HealthWarmupSeconds);
        model.NetworkTimeout = NonNegative(model.NetworkTimeout);
        model.AnalysisStartDelay = NonNegative(model.AnalysisStartDelay);
        model.MinFPS = NonNegative(model.MinFPS);
        // NaN or a value above 100 gives 0.9, not the nearest bound.
        model.MinSpeed = FiniteRangeOrDefault(model.MinSpeed, 0.0, 100.0, 0.9);
        model.MaxNumberOfMinFps = PositiveOrDefault(model.MaxNumberOfMinFps, 10);
        model.MaxNumberOfMinSpeed = PositiveOrDefault(model.MaxNumberOfMinSpeed, 10);
        model.MaxNumberOfErrors = PositiveOrDefault(model.MaxNumberOfErrors, 10);
        // A limit of 0 would be meaningless, so 0 gives 25 here.
        model.MaxNumberOfFreezes = PositiveOrDefault(model.MaxNumberOfFreezes, 25);
        model.MaxNumberOfRestarts = NonNegative(model.MaxNumberOfRestarts);
        model.FailoverAfterRestarts = NonNegative(model.FailoverAfterRestarts);
        model.MaxBlackFrameViolations = PositiveOrDefault(model.MaxBlackFrameViolations, 5);
        model.MaxSilenceViolations = PositiveOrDefault(model.MaxSilenceViolations, 5);
        model.MaxFreezeViolations = PositiveOrDefault(model.MaxFreezeViolations, 5);
        model.MaxVolumeViolations = PositiveOrDefault(model.MaxVolumeViolations, 5);
        model.BlackFrameDuration = FiniteRangeOrDefault(model.BlackFrameDuration, 0.0, double.MaxValue, 0.5);
        model.SilenceDuration = FiniteRangeOrDefault(model.SilenceDuration, 0.0, double.MaxValue, 1.0);
        // Clamped, unlike the LUFS value below: -250 becomes -200, whereas MinVolumeLUFS -250
        // becomes -40.
        model.SilenceNoiseThreshold = Math.Clamp(model.SilenceNoiseThreshold, -200, 0);
        model.MinVolumeLUFS = FiniteRangeOrDefault(model.MinVolumeLUFS, -200.0, 0.0, -40.0);
        // A value outside 0..1,000,000 disables the scheduled restart, since zero is written
        // instead.
        model.ScheduledRestartEveryValue = model.ScheduledRestartEveryValue is >= 0 and <= MaxRestartInterval
            ? model.ScheduledRestartEveryValue
            : 0;
        // Runs after the range check, so an unknown unit zeroes even an in-range value. The unit's
        // case is ignored.
        if (!ModuleModel.TimeUnitValues.Contains(model.ScheduledRestartEveryUnit, StringComparer.OrdinalIgnoreCase))
        {
            model.ScheduledRestartEveryValue = 0;
        }

        // Catches integers cast to the enum that match no member.
        if (!Enum.IsDefined(model.Priority))
        {
            model.Priority = LantaNix.Core.Abstractions.Platform.ProcessPriority.Normal;
        }
    }

    private static int NonNegative(int value) => Math.Max(0, value);

    /// <summary>
    /// Zero counts as invalid here, unlike NonNegative.
    /// </summary>
    private static int PositiveOrDefault(int value, int fallback) => value > 0 ? value : fallback;

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static double FiniteRangeOrDefault(double value, double min, double max, double fallback)
    {
        return double.IsFinite(value) && value >= min && value <= max ? value : fallback;
    }
}
