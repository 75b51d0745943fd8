using LantaNix.Modules.Sdk;
using System.Text.Json;

namespace LantaNix.Modules.BuiltIn.Transcoder;

public sealed class TranscodeProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Url { get; set; } = "";
    public string Container { get; set; } = "auto";
    /// <summary>
    /// With "custom", CustomWidth and CustomHeight supply the size, and both default to 0.
    /// </summary>
    public string Resolution { get; set; } = "source"; // "source", "1920x1080", "1280x720", "854x480", "custom"
    public string Fps { get; set; } = "source"; // "source", "30", "60", "custom"
    public string VideoCodec { get; set; } = "H264 Veryfast";
    public string EncoderDevice { get; set; } = ""; // GPU index or d3d11 device num for multi-GPU hosts
    public string RateMode { get; set; } = "cbr"; // "cbr", "vbr", "crf"
    public string VideoBitrate { get; set; } = "3000k";
    /// <summary>
    /// Used with the "crf" rate mode; the default of 23 applies when no other value is saved.
    /// </summary>
    public int QualityLevel { get; set; } = 23;
    /// <summary>
    /// Keyframe interval in frames; 50 is about two seconds at 25 fps.
    /// </summary>
    public int Gop { get; set; } = 50;
    public string AudioCodec { get; set; } = "aac";
    public string AudioBitrate { get; set; } = "128k";
    public int CustomWidth { get; set; } = 0;   // used when Resolution == "custom"
    public int CustomHeight { get; set; } = 0;
    // Advanced audio options.
    public int AudioChannels { get; set; } = 0;     // 0 = keep, 1 = mono, 2 = stereo
    public int AudioSampleRate { get; set; } = 0;   // 0 = keep, else Hz (e.g. 48000)
}

public sealed class TranscoderModel
{
    public string ProcessingAppPath { get; set; } = "";
    public string InputStreamLink { get; set; } = "";

    // Input Options
    public string InputStreamType { get; set; } = "Auto"; // Auto, RTSP, SRT, UDP, HTTP, File
    public string InputInterfaceAddress { get; set; } = "";
    /// <summary>
    /// Default of 1000; the unit is set by whatever consumes it.
    /// </summary>
    public double StreamLatency { get; set; } = 1000;

    // Hardware & Processing
    public string HwAccel { get; set; } = "none"; // see HardwareAccelerationCatalog (platform-specific options)
    public string HwAccelDevice { get; set; } = ""; // GPU index / d3d11 device (used when HwAccel is cuda, qsv, d3d11va, or vaapi)
    public string EncoderDevice { get; set; } = ""; // GPU index or d3d11 device for hardware video encoders
    public string Deinterlace { get; set; } = "Disable"; // Disable, Enable, Bobber
    public string AudioTrack { get; set; } = "auto"; // auto, or index
    public bool EnableDenoise { get; set; } = false;

    // Profiles JSON array holding TranscodeProfile models
    public string ProfilesJson { get; set; } = "[]";

    /// <summary>
    /// When non-empty, custom arguments replace all the settings above in the generated command.
    /// </summary>
    public string CustomArgs { get; set; } = "";
}
