using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Licensing;

namespace LantaNix.Core.Services;

/// <summary>
/// Activation state of this machine, kept in config.json's license settings. A code counts only
/// when the licence server accepts it for this machine id, both a code typed in and the one stored
/// on disk; until then the program is the Free tier.
/// </summary>
public sealed class AuthService : IAuthService
{
    private readonly IConfigurationStore _configStore;
    private readonly ILoggerService _logger;
    private readonly LicenseServerClient _licenseServer = new();
    private readonly object _sync = new();
    private bool _isAuthenticated;
    private LicenseTier _tier;

    public event Action? IsAuthenticatedChanged;

    public AuthService(IConfigurationStore configStore, IHardwareIdService hardwareIdService, ILoggerService logger)
    {
        _configStore = configStore;
        _logger = logger;
        MachineId = hardwareIdService.GetMachineId();
        if (!hardwareIdService.IsMachineIdReliable)
            _logger.Warning("License", "Machine id is taken from the machine and user name; it changes when either does.");
        LoadStoredLicense();
    }

    public string MachineId { get; }

    public bool IsAuthenticated { get { lock (_sync) return _isAuthenticated; } }

    public LicenseTier Tier { get { lock (_sync) return _isAuthenticated ? _tier : LicenseTier.Free; } }

    public bool Authenticate(string code)
    {
        code = (code ?? "").Trim();
        if (code.Length == 0) return false;

        // A refused code leaves the current state and the stored licence as they are.
        var result = Check(code);
        if (!result.Accepted) return false;

        _configStore.SaveLicense(new LicenseSettings
        {
            ActivationCode = code,
            IsActivated = true,
            MachineId = MachineId,
            ActivationDate = DateTime.UtcNow,
            Tier = result.Tier
        });
        lock (_sync)
        {
            _isAuthenticated = true;
            _tier = result.Tier;
        }
        _logger.Info("License", $"Licence activated: {result.Tier}");
        IsAuthenticatedChanged?.Invoke();
        return true;
    }

    public void Deactivate()
    {
        _configStore.SaveLicense(new LicenseSettings { MachineId = MachineId });
        lock (_sync)
        {
            _isAuthenticated = false;
            _tier = LicenseTier.Free;
        }
        _logger.Info("License", "Licence deactivated");
        IsAuthenticatedChanged?.Invoke();
    }

    public void Reload()
    {
        LoadStoredLicense();
        IsAuthenticatedChanged?.Invoke();
    }

    public bool IsModuleTypeAllowed(string moduleType) =>
        moduleType != "group" || IsFeatureAllowed("groups");

    public int GetModuleLimit() => Tier switch
    {
        LicenseTier.Basic => Constants.ModulesCountBasicLimit,
        LicenseTier.Pro => Constants.ModulesCountProLimit,
        LicenseTier.Enterprise => Constants.ModulesCountEnterpriseLimit,
        _ => Constants.ModulesCountFreeLimit
    };

    /// <summary>Every paid tier has all features; the Free tier has none of them.</summary>
    public bool IsFeatureAllowed(string feature) => Tier != LicenseTier.Free;

    public PlayoutAccess GetPlayoutAccess() => Tier switch
    {
        LicenseTier.Basic => new(PlayoutAccessState.Active, Constants.PlayoutChannelsBasicLimit, "entitlement.playout.licensed"),
        LicenseTier.Pro => new(PlayoutAccessState.Active, Constants.PlayoutChannelsProLimit, "entitlement.playout.licensed"),
        LicenseTier.Enterprise => new(PlayoutAccessState.Active, Constants.PlayoutChannelsEnterpriseLimit, "entitlement.playout.licensed"),
        _ => new(PlayoutAccessState.Active, Constants.PlayoutChannelsFreeLimit, "entitlement.playout.free", IsFreeEdition: true)
    };

    // The settings file's word is not taken: a stored code goes through the same server check as
    // a code typed in, for this machine's id.
    private void LoadStoredLicense()
    {
        var license = _configStore.LoadSettings().License ?? new LicenseSettings();
        LicenseCheckResult? accepted = null;
        if (license.IsActivated && !string.IsNullOrWhiteSpace(license.ActivationCode))
        {
            var result = Check(license.ActivationCode.Trim());
            if (result.Accepted) accepted = result;
        }
        lock (_sync)
        {
            _isAuthenticated = accepted is not null;
            _tier = accepted?.Tier ?? LicenseTier.Free;
        }
    }

    private LicenseCheckResult Check(string code)
    {
        var result = _licenseServer.Check(code, MachineId);
        if (!result.Accepted)
            _logger.Warning("License", $"Licence code refused: {result.Reason}");
        return result;
    }
}
