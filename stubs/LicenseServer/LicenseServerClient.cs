// Stand-in for the licence server (not rebuilt; no server or key is in the code): every activation
// code is refused, for any machine, so the program stays the Free tier.
using LantaNix.Core.Abstractions.Configuration;

namespace LantaNix.Core.Licensing;

/// <summary>The server's answer for one code on one machine.</summary>
public sealed record LicenseCheckResult(bool Accepted, LicenseTier Tier, string Reason);

public sealed class LicenseServerClient
{
    /// <summary>Checks a code bound to a machine id; this stand-in always refuses.</summary>
    public LicenseCheckResult Check(string code, string machineId) =>
        new(false, LicenseTier.Free, "The licence key could not be activated.");
}
