using Microsoft.Win32;
using System.Runtime.Versioning;

namespace LantaNix.Platform.Windows;

/// <summary>
/// Choices the installer leaves for the first launch under HKCU\Software\LantaNix. The installer's
/// "start with Windows" checkbox sets InstallerAutostart to 1; the app applies it once and clears it.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsInstallDefaults
{
    private const string KeyPath = @"Software\LantaNix";
    private const string AutostartValue = "InstallerAutostart";

    public static bool ShouldEnableAutostart()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(AutostartValue) is int requested && requested == 1;
    }

    public static void MarkAutostartHandled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(AutostartValue, throwOnMissingValue: false);
    }
}
