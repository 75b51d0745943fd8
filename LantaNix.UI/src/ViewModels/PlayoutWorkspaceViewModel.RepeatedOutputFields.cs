/*
 * Holds the editable state behind the playout workspace's output endpoint form, its audio
 * settings, the overview display mode and the redundancy settings and confirmation flags. The
 * CommunityToolkit generator turns each annotated field into a public property that raises change
 * notification when set, so bound views update. Each field starts from a fixed default, a value
 * from a shared option list or a constant on PlayoutEndpoint.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Core;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Abstractions.Tracks;
using LantaNix.Playout.Contracts.Catalog;
using LantaNix.Playout.Contracts.Dayparting;
using LantaNix.Playout.Contracts.Media;
using LantaNix.Playout.Contracts.Output;
using LantaNix.Playout.Contracts.Playback;
using LantaNix.Playout.Contracts.Redundancy;
using LantaNix.Playout.Domain;
using LantaNix.Playout.Filler;
using LantaNix.Playout.Playback.Classic;
using LantaNix.Playout.Scheduling;
using LantaNix.UI.Services;
using LibVLCSharp.Shared;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Numeric inputs use decimal? so a field can hold no value. Here the audio bit rate starts at
    /// 192 kbps.
    /// </summary>
    [ObservableProperty]
    private decimal? outputAudioBitRateKbps = 192;

    /// <summary>
    /// Option defaults index their lists directly, so an empty AudioSampleRates list would throw
    /// when the view model is constructed.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputOption selectedOutputAudioRate = PlayoutOutputOptions.AudioSampleRates[0];

    [ObservableProperty]
    private PlayoutOutputOption selectedOutputAudioLayout = PlayoutOutputOptions.AudioLayouts[0];

    [ObservableProperty]
    private string outputEndpointName = string.Empty;

    [ObservableProperty]
    private bool outputEndpointEnabled = true;

    [ObservableProperty]
    private bool outputEndpointRequired;

    [ObservableProperty]
    private PlayoutOutputOption selectedOutputProtocol = PlayoutOutputOptions.Protocols[0];

    [ObservableProperty]
    private string outputDestination = string.Empty;

    /// <summary>
    /// Reconnect delays are in milliseconds, starting at 1000 and capped at 30000 by default.
    /// </summary>
    [ObservableProperty]
    private decimal? outputReconnectInitialMilliseconds = 1000;

    [ObservableProperty]
    private decimal? outputReconnectMaximumMilliseconds = 30_000;

    [ObservableProperty]
    private PlayoutOutputOption selectedOutputFailurePolicy = PlayoutOutputOptions.FailurePolicies[0];

    /// <summary>
    /// Unlike the other option defaults, this takes the second SRT mode, so SrtModes needs at least
    /// two entries.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputOption selectedOutputSrtMode = PlayoutOutputOptions.SrtModes[1];

    [ObservableProperty]
    private decimal? outputSrtLatencyMilliseconds = 120;

    [ObservableProperty]
    private string outputSrtStreamId = string.Empty;

    /// <summary>
    /// Takes its default from the PlayoutEndpoint constant rather than a literal, as the MPEG-TS
    /// service id below does.
    /// </summary>
    [ObservableProperty]
    private decimal? outputUdpPacketSize = PlayoutEndpoint.DefaultUdpPacketSizeBytes;

    [ObservableProperty]
    private string outputMpegTsServiceName = string.Empty;

    [ObservableProperty]
    private string outputMpegTsProviderName = string.Empty;

    [ObservableProperty]
    private decimal? outputMpegTsServiceId = PlayoutEndpoint.DefaultMpegTsProgramNumber;

    /// <summary>
    /// Starts null, while the service id above starts from a constant.
    /// </summary>
    [ObservableProperty]
    private decimal? outputMpegTsMuxRateKbps;

    [ObservableProperty]
    private bool outputScte35Enabled;

    [ObservableProperty]
    private string outputRecordingFolder = string.Empty;

    [ObservableProperty]
    private decimal? outputRetentionDays;

    /// <summary>
    /// Changing the mode also raises change notification for IsOverviewTiles, so bindings to that
    /// derived property refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOverviewTiles))]
    private PlayoutOverviewModeOption selectedOverviewMode = PlayoutOverviewModeOptions.Options[0];

    [ObservableProperty]
    private bool isRedundancyOpen;

    [ObservableProperty]
    private bool isSwitchoverConfirmationOpen;

    [ObservableProperty]
    private bool isReturnToPrimaryConfirmationOpen;

    [ObservableProperty]
    private PlayoutNamedOption selectedRedundancyRole = PlayoutOutputEndpointRoleGroups.RedundancyRoles[0];

    [ObservableProperty]
    private bool redundancyListenerEnabled = true;

    [ObservableProperty]
    private string redundancyListenerAddress = string.Empty;

    /// <summary>
    /// Both ports are held as text, unlike the decimal? numeric fields above.
    /// </summary>
    [ObservableProperty]
    private string redundancyListenerPort = string.Empty;

    [ObservableProperty]
    private string redundancyPeerAddress = string.Empty;

    [ObservableProperty]
    private string redundancyPeerPort = string.Empty;

    [ObservableProperty]
    private bool redundancyReplicationEnabled = true;
}
