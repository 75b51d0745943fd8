/*
 * Drives two parts of the playout workspace: the live operations panel and the output editor. For
 * the operations panel, a runtime snapshot becomes a stored position base plus readiness text, and
 * later ticks re-read that base to update the countdown, position and progress. For outputs, Begin
 * and Edit commands load the editor fields, and Save commands validate them and send a create or
 * an update carrying the item's revision. Delete commands need a separate confirm step first.
 * Every successful change ends in RefreshOutputsAsync, which reloads capabilities, variants and
 * preflight together and applies them on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Contracts.Host;
using Microsoft.Win32;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Readiness is refreshed first, even when there is no current action to time. The method
    /// stores a new position base and then ticks at once, so the texts show the fresh values
    /// without waiting for the next tick.
    /// </summary>
    internal void UpdateOperationsClock(PlayoutChannelRuntimeDto? runtime, DateTimeOffset receivedAt)
    {
        UpdateOperationsReadiness(runtime);
        // A missing start or end frame, or an empty or reversed span (for example start 100 and
        // end 100), counts as having no current action.
        if (runtime?.CurrentActionStartFrame is not { } start ||
            runtime.CurrentActionEndFrameExclusive is not { } end || end <= start)
        {
            // Clearing the base makes later TickOperationsClock calls do nothing until a usable
            // snapshot arrives.
            _operationsPosition = null;
            OperationsNowCountdownText = "—";
            OperationsNowPositionText = "—";
            OperationsNowProgress = 0;
            OperationsNowTone = runtime?.State == "OnAir" ? "Healthy" : "Muted";
            return;
        }
        // Pairs the reported plan frame with the moment the snapshot was received, so later ticks
        // can read the position against a later time.
        _operationsPosition = new PlayoutPositionBase(
            runtime.PlanFrame, receivedAt, start, end, ActiveFramesPerSecond(), runtime.IsHeld);
        // A held action always shows Warning, whatever the state. States not listed here fall back
        // to Info.
        OperationsNowTone = runtime.IsHeld
            ? "Warning"
            : runtime.State switch
            {
                "OnAir" => "Healthy", "Degraded" or "Recovering" => "Warning",
                "Failed" => "Critical", _ => "Info"
            };
        // The tick may override this tone with Muted if the runtime data is already stale.
        TickOperationsClock(receivedAt);
    }

    /// <summary>
    /// Reads the stored base at the current time; it is a no-op until UpdateOperationsClock has
    /// stored a base.
    /// </summary>
    internal void TickOperationsClock(DateTimeOffset now)
    {
        if (_operationsPosition is not { } basePosition) return;
        // When stale, the read time is frozen at SnapshotAt plus StaleAfter, so the clock stops
        // moving instead of counting down on old data.
        var stale = IsRuntimeStale;
        var reading = PlayoutPositionClock.Read(
            basePosition,
            stale ? basePosition.SnapshotAt.Add(WorkspaceHealthSnapshot.StaleAfter) : now);
        var suffix = stale
            ? " · " + Localization.Get("playoutRuntimeStaleData", "data is stale")
            : string.Empty;
        // A held action shows "Held" instead of the remaining time. The stale suffix is added to
        // both texts either way.
        OperationsNowCountdownText = (basePosition.IsHeld
            ? Localization.Get("playoutControlHeld", "Held")
            : string.Format(Localization.Get("playoutOperationsRemaining", "{0} left"),
                reading.RemainingClock)) + suffix;
        OperationsNowPositionText = string.Format(
            Localization.Get("playoutOperationsPosition", "{0} of {1}"),
            reading.PositionClock, reading.DurationClock) + suffix;
        OperationsNowProgress = reading.ProgressPercent;
        // Only stale data changes the tone here. A Muted tone stays in place until the next
        // UpdateOperationsClock sets the tone again.
        if (stale) OperationsNowTone = "Muted";
    }

    /// <summary>
    /// Picks the first case that applies: a stopped or failed channel, then a known upcoming risk,
    /// then how far ahead playout is prepared.
    /// </summary>
    private void UpdateOperationsReadiness(PlayoutChannelRuntimeDto? runtime)
    {
        // A null runtime counts as stopped. Failed shows Critical and the other stopped states
        // show Muted.
        if (runtime is null || runtime.State is "Idle" or "Ready" or "Failed")
        {
            OperationsReadinessText = Localization.Get(
                "playoutOperationsReadinessStopped", "Checked when the channel starts");
            OperationsReadinessTone = runtime?.State == "Failed" ? "Critical" : "Muted";
            return;
        }
        // An upcoming risk outranks any prepared lead time, so the lead is not shown while a risk
        // exists.
        if (runtime.UpcomingRiskActionId is not null)
        {
            var title = RuntimeEventTitle(
                runtime.UpcomingRiskEventId, runtime.UpcomingRiskTitle,
                runtime.UpcomingRiskActionId, runtime.State, true);
            OperationsReadinessText = string.Format(
                Localization.Get("playoutOperationsReadinessRisk", "Not ready: {0}"), title);
            OperationsReadinessTone = "Critical";
            return;
        }
        // Example: ReadyThroughPlanFrame 7600 and PlanFrame 100 at 25 fps give 7500 frames, which
        // is 300 s, shown as "5 min" with a Healthy tone. A negative gap is clamped to 0, and 0
        // gives Warning.
        var leadFrames = Math.Max(0, runtime.ReadyThroughPlanFrame - runtime.PlanFrame);
        OperationsReadinessText = string.Format(
            Localization.Get("playoutOperationsReadinessAhead", "Prepared {0} ahead"),
            FormatLeadTime(leadFrames, ActiveFramesPerSecond()));
        OperationsReadinessTone = leadFrames > 0 ? "Healthy" : "Warning";
    }

    /// <summary>
    /// A null event id means filler. An id that is not in the loaded schedule gets a fallback title
    /// instead of null.
    /// </summary>
    private string RuntimeEventTitleForHistory(string? eventId)
    {
        return eventId is null
            ? Localization.Get("playoutRuntimeFiller", "Filler")
            : FindScheduleEvent(eventId)?.Title ?? Localization.Get(
                "playoutAsRunItemUnknown", "Schedule item (no longer loaded)");
    }

    /// <summary>
    /// Uses integer division, so part-units are dropped rather than rounded. Example: 135750 frames
    /// at 25 fps is 5430 s, which gives 1 hour and 30 minutes, shown as "1 h 30 min". 125 s shows
    /// "2 min" and 59 s shows "59 s".
    /// </summary>
    internal static string FormatLeadTime(long frames, int framesPerSecond)
    {
        // Negative frames count as 0, and a frame rate of zero or below counts as 1, so the
        // division never fails.
        var seconds = Math.Max(0, frames) / Math.Max(1, framesPerSecond);
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        if (hours > 0)
        {
            return minutes > 0
                ? string.Format(Localization.Get("playoutLeadHoursMinutes", "{0} h {1} min"), hours, minutes)
                : string.Format(Localization.Get("playoutLeadHours", "{0} h"), hours);
        }
        return minutes > 0
            ? string.Format(Localization.Get("playoutLeadMinutes", "{0} min"), minutes)
            : string.Format(Localization.Get("playoutLeadSeconds", "{0} s"), seconds);
    }

    /// <summary>
    /// Maps -60..0 dBFS linearly onto a 0..100 meter. Example: -30 gives 50, -80 clamps to 0 and +3
    /// clamps to 100.
    /// </summary>
    private static double DbfsToMeter(double value)
    {
        return Math.Clamp((value + 60) / 60 * 100, 0, 100);
    }

    private static string FormatDbfs(double value)
    {
        // Uses the same -60..0 range as the meter and prints one decimal in the current culture.
        // For example -12.34 shows "-12.3 dBFS", with a comma as the decimal mark in some
        // cultures.
        return Math.Clamp(value, -60, 0).ToString("0.0", CultureInfo.CurrentCulture) + " dBFS";
    }

    /// <summary>
    /// Resets every operations panel to its empty state. Each collection is cleared together with
    /// its Has flag so bound views stay consistent.
    /// </summary>
    internal void ClearOperationsState()
    {
        OperationsAlerts.Clear();
        OperationsOutputs.Clear();
        OperationsAsRun.Clear();
        OperationsOutages.Clear();
        HasOperationsAlerts = HasOperationsOutputs = HasOperationsAsRun =
            HasOperationsOutages = false;
        OperationsPreviewImagePath = null;
        OperationsPreviewCapturedAt = null;
        OperationsPreviewNatureText = string.Empty;
        HasOperationsPreview = false;
        CuePreviewImagePath = null;
        CuePreviewCapturedAt = null;
        HasCuePreview = false;
        CuePreviewStateText = string.Empty;
        ApplyOperationsAudio(null);
        OperationsAlertsTone = "Healthy";
        SelectedOperationsAlert = null;
        IsAlertAcknowledgementOpen = false;
        UpdateOperationsClock(null);
    }

    public ObservableCollection<PlayoutOutputVariantViewModel> OutputVariants { get; } = [];
    public ObservableCollection<PlayoutOutputPreflightIssueViewModel> OutputPreflightIssues { get; } = [];
    public ObservableCollection<PlayoutOutputOption> OutputVideoCodecOptions { get; } = [];
    public ObservableCollection<PlayoutOutputOption> OutputEncoderOptions { get; } = [];
    public ObservableCollection<PlayoutOutputOption> OutputEncoderDeviceOptions { get; } = [];
    /// <summary>
    /// Rate control has a fixed pair of choices; the Id values here are the ones compared in
    /// IsOutputVbr.
    /// </summary>
    public IReadOnlyList<PlayoutOutputOption> OutputRateControlOptions { get; } = [new("Cbr", "CBR"), new("Vbr", "VBR")];
    public ObservableCollection<PlayoutOutputOption> OutputAudioCodecOptions { get; } = [];
    public IReadOnlyList<PlayoutOutputOption> OutputAudioRateOptions { get; } = OutputSampleRates;
    public IReadOnlyList<PlayoutOutputOption> OutputAudioLayoutOptions { get; } = OutputAudioLayouts;
    public ObservableCollection<PlayoutOutputOption> OutputProtocolOptions { get; } = [];
    public IReadOnlyList<PlayoutOutputOption> OutputFailurePolicyOptions { get; } = OutputFailurePolicies;
    public IReadOnlyList<PlayoutOutputOption> OutputSrtModeOptions { get; } = OutputSrtModes;
    /// <summary>
    /// Shows the empty-outputs state only when a host is ready and a channel is active but it has
    /// no variants.
    /// </summary>
    public bool IsOutputWorkspaceEmpty => IsHostReady && ActiveChannel is not null && !HasOutputVariants;
    public bool IsEditingOutputVariant => SelectedOutputVariant is not null;
    public bool IsEditingOutputEndpoint => SelectedOutputEndpoint is not null;
    public bool IsOutputVbr => SelectedOutputRateControl?.Id == "Vbr";
    /// <summary>
    /// Any selected encoder id other than "Software" counts as hardware.
    /// </summary>
    public bool IsOutputHardwareEncoder => SelectedOutputEncoder?.Id is not null and not "Software";
    public bool IsOutputSrt => SelectedOutputProtocol?.Id == "Srt";
    public bool IsOutputSrtCaller => IsOutputSrt && SelectedOutputSrtMode?.Id == "Caller";
    public bool IsOutputUdp => SelectedOutputProtocol?.Id == "Udp";
    public bool IsOutputFile => SelectedOutputProtocol?.Id == "File";
    public bool IsOutputHls => SelectedOutputProtocol?.Id == "Hls";
    /// <summary>
    /// File and Hls write to a local folder. IsOutputNetwork is simply the inverse, so no protocol
    /// selected counts as network.
    /// </summary>
    public bool IsOutputFolder => IsOutputFile || IsOutputHls;
    public bool IsOutputMpegTs => SelectedOutputProtocol?.Id is "Srt" or "Udp" or "File" or "Hls";
    public bool IsOutputNetwork => !IsOutputFolder;
    /// <summary>
    /// SCTE-35 is offered for UDP only. SaveOutputEndpoint forces it off for other protocols.
    /// </summary>
    public bool IsOutputScte35Capable => SelectedOutputProtocol?.Id == "Udp";
    public string OutputVariantSaveText => IsEditingOutputVariant
        ? Localization.Get("playoutSaveChanges", "Save changes")
        : Localization.Get("playoutOutputVariantCreate", "Add encode variant");
    public string OutputEndpointSaveText => IsEditingOutputEndpoint
        ? Localization.Get("playoutSaveChanges", "Save changes")
        : Localization.Get("playoutOutputEndpointCreate", "Add destination");

    /// <summary>
    /// Clears any setup error so an old message about the folder does not stay shown.
    /// </summary>
    internal void SetRecordingFolder(string path)
    {
        OutputRecordingFolder = path;
        ClearSetupError();
    }

    /// <summary>
    /// Opens an empty variant editor preset to the channel's format, or to the first format option
    /// if the channel's preset is not found.
    /// </summary>
    [RelayCommand]
    private void BeginAddOutputVariant()
    {
        if (!CanConfigure || ActiveChannel is null) return;
        // Without an encoder or a codec option the editor would have nothing valid to save, so an
        // error is shown instead.
        if (!HasAvailableOutputEncoders || OutputVideoCodecOptions.Count == 0)
        {
            SetSetupError(Localization.Get("playoutOutputNoEncoderAvailable", "No tested video encoder is available on this Playout host."));
            return;
        }
        ResetOutputVariantEditor();
        SelectedOutputFormat = FormatOptions.FirstOrDefault(item => item.Id == ActiveChannel.FormatPreset) ?? FormatOptions[0];
        ClearSetupError();
        IsOutputVariantEditorOpen = true;
    }

    /// <summary>
    /// Loads a variant into the editor. The order matters: the encoder list is rebuilt for the
    /// codec before the encoder is chosen, and the device list is rebuilt for that encoder before
    /// the device is chosen.
    /// </summary>
    [RelayCommand]
    private void EditOutputVariant(PlayoutOutputVariantViewModel? item)
    {
        if (!CanConfigure || item is null) return;
        SelectedOutputVariant = item;
        OutputVariantName = item.Name;
        OutputVariantEnabled = item.Enabled;
        SelectedOutputFormat = FindFormat(item.FormatPreset);
        SelectedOutputVideoCodec = EnsureOutputOption(OutputVideoCodecOptions, item.VideoCodec);
        RebuildEncoderOptions(item.VideoCodec, item.Encoder);
        SelectedOutputEncoder = EnsureOutputOption(OutputEncoderOptions, item.Encoder);
        RebuildEncoderDeviceOptions(item.Encoder, item.EncoderDevice ?? string.Empty);
        // An empty id stands for "no device". If the stored device is not in the rebuilt list, the
        // selection becomes null.
        SelectedOutputEncoderDevice = OutputEncoderDeviceOptions.FirstOrDefault(option =>
            option.Id == (item.EncoderDevice ?? string.Empty));
        SelectedOutputRateControl = FindOutput(OutputRateControlOptions, item.RateControl);
        OutputVideoBitRateKbps = item.VideoBitRateKbps;
        OutputMaximumVideoBitRateKbps = item.MaximumVideoBitRateKbps;
        OutputGopFrames = item.GopFrames;
        SelectedOutputAudioCodec = FindOutput(OutputAudioCodecOptions, item.AudioCodec);
        OutputAudioBitRateKbps = item.AudioBitRateKbps;
        // Sample rates are stored as ints but the options are keyed by their string form.
        SelectedOutputAudioRate = FindOutput(OutputAudioRateOptions, item.AudioSampleRate.ToString());
        SelectedOutputAudioLayout = FindOutput(OutputAudioLayoutOptions, item.AudioLayout);
        IsOutputVariantDeleteConfirmationOpen = false;
        ClearSetupError();
        IsOutputVariantEditorOpen = true;
    }

    /// <summary>
    /// Creates a new variant when none is selected; otherwise it updates the selected one, sending
    /// its Revision. Validation and request failures are caught and shown. Host command errors go
    /// to SetHostError and all others appear as a setup error.
    /// </summary>
    [RelayCommand]
    private async Task SaveOutputVariant()
    {
        if (!CanConfigure || ActiveChannel is null || _client is not { IsConnected: true }) return;
        try
        {
            // Validation runs before anything is sent; anything it throws is caught below and
            // shown as a setup error.
            ValidateOutputVariantEditor();
            IsBusy = true;
            ClearSetupError();
            if (SelectedOutputVariant is null)
            {
                await _client.CreateOutputVariantAsync(new CreatePlayoutOutputVariantRequest(
                    ActiveChannel.Id, OutputVariantName, OutputVariantEnabled, SelectedOutputFormat.Id,
                    SelectedOutputVideoCodec.Id, SelectedOutputEncoder.Id,
                    EmptyToNull(SelectedOutputEncoderDevice?.Id), SelectedOutputRateControl.Id,
                    RequiredInt(OutputVideoBitRateKbps, "OutputVideoBitRateKbps"),
                    RequiredInt(OutputMaximumVideoBitRateKbps, "OutputMaximumVideoBitRateKbps"),
                    RequiredInt(OutputGopFrames, "OutputGopFrames"), SelectedOutputAudioCodec.Id,
                    RequiredInt(OutputAudioBitRateKbps, "OutputAudioBitRateKbps"), int.Parse(SelectedOutputAudioRate.Id),
                    SelectedOutputAudioLayout.Id));
            }
            else
            {
                await _client.UpdateOutputVariantAsync(new UpdatePlayoutOutputVariantRequest(
                    SelectedOutputVariant.Id, ActiveChannel.Id, OutputVariantName, OutputVariantEnabled,
                    SelectedOutputFormat.Id, SelectedOutputVideoCodec.Id, SelectedOutputEncoder.Id,
                    EmptyToNull(SelectedOutputEncoderDevice?.Id), SelectedOutputRateControl.Id,
                    RequiredInt(OutputVideoBitRateKbps, "OutputVideoBitRateKbps"),
                    RequiredInt(OutputMaximumVideoBitRateKbps, "OutputMaximumVideoBitRateKbps"),
                    RequiredInt(OutputGopFrames, "OutputGopFrames"), SelectedOutputAudioCodec.Id,
                    RequiredInt(OutputAudioBitRateKbps, "OutputAudioBitRateKbps"), int.Parse(SelectedOutputAudioRate.Id),
                    SelectedOutputAudioLayout.Id, SelectedOutputVariant.Revision));
            }
            // The editor closes only after the host accepted the change; on failure it stays open
            // with the user's input.
            IsOutputVariantEditorOpen = false;
            await RefreshOutputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Only opens the confirmation; nothing is deleted until ConfirmDeleteOutputVariant runs.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteOutputVariant()
    {
        if (SelectedOutputVariant is not null) IsOutputVariantDeleteConfirmationOpen = true;
    }

    /// <summary>
    /// Deletes the selected variant, sending its Revision with the request. On success it closes
    /// the editor and confirmation and reloads the outputs.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteOutputVariant()
    {
        if (_client is not { IsConnected: true } || SelectedOutputVariant is null) return;
        try
        {
            IsBusy = true;
            await _client.DeleteOutputVariantAsync(new DeletePlayoutOutputVariantRequest(
                SelectedOutputVariant.Id, SelectedOutputVariant.Revision));
            IsOutputVariantEditorOpen = false;
            IsOutputVariantDeleteConfirmationOpen = false;
            await RefreshOutputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Opens an empty endpoint editor tied to the given variant; SaveOutputEndpoint creates the
    /// endpoint under SelectedOutputVariant.
    /// </summary>
    [RelayCommand]
    private void BeginAddOutputEndpoint(PlayoutOutputVariantViewModel? variant)
    {
        if (!CanConfigure || variant is null) return;
        ResetOutputEndpointEditor();
        SelectedOutputVariant = variant;
        ClearSetupError();
        IsOutputEndpointEditorOpen = true;
    }

    /// <summary>
    /// Loads an endpoint into the editor. Protocol-specific fields left empty on the endpoint get
    /// editor defaults: Caller mode, 1000 ms latency, 1316-byte packets and service id 1.
    /// </summary>
    [RelayCommand]
    private void EditOutputEndpoint(PlayoutOutputEndpointViewModel? item)
    {
        if (!CanConfigure || item is null) return;
        // If the parent variant is no longer in the list this becomes null, and SaveOutputEndpoint
        // then returns without sending anything.
        SelectedOutputVariant = OutputVariants.FirstOrDefault(variant => variant.Id == item.VariantId);
        SelectedOutputEndpoint = item;
        OutputEndpointName = item.Name;
        OutputEndpointEnabled = item.Enabled;
        OutputEndpointRequired = item.IsRequired;
        SelectedOutputProtocol = FindOutput(OutputProtocolOptions, item.Protocol);
        OutputDestination = item.Destination;
        OutputReconnectInitialMilliseconds = item.ReconnectInitialMilliseconds;
        OutputReconnectMaximumMilliseconds = item.ReconnectMaximumMilliseconds;
        SelectedOutputFailurePolicy = FindOutput(OutputFailurePolicyOptions, item.FailurePolicy);
        SelectedOutputSrtMode = FindOutput(OutputSrtModeOptions, item.SrtMode ?? "Caller");
        OutputSrtLatencyMilliseconds = item.SrtLatencyMilliseconds ?? 1000;
        OutputSrtStreamId = item.SrtStreamId ?? string.Empty;
        OutputUdpPacketSize = item.UdpPacketSize ?? 1316;
        OutputMpegTsServiceName = item.MpegTsServiceName ?? "LantaNix";
        OutputMpegTsProviderName = item.MpegTsProviderName ?? "live-tv";
        OutputMpegTsServiceId = item.MpegTsServiceId ?? 1;
        OutputMpegTsMuxRateKbps = item.MpegTsMuxRateKbps;
        OutputScte35Enabled = item.Scte35Enabled;
        // For File and Hls the destination is the folder, so the folder field is filled only for
        // those protocols.
        OutputRecordingFolder = item.Protocol is "File" or "Hls" ? item.RecordingFolder : string.Empty;
        OutputRetentionDays = item.RetentionDays;
        IsOutputEndpointDeleteConfirmationOpen = false;
        ClearSetupError();
        IsOutputEndpointEditorOpen = true;
    }

    /// <summary>
    /// Builds one request from the editor. Each protocol-specific value is sent only for the
    /// protocol it belongs to and as null otherwise, so values left over from another protocol are
    /// not sent.
    /// </summary>
    [RelayCommand]
    private async Task SaveOutputEndpoint()
    {
        if (!CanConfigure || SelectedOutputVariant is null || _client is not { IsConnected: true }) return;
        try
        {
            ValidateOutputEndpointEditor();
            IsBusy = true;
            ClearSetupError();
            var protocol = SelectedOutputProtocol.Id;
            // Folder protocols send the folder as an absolute file URI. A relative path is first
            // resolved against the process's current directory.
            var destination = protocol is "File" or "Hls"
                ? new Uri(Path.GetFullPath(OutputRecordingFolder.Trim())).AbsoluteUri
                : OutputDestination;
            // A retention or mux rate of zero or below is sent as null rather than as a number.
            var retentionDays = protocol is "File" or "Hls" && OutputRetentionDays is > 0
                ? RequiredInt(OutputRetentionDays, "OutputRetentionDays") : (int?)null;
            var srtMode = protocol == "Srt" ? SelectedOutputSrtMode.Id : null;
            var srtLatency = protocol == "Srt" ? RequiredInt(OutputSrtLatencyMilliseconds, "OutputSrtLatencyMilliseconds") : (int?)null;
            var udpSize = protocol == "Udp" ? RequiredInt(OutputUdpPacketSize, "OutputUdpPacketSize") : (int?)null;
            var serviceName = IsOutputMpegTs ? EmptyToNull(OutputMpegTsServiceName) : null;
            var providerName = IsOutputMpegTs ? EmptyToNull(OutputMpegTsProviderName) : null;
            var serviceId = IsOutputMpegTs ? RequiredInt(OutputMpegTsServiceId, "OutputMpegTsServiceId") : (int?)null;
            var muxRate = IsOutputMpegTs && OutputMpegTsMuxRateKbps is > 0
                ? RequiredInt(OutputMpegTsMuxRateKbps, "OutputMpegTsMuxRateKbps") : (int?)null;
            // SCTE-35 is sent as true only when the protocol supports it and the box is checked.
            var scte35 = IsOutputScte35Capable && OutputScte35Enabled;
            if (SelectedOutputEndpoint is null)
            {
                await _client.CreateOutputEndpointAsync(new CreatePlayoutOutputEndpointRequest(
                    SelectedOutputVariant.Id, OutputEndpointName, OutputEndpointEnabled, OutputEndpointRequired,
                    protocol, destination, RequiredInt(OutputReconnectInitialMilliseconds, "reconnect"),
                    RequiredInt(OutputReconnectMaximumMilliseconds, "reconnectMax"), SelectedOutputFailurePolicy.Id,
                    srtMode, srtLatency, protocol == "Srt" ? EmptyToNull(OutputSrtStreamId) : null,
                    null, udpSize, serviceName, providerName, serviceId, muxRate, retentionDays, scte35));
            }
            else
            {
                await _client.UpdateOutputEndpointAsync(new UpdatePlayoutOutputEndpointRequest(
                    SelectedOutputEndpoint.Id, SelectedOutputVariant.Id, OutputEndpointName, OutputEndpointEnabled,
                    OutputEndpointRequired, protocol, destination, RequiredInt(OutputReconnectInitialMilliseconds, "reconnect"),
                    RequiredInt(OutputReconnectMaximumMilliseconds, "reconnectMax"), SelectedOutputFailurePolicy.Id,
                    srtMode, srtLatency, protocol == "Srt" ? EmptyToNull(OutputSrtStreamId) : null,
                    null, udpSize, serviceName, providerName, serviceId, muxRate, retentionDays,
                    SelectedOutputEndpoint.Revision, scte35));
            }
            // As with variants, the editor closes only on success and the list is then reloaded
            // from the host.
            IsOutputEndpointEditorOpen = false;
            await RefreshOutputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Only opens the confirmation; ConfirmDeleteOutputEndpoint does the delete.
    /// </summary>
    [RelayCommand]
    private void BeginDeleteOutputEndpoint()
    {
        if (SelectedOutputEndpoint is not null) IsOutputEndpointDeleteConfirmationOpen = true;
    }

    /// <summary>
    /// Deletes the selected endpoint with its Revision, then closes both dialogs and reloads the
    /// outputs.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteOutputEndpoint()
    {
        if (_client is not { IsConnected: true } || SelectedOutputEndpoint is null) return;
        try
        {
            IsBusy = true;
            await _client.DeleteOutputEndpointAsync(new DeletePlayoutOutputEndpointRequest(
                SelectedOutputEndpoint.Id, SelectedOutputEndpoint.Revision));
            IsOutputEndpointEditorOpen = false;
            IsOutputEndpointDeleteConfirmationOpen = false;
            await RefreshOutputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) { SetHostError(exception); }
        catch (Exception exception) { SetSetupError(exception.Message); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Reloads the output workspace for the active channel. It does nothing when disconnected or
    /// when no channel is active.
    /// </summary>
    internal async Task RefreshOutputsAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } || ActiveChannel is null) return;
        // The channel id is read once, so all three requests ask about the same channel.
        var channelId = ActiveChannel.Id;
        // The three requests run at the same time. If any one fails, WhenAll throws and none of
        // the results are applied.
        var capabilitiesTask = _client.GetOutputCapabilitiesAsync(cancellationToken);
        var workspaceTask = _client.GetOutputsAsync(new GetPlayoutOutputsRequest(channelId), cancellationToken);
        var preflightTask = _client.GetOutputPreflightAsync(
            new GetPlayoutOutputPreflightRequest(channelId), cancellationToken);
        await Task.WhenAll(capabilitiesTask, workspaceTask, preflightTask);
        // The tasks have already finished here; these awaits only take their results.
        var capabilities = await capabilitiesTask;
        var snapshot = await workspaceTask;
        var preflight = await preflightTask;
        // All changes go through SetOnUi in one batch so the bound collections are changed in a
        // single step.
        SetOnUi(() =>
        {
            // Capabilities are applied before the variants are rebuilt. Each variant then gets its
            // device name from FindEncoderDeviceName using its codec, encoder and device.
            ApplyOutputCapabilities(capabilities);
            OutputVariants.Clear();
            foreach (var variant in snapshot.Variants)
            {
                OutputVariants.Add(PlayoutOutputVariantViewModel.FromDto(
                    variant, FindEncoderDeviceName(variant.VideoCodec, variant.Encoder,
                    variant.EncoderDevice)));
            }
            HasOutputVariants = OutputVariants.Count > 0;
            ApplyOutputPreflight(preflight);
        });
    }
}
