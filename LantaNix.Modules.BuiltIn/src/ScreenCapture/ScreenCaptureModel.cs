namespace LantaNix.Modules.BuiltIn.ScreenCapture;

/// <summary>
/// ScreenCapture module config — builds a raw FFmpeg desktop/window grab with optional
/// audio devices and an output (push/record), reusing the central encoding catalog.
/// </summary>
public sealed class ScreenCaptureModel
{
    /// <summary>Absolute path to the FFmpeg executable.</summary>
    public string ProcessingAppPath { get; set; } = "";

    /// <summary>Capture engine: auto / ddagrab / gdigrab. Windows only (see
    /// <see cref="ScreenCaptureModule.ResolveEngine"/>).</summary>
    public string CaptureEngine { get; set; } = ScreenCaptureModule.EngineAuto;

    /// <summary>What to capture: desktop / monitor / window / region.</summary>
    public string CaptureTarget { get; set; } = ScreenCaptureModule.TargetDesktop;

    /// <summary>Monitor (display) index for <c>monitor</c> target. 0 = primary.</summary>
    public int MonitorIndex { get; set; } = 0;

    /// <summary>Window title substring for <c>window</c> target (Windows gdigrab only —
    /// ddagrab cannot capture a single window).</summary>
    public string WindowTitle { get; set; } = "";

    /// <summary>Region origin X (virtual-desktop coordinates).</summary>
    public int RegionX { get; set; } = 0;

    /// <summary>Region origin Y (virtual-desktop coordinates).</summary>
    public int RegionY { get; set; } = 0;

    /// <summary>Region width in pixels. 0 = target full size.</summary>
    public int RegionWidth { get; set; } = 0;

    /// <summary>Region height in pixels. 0 = target full size.</summary>
    public int RegionHeight { get; set; } = 0;

    /// <summary>Draw a red border around the captured region (gdigrab show_region). Region mode only.</summary>
    public bool ShowRegionBorder { get; set; } = false;

    /// <summary>Capture framerate.</summary>
    public int Framerate { get; set; } = 25;

    /// <summary>Include the mouse cursor in the capture.</summary>
    public bool DrawMouse { get; set; } = true;

    /// <summary>
    /// Primary audio device, raw name (e.g. a DirectShow "virtual-audio-capturer"). Empty = no audio.
    /// </summary>
    public string AudioDevice { get; set; } = "";

    /// <summary>Optional second audio device, mixed with the first via amix. Empty = none.</summary>
    public string AudioDevice2 { get; set; } = "";

    /// <summary>Video codec key from the central catalog (e.g. <c>H264 Veryfast</c>), or a
    /// VAAPI entry when <see cref="EncoderDevice"/> selects the VA-API display device.</summary>
    public string VideoCodec { get; set; } = "H264 Veryfast";

    /// <summary>Video encoder device: empty for software/NVENC/QSV/VideoToolbox, a
    /// <c>/dev/dri/renderD*</c> path for VA-API, or a Vulkan device name/index.</summary>
    public string EncoderDevice { get; set; } = "";

    /// <summary>Video bitrate, e.g. 4000k.</summary>
    public string VideoBitrate { get; set; } = "4000k";

    /// <summary>GOP size in frames; 0 = let the encoder decide.</summary>
    public int Gop { get; set; } = 50;

    /// <summary>Audio codec key from the central catalog (e.g. <c>aac</c>); empty when no audio device.</summary>
    public string AudioCodec { get; set; } = "aac";

    /// <summary>Audio bitrate, e.g. 128k.</summary>
    public string AudioBitrate { get; set; } = "128k";

    /// <summary>Destination URL (push ingest or file path). Empty = no output.</summary>
    public string OutputUrl { get; set; } = "";

    /// <summary>Raw FFmpeg arguments — bypasses graph assembly when non-empty.</summary>
    public string CustomArgs { get; set; } = "";
}
