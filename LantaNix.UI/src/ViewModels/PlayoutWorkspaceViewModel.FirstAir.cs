/*
 * Drives the first-air dialog, which builds a channel that can go on air from a short form: a
 * name, a format, a source address, a destination address and a slate. BeginFirstAir opens the
 * dialog and resets the form, and RunFirstAir checks the inputs locally. It then makes host calls
 * in a fixed order: create the channel, set its slate, add the live input, the output variant and
 * its endpoint, then save, publish and validate today's schedule. FirstAirCreationUnconfirmed and
 * FirstAirCreatedChannelId together mark that a channel may already exist. While either is set, no
 * new run can start until RequestFirstAirNewChannel and ConfirmFirstAirNewChannel clear them and
 * restart the dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    // True when the fetch source fields use srt://, so the Mode/Latency/Passphrase inputs show.
    public bool IsFirstAirSourceSrt =>
        PlayoutFirstAir.ResolveSourceProtocol(FirstAirSourceUrl) == "Srt";

    // True when the destination uses srt://, so its SRT fields show.
    public bool IsFirstAirDestinationSrt =>
        PlayoutFirstAir.ResolveDestinationProtocol(FirstAirDestinationUrl) == "Srt";

    // The two slate radio buttons are driven by GeneratesSlate.
    public bool IsFirstAirSlateFromLibrary => !FirstAirGeneratesSlate;

    /// <summary>
    /// An empty revision id means nothing has been picked from the library yet, so the prompt text
    /// shows instead of a media name.
    /// </summary>
    public string FirstAirSlateDisplay =>
        FirstAirSlateRevisionId.Length > 0
            ? ResolveMediaRevisionDisplay(FirstAirSlateRevisionId)
            : Localization.Get("playoutFirstAirSlatePick", "Choose an item from the library");

    // Opens the media picker for the slate item from the library.
    [RelayCommand]
    private Task PickFirstAirSlate() =>
        BeginMediaSelectionAsync(PlayoutMediaPickerTarget.FirstAirSlate, FirstAirSlateRevisionId);

    // The choices made by the setup, replaced wholesale per setup.
    public ObservableCollection<FirstAirChoice> FirstAirChoices { get; } = [];

    // The setup can run only with a connected host, all inputs filled in and no earlier
    // attempt or result pending.
    public bool CanRunFirstAir =>
        !IsFirstAirRunning
        && !HasFirstAirCreationAttempt
        && !HasFirstAirResult
        && CanConfigure
        && _client is { IsConnected: true }
        && FirstAirChannelName.Trim().Length > 0
        && FirstAirSourceUrl.Trim().Length > 0
        && FirstAirDestinationUrl.Trim().Length > 0
        && (FirstAirGeneratesSlate || FirstAirSlateRevisionId.Length > 0);

    // The dialog's plaintext SRT passwords are cleared as soon as setup finishes or the
    // dialog closes.
    private void ClearFirstAirPassphrases()
    {
        FirstAirSourcePassphrase = string.Empty;
        FirstAirDestinationPassphrase = string.Empty;
    }

    /// <summary>
    /// Opens the dialog and, unless a creation attempt is still on record, resets the result and
    /// status while keeping the inputs the user already entered.
    /// </summary>
    [RelayCommand]
    private void BeginFirstAir()
    {
        // Passphrases are wiped on every opening, so a reopened dialog never shows a password
        // typed earlier.
        ClearFirstAirPassphrases();
        IsFirstAirNewChannelConfirmationVisible = false;
        // After an attempt that may have created a channel, the dialog reopens as it was, so the
        // outcome and the created channel stay visible instead of a fresh form.
        if (HasFirstAirCreationAttempt)
        {
            IsFirstAirOpen = true;
            return;
        }

        FirstAirChoices.Clear();
        HasFirstAirResult = false;
        FirstAirStatusText = string.Empty;
        IsFirstAirStatusError = false;
        // The ??= keeps a format chosen earlier; with none chosen it prefers "1080p25", else the
        // first option. If FormatOptions is empty it stays null, and RunFirstAir then sends
        // "1080p25".
        FirstAirFormat ??= FormatOptions.FirstOrDefault(option => option.Id == "1080p25")
            ?? FormatOptions.FirstOrDefault();
        // Each fresh setup starts with a generated slate and no library item, so CanRunFirstAir
        // does not wait for a pick.
        FirstAirGeneratesSlate = true;
        FirstAirSlateRevisionId = string.Empty;
        // SRT modes chosen earlier are kept; otherwise the first listed mode becomes the default
        // for both sides.
        FirstAirSourceSrtMode ??= LiveInputSrtModeOptions[0];
        FirstAirDestinationSrtMode ??= LiveInputSrtModeOptions[0];
        IsFirstAirOpen = true;
    }

    /// <summary>
    /// Closes the dialog without touching the host. Nothing has been created at this point unless a
    /// run already happened.
    /// </summary>
    [RelayCommand]
    private void CancelFirstAir()
    {
        // Closing is ignored while the host calls are in flight, so the dialog stays up to show
        // how the run ends.
        if (IsFirstAirRunning)
        {
            return;
        }

        IsFirstAirNewChannelConfirmationVisible = false;
        ClearFirstAirPassphrases();
        IsFirstAirOpen = false;
    }

    // Builds the channel, its slate, live source, output and delivery, then creates and
    // publishes today's schedule with one live event covering the whole day.
    [RelayCommand]
    private async Task RunFirstAir()
    {
        // A setup is never repeated from the same draft, and a second press while one is
        // running does nothing.
        var client = _client;
        // Repeats the CanRunFirstAir guards here because the command body can still run when that
        // property is stale. The client is captured once, so every later call goes to the same
        // connection.
        if (client is null || !client.IsConnected || IsFirstAirRunning || HasFirstAirCreationAttempt || HasFirstAirResult)
        {
            return;
        }

        // A blank destination is sent as null, not as an empty string, so Validate sees it as
        // missing.
        var request = new FirstAirRequest(
            FirstAirChannelName.Trim(),
            FirstAirFormat?.Id ?? "1080p25",
            FirstAirSourceUrl.Trim(),
            FirstAirDestinationUrl.Trim().Length > 0 ? FirstAirDestinationUrl.Trim() : null);

        var blocker = PlayoutFirstAir.Validate(request);
        if (blocker is not null)
        {
            // Validate returns a code naming the first problem. Any code other than "name",
            // "source" or "destination-missing" falls through to the message about the
            // destination's format.
            var message = blocker switch
            {
                "name" => Localization.Get("playoutFirstAirNeedsName", "Give the channel a name."),
                "source" => Localization.Get(
                    "playoutFirstAirNeedsSource",
                    "The source must be an address this product can open: an HLS playlist (.m3u8), or an srt://, rtmp://, rtsp:// or udp:// address."),
                "destination-missing" => Localization.Get(
                    "playoutFirstAirDestinationRequired",
                    "Give the channel somewhere to send the programme. A channel with no destination cannot go on air."),
                _ => Localization.Get(
                    "playoutFirstAirNeedsDestination",
                    "The destination must be a udp://, srt:// or rtmp:// address, or left empty."),
            };
            // Validation errors return before IsFirstAirRunning is set, so the form stays editable
            // and nothing is sent to the host.
            SetFirstAirStatus(message, isError: true);
            return;
        }

        // With no mode selected, both SRT sides default to "Caller".
        var sourceMode = FirstAirSourceSrtMode?.Id ?? "Caller";
        var destinationMode = FirstAirDestinationSrtMode?.Id ?? "Caller";
        var sourceLatency = FirstAirSourceSrtLatency;
        var destinationLatency = FirstAirDestinationSrtLatency;
        var sourcePassphrase = IsFirstAirSourceSrt ? FirstAirSourcePassphrase : string.Empty;
        var destinationPassphrase = IsFirstAirDestinationSrt ? FirstAirDestinationPassphrase : string.Empty;
        // Mode and latency are checked only for the sides that use SRT, and against the address
        // itself, which may also carry a mode.
        if ((IsFirstAirSourceSrt && !PlayoutFirstAir.ValidSrtSettings(request.SourceUrl, sourceMode, sourceLatency))
            || (IsFirstAirDestinationSrt && !PlayoutFirstAir.ValidSrtSettings(request.DestinationUrl, destinationMode, destinationLatency)))
        {
            SetFirstAirStatus(
                Localization.Get(
                    "playoutFirstAirSrtSettingsError",
                    "Check the SRT mode and latency (20–8000 ms). If the address contains mode, it must match the selected mode."),
                isError: true);
            return;
        }

        // Both passwords are checked before any host call, so a rejected password never leaves a
        // channel half built.
        if (!PlayoutFirstAir.ValidSrtPassphrase(sourcePassphrase)
            || !PlayoutFirstAir.ValidSrtPassphrase(destinationPassphrase))
        {
            SetFirstAirStatus(
                Localization.Get(
                    "playoutLiveInputPassphraseInvalid",
                    "Use an SRT password of 10–79 UTF-8 bytes without control characters."),
                isError: true);
            return;
        }

        // Set before the first await, so a second press and CancelFirstAir are both refused until
        // the finally block clears it.
        IsFirstAirRunning = true;
        // Stays null until the host confirms the channel. The PlayoutHostCommandException handler
        // uses it to choose between a plain error and the message that the channel exists but is
        // unfinished.
        string? createdChannelId = null;
        try
        {
            SetFirstAirStatus(Localization.Get("playoutFirstAirWorking", "Building the channel…"), isError: false);

            // The preflight runs only when at least one side is SRT. It sends only whether a
            // passphrase is set, never the password itself.
            if (IsFirstAirSourceSrt || IsFirstAirDestinationSrt)
            {
                var preflight = await client.GetFirstAirSrtPreflightAsync(
                    new GetPlayoutFirstAirSrtPreflightRequest(
                        IsFirstAirSourceSrt
                            ? new PlayoutFirstAirSrtSettings(
                                request.SourceUrl, sourceMode, sourceLatency, sourcePassphrase.Length > 0)
                            : null,
                        IsFirstAirDestinationSrt
                            ? new PlayoutFirstAirSrtSettings(
                                request.DestinationUrl, destinationMode, destinationLatency, destinationPassphrase.Length > 0)
                            : null));
                // A refused preflight returns before anything is created. The finally block still
                // clears the passwords and the running flag.
                if (!preflight.CanCreate)
                {
                    SetFirstAirStatus(
                        string.Join(" ", preflight.Issues.Select(issue =>
                            LocalizeRuntimeIssue(issue.Code, issue.Detail))),
                        isError: true);
                    return;
                }
            }

            // The host instance and client are recorded before the create call, so a lost reply
            // can later be tied to the host that may hold the new channel.
            var hostSnapshot = await client.GetSnapshotAsync();
            _firstAirCreationHostInstanceId = hostSnapshot.HostInstanceId;
            _firstAirCreationClient = client;
            // Set before the create request, so a dropped connection or an unknown error keeps
            // HasFirstAirCreationAttempt true. That blocks a rerun that could make a second
            // channel.
            FirstAirCreationUnconfirmed = true;
            CreatePlayoutChannelResponse channel;
            try
            {
                // The channel uses the machine's local time zone and a broadcast day starting at
                // 06:00. The other settings are fixed values the user does not choose in this
                // dialog.
                channel = await client.CreateChannelAsync(new CreatePlayoutChannelRequest(
                    request.ChannelName,
                    null,
                    System.TimeZoneInfo.Local.Id,
                    "06:00",
                    request.FormatPreset,
                    null,
                    null,
                    null,
                    15,
                    "SlateAndWait",
                    "Never",
                    "Off",
                    "Off",
                    false,
                    null,
                    31));
            }
            catch (PlayoutHostCommandException commandException)
                when (FirstAirCreateDefinitelyRefused(commandException.Code))
            {
                // Only error codes showing the host surely refused the create clear the flag. The
                // rethrow reaches the outer handler with createdChannelId still null, so the plain
                // error is shown.
                FirstAirCreationUnconfirmed = false;
                throw;
            }
            // A non-empty FirstAirCreatedChannelId keeps HasFirstAirCreationAttempt true and
            // enables CanOpenFirstAirCreatedChannel, even if a later step fails.
            createdChannelId = channel.Channel.Id;
            FirstAirCreatedChannelId = createdChannelId;
            FirstAirCreationUnconfirmed = false;

            // Either a generated slate or the picked library item becomes the channel's slate.
            SetFirstAirStatus(Localization.Get("playoutFirstAirSlateWorking", "Making the channel's slate…"), isError: false);
            // A generated slate is made by the host. A library item is applied by updating the
            // channel, using the revision from the create reply.
            if (FirstAirGeneratesSlate)
            {
                await client.GenerateChannelSlateAsync(new GeneratePlayoutChannelSlateRequest(createdChannelId));
            }
            else
            {
                var summary = channel.Channel;
                // The picked revision id fills three slot arguments of the update. Name, time
                // zone, day start and format are copied back unchanged from the create reply.
                await client.UpdateChannelAsync(new UpdatePlayoutChannelRequest(
                    createdChannelId,
                    summary.Name,
                    null,
                    summary.TimeZoneId,
                    summary.BroadcastDayStart,
                    summary.FormatPreset,
                    summary.Revision,
                    FirstAirSlateRevisionId,
                    FirstAirSlateRevisionId,
                    FirstAirSlateRevisionId));
            }

            // The status switches back from the slate message while the remaining parts are built.
            SetFirstAirStatus(Localization.Get("playoutFirstAirWorking", "Building the channel…"), isError: false);

            // The plaintext passphrase is only sent with the create request; the reply carries
            // just the HasPassphrase marker.
            var sourceProtocol = PlayoutFirstAir.ResolveSourceProtocol(request.SourceUrl);
            // RTSP sources are forced to TCP, and SRT mode and latency are sent only for SRT. The
            // connect timeout depends on the protocol.
            var liveInputRequest = new CreatePlayoutLiveInputRequest(
                createdChannelId,
                Localization.Get("playoutFirstAirSourceName", "Live source"),
                true,
                sourceProtocol,
                request.SourceUrl,
                "Source",
                PlayoutFirstAir.ConnectTimeoutMilliseconds(PlayoutFirstAir.ResolveSourceProtocol(request.SourceUrl)),
                5000,
                1000,
                "Automatic",
                sourceProtocol == "Srt" ? sourceMode : null,
                sourceProtocol == "Srt" ? sourceLatency : null,
                null,
                null,
                sourceProtocol == "Rtsp" ? "Tcp" : null,
                false);
            // With a passphrase, the form request carries it as a protected edit. Without one, the
            // plain create request is used.
            var liveInput = sourcePassphrase.Length == 0
                ? await client.CreateLiveInputAsync(liveInputRequest)
                : await client.CreateLiveInputFormAsync(new CreatePlayoutLiveInputFormRequest(
                    liveInputRequest,
                    new PlayoutLiveInputProtectedEditsRequest(
                        Authentication: null,
                        ClearAuthentication: false,
                        SrtPassphrase: sourcePassphrase,
                        ClearSrtPassphrase: false),
                    null));
            // If the reply lacks the HasPassphrase marker, the exception ends the run before
            // anything is published. The generic handler shows the interrupted status and logs
            // this message.
            if (sourcePassphrase.Length > 0 && !liveInput.Input.HasPassphrase)
            {
                throw new InvalidOperationException(Localization.Get("playoutFirstAirPasswordNotSaved", "The SRT password was not saved. The schedule has not been published."));
            }

            // Collects the output variant ids that the publish request reserves for the schedule.
            var reservations = new System.Collections.Generic.List<string>();
            // UDP and SRT destinations carry a transport stream with service information.
            var destinationUrl = request.DestinationUrl;
            var destinationProtocol = PlayoutFirstAir.ResolveDestinationProtocol(destinationUrl);
            // Only UDP and SRT destinations get the transport stream service fields. RTMP gets
            // null for all of them.
            var transportStream = destinationProtocol is "Udp" or "Srt";
            // Software H.264 at constant bitrate, with the suggested rate used for both bitrate
            // arguments. The keyframe interval is two seconds of frames: a frame rate of 25 gives
            // Math.Round(50) = 50. Audio is AAC stereo at 128 kbps and 48 kHz.
            var variant = await client.CreateOutputVariantAsync(new CreatePlayoutOutputVariantRequest(
                createdChannelId,
                Localization.Get("playoutFirstAirVariantName", "Main"),
                true,
                request.FormatPreset,
                "H264",
                "Software",
                null,
                "Cbr",
                PlayoutFirstAir.SuggestedVideoBitrateKbps(request.FormatPreset),
                PlayoutFirstAir.SuggestedVideoBitrateKbps(request.FormatPreset),
                (int)Math.Round(PlayoutFirstAir.FrameRate(request.FormatPreset) * 2),
                "Aac",
                128,
                48000,
                "stereo"));
            // UDP gets a packet size of 1316 bytes, which is seven 188-byte transport stream
            // packets. The service name is the channel name.
            var endpoint = await client.CreateOutputEndpointAsync(new CreatePlayoutOutputEndpointRequest(
                variant.Variant.Id,
                Localization.Get("playoutFirstAirEndpointName", "Delivery"),
                true,
                true,
                PlayoutFirstAir.ResolveDestinationProtocol(destinationUrl),
                destinationUrl,
                500,
                5000,
                "StopWhenAllRequiredLost",
                destinationProtocol == "Srt" ? destinationMode : null,
                destinationProtocol == "Srt" ? destinationLatency : null,
                null,
                null,
                destinationProtocol == "Udp" ? 1316 : null,
                transportStream ? request.ChannelName : null,
                transportStream ? "LantaNix" : null,
                transportStream ? 1 : null,
                null,
                null,
                false));
            // The SRT password is set in a separate call after the endpoint exists, naming the
            // endpoint's current revision.
            if (destinationPassphrase.Length > 0)
            {
                var endpointSecret = await client.SetOutputEndpointSecretAsync(
                    new SetPlayoutOutputEndpointSecretRequest(
                        endpoint.Endpoint.Id,
                        endpoint.Endpoint.Revision,
                        destinationPassphrase));
                // As with the source, a reply without the marker stops the run before the schedule
                // is saved or published.
                if (!endpointSecret.Endpoint.HasPassphrase)
                {
                    throw new InvalidOperationException(
                        Localization.Get("playoutFirstAirPasswordNotSaved", "The SRT password was not saved. The schedule has not been published."));
                }
            }
            // The variant is reserved only after its endpoint, and any password, have been set up.
            reservations.Add(variant.Variant.Id);

            // The broadcast date comes from the current time in the time zone the host reports for
            // the new channel, not the machine's own zone.
            var broadcastDate = PlayoutFirstAir.CurrentBroadcastDate(DateTimeOffset.UtcNow, channel.Channel.TimeZoneId);

            // The created schedule's rundown supplies the revision the publish names, and its
            // first version is the base of the saved draft.
            var scheduled = await client.CreateScheduleAsync(new CreatePlayoutScheduleRequest(createdChannelId, broadcastDate));
            var rundown = scheduled.Schedule.Rundown;
            // The first version of the new schedule is the base that the draft below is built
            // from.
            var version = scheduled.Schedule.Versions.First();

            // Event and block ids are new GUIDs in "N" form, 32 hex digits with no dashes. The
            // event follows the live input for FullDayFrames of the chosen format, so one event
            // fills the whole day.
            var ev = new PlayoutScheduleEventDto(
                "event-" + Guid.NewGuid().ToString("N"),
                "block-" + Guid.NewGuid().ToString("N"),
                "0/1",
                "Live",
                request.ChannelName,
                "LiveInput",
                liveInput.Input.Id,
                "Follow",
                PlayoutFirstAir.FullDayFrames(request.FormatPreset),
                null,
                null,
                "Continue",
                "Fallback",
                "Cut",
                null,
                null,
                null,
                null,
                null,
                null,
                [],
                null,
                1,
                0);
            // The block reuses the event's BlockId, so the event and its block point at each
            // other.
            var block = new PlayoutScheduleBlockDto(
                ev.BlockId,
                Localization.Get("playoutFirstAirBlockName", "Whole day"),
                "0/1",
                null,
                null,
                null,
                "None",
                null,
                0,
                [ev],
                "Scheduled",
                null);

            // The draft is the first version with its revision raised by one, for example 1 to 2,
            // and its blocks replaced by the single whole-day block.
            var save = await client.SaveScheduleDraftAsync(new SavePlayoutScheduleDraftRequest(
                createdChannelId,
                broadcastDate,
                version.Revision,
                version with { Revision = version.Revision + 1, Blocks = [block] },
                null));
            // A blocking validation skips publishing but still falls through to list the choices
            // and set HasFirstAirResult, so the dialog shows what was built.
            if (save.Validation.BlockingCount > 0)
            {
                SetFirstAirStatus(
                    Localization.Get("playoutFirstAirBlocked", "The channel and its schedule were created, but the day has problems that stop it being published. Open the schedule to see them."),
                    isError: true);
            }
            else
            {
                // The publish names the rundown revision from schedule creation and the saved
                // draft's id and revision, along with the reserved variants.
                await client.PublishScheduleAsync(new PublishPlayoutScheduleRequest(
                    createdChannelId,
                    broadcastDate,
                    save.Draft.Id,
                    rundown.Revision,
                    save.Draft.Revision,
                    reservations.ToArray()));

                // Publishing does not start the channel. This check only reports whether it could
                // start.
                var runtime = await client.ValidateChannelAsync(new ValidatePlayoutChannelRequest(createdChannelId, false));
                if (runtime.CanStart)
                {
                    SetFirstAirStatus(
                        Localization.Get("playoutFirstAirDone", "The channel is ready. Press Start when you want it on air — nothing goes to air on its own."),
                        isError: false);
                }
                else
                {
                    // Only issues of severity "Blocking" are listed, joined by "; ". Warnings are
                    // left out of the message.
                    var runtimeBlockers = string.Join("; ", runtime.Issues
                        .Where(issue => string.Equals(issue.Severity, "Blocking", StringComparison.Ordinal))
                        .Select(issue => LocalizeRuntimeIssue(issue.Code, issue.Detail)));
                    SetFirstAirStatus(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Localization.Get("playoutFirstAirNotYetOnAir", "The channel is built and its day is published, but it cannot start yet: {0}"),
                            runtimeBlockers),
                        isError: true);
                }
            }

            // The choices are rebuilt from the request on both the published path and the blocked
            // path.
            FirstAirChoices.Clear();
            foreach (var choice in PlayoutFirstAir.DescribeChoices(request))
            {
                FirstAirChoices.Add(choice);
            }

            // HasFirstAirResult turns CanRunFirstAir and CanEditFirstAirDraft false until a new
            // setup is confirmed.
            HasFirstAirResult = true;
            try
            {
                // The refresh is best-effort. A failure is swallowed so the status set above stays
                // on screen.
                await RefreshCoreAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // The status already reports the setup outcome.
            }
        }
        catch (PlayoutHostCommandException commandException)
        {
            // Host errors before the channel existed are shown plainly. Errors after it existed
            // are wrapped in the partial message, so the user knows a channel was left in the
            // list.
            SetFirstAirStatus(
                createdChannelId is null
                    ? LocalizeRuntimeCommandError(commandException.Code, commandException.Message)
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Localization.Get(
                            "playoutFirstAirPartial",
                            "The channel was created but setting it up did not finish: {0}. It is in the list — open it and continue by hand."),
                        LocalizeRuntimeCommandError(commandException.Code, commandException.Message)),
                isError: true);
            try
            {
                await RefreshCoreAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // Show the first-air failure rather than replacing it with the best-effort refresh failure.
            }
        }
        catch (Exception exception)
        {
            // Any other error, including a password that was not saved, is logged, and the status
            // gives a generic hint because it cannot tell whether a channel exists.
            _logger?.Error("Playout", "First-air setup failed", exception);
            SetFirstAirStatus(
                Localization.Get("playoutFirstAirSetupInterrupted", "Setup was interrupted. Check the connection. If a channel was created, open it from the list to finish setup."),
                isError: true);
        }
        finally
        {
            // Runs on every path after IsFirstAirRunning was set, including the early preflight
            // return, so plaintext passwords never outlive a run.
            ClearFirstAirPassphrases();
            IsFirstAirRunning = false;
            // CanRunFirstAir is computed, so it is raised here explicitly to re-enable or disable
            // the run button.
            OnPropertyChanged(nameof(CanRunFirstAir));
        }
    }

    private void SetFirstAirStatus(string text, bool isError)
    {
        FirstAirStatusText = text;
        IsFirstAirStatusError = isError;
    }

    // Once an attempt may have created a channel, starting a new setup needs explicit
    // confirmation.
    public bool HasFirstAirCreationAttempt => FirstAirCreationUnconfirmed || FirstAirCreatedChannelId.Length > 0;
    /// <summary>
    /// The inputs stay editable only until a run may have created a channel or has produced a
    /// result.
    /// </summary>
    public bool CanEditFirstAirDraft => !HasFirstAirCreationAttempt && !HasFirstAirResult;
    public bool CanOpenFirstAirCreatedChannel => FirstAirCreatedChannelId.Length > 0 && !IsFirstAirRunning;

    /// <summary>
    /// Asks for confirmation before discarding a previous attempt. It does nothing while a run is
    /// active or when no attempt is on record.
    /// </summary>
    [RelayCommand]
    private void RequestFirstAirNewChannel()
    {
        if (!IsFirstAirRunning && HasFirstAirCreationAttempt)
        {
            IsFirstAirNewChannelConfirmationVisible = true;
        }
    }

    [RelayCommand]
    private void CancelFirstAirNewChannel() => IsFirstAirNewChannelConfirmationVisible = false;

    /// <summary>
    /// Requires the confirmation to be showing, so the reset only happens through the confirmation
    /// step.
    /// </summary>
    [RelayCommand]
    private void ConfirmFirstAirNewChannel()
    {
        if (IsFirstAirRunning || !IsFirstAirNewChannelConfirmationVisible)
        {
            return;
        }

        IsFirstAirNewChannelConfirmationVisible = false;
        // Clearing both the id and the unconfirmed flag makes HasFirstAirCreationAttempt false.
        // The record of the earlier channel and its host is dropped, but the channel itself is
        // left on the host.
        FirstAirCreatedChannelId = string.Empty;
        FirstAirCreationUnconfirmed = false;
        _firstAirCreationClient = null;
        _firstAirCreationHostInstanceId = null;
        // Only the name is cleared; the addresses and format are kept for the next setup.
        FirstAirChannelName = string.Empty;
        // BeginFirstAir now takes its reset branch, since no attempt remains, and clears the
        // result, status and slate choice.
        BeginFirstAir();
    }
}
