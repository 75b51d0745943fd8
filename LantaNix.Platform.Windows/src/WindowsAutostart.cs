using LantaNix.Core.Abstractions.Platform;
using Microsoft.Win32;

namespace LantaNix.Platform.Windows;

/// <summary>
/// Autostart through the current user's Run key: one value named appName whose data is the quoted
/// executable path. Off Windows there is no Run key and nothing is registered.
/// </summary>
public sealed class WindowsAutostart : IAutostart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>True when a Run value starts this executable, whatever name it was registered under.</summary>
    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        if (key == null) return false;
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name) is string command && command.Contains(exe, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Enable(string appPath, string appName)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        key.SetValue(appName, $"\"{appPath}\"");
    }

    public void Disable(string appName)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(appName, throwOnMissingValue: false);
    }
}
