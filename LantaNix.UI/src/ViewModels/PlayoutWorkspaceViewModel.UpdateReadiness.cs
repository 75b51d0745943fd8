using LantaNix.Core.Abstractions.Services;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// The playout side of a desktop update: the program may be replaced only while no channel is
/// between arming and stopping, as the host reports it.
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>A channel is operational in the last workspace snapshot.</summary>
    public bool IsAnyChannelOnAir => _lastWorkspaceSnapshot?.Channels.Any(IsOperational) == true;

    /// <summary>
    /// Asks the host for the channels' current states; an operational channel, or a host that
    /// cannot be asked, refuses the update.
    /// </summary>
    public async Task<MaintenanceVerdict> EvaluateUpdateReadinessAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } client) return UpdateReadinessUnavailable();
        try
        {
            var workspace = await client.GetWorkspaceAsync(cancellationToken);
            return workspace.Channels.Any(IsOperational)
                ? new MaintenanceVerdict(false, "update.channel_on_air", "A Playout channel is on air.")
                : MaintenanceVerdict.Allowed;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.Warning("Playout", "Update readiness check failed: " + exception.Message);
            return UpdateReadinessUnavailable();
        }
    }

    /// <summary>
    /// Runs while the update holds the refresh reservation: checks once more that nothing went on
    /// air, then ends the monitor loop so the workspace lets go of the host before the restart.
    /// </summary>
    public async Task<MaintenanceVerdict> StopForUpdateAsync(CancellationToken cancellationToken)
    {
        var verdict = await EvaluateUpdateReadinessAsync(cancellationToken);
        if (verdict.CanApply) await StopMonitoringAsync();
        return verdict;
    }

    private static bool IsOperational(PlayoutChannelSummary channel) =>
        channel.State is "Arming" or "OnAir" or "Degraded" or "Recovering" or "Stopping";
}
