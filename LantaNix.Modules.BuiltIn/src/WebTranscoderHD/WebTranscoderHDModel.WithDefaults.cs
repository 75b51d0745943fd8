/*
 * Holds the settings of the HD web transcoder: one input, three output links, picture and codec
 * choices, and custom arguments. WebTranscoderHDModule reads this model from saved JSON, fills it
 * from older keys and module config, and serialises it back. Its constants hold the defaults that
 * the module treats as "not set yet" when it merges those sources.
 */
namespace LantaNix.Modules.BuiltIn.WebTranscoderHD;

public sealed class WebTranscoderHDModel
{
    /// <summary>
    /// The module's legacy fallback overwrites InputStreamType only while it still equals this
    /// value.
    /// </summary>
    public const string DefaultInputStreamType = "Auto";

    public const string DefaultVideoCodec = "Н264 Fast";

    public const string DefaultAudioCodec = "AAC";

    public string ProcessingAppPath { get; set; } = "";

    public string InputStreamLink { get; set; } = "";

    public string InputStreamType { get; set; } = DefaultInputStreamType;

    public string InputInterfaceAddress { get; set; } = "";

    public double StreamLatency { get; set; } = 1000;

    public string OutputStreamLink720 { get; set; } = "";

    public string OutputStreamLink480 { get; set; } = "";

    public string OutputStreamLink360 { get; set; } = "";

    public string OutputStreamType { get; set; } = "";

    public string OutputInterfaceAddress { get; set; } = "";

    /// <summary>
    /// The module treats "Disable" here, and "PAL" in TranscoderStandart, as unset when it reads
    /// older data.
    /// </summary>
    public string Deinterlacing { get; set; } = "Disable";

    public string TranscoderStandart { get; set; } = "PAL";

    public string VideoCodec { get; set; } = DefaultVideoCodec;

    public string EncoderDevice { get; set; } = "";

    public string AudioCodec { get; set; } = DefaultAudioCodec;

    public bool EnableDenoise { get; set; } = false;

    public string CustomArgs { get; set; } = "";
}
