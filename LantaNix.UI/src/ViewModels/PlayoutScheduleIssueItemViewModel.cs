/*
 * Schedule issue row that offers the channel-settings action when the workspace classifies its
 * code as a channel material issue.
 */
namespace LantaNix.UI.ViewModels
{
    public sealed record PlayoutScheduleIssueItemViewModel(
        string Code,
        string Severity,
        string Message,
        string? TargetId,
        bool IsBlocking,
        bool IsWarning)
    {
        public bool CanOpenChannelSettings
            => PlayoutWorkspaceViewModel.IsChannelMaterialIssue(Code);
    }
}
