using System;
using System.Runtime.InteropServices;

namespace LantaNix.UI.Desktop;

/// <summary>
/// Win32 calls for the compact widget: click-through makes the window layered and transparent to
/// the mouse, so clicks fall to the windows below it.
/// </summary>
internal static class WidgetInterop
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_LAYERED = 0x00080000;
    private const long WS_EX_TRANSPARENT = 0x00000020;

    public static bool TrySetClickThrough(IntPtr hwnd, bool enabled)
    {
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return false;
        try
        {
            var style = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
            style = enabled ? style | WS_EX_LAYERED | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT;
            SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(style));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
}
