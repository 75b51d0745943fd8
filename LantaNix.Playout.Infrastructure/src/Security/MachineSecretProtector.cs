using System.Security.Cryptography;
using System.Text;

namespace LantaNix.Playout.Infrastructure.Security;

/// <summary>
/// Protects secrets at rest with the operating system's data protection, scoped to the current
/// user and bound to a fixed entropy. Windows only; elsewhere nothing is protected and null is
/// returned.
/// </summary>
internal static class MachineSecretProtector
{
    public static bool IsAvailable => OperatingSystem.IsWindows();

    public static byte[]? Protect(string value)
    {
        if (!IsAvailable) return null;
        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            return ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null; // protection failed: report no protected value
        }
        finally
        {
            // The plaintext copy is cleared on every path, including a failed protection.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static string? Unprotect(byte[] protectedValue)
    {
        if (!IsAvailable) return null;
        byte[]? bytes = null;
        try
        {
            // Decryption needs the same user and the same entropy that were used to protect the
            // value; any other combination throws and is reported as null.
            bytes = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException)
        {
            return null; // cannot be unprotected in this context
        }
        finally
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Changing these bytes makes every value protected earlier impossible to unprotect.
    /// </summary>
    private static readonly byte[] Entropy =
        """
        LantaNix.Playout.Secret.v1
        """u8.ToArray();
}
