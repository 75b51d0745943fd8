/*
 * Drives the playout workspace's output setup and redundancy panels: it runs the host's output
 * preflight, edits output variants and endpoints against the encoder, codec and protocol
 * capabilities the host reports, and applies the host's redundancy state. Host calls go through
 * the connected client, and each result is then copied into observable properties and option
 * collections that the view binds to. A capabilities snapshot must be applied before the encoder
 * and device lists can be rebuilt, because both read the stored snapshot. Host command failures
 * are reported through the host error path, and any other failure becomes a setup error message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain;
using LantaNix.UI.Services;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    [RelayCommand]
    private async Task RunOutputPreflight()
    {
        PlayoutHostClient? client = _client;
        // The running flag in this guard stops a second preflight from starting while one is still
        // waiting on the host.
        if (client is null || !client.IsConnected || ActiveChannel is null || IsOutputPreflightRunning) return;

        try
        {
            // The flag is cleared in the finally block, so a failed request does not leave the
            // preflight stuck as running.
            IsOutputPreflightRunning = true;
            PlayoutOutputPreflightSnapshot result = await _client!.GetOutputPreflightAsync(
                new GetPlayoutOutputPreflightRequest(ActiveChannel.Id),
                CancellationToken.None);
            // The snapshot is applied through SetOnUi because the await may resume away from the
            // UI thread, and the bound collection is changed there.
            SetOnUi(() => ApplyOutputPreflight(result));
        }
        catch (PlayoutHostCommandException exception)
        {
            SetHostError(exception);
        }
        catch (Exception exception)
        {
            SetSetupError(exception.Message);
        }
        finally
        {
            IsOutputPreflightRunning = false;
        }
    }

    private void ApplyOutputPreflight(PlayoutOutputPreflightSnapshot result)
    {
        // The issue list is rebuilt from scratch on each run, so issues the host no longer reports
        // disappear.
        OutputPreflightIssues.Clear();
        foreach (PlayoutOutputPreflightIssueDto issue in result.Issues)
        {
            // Only the severity "Blocking" gets the start-blocking label and the "Critical" tone.
            // Any other severity string shows as a warning.
            OutputPreflightIssues.Add(new PlayoutOutputPreflightIssueViewModel(
                issue.Severity == "Blocking"
                    ? Localization.Get("playoutOutputPreflightBlocking", "Blocks start")
                    : Localization.Get("playoutOutputPreflightWarning", "Check"),
                LocalizeOutputPreflightIssue(issue.Code),
                issue.Severity == "Blocking" ? "Critical" : "Warning"));
        }

        HasOutputPreflightIssues = OutputPreflightIssues.Count > 0;
        HasOutputPreflightResult = true;
        // Readiness comes from the host's CanStart flag, not from the issue count. A result with
        // only warnings can therefore read "ready" while issues are still listed.
        CanOutputStart = result.CanStart;
        OutputPreflightStatusText = result.CanStart
            ? Localization.Get("playoutOutputPreflightReady", "Outputs are ready to start")
            : Localization.Get("playoutOutputPreflightBlocked", "Fix output settings before start");
        OutputPreflightTone = result.CanStart ? "Healthy" : "Critical";
    }

    private static string LocalizeOutputPreflightIssue(string code) => PlayoutHostCodes.Describe(code, null);

    private void ResetOutputVariantEditor()
    {
        const int defaultVideoBitRateKbps = 6000;
        const int defaultGopFrames = 50;
        const int defaultAudioBitRateKbps = 192;
        // Clearing the selected variant puts the editor into create mode.
        SelectedOutputVariant = null;
        OutputVariantName = string.Empty;
        OutputVariantEnabled = true;
        SelectedOutputFormat = FormatOptions[0];
        SelectedOutputVideoCodec = OutputVideoCodecOptions[0];
        SelectedOutputEncoder = OutputEncoderOptions[0];
        // The device list is rebuilt right after the encoder is set, so the device choice matches
        // the first encoder rather than an earlier one.
        RebuildEncoderDeviceOptions(SelectedOutputEncoder.Id, null);
        SelectedOutputRateControl = OutputRateControlOptions[0];
        OutputVideoBitRateKbps = defaultVideoBitRateKbps;
        // The maximum bitrate starts equal to the target (6000 and 6000), so the CBR rule in
        // validation passes with the defaults.
        OutputMaximumVideoBitRateKbps = defaultVideoBitRateKbps;
        OutputGopFrames = defaultGopFrames;
        SelectedOutputAudioCodec = OutputAudioCodecOptions[0];
        OutputAudioBitRateKbps = defaultAudioBitRateKbps;
        SelectedOutputAudioRate = OutputAudioRateOptions[0];
        SelectedOutputAudioLayout = FindOutput(OutputAudioLayoutOptions, "stereo");
        IsOutputVariantDeleteConfirmationOpen = false;
    }

    private void ResetOutputEndpointEditor()
    {
        const int defaultReconnectInitialMilliseconds = 500;
        const int defaultReconnectMaximumMilliseconds = 10000;
        const int defaultSrtLatencyMilliseconds = 1000;
        const int defaultUdpPacketSize = 1316;
        const int defaultMpegTsServiceId = 1;
        // Clearing the selected endpoint puts the editor into create mode. The fields below reset
        // to fixed defaults, and the optional mux rate and retention start as null.
        SelectedOutputEndpoint = null;
        OutputEndpointName = string.Empty;
        OutputEndpointEnabled = true;
        OutputEndpointRequired = true;
        SelectedOutputProtocol = OutputProtocolOptions[0];
        OutputDestination = DefaultDestination("Srt");
        OutputReconnectInitialMilliseconds = defaultReconnectInitialMilliseconds;
        OutputReconnectMaximumMilliseconds = defaultReconnectMaximumMilliseconds;
        SelectedOutputFailurePolicy = OutputFailurePolicyOptions[0];
        SelectedOutputSrtMode = OutputSrtModeOptions[0];
        OutputSrtLatencyMilliseconds = defaultSrtLatencyMilliseconds;
        OutputSrtStreamId = string.Empty;
        OutputUdpPacketSize = defaultUdpPacketSize;
        OutputMpegTsServiceName = "LantaNix";
        OutputMpegTsProviderName = "live-tv";
        OutputMpegTsServiceId = defaultMpegTsServiceId;
        OutputMpegTsMuxRateKbps = null;
        OutputScte35Enabled = false;
        OutputRecordingFolder = string.Empty;
        OutputRetentionDays = null;
        IsOutputEndpointDeleteConfirmationOpen = false;
    }

    private void ValidateOutputVariantEditor()
    {
        // Checks run in order, and the first failure throws an ArgumentException whose localized
        // message is shown to the user.
        if (string.IsNullOrWhiteSpace(OutputVariantName))
            throw new ArgumentException(Localization.Get("playoutOutputNameRequired", "Enter a name."));
        if (SelectedOutputFormat is null || SelectedOutputVideoCodec is null || SelectedOutputEncoder is null ||
            SelectedOutputRateControl is null || SelectedOutputAudioCodec is null || SelectedOutputAudioRate is null ||
            SelectedOutputAudioLayout is null)
            throw new ArgumentException(Localization.Get("playoutOutputSelectRequired", "Choose all required options."));
        // A hardware encoder needs a device. The device rebuild leaves the selection null when a
        // remembered device is gone, so this check catches that case.
        if (IsOutputHardwareEncoder && SelectedOutputEncoderDevice is null)
            throw new ArgumentException(Localization.Get("playoutOutputDeviceRequired", "Choose a video device."));
        int videoBitRate = RangedInt(OutputVideoBitRateKbps, MediaPageSize, 200000, nameof(OutputVideoBitRateKbps));
        // The target bitrate is the lower bound for the maximum. With a target of 6000, a maximum
        // of 5000 is rejected.
        int maximumVideoBitRate = RangedInt(OutputMaximumVideoBitRateKbps, videoBitRate, 400000,
            nameof(OutputMaximumVideoBitRateKbps));
        RangedInt(OutputGopFrames, 1, 1000, nameof(OutputGopFrames));
        RangedInt(OutputAudioBitRateKbps, 32, 1536, nameof(OutputAudioBitRateKbps));
        // Under CBR the two bitrates must be equal. A target of 6000 with a maximum of 8000 fails
        // here, while 6000 and 6000 passes.
        if (SelectedOutputRateControl.Id == "Cbr" && maximumVideoBitRate != videoBitRate)
            throw new ArgumentException(Localization.Get("playoutOutputCbrMaximumInvalid", "For CBR, target and maximum bitrate must match."));
    }

    private void CloseOutputDialogs()
    {
        // Closing works in two stages: if a delete confirmation is open, only the confirmations
        // close and the editor stays. A second close then shuts the editors and clears the
        // selection.
        if (IsOutputVariantDeleteConfirmationOpen || IsOutputEndpointDeleteConfirmationOpen)
        {
            IsOutputVariantDeleteConfirmationOpen = false;
            IsOutputEndpointDeleteConfirmationOpen = false;
            ClearSetupError();
            return;
        }
        IsOutputVariantEditorOpen = false;
        IsOutputEndpointEditorOpen = false;
        SelectedOutputVariant = null;
        SelectedOutputEndpoint = null;
        ClearSetupError();
    }

    /// <summary>
    /// A null value fails the range pattern, and a fraction fails the truncation test. For example,
    /// 12.5 truncates to 12, which is not equal, so it throws, while 12.0 converts to 12.
    /// </summary>
    private static int RequiredInt(decimal? value, string parameterName) => value is >= int.MinValue and <= int.MaxValue && decimal.Truncate(value.Value) == value.Value
        ? decimal.ToInt32(value.Value)
        : throw new ArgumentException(Localization.Get("playoutOutputNumberInvalid", "Enter a whole number in the allowed range."), parameterName);

    /// <summary>
    /// Both bounds are inclusive. For GOP frames 1 and 1000 pass, while 0 or 1001 throw with the
    /// field name as the parameter.
    /// </summary>
    private static int RangedInt(decimal? value, int minimum, int maximum, string parameterName)
    {
        int result = RequiredInt(value, parameterName);
        if (result < minimum || result > maximum)
            throw new ArgumentException(Localization.Get("playoutOutputNumberInvalid", "Enter a whole number in the allowed range."), parameterName);
        return result;
    }

    /// <summary>
    /// Maps a protocol to the URI schemes it accepts. RTMP allows both plain and secure forms, and
    /// any other protocol gets an empty array.
    /// </summary>
    private static string[] DestinationSchemes(string protocol) => protocol switch
    {
        "Srt" => ["srt"],
        "Udp" => ["udp"],
        "Rtmp" => ["rtmp", "rtmps"],
        _ => []
    };

    /// <summary>
    /// An unknown id falls back to the first format. This throws if the format list is empty.
    /// </summary>
    private PlayoutFormatOption FindFormat(string id) =>
        FormatOptions.FirstOrDefault(item => item.Id == id) ?? FormatOptions[0];

    /// <summary>
    /// An unknown id falls back to the first option. Indexing an empty list throws.
    /// </summary>
    private static PlayoutOutputOption FindOutput(IReadOnlyList<PlayoutOutputOption> options, string id) =>
        options.FirstOrDefault(item => item.Id == id) ?? options[0];

    /// <summary>
    /// A missing id is added as a new option labelled with the id itself, so a stored value that is
    /// absent from the current list can still be selected.
    /// </summary>
    private static PlayoutOutputOption EnsureOutputOption(ObservableCollection<PlayoutOutputOption> options, string id)
    {
        PlayoutOutputOption? result = options.FirstOrDefault(item => item.Id == id);
        if (result is not null) return result;
        result = new PlayoutOutputOption(id, id, null, true);
        options.Add(result);
        return result;
    }

    private void ApplyOutputCapabilities(PlayoutOutputCapabilitiesSnapshot capabilities)
    {
        // The snapshot is kept because the encoder and device rebuilds filter it later.
        _outputCapabilities = capabilities;
        // The current ids are captured before the lists are replaced, so the same choices can be
        // selected again if the host still offers them.
        string? selectedCodec = SelectedOutputVideoCodec?.Id;
        string? selectedProtocol = SelectedOutputProtocol?.Id;
        string? selectedAudio = SelectedOutputAudioCodec?.Id;
        // Video codecs come only from available encoders, and duplicates are removed because
        // several encoders or devices can share one codec.
        string[] codecs = capabilities.Encoders.Where(item => item.Available).Select(item => item.VideoCodec)
            .Distinct(StringComparer.Ordinal).ToArray();
        ReplaceOptions(OutputVideoCodecOptions, codecs.Select(id => CatalogOption(id, VideoCodecCatalog())).ToArray());
        // This flag is false when the host reports no available encoder at all, and then the codec
        // selection below becomes null.
        HasAvailableOutputEncoders = OutputVideoCodecOptions.Count > 0;
        SelectedOutputVideoCodec = OutputVideoCodecOptions.FirstOrDefault(item => item.Id == selectedCodec)
            ?? OutputVideoCodecOptions.FirstOrDefault();
        RebuildEncoderOptions(SelectedOutputVideoCodec?.Id, null);

        // Audio codecs are taken as reported, with no availability filter. Protocols below keep
        // only the available ones.
        ReplaceOptions(OutputAudioCodecOptions, capabilities.AudioCodecs
            .Select(id => CatalogOption(id, AudioCodecCatalog())).ToArray());
        SelectedOutputAudioCodec = OutputAudioCodecOptions.FirstOrDefault(item => item.Id == selectedAudio)
            ?? OutputAudioCodecOptions.FirstOrDefault();

        ReplaceOptions(OutputProtocolOptions, capabilities.Protocols.Where(item => item.Available)
            .Select(item => CatalogOption(item.Protocol, ProtocolCatalog())).ToArray());
        SelectedOutputProtocol = OutputProtocolOptions.FirstOrDefault(item => item.Id == selectedProtocol)
            ?? OutputProtocolOptions.FirstOrDefault();
    }

    private void RebuildEncoderOptions(string? codecId, string? preferredEncoderId)
    {
        // With no snapshot or no codec this returns early and leaves the current encoder and
        // device lists as they were.
        if (_outputCapabilities is null || string.IsNullOrWhiteSpace(codecId)) return;
        // An explicit preferred encoder wins over the current selection.
        string? current = preferredEncoderId ?? SelectedOutputEncoder?.Id;
        string? previousEncoder = SelectedOutputEncoder?.Id;
        string? previousDevice = SelectedOutputEncoderDevice?.Id;
        ReplaceOptions(OutputEncoderOptions, _outputCapabilities.Encoders
            .Where(item => item.Available && item.VideoCodec == codecId).Select(item => item.Encoder)
            .Distinct(StringComparer.Ordinal).Select(item => CatalogOption(item, EncoderCatalog())).ToArray());
        SelectedOutputEncoder = OutputEncoderOptions.FirstOrDefault(item => item.Id == current)
            ?? OutputEncoderOptions.FirstOrDefault();
        // The old device is kept only if the encoder did not change. For example, Nvenc stays
        // selected after a codec change and keeps its device, but a switch to Qsv passes null and
        // the device choice starts over.
        RebuildEncoderDeviceOptions(SelectedOutputEncoder?.Id, previousEncoder == SelectedOutputEncoder?.Id
            ? previousDevice : null);
    }

    private void RebuildEncoderDeviceOptions(string? encoderId, string? preferredDeviceId)
    {
        // Without a snapshot, an encoder or a codec, the device list is emptied so no device from
        // another encoder stays selected.
        if (_outputCapabilities is null || string.IsNullOrWhiteSpace(encoderId) ||
            string.IsNullOrWhiteSpace(SelectedOutputVideoCodec?.Id))
        {
            OutputEncoderDeviceOptions.Clear();
            SelectedOutputEncoderDevice = null;
            return;
        }
        string? current = preferredDeviceId ?? SelectedOutputEncoderDevice?.Id;
        // The candidate entries are the available capabilities that match both the selected codec
        // and this encoder.
        PlayoutOutputEncoderCapabilityDto[] available = _outputCapabilities.Encoders.Where(item => item.Available &&
                item.VideoCodec == SelectedOutputVideoCodec.Id && item.Encoder == encoderId).ToArray();
        // A null device id becomes the empty-string id. For a hardware encoder it is labelled
        // "Auto (FFmpeg)". Names shared by several devices get the GPU id appended: two "RTX
        // A4000" entries with ids 0 and 1 become "RTX A4000 · GPU 0" and "RTX A4000 · GPU 1".
        // DistinctBy keeps the first entry for each id.
        ReplaceOptions(OutputEncoderDeviceOptions, available.Select(item => new PlayoutOutputOption(
            item.DeviceId ?? string.Empty,
            item.DeviceId is null && encoderId != "Software" ? "Auto (FFmpeg)" :
                available.Count(other => other.DeviceId is not null && other.DeviceName == item.DeviceName) > 1
                    ? $"{item.DeviceName} · GPU {item.DeviceId}" : item.DeviceName,
            item.DeviceId is null && encoderId != "Software" ? "hardwareDeviceAuto" : null)).DistinctBy(item => item.Id)
            .ToArray());
        // A remembered device that is no longer listed leaves the selection null rather than
        // quietly switching to another device. Only when nothing was remembered is the first
        // device chosen.
        SelectedOutputEncoderDevice = OutputEncoderDeviceOptions.FirstOrDefault(item => item.Id == current)
            ?? (current is null ? OutputEncoderDeviceOptions.FirstOrDefault() : null);
    }

    /// <summary>
    /// A null device id matches the first available entry for any encoder except Amf, which needs
    /// an entry whose own device id is null. With no match the name falls back to "CPU" for
    /// Software, then to the device id, then to the encoder id.
    /// </summary>
    private string? FindEncoderDeviceName(string codec, string encoder, string? deviceId) => _outputCapabilities?.Encoders
        .FirstOrDefault(item => item.Available && item.VideoCodec == codec && item.Encoder == encoder &&
            ((deviceId is null && encoder != "Amf") || item.DeviceId == deviceId))?.DeviceName ??
        (encoder == "Software" ? "CPU" : deviceId ?? encoder);

    private static void ReplaceOptions(ObservableCollection<PlayoutOutputOption> target, IReadOnlyList<PlayoutOutputOption> values)
    {
        // The collection is cleared and refilled in place, so views bound to this same instance
        // see the change through its collection notifications.
        target.Clear();
        foreach (PlayoutOutputOption value in values) target.Add(value);
    }

    /// <summary>
    /// An id missing from the catalog gets an option with the raw id as its label and no
    /// localization key.
    /// </summary>
    private static PlayoutOutputOption CatalogOption(string id, IReadOnlyDictionary<string, PlayoutOutputOption> catalog) =>
        catalog.GetValueOrDefault(id) ?? new PlayoutOutputOption(id, id, null);

    /// <summary>
    /// Each catalog call builds a new ordinal dictionary, so ids must match the host's casing
    /// exactly.
    /// </summary>
    private static IReadOnlyDictionary<string, PlayoutOutputOption> VideoCodecCatalog() => new Dictionary<string, PlayoutOutputOption>(StringComparer.Ordinal)
    {
        ["H264"] = OutputOption("H264", "playoutOutputCodecH264", "H.264 / AVC"),
        ["H265"] = OutputOption("H265", "playoutOutputCodecH265", "H.265 / HEVC")
    };

    private static IReadOnlyDictionary<string, PlayoutOutputOption> EncoderCatalog() => new Dictionary<string, PlayoutOutputOption>(StringComparer.Ordinal)
    {
        ["Software"] = OutputOption("Software", "playoutOutputEncoderSoftware", "CPU (software)"),
        ["Nvenc"] = OutputOption("Nvenc", "playoutOutputEncoderNvenc", "NVIDIA NVENC"),
        ["Qsv"] = OutputOption("Qsv", "playoutOutputEncoderQsv", "Intel Quick Sync"),
        ["Vaapi"] = OutputOption("Vaapi", "playoutOutputEncoderVaapi", "VAAPI"),
        ["Amf"] = new("Amf", "AMD AMF", null)
    };

    private static IReadOnlyDictionary<string, PlayoutOutputOption> AudioCodecCatalog() => new Dictionary<string, PlayoutOutputOption>(StringComparer.Ordinal)
    {
        ["Aac"] = OutputOption("Aac", "playoutOutputAudioAac", "AAC"),
        ["Mp2"] = OutputOption("Mp2", "playoutOutputAudioMp2", "MPEG Layer II")
    };

    private static IReadOnlyDictionary<string, PlayoutOutputOption> ProtocolCatalog() => new Dictionary<string, PlayoutOutputOption>(StringComparer.Ordinal)
    {
        ["Srt"] = new("Srt", "SRT", null),
        ["Udp"] = new("Udp", "UDP / MPEG-TS", null),
        ["Rtmp"] = new("Rtmp", "RTMP / RTMPS", null),
        ["File"] = OutputOption("File", "playoutOutputProtocolFile", "Recording to disk"),
        ["Hls"] = OutputOption("Hls", "playoutOutputProtocolHls", "HLS (folder and playlist)")
    };

    /// <summary>
    /// Gives a sample destination for the stream protocols. File, HLS and unknown protocols start
    /// with an empty destination.
    /// </summary>
    private static string DefaultDestination(string protocol) => protocol switch
    {
        "Srt" => "srt://127.0.0.1:9000",
        "Udp" => "udp://239.1.1.1:5000",
        "Rtmp" => "rtmp://127.0.0.1:1935/live/channel",
        _ => string.Empty
    };

    /// <summary>
    /// The arguments are passed to the constructor as id, label, key, so the fallback text becomes
    /// the label.
    /// </summary>
    private static PlayoutOutputOption OutputOption(string id, string key, string fallback) => new(id, fallback, key);

    public IReadOnlyList<PlayoutOverviewModeOption> OverviewModeOptions { get; } =
        [new("List", "List", "playoutOverviewList"), new("Tiles", "Tiles", "playoutOverviewTiles")];

    /// <summary>
    /// Tiles mode needs both the id "Tiles" and a selected item contained in the offered options.
    /// </summary>
    public bool IsOverviewTiles => SelectedOverviewMode is { Id: "Tiles" } selected &&
        OverviewModeOptions.Contains(selected);

    /// <summary>
    /// Overview transport controls are disabled while any command is busy, in monitor mode, or
    /// until the host is ready and configuration is allowed.
    /// </summary>
    public bool CanUseOverviewTransport =>
        IsHostReady && CanConfigure && !IsBusy && !IsMonitorMode;

    public IReadOnlyList<PlayoutNamedOption> RedundancyRoleOptions { get; } =
        [new("Primary", "Primary", "playoutRedundancyPrimary"), new("Standby", "Standby", "playoutRedundancyStandby")];

    public bool IsStandbyRole => SelectedRedundancyRole?.Id == "Standby";
    /// <summary>
    /// With no role selected, the workspace counts as primary.
    /// </summary>
    public bool IsPrimaryRole => !IsStandbyRole;

    [RelayCommand]
    private async Task OpenRedundancyAsync()
    {
        // Both snapshots load before the panel opens, so it never shows stale or empty redundancy
        // and web monitor fields.
        await RefreshRedundancyAsync();
        await RefreshWebMonitorAsync();
        IsRedundancyOpen = true;
    }

    [RelayCommand]
    private void CloseRedundancy()
    {
        // Closing also clears the typed key, the token and their remove flags, so unsaved secret
        // input is not kept for the next opening.
        IsRedundancyOpen = false;
        IsSwitchoverConfirmationOpen = false;
        IsReturnToPrimaryConfirmationOpen = false;
        RedundancyKey = string.Empty;
        RedundancyRemoveKey = false;
        WebMonitorToken = string.Empty;
        WebMonitorRemoveToken = false;
    }

    [RelayCommand]
    private void BeginSwitchover() => IsSwitchoverConfirmationOpen = true;

    [RelayCommand]
    private void CancelSwitchover() => IsSwitchoverConfirmationOpen = false;

    /// <summary>Puts every channel on air on this standby; the primary stops each one first.</summary>
    [RelayCommand]
    private Task ConfirmSwitchover() => RunHandoverAsync(
        client => client.SwitchToStandbyAsync(new SwitchPlayoutToStandbyRequest([])), () => IsSwitchoverConfirmationOpen = false);

    [RelayCommand]
    private void BeginReturnToPrimary() => IsReturnToPrimaryConfirmationOpen = true;

    [RelayCommand]
    private void CancelReturnToPrimary() => IsReturnToPrimaryConfirmationOpen = false;

    /// <summary>Hands every channel on air here back to the primary.</summary>
    [RelayCommand]
    private Task ConfirmReturnToPrimary() => RunHandoverAsync(
        client => client.ReturnToPrimaryAsync(new ReturnPlayoutToPrimaryRequest([])), () => IsReturnToPrimaryConfirmationOpen = false);

    /// <summary>A switchover or a return: the host's request, its confirmation closed, then the workspace read again.</summary>
    private async Task RunHandoverAsync(Func<PlayoutHostClient, Task> send, Action closeConfirmation)
    {
        // The pattern captures the client once it is confirmed connected, and the same instance is
        // used for the send.
        if (_client is not { IsConnected: true } client) return;
        try
        {
            // The busy flag is raised for the whole handover, which also disables overview
            // transport through CanUseOverviewTransport.
            IsBusy = true;
            ClearSetupError();
            await send(client);
            // The confirmation closes only after the host accepts the request. On an exception it
            // stays open next to the error.
            closeConfirmation();
            // The workspace is read again because a handover changes which channels run on this
            // host.
            await RefreshWorkspaceAfterRuntimeMutationAsync();
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    public async Task RefreshRedundancyAsync()
    {
        PlayoutHostClient? client = _client;
        if (client is null || !client.IsConnected) return;
        try
        {
            PlayoutRedundancySnapshot snapshot = await client.GetRedundancyAsync(default);
            ApplyRedundancy(snapshot);
        }
        catch (PlayoutHostCommandException exception)
        {
            // Only host command failures are caught here and shown as the redundancy status. Other
            // exceptions reach the caller.
            SetRedundancyStatus(PlayoutHostCodes.Describe(exception.Code, exception.HostMessage), true);
        }
    }

    internal void ApplyRedundancy(PlayoutRedundancySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A role the options do not know falls back to the first option, Primary.
        SelectedRedundancyRole = RedundancyRoleOptions.FirstOrDefault(option => option.Id == snapshot.Role)
            ?? RedundancyRoleOptions[0];
        RedundancyListenerEnabled = snapshot.ListenerEnabled;
        RedundancyListenerAddress = snapshot.ListenerAddress;
        // Ports and the interval are turned into strings because the editor holds them as text
        // fields.
        RedundancyListenerPort = snapshot.ListenerPort.ToString();
        RedundancyPeerAddress = snapshot.PeerAddress;
        RedundancyPeerPort = snapshot.PeerPort.ToString();
        RedundancyReplicationEnabled = snapshot.ReplicationEnabled;
        RedundancyIntervalSeconds = snapshot.ReplicationIntervalSeconds.ToString();
        // Only whether a key is stored is shown. The key field itself is cleared below, so the
        // stored key is never loaded into the editor.
        RedundancyHasStoredKey = snapshot.HasPreSharedKey;
        RedundancySecretStorageAvailable = snapshot.SecretStorageAvailable;
        RedundancyKey = string.Empty;
        RedundancyRemoveKey = false;
        // Readiness is applied last, after every field it may depend on has been set.
        ApplyReadiness(snapshot);
    }
}
