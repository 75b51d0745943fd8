/*
 * Holds one schedule event row: the DTO plus caller-computed text and flags, with health derived
 * from the two issue flags.
 */
using Avalonia.Media;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels
{
    public sealed record PlayoutScheduleEventItemViewModel(
        PlayoutScheduleEventDto Source,
        string Title,
        string StartText,
        string DurationText,
        string KindText,
        string TriggerText,
        string SourceText,
        bool HasBlockingIssue,
        bool HasWarning,
        bool CanMoveEarlier,
        bool CanMoveLater)
    {
        public bool IsHealthy => !HasBlockingIssue && !HasWarning;
    }
}
