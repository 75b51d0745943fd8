/*
 * Holds three loudness measurements: integrated level, true peak and loudness range.
 */
namespace LantaNix.Playout.Abstractions.Media;

public sealed record MediaLoudness(
    double IntegratedLufs,
    double TruePeakDbtp,
    double LoudnessRangeLu);
