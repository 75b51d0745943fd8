/*
 * Turns a host snapshot into display-ready flags and localized status strings through one static
 * call, FromSnapshot. Each text is looked up by resource key with an English fallback. The
 * readiness and problem flags are computed first and then choose the destination text, while the
 * host, runtime and database texts each read their own snapshot field.
 */
namespace LantaNix.UI.ViewModels;

/// <summary>
/// Presentation-facing status values for the playout host, derived from a host snapshot.
/// </summary>
public sealed record PlayoutHostPresentation(
    bool IsReady,
    bool HasProblem,
    string DestinationStatusText,
    string HostStatusText,
    string HostStatusDetails,
    string RuntimeStatusText,
    string DatabaseStatusText)
{
    public static PlayoutHostPresentation FromSnapshot(LantaNix.Playout.Contracts.Host.PlayoutHostSnapshot snapshot)
    {
        // All three conditions must hold: operational state Ready, a verified media runtime and a
        // ready database. A Ready state with the database still waiting is therefore not ready.
        var isReady = snapshot.State == LantaNix.Playout.Contracts.Host.HostOperationalState.Ready
                      && snapshot.MediaRuntimeVerified
                      && snapshot.DatabaseReady;
        // Critical severity counts as a problem even when the state is not Failed, so both flags
        // can be true at once.
        var hasProblem = snapshot.State == LantaNix.Playout.Contracts.Host.HostOperationalState.Failed
                         || snapshot.Severity is LantaNix.Playout.Contracts.Host.HealthSeverity.Critical;

        // isReady is tested first, so when both flags are true the destination shows "Configure"
        // rather than "Error".
        var destinationStatus = isReady
            ? Localization.Get("playoutStatusConfigure", "Configure")
            : hasProblem
                ? Localization.Get("playoutStatusFailed", "Error")
                : Localization.Get("playoutStatusPreparing", "Preparing");

        // Any state not matched above falls through to "No connection".
        var hostStatus = snapshot.State switch
        {
            LantaNix.Playout.Contracts.Host.HostOperationalState.Ready => Localization.Get("playoutStatusReady", "Ready"),
            LantaNix.Playout.Contracts.Host.HostOperationalState.Starting => Localization.Get("playoutStatusPreparing", "Preparing"),
            LantaNix.Playout.Contracts.Host.HostOperationalState.Safe => Localization.Get("playoutStatusSafe", "Safe mode"),
            LantaNix.Playout.Contracts.Host.HostOperationalState.Failed => Localization.Get("playoutStatusFailed", "Error"),
            LantaNix.Playout.Contracts.Host.HostOperationalState.ShuttingDown => Localization.Get("playoutStatusStopping", "Stopping"),
            _ => Localization.Get("playoutStatusUnavailable", "No connection")
        };

        // Details prefer the localized text for the snapshot's status code; when TryLocalize
        // returns null, the raw StatusMessage is shown instead.
        return new PlayoutHostPresentation(
            IsReady: isReady,
            HasProblem: hasProblem,
            DestinationStatusText: destinationStatus,
            HostStatusText: hostStatus,
            HostStatusDetails: PlayoutHostCodes.TryLocalize(snapshot.StatusCode) ?? snapshot.StatusMessage,
            RuntimeStatusText: snapshot.MediaRuntimeVerified ? Localization.Get("playoutStatusVerified", "Verified") : Localization.Get("playoutStatusWaiting", "Waiting"),
            DatabaseStatusText: snapshot.DatabaseReady ? Localization.Get("playoutStatusReady", "Ready") : Localization.Get("playoutStatusWaiting", "Waiting"));
    }
}
