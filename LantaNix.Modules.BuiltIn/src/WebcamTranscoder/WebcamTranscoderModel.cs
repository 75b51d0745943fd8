/*
 * Holds the webcam transcoder settings: camera type, RTSP link, login and channel, one output
 * link, optional overlay image and position, external audio, codecs, encoder device, resolution
 * and custom arguments. The module treats "Generic" as an unset camera type.
 */
namespace LantaNix.Modules.BuiltIn.WebcamTranscoder;

public sealed class WebcamTranscoderModel
{
    public string ProcessingAppPath { get; set; } = "";

    public string CameraType { get; set; } = "Generic";

    public string CameraRtspLink { get; set; } = "";

    public string CameraUsername { get; set; } = "";

    public string CameraPassword { get; set; } = "";

    public string CameraChannel { get; set; } = "";

    public string OutputStreamLink { get; set; } = "";

    public string OverlayImagePath { get; set; } = "";

    public string ExternalAudioSource { get; set; } = "";

    public string VideoCodec { get; set; } = "H264 Fast";

    public string EncoderDevice { get; set; } = "";

    public string AudioCodec { get; set; } = "aac";

    public string Resolution { get; set; } = "1280x720";

    public string OverlayPosition { get; set; } = "top-left";

    public string CustomArgs { get; set; } = "";
}
