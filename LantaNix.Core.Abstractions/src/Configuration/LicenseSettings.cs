using System;

namespace LantaNix.Core.Abstractions.Configuration;

/// <summary>
/// Values are explicit so a persisted tier number keeps its meaning if members are reordered.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Zero is the enum default, so a settings file without a tier loads as Free.
    /// </summary>
    Free = 0,
    Basic = 1,
    Pro = 2,
    Enterprise = 3
}

/// <summary>
/// Holds the license activation state.
/// </summary>
public sealed class LicenseSettings
{
    /// <summary>The raw license key.</summary>
    public string ActivationCode { get; set; } = "";

    /// <summary>Whether a valid license has been activated on this machine.</summary>
    public bool IsActivated { get; set; }

    /// <summary>Machine hardware ID this license is bound to.</summary>
    public string MachineId { get; set; } = "";

    /// <summary>Date the license was first activated.</summary>
    public DateTime? ActivationDate { get; set; }

    /// <summary>License tier extracted from the activation code.</summary>
    public LicenseTier Tier { get; set; }
}
