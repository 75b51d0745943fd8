/*
 * Turns one readiness window's hour count and issue counts into a localized window label, a
 * summary line and a tone string.
 */
using System.Globalization;
using Avalonia.Media;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels
{
    public sealed record PlayoutScheduleHorizonViewModel(
        int Hours,
        int BlockingCount,
        int WarningCount)
    {
        public static PlayoutScheduleHorizonViewModel FromDto(PlayoutScheduleReadinessWindowDto dto)
            => new(dto.Hours, dto.BlockingCount, dto.WarningCount);

        public string WindowText => string.Format(
            CultureInfo.CurrentCulture,
            Localization.Get("playoutScheduleHorizonWindow", "{0} h"),
            Hours);

        /// <summary>
        /// Reads "clear" only when both counts are zero; 0 blocking and 2 warnings gives "0
        /// blocking · 2 warnings" with the default text.
        /// </summary>
        public string SummaryText => BlockingCount == 0 && WarningCount == 0
            ? Localization.Get("playoutScheduleHorizonClear", "clear")
            : string.Format(
                CultureInfo.CurrentCulture,
                Localization.Get("playoutScheduleHorizonCounts", "{0} blocking · {1} warnings"),
                BlockingCount,
                WarningCount);

        /// <summary>
        /// Blocking issues outrank warnings, so 1 blocking and 5 warnings yields "Critical".
        /// </summary>
        public string Tone => BlockingCount > 0
            ? "Critical"
            : WarningCount > 0
                ? "Warning"
                : "Healthy";
    }
}
