/*
 * Wraps a playout output endpoint DTO in an immutable record for the UI, copying its settings and
 * adding localized requirement and state labels. The display properties are recomputed from
 * Protocol, Destination and RetentionDays on every read, so a new record from FromDto or a
 * with-expression keeps them in step.
 */
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed record PlayoutOutputEndpointViewModel(
    string Id,
    string VariantId,
    string Name,
    bool Enabled,
    bool IsRequired,
    string Protocol,
    string Destination,
    int ReconnectInitialMilliseconds,
    int ReconnectMaximumMilliseconds,
    string FailurePolicy,
    string SrtMode,
    int? SrtLatencyMilliseconds,
    string SrtStreamId,
    bool HasPassphrase,
    int? UdpPacketSize,
    string MpegTsServiceName,
    string MpegTsProviderName,
    int? MpegTsServiceId,
    int? MpegTsMuxRateKbps,
    string RequirementText,
    string StateText,
    string StateTone,
    long Revision,
    int? RetentionDays = null,
    bool Scte35Enabled = false)
{
    public string ProtocolText => Protocol switch
    {
        "Srt" => "SRT",
        "Udp" => "UDP",
        "Rtmp" when Destination.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase) => "RTMPS",
        "Rtmp" => "RTMP",
        "Hls" => "HLS",
        "File" => Localization.Get("playoutOutputProtocolFile", "File (control recording)"),
        _ => Protocol,
    };

    /// <summary>
    /// Only File and Hls endpoints yield a folder, and only when Destination parses as an absolute
    /// URI, in which case its local path is used; every other case gives an empty string.
    /// </summary>
    public string RecordingFolder => Protocol is "File" or "Hls" && Uri.TryCreate(Destination, UriKind.Absolute, out Uri? uri)
        ? uri.LocalPath
        : string.Empty;

    /// <summary>
    /// File endpoints show the folder with RetentionDays, or a keep-everything text when it is
    /// null. Hls reuses RetentionDays as the playlist segment count, falling back to 10 when null.
    /// Other protocols show the raw Destination.
    /// </summary>
    public string DestinationText => Protocol switch
    {
        "File" when RetentionDays is { } days => string.Format(
            Localization.Get("playoutOutputRecordingSummary", "{0} · keeps {1} days"),
            RecordingFolder,
            days),
        "File" => string.Format(
            Localization.Get("playoutOutputRecordingSummaryForever", "{0} · keeps everything"),
            RecordingFolder),
        "Hls" => string.Format(
            Localization.Get("playoutOutputHlsSummary", "{0} · playlist keeps {1} segments"),
            RecordingFolder,
            RetentionDays ?? 10),
        _ => Destination,
    };

    /// <summary>
    /// Copies each DTO field one to one and derives the labels: Enabled picks Configured with tone
    /// Info, otherwise Disabled with Muted, and IsRequired picks Required or Optional.
    /// </summary>
    public static PlayoutOutputEndpointViewModel FromDto(PlayoutOutputEndpointDto item) => new(
        Id: item.Id,
        VariantId: item.VariantId,
        Name: item.Name,
        Enabled: item.Enabled,
        IsRequired: item.IsRequired,
        Protocol: item.Protocol,
        Destination: item.Destination,
        ReconnectInitialMilliseconds: item.ReconnectInitialMilliseconds,
        ReconnectMaximumMilliseconds: item.ReconnectMaximumMilliseconds,
        FailurePolicy: item.FailurePolicy,
        SrtMode: item.SrtMode,
        SrtLatencyMilliseconds: item.SrtLatencyMilliseconds,
        SrtStreamId: item.SrtStreamId,
        HasPassphrase: item.HasPassphrase,
        UdpPacketSize: item.UdpPacketSize,
        MpegTsServiceName: item.MpegTsServiceName,
        MpegTsProviderName: item.MpegTsProviderName,
        MpegTsServiceId: item.MpegTsServiceId,
        MpegTsMuxRateKbps: item.MpegTsMuxRateKbps,
        RequirementText: item.IsRequired
            ? Localization.Get("playoutOutputRequired", "Required")
            : Localization.Get("playoutOutputOptional", "Optional"),
        StateText: item.Enabled
            ? Localization.Get("playoutOutputConfigured", "Configured")
            : Localization.Get("playoutOutputDisabled", "Disabled"),
        StateTone: item.Enabled ? "Info" : "Muted",
        Revision: item.Revision,
        RetentionDays: item.RetentionDays,
        Scte35Enabled: item.Scte35Enabled);
}
