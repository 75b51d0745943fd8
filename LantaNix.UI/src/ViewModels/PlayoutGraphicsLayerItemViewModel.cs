/*
 * Builds one graphics-layer row from the schedule's layer and its optional on-air runtime, picking
 * state text and a tone name from the first matching case.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>One graphics layer of the shown schedule version, with what the channel says about it on air.</summary>
public sealed record PlayoutGraphicsLayerItemViewModel(
    string Id,
    PlayoutSecondaryEventDto Source,
    int Layer,
    string Title,
    string TargetText,
    string StateText,
    string Tone)
{
    public static PlayoutGraphicsLayerItemViewModel From(PlayoutSecondaryEventDto layer, string targetText, PlayoutGraphicsLayerRuntimeDto? runtime)
    {
        // Order matters: a failure wins over on air, and Off applies only when the runtime is
        // absent or neither failed nor on air. A disabled layer the channel still reports on air
        // therefore shows "On air".
        var (state, tone) = runtime switch
        {
            { HasFailed: true } => (PlayoutHostCodes.Describe(runtime.ErrorCode, runtime.ErrorDetail), "Critical"),
            { IsOnAir: true } => (Localization.Get("playoutGraphicsOnAir", "On air"), "Healthy"),
            _ when !layer.Enabled => (Localization.Get("playoutGraphicsDisabled", "Off"), "Muted"),
            _ => (Localization.Get("playoutGraphicsReady", "Ready"), "Info"),
        };
        return new PlayoutGraphicsLayerItemViewModel(layer.Id, layer, layer.Layer, PlayoutGraphicsEditing.Describe(layer), targetText, state, tone);
    }
}
