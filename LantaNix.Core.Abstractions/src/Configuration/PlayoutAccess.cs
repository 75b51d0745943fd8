namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>Operational status of playout access.</summary>
public enum PlayoutAccessState
{
    None = 0,
    Active = 1,
    Grace = 2
}

/// <summary>
/// Resolved playout entitlement from the same <see cref="LicenseTier"/> embedded in the activation code.
/// </summary>
public sealed record PlayoutAccess(
    PlayoutAccessState State,
    int MaxChannels,
    string ReasonCode,
    bool IsFreeEdition = false)
{
    /// <summary>
    /// Grace counts as allowed just like Active; only None denies.
    /// </summary>
    public bool IsAllowed => State is PlayoutAccessState.Active or PlayoutAccessState.Grace;

    public bool CanStartChannel => IsAllowed;

    /// <summary>
    /// Shared fallback with no channels; IsFreeEdition stays at its default of false.
    /// </summary>
    public static readonly PlayoutAccess Denied = new(
        PlayoutAccessState.None,
        0,
        "entitlement.playout.required");
}
