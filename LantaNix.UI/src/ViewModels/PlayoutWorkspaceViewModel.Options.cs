using System.Collections.ObjectModel;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>The fixed choices the workspace's pickers offer, with the ids the host stores.</summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    public IReadOnlyList<PlayoutFormatOption> FormatOptions { get; } =
        PlayoutFormatPresets.All.Select(preset => new PlayoutFormatOption(preset.Id, preset.Id, null, LocalizePreset: true)).ToArray();

    public IReadOnlyList<PlayoutTimeZoneOption> TimeZoneOptions { get; } =
        TimeZoneInfo.GetSystemTimeZones().Select(zone => new PlayoutTimeZoneOption(zone.Id, zone.DisplayName)).ToArray();

    public IReadOnlyList<PlayoutNamedOption> ChannelFilterOptions { get; } =
    [
        new("All", "All channels", "playoutChannelFilterAll"),
        new("OnAir", "On air", "playoutChannelFilterOnAir"),
        new("Attention", "Needs attention", "playoutChannelFilterAttention"),
        new("Stopped", "Stopped", "playoutChannelFilterStopped"),
    ];

    public IReadOnlyList<PlayoutNamedOption> RecoveryPolicyOptions { get; } =
    [
        new("ResumeCurrent", "Resume the current item", "playoutRecoveryResume"),
        new("JoinSchedule", "Join the schedule", "playoutRecoveryJoin"),
        new("SlateAndWait", "Show the slate and wait", "playoutRecoverySlate"),
    ];

    public IReadOnlyList<PlayoutNamedOption> AutoStartPolicyOptions { get; } =
    [
        new("Never", "Never", "playoutAutoStartNever"),
        new("AfterCleanRestart", "After a clean restart", "playoutAutoStartClean"),
        new("AlwaysIfWasOnAir", "Always, if it was on air", "playoutAutoStartAlways"),
    ];

    public IReadOnlyList<PlayoutNamedOption> AudioNormalisationOptions { get; } =
    [
        new("Off", "Off", "playoutAudioNormalisationOff"),
        new("EbuR128", "EBU R128", "playoutAudioNormalisationR128"),
    ];

    public IReadOnlyList<PlayoutNamedOption> MovingPreviewOptions { get; } =
    [
        new("Off", "Off", "playoutMovingPreviewOff"),
        new("LowBitrate", "Low bitrate", "playoutMovingPreviewLow"),
        new("EverythingAtOnce", "Every channel at once", "playoutMovingPreviewAll"),
    ];

    public IReadOnlyList<PlayoutNamedOption> LiveInputAuthenticationOptions { get; } =
    [
        new("None", "None", "playoutLiveAuthNone"),
        new("UsernamePassword", "User name and password", "playoutLiveAuthBasic"),
        new("BearerToken", "Bearer token", "playoutLiveAuthBearer"),
        new("Cookie", "Cookie", "playoutLiveAuthCookie"),
        new("QueryParameter", "Query parameter", "playoutLiveAuthQuery"),
    ];

    public IReadOnlyList<ScheduleOption> GraphicsKinds { get; } =
    [
        new("Logo", "Logo", "playoutGraphicsLogo"),
        new("Text", "Text", "playoutGraphicsText"),
        new("Crawl", "Crawl", "playoutGraphicsCrawl"),
        new("Clock", "Clock", "playoutGraphicsClock"),
        new("AgeRating", "Age rating", "playoutGraphicsAgeRating"),
        new("Squeeze", "Squeeze", "playoutGraphicsSqueeze"),
    ];

    public IReadOnlyList<ScheduleOption> GraphicsAnchors { get; } =
    [
        new("TopLeft", "Top left", "playoutAnchorTopLeft"),
        new("TopRight", "Top right", "playoutAnchorTopRight"),
        new("TopCentre", "Top centre", "playoutAnchorTopCentre"),
        new("BottomLeft", "Bottom left", "playoutAnchorBottomLeft"),
        new("BottomRight", "Bottom right", "playoutAnchorBottomRight"),
        new("BottomCentre", "Bottom centre", "playoutAnchorBottomCentre"),
    ];

    /// <summary>The first entry follows the media's own rating; the others override it.</summary>
    public IReadOnlyList<ScheduleOption> GraphicsAgeRatings { get; } =
    [
        new("", "From the media", "playoutGraphicsAgeFromMedia"),
        new("0+", "0+"),
        new("6+", "6+"),
        new("12+", "12+"),
        new("16+", "16+"),
        new("18+", "18+"),
    ];

    public IReadOnlyList<ScheduleOption> GraphicsCrawlSources { get; } =
    [
        new("Static", "Typed text", "playoutCrawlStatic"),
        new("File", "Text file", "playoutCrawlFile"),
        new("Rss", "RSS feed", "playoutCrawlRss"),
    ];

    private static readonly IReadOnlyList<PlayoutOutputOption> OutputSampleRates =
    [
        new("48000", "48 kHz"),
        new("44100", "44.1 kHz"),
    ];

    private static readonly IReadOnlyList<PlayoutOutputOption> OutputAudioLayouts =
    [
        new("stereo", "Stereo", "playoutOutputStereo"),
        new("mono", "Mono", "playoutOutputMono"),
    ];

    private static readonly IReadOnlyList<PlayoutOutputOption> OutputFailurePolicies =
    [
        new("Continue", "Keep the channel on air", "playoutOutputFailureContinue"),
        new("Slate", "Show the slate", "playoutOutputFailureSlate"),
        new("StopWhenAllRequiredLost", "Stop when every required output is lost", "playoutOutputFailureStop"),
    ];

    private static readonly IReadOnlyList<PlayoutOutputOption> OutputSrtModes =
    [
        new("Caller", "Caller", "playoutSrtCaller"),
        new("Listener", "Listener", "playoutSrtListener"),
        new("Rendezvous", "Rendezvous", "playoutSrtRendezvous"),
    ];

    public ObservableCollection<PlayoutGraphicsTargetOptionViewModel> GraphicsTargetOptions { get; } = [];
    public ObservableCollection<PlayoutGraphicsLayerItemViewModel> GraphicsLayers { get; } = [];
    public ObservableCollection<string> GraphicsFontFamilies { get; } = [];
    public ObservableCollection<PlayoutMediaItemViewModel> SelectedMediaItems { get; } = [];
}

/// <summary>Where a new standby listener starts: this machine only, until the operator opens it up.</summary>
public static class PlayoutRedundancyListenerOptions
{
    public const string DefaultAddress = "127.0.0.1";
    public const int DefaultPort = 5290;
}

/// <summary>Where the read-only web monitor listens unless the operator chooses otherwise.</summary>
public static class PlayoutWebMonitorOptions
{
    public const string DefaultAddress = "127.0.0.1";
    public const int DefaultPort = 8090;
}
