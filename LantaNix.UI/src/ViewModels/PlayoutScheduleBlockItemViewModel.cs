/*
 * Wraps one host schedule block DTO for display, pairing it with caller-formatted start and
 * duration text, move flags and its event rows, and deriving a trigger label from the DTO.
 */
using Avalonia.Media;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels
{
    public sealed record PlayoutScheduleBlockItemViewModel(
        PlayoutScheduleBlockDto Source,
        bool CanMoveEarlier,
        bool CanMoveLater,
        string StartText,
        string DurationText,
        IReadOnlyList<PlayoutScheduleEventItemViewModel> Events)
    {
        public string Name => Source.Name;
        public string Category => Source.Category;
        public bool HasEvents => Events.Count > 0;
        /// <summary>
        /// The ordinal comparison is case-sensitive, so only the exact text "ExternalMark" counts.
        /// </summary>
        public bool WaitsForMark => string.Equals(Source.StartTrigger, "ExternalMark", StringComparison.Ordinal);
        /// <summary>
        /// A mark-waiting block shows its trigger name, or the any-mark text when that name is
        /// blank; any other block shows StartText.
        /// </summary>
        public string TriggerText => WaitsForMark
            ? string.IsNullOrWhiteSpace(Source.TriggerName)
                ? Localization.Get("playoutScheduleByAnyMark", "On any mark")
                : string.Format(Localization.Get("playoutScheduleByMark", "On mark {0}"), Source.TriggerName)
            : StartText;
    }
}
