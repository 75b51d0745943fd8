/*
 * Small display records for the playout screens: a named branding preset with its secondary event
 * layers, and the outcome of probing one live input. A probe outcome is built either from a probe
 * response or from a local failure message, and it derives a tone and localized text.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Branding preset with the secondary event layers it applies.
/// </summary>
public sealed record PlayoutBrandingPresetViewModel(
    string Name,
    PlayoutSecondaryEventDto[] Layers)
{
    public override string ToString() => Name;
}

public sealed record PlayoutLiveInputProbeViewModel(
    string InputId,
    string InputName,
    bool Connected,
    int ElapsedMilliseconds,
    string? Detail)
{
    /// <summary>
    /// Detail is dropped when connected; otherwise it takes the response's Detail, or ErrorCode
    /// when Detail is null.
    /// </summary>
    public static PlayoutLiveInputProbeViewModel FromDto(ProbePlayoutLiveInputResponse dto, string name) =>
        new(dto.Id, name, dto.Connected, dto.ElapsedMilliseconds, dto.Connected ? null : dto.Detail ?? dto.ErrorCode);

    /// <summary>
    /// Used when no probe response exists, so elapsed time is 0 and the input counts as
    /// disconnected.
    /// </summary>
    public static PlayoutLiveInputProbeViewModel Failed(string inputId, string name, string detail) =>
        new(inputId, name, Connected: false, ElapsedMilliseconds: 0, detail);

    public string Tone => Connected ? "Healthy" : "Critical";
    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
    /// <summary>
    /// With the fallback format, InputName "Cam 1" and 42 ms give "Cam 1: source responded in 42
    /// ms".
    /// </summary>
    public string Text => Connected
        ? string.Format(Localization.Get("playoutLiveProbeConnected", "{0}: source responded in {1} ms"), InputName, ElapsedMilliseconds)
        : string.Format(Localization.Get("playoutLiveProbeFailed", "{0}: source did not respond"), InputName);
}
