/*
 * Mutable settings holder for a transcoder that reads one input stream and writes to three output
 * links named for 720, 480 and 360. Every property has a default, so no property of a new instance
 * starts as null.
 */
using System.Text.Json.Serialization;
using LantaNix.Core.Abstractions;

namespace LantaNix.Modules.BuiltIn.WebTranscoderHD;

public sealed class WebTranscoderHDModel
{
    public string ProcessingAppPath { get; set; } = "";

    // Streams
    public string InputStreamLink { get; set; } = "";
    public string InputStreamType { get; set; } = "Auto";
    public string InputInterfaceAddress { get; set; } = "";
    public double StreamLatency { get; set; } = 1000;
    public string OutputStreamLink720 { get; set; } = "";
    public string OutputStreamLink480 { get; set; } = "";
    public string OutputStreamLink360 { get; set; } = "";
    public string OutputStreamType { get; set; } = "";
    public string OutputInterfaceAddress { get; set; } = "";

    // Extra video
    public string Deinterlacing { get; set; } = "Disable";
    public string TranscoderStandart { get; set; } = "PAL";
    /// <summary>
    /// This default matches an entry in VideoCodecCatalog's legacy alias table, so
    /// VideoCodecCatalog.Resolve maps it to the "H264 Fast" entry instead of falling back to H264
    /// Veryfast.
    /// </summary>
    public string VideoCodec { get; set; } = "Н264 Fast";
    public string EncoderDevice { get; set; } = "";

    // Extra audio
    public string AudioCodec { get; set; } = "AAC";

    public bool EnableDenoise { get; set; } = true;

    public string CustomArgs { get; set; } = "";
}
