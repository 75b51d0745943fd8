using System.Globalization;
using System.Net;
using System.Net.Sockets;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Engine;
namespace LantaNix.Playout.Infrastructure.Outputs;
 
/// <summary>Runtime status, route and small loopback transport for a moving preview.</summary>
public static class MovingPreviewRoute
{
    /// <summary>Runtime-only output-ID prefix for a preview.</summary>
    public const string IdPrefix = "moving-preview";
    /// <summary>Preview display and encoder width in pixels.</summary>
    public const int Width = 640;
    /// <summary>Preview display and encoder height in pixels.</summary>
    public const int Height = 360;
    /// <summary>Constant preview video rate in kilobits per second.</summary>
    public const int VideoBitRateKbps = 700;
    /// <summary>Constant preview audio rate in kilobits per second.</summary>
    public const int AudioBitRateKbps = 64;
 
    /// <summary>Return whether an output identifier is a moving preview.</summary>
    public static bool IsPreview(string id) => id.StartsWith(IdPrefix, StringComparison.Ordinal);
    /// <summary>Return the local receive URL.</summary>
    public static string PlaybackUrl(int port) => string.Create(CultureInfo.InvariantCulture, $"udp://@127.0.0.1:{port}");
    /// <summary>Create a runtime route on a loopback MPEG-TS port. This value is never saved.</summary>
    public static OutputVariantRoute Create(PlayoutChannel channel, int port)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        var format = channel.Configuration.Format;
        // The GOP length is the frame rate rounded to whole frames, at least 1, so roughly one
        // keyframe per second; for example 30000/1001 gives 30.
        var variant = new OutputVariant($"moving-preview-variant-{channel.Id}", channel.Id, "Moving preview", true, Width, Height, format.FrameRate, VideoScanMode.Progressive, OutputVideoCodec.H264, OutputEncoder.Software, OutputRateControl.Cbr, VideoBitRateKbps, VideoBitRateKbps, (int)Math.Max(1, Math.Round(format.FrameRate.Numerator / (double)format.FrameRate.Denominator)), OutputAudioCodec.Aac, AudioBitRateKbps, format.AudioSampleRate, "stereo");
        // The 1316-byte payload holds seven 188-byte MPEG-TS packets; Drop discards output on
        // failure instead of stalling.
        var endpoint = new OutputEndpoint($"moving-preview-endpoint-{channel.Id}", variant.Id, "Moving preview", enabled: true, required: false, OutputProtocol.Udp, string.Create(CultureInfo.InvariantCulture, $"udp://127.0.0.1:{port}"), 500, 10000, OutputFailurePolicy.Drop, null, null, null, null, 1316, channel.Configuration.Name, "LantaNix", 1);
        return new OutputVariantRoute(variant, [endpoint]);
    }
    /// <summary>Reserve an ephemeral loopback UDP port for runtime transmission.</summary>
    public static int ReserveLoopbackPort()
    {
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)client.Client.LocalEndPoint!).Port;
    }
}
