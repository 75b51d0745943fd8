/*
 * Holds the live-input editing form as observable properties: general settings, SRT and RTSP
 * options, passphrase state and probe tracking. The MVVM Toolkit source generator writes each
 * getter and setter. A setter raises PropertyChanging and PropertyChanged only when the new value
 * differs from the stored one, so bound controls refresh on real changes. The file holds no logic
 * of its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    [ObservableProperty]
    public partial string LiveInputName { get; set; }

    [ObservableProperty]
    public partial bool LiveInputEnabled { get; set; }

    [ObservableProperty]
    public partial bool LiveInputNormaliseLoudness { get; set; }

    /// <summary>
    /// The option types are nullable, so null means no protocol option is selected.
    /// </summary>
    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedLiveInputProtocol { get; set; }

    [ObservableProperty]
    public partial string LiveInputSourceUri { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedLiveInputAudioMode { get; set; }

    /// <summary>
    /// A nullable decimal lets an empty field stay null instead of becoming zero.
    /// </summary>
    [ObservableProperty]
    public partial decimal? LiveInputConnectTimeoutMilliseconds { get; set; }

    [ObservableProperty]
    public partial decimal? LiveInputLossTimeoutMilliseconds { get; set; }

    [ObservableProperty]
    public partial decimal? LiveInputPrerollMilliseconds { get; set; }

    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedLiveInputReturnPolicy { get; set; }

    // SRT options
    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedLiveInputSrtMode { get; set; }

    [ObservableProperty]
    public partial decimal? LiveInputSrtLatencyMilliseconds { get; set; }

    [ObservableProperty]
    public partial string LiveInputSrtStreamId { get; set; }

    // RTSP transport
    [ObservableProperty]
    public partial PlayoutNamedOption? SelectedLiveInputRtspTransport { get; set; }

    // Passphrase
    [ObservableProperty]
    public partial string LiveInputPassphrase { get; set; }

    /// <summary>
    /// A plain stored flag with no link to LiveInputPassphrase, so it changes only when assigned.
    /// </summary>
    [ObservableProperty]
    public partial bool LiveInputHasStoredPassphrase { get; set; }

    [ObservableProperty]
    public partial bool LiveInputRemovePassphrase { get; set; }

    // Probe tracking
    [ObservableProperty]
    public partial string? ProbingLiveInputId { get; set; }

    /// <summary>
    /// Starts as null and stays null until a probe result is assigned.
    /// </summary>
    [ObservableProperty]
    public partial PlayoutLiveInputProbeViewModel? LastLiveInputProbe { get; set; }

    [ObservableProperty]
    public partial bool LiveInputSaveConfirmedNeedsReview { get; set; }
}
