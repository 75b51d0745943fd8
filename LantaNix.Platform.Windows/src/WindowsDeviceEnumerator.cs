using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Platform.Windows.Interop;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;

namespace LantaNix.Platform.Windows;

/// <summary>
/// Lists capture devices for FFmpeg's dshow input, which accepts a device's friendly name, so the
/// name is both the display name and the device path. Video devices are the Camera and Image PnP
/// classes; audio devices are the capture endpoints (MMDevice ids {0.0.1.…}, render ones are
/// {0.0.0.…}). Windows are listed by title, which is also their path. Off Windows there is no
/// WMI or user32, and those lists are empty.
/// </summary>
public sealed class WindowsDeviceEnumerator : IDeviceEnumerator
{
    public IReadOnlyList<DeviceInfo> GetVideoDevices()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<DeviceInfo>();
        return QueryPnp("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'",
            _ => true);
    }

    public IReadOnlyList<DeviceInfo> GetAudioDevices()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<DeviceInfo>();
        return QueryPnp("SELECT Name, DeviceID FROM Win32_PnPEntity WHERE PNPClass = 'AudioEndpoint'",
            id => id.Contains("{0.0.1.", StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<string> GetNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).ToList();

    public IReadOnlyList<DeviceInfo> GetCapturableWindows()
    {
        var windows = new List<DeviceInfo>();
        if (!OperatingSystem.IsWindows()) return windows;
        User32.EnumWindows((hWnd, _) =>
        {
            if (!User32.IsWindowVisible(hWnd)) return true;
            int length = User32.GetWindowTextLength(hWnd);
            if (length == 0) return true;
            var title = new StringBuilder(length + 1);
            User32.GetWindowText(hWnd, title, title.Capacity);
            var text = title.ToString();
            if (text.Trim().Length > 0) windows.Add(new DeviceInfo(text, text));
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<DeviceInfo> QueryPnp(string query, Func<string, bool> deviceIdFilter)
    {
        var devices = new List<DeviceInfo>();
        using var searcher = new ManagementObjectSearcher(query);
        foreach (ManagementObject obj in searcher.Get())
        {
            using (obj)
            {
                if (obj["Name"] is string name && name.Length > 0
                    && deviceIdFilter(obj["DeviceID"] as string ?? ""))
                    devices.Add(new DeviceInfo(name, name));
            }
        }
        return devices;
    }
}
