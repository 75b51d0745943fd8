using LantaNix.Core.Abstractions.Configuration;

namespace LantaNix.Core.Abstractions.Services;

public interface IAuthService
{
    bool IsAuthenticated { get; }
    /// <summary>
    /// Tier only means something while IsAuthenticated is true.
    /// </summary>
    LicenseTier Tier { get; }
    string MachineId { get; }

    /// <summary>Fires when activation state changes (activate/deactivate/reload).</summary>
    event System.Action? IsAuthenticatedChanged;

    /// <summary>
    /// Validates and activates a new license key.
    /// </summary>
    bool Authenticate(string code);

    /// <summary>Deactivates the current license.</summary>
    void Deactivate();

    /// <summary>Reloads license state from disk.</summary>
    void Reload();

    bool IsModuleTypeAllowed(string moduleType);

    int GetModuleLimit();

    bool IsFeatureAllowed(string feature);

    /// <summary>Single authority for playout entitlement.</summary>
    PlayoutAccess GetPlayoutAccess();
}
