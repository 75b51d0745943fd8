/*
 * Holds the settings for a web radio stream: the processing program path, one input link with its
 * type, interface address and latency, three output links with an enable flag each, the output
 * type and interface address, the audio codec and a custom argument string that defaults to empty.
 */
namespace LantaNix.Modules.BuiltIn.WebRadio;

public sealed class WebRadioModel
{
    public string ProcessingAppPath { get; set; } = "";

    public string InputStreamLink { get; set; } = "";

    public string InputStreamType { get; set; } = "Auto";

    public string InputInterfaceAddress { get; set; } = "";

    public double StreamLatency { get; set; } = 1000;

    public string OutputStreamLink128 { get; set; } = "";

    public string OutputStreamLink64 { get; set; } = "";

    public string OutputStreamLink32 { get; set; } = "";

    public bool EnableStreamLink128 { get; set; } = true;

    public bool EnableStreamLink64 { get; set; } = true;

    public bool EnableStreamLink32 { get; set; } = true;

    public string OutputStreamType { get; set; } = "";

    public string OutputInterfaceAddress { get; set; } = "";

    public string AudioCodec { get; set; } = "aac";

    public string CustomArgs { get; set; } = "";
}
