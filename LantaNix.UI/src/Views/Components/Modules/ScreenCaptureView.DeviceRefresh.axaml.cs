using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using LantaNix.Modules.BuiltIn.ScreenCapture;
using System.Runtime.Versioning;

namespace LantaNix.UI.Views.Components.Modules;

/// <summary>
/// Configurable screen-capture UI. Lets the user choose a target
/// (monitor / window / region), a capture engine, an optional output software
/// path, video + audio settings, and the destination stream URL + custom args.
/// </summary>
public partial class ScreenCaptureView : UserControl
{
    /// <summary>Device-name fragments that mark an audio capture device as a system-audio (loopback) source.</summary>
    private static readonly string[] LoopbackMarkers =
        { "stereo mix", "what u hear", "cable output", "virtual audio", "loopback", "voicemeeter", "wave out" };

    /// <summary>
    /// Rescans the audio device list on demand, so a loopback or virtual cable device added after
    /// the view opened can appear without reopening it.
    /// </summary>
    private void OnRefreshDevicesClick(object sender, RoutedEventArgs e)
    {
        RefreshAudioDevices();
    }

    /// <summary>
    /// Rescans monitors on demand, so a display connected or removed while the view is open can be
    /// picked as the capture target.
    /// </summary>
    private void OnRefreshMonitorsClick(object sender, RoutedEventArgs e)
    {
        RefreshMonitors();
    }
}
