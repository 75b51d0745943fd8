/*
 * Immutable record of three loudness figures: integrated LUFS, true peak and loudness range.
 */
namespace LantaNix.Playout.Domain.Media;

public sealed record MediaLoudnessRecord(
    double IntegratedLufs,
    double TruePeakDbtp,
    double LoudnessRangeLu);
