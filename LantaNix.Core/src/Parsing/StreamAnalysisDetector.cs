using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace LantaNix.Core.Parsing
{
    public sealed class AnalysisDetection
    {
        public bool BlackDetected { get; init; }
        public bool SilenceDetected { get; init; }
        public bool FreezeDetected { get; init; }
        public double? LufsValue { get; init; }
    }

    public static partial class StreamAnalysisDetector
    {
        /// <summary>
        /// Captures the signed number, e.g. "I:  -23.5 LUFS" yields -23.5.
        /// </summary>
        [GeneratedRegex(@"I:\s*(-?\d+\.?\d*)\s*LUFS", RegexOptions.Compiled)]
        private static partial Regex CreateLoudnessRegex();

        private static readonly Regex LoudnessRegex = CreateLoudnessRegex();

        /// <summary>
        /// Detects black frame, silence, freeze and loudness anomalies in an FFmpeg log line.
        /// Returns an AnalysisDetection record with flags for each detected condition.
        /// </summary>
        public static AnalysisDetection Detect(string line)
        {
            // Use ToLowerInvariant to handle any casing
            var lower = line.ToLowerInvariant();

            // Each flag only marks a start event on this line; end events are not reported.
            bool black = lower.Contains("black_start");
            bool silence = lower.Contains("silence_start");
            bool freeze = lower.Contains("freeze_start");
            double? lufsValue = null;

            // Matches the original line, not the lowered copy, because the pattern needs uppercase
            // "I:" and "LUFS".
            var m = LoudnessRegex.Match(line);
            if (m.Success)
            {
                // Invariant culture parses a dot decimal separator regardless of locale; a failed
                // parse leaves LufsValue null.
                if (double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var lufs))
                {
                    lufsValue = lufs;
                }
            }

            return new AnalysisDetection
            {
                BlackDetected = black,
                SilenceDetected = silence,
                FreezeDetected = freeze,
                LufsValue = lufsValue
            };
        }

        /// <summary>
        /// Builds the FFmpeg video-filter string for black and freeze detection.
        /// </summary>
        /// <param name="blackFrameDuration">Minimum duration (seconds) of a black frame to report.</param>
        /// <param name="checkBlack">Include blackdetect filter.</param>
        /// <param name="checkFreeze">Include freezedetect filter.</param>
        public static string BuildVideoFilter(double blackFrameDuration, bool checkBlack, bool checkFreeze)
        {
            var parts = new List<string>();

            if (checkBlack)
                parts.Add($"blackdetect=d={blackFrameDuration.ToString(CultureInfo.InvariantCulture)}:pix_th=0.1");

            if (checkFreeze)
                parts.Add("freezedetect=n=-60dB:d=0.5");

            // Comma-joined filter chain, or empty when no check is selected.
            return parts.Count > 0 ? string.Join(",", parts) : "";
        }

        /// <summary>
        /// Builds the FFmpeg audio-filter string for silence and LUFS (ebur128) detection.
        /// </summary>
        /// <param name="silenceNoiseThreshold">Noise floor threshold in dB for silencedetect.</param>
        /// <param name="silenceDuration">Minimum silence duration in seconds.</param>
        /// <param name="checkSilence">Include silencedetect filter.</param>
        /// <param name="checkVolume">Include ebur128 loudness filter.</param>
        public static string BuildAudioFilter(int silenceNoiseThreshold, double silenceDuration, bool checkSilence, bool checkVolume)
        {
            var parts = new List<string>();

            if (checkSilence)
                parts.Add($"silencedetect=noise={silenceNoiseThreshold}dB:d={silenceDuration.ToString(CultureInfo.InvariantCulture)}");

            if (checkVolume)
                parts.Add("ebur128=peak=none");

            return parts.Count > 0 ? string.Join(",", parts) : "";
        }
    }
}
