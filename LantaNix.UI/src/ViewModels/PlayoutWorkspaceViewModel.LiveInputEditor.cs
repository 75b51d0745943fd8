/*
 * Manages a channel's host-owned live inputs in the workspace: it loads them from the playout
 * host, edits one at a time in an editor form, validates the form, and creates, updates, probes or
 * deletes inputs through the connected client. Async work captures the client, channel id, editor
 * generation or certificate host epoch before awaiting, and drops the result when any of them has
 * changed since. Extra public CA certificates follow a fixed order:
 * BeginLiveInputCertificateSelection hands out a selection token,
 * ReadLiveInputCertificateAuthoritiesAsync fills the draft, and
 * FinishLiveInputCertificateSelection ends it. Saving builds a pending record first, so an
 * unconfirmed save can be checked later without resending.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Playout.Contracts.Host;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.UI;
using LantaNix.Playout.Domain.Inputs;
namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Refreshes only the certificate capability, not the input list. The client, channel id and
    /// epoch are captured before the host call so that a reply arriving after a reconnect, channel
    /// switch or epoch change is thrown away.
    /// </summary>
    internal async Task RefreshLiveInputCertificateCapabilityAsync(CancellationToken token)
    {
        var client = _client;
        if (client is null || !client.IsConnected || ActiveChannel is null || !IsHostReady) return;
        var channelId = ActiveChannel.Id;
        var epoch = _liveInputCertificateHostEpoch;
        var snapshot = await client.GetLiveInputsAsync(new(channelId), token);
        SetOnUi(() =>
        {
            // Runs on the UI thread after the await, so every check is made against the current
            // state, not the state at call time.
            if (!ReferenceEquals(_client, client) || !IsHostReady || !client.IsConnected) return;
            if (ActiveChannel?.Id != channelId || epoch != _liveInputCertificateHostEpoch) return;
            ApplyLiveInputCertificateCapability(snapshot);
        });
    }

    /// <summary>
    /// Returns null when choosing is not allowed or no channel is active. Any earlier selection is
    /// invalidated before a new cancellation source is created, and the returned selection records
    /// the generation, the channel, the selected input (null while adding) and the new token.
    /// </summary>
    internal LiveInputCertificateSelection? BeginLiveInputCertificateSelection()
    {
        if (!CanChooseLiveInputCertificateAuthorities || ActiveChannel is null) return null;
        InvalidateLiveInputCertificateSelection();
        _liveInputCertificateSelectionCancellation = new CancellationTokenSource();
        IsReadingLiveInputCertificateAuthorities = true;
        return new LiveInputCertificateSelection(
            _liveInputCertificateSelectionGeneration,
            ActiveChannel.Id,
            SelectedLiveInput?.Id,
            _liveInputCertificateSelectionCancellation.Token);
    }

    /// <summary>
    /// A selection goes stale as soon as any one condition fails: a new generation, cancellation,
    /// another channel or input, a closed editor, a hidden certificate section, a host that is not
    /// ready, or a protocol without certificate support.
    /// </summary>
    internal bool IsCurrentLiveInputCertificateSelection(LiveInputCertificateSelection selection) =>
        selection.Generation == _liveInputCertificateSelectionGeneration
        && !selection.Token.IsCancellationRequested
        && ActiveChannel?.Id == selection.ChannelId
        && SelectedLiveInput?.Id == selection.InputId
        && IsLiveInputEditorOpen
        && IsLiveInputCertificateVisible
        && IsHostReady
        && IsLiveInputCertificateProtocolSupported;

    /// <summary>
    /// A stale selection is ignored, so a late finish cannot end a newer selection or show an error
    /// for it. Focus goes back to the choose button whether or not the read failed.
    /// </summary>
    internal void FinishLiveInputCertificateSelection(
        LiveInputCertificateSelection selection,
        bool failed = false)
    {
        if (!IsCurrentLiveInputCertificateSelection(selection)) return;
        InvalidateLiveInputCertificateSelection();
        if (failed)
        {
            SetSetupError(Localization.Get(
                "playoutLiveCaFileInvalid",
                "Select a UTF-8 PEM file up to 128 KiB with 1–16 public CA certificates, including a root. Server certificates and private keys are not accepted."));
        }
        LiveInputFieldFocusRequested?.Invoke("LiveInputCertificateChooseButton");
    }

    /// <summary>
    /// The selection is checked again after the read and decode, because the editor may have
    /// changed while the stream was being read.
    /// </summary>
    internal async Task ReadLiveInputCertificateAuthoritiesAsync(
        LiveInputCertificateSelection selection,
        Stream stream)
    {
        if (!IsCurrentLiveInputCertificateSelection(selection)) return;
        try
        {
            using var bytes = new MemoryStream();
            // The stream is read in 16 KiB chunks, and each chunk is capped so the total never
            // goes past 128 KiB plus one byte. After 120 KiB (122880 bytes), the next chunk is
            // min(16384, 131073 − 122880) = 8193. A file of exactly 131072 bytes ends with a
            // 1-byte request that returns 0. Reaching 131073 bytes throws the oversize error.
            var buffer = new byte[16 * 1024];
            while (true)
            {
                // Cancellation is checked before each read and again after it, so data read after
                // a cancel is never appended or used.
                selection.Token.ThrowIfCancellationRequested();
                var chunk = Math.Min(buffer.Length, 128 * 1024 + 1 - checked((int)bytes.Length));
                var read = await stream.ReadAsync(buffer.AsMemory(0, chunk), selection.Token);
                selection.Token.ThrowIfCancellationRequested();
                if (read == 0) break;
                bytes.Write(buffer, 0, read);
                if (bytes.Length > 128 * 1024)
                    throw new ArgumentException("Oversize public CA file.");
            }
            // Strict decoding throws on invalid UTF-8. That exception lands in the general catch
            // and is reported as an invalid file.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            // GetBuffer can return more bytes than were written, so only the first Length bytes
            // are decoded.
            var pem = utf8.GetString(bytes.GetBuffer(), 0, checked((int)bytes.Length));
            // A leading byte-order-mark character is stripped so the PEM text starts with its
            // first real character.
            if (pem.StartsWith('\uFEFF')) pem = pem[1..];
            // Any exception thrown while building the draft from the text also goes to the general
            // catch and shows the invalid-file message.
            var draft = new LiveInputCertificateAuthorities(pem);
            if (!IsCurrentLiveInputCertificateSelection(selection)) return;
            // A newly chosen file replaces any pending removal of stored authorities.
            _liveInputCertificateDraft = draft;
            _removeLiveInputCertificateAuthorities = false;
            ClearSetupError();
            NotifyLiveInputCertificateProperties();
        }
        catch (OperationCanceledException) when (selection.Token.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // On failure Finish runs here with failed set, then again from finally. The IsCurrent
            // check at its start decides whether that second call does anything.
            FinishLiveInputCertificateSelection(selection, failed: true);
        }
        finally
        {
            FinishLiveInputCertificateSelection(selection);
        }
    }

    /// <summary>Schedules removal of the optional extra public authorities.</summary>
    [RelayCommand]
    private void RemoveLiveInputCertificateAuthorities()
    {
        // The draft is dropped. A clear is scheduled only when the input already has stored
        // authorities, so removing an unsaved draft sends nothing to the host.
        if (!CanRemoveLiveInputCertificateAuthorities) return;
        _liveInputCertificateDraft = null;
        _removeLiveInputCertificateAuthorities = LiveInputHasStoredCertificateAuthorities;
        NotifyLiveInputCertificateProperties();
    }

    /// <summary>Restores the selected input's stored extra-certificate state.</summary>
    [RelayCommand]
    private void UndoLiveInputCertificateChange()
    {
        if (!CanUndoLiveInputCertificateChange) return;
        ResetLiveInputCertificateEditor();
    }

    /// <summary>
    /// Merges certificate changes into the passphrase or authentication edits built so far. When no
    /// edits exist yet, it starts from a request with all other fields null or false, and the
    /// with-expression keeps any fields already set.
    /// </summary>
    private PlayoutLiveInputProtectedEditsRequest? BuildLiveInputCertificateEdits(
        PlayoutLiveInputProtectedEditsRequest? edits)
    {
        // When this protocol-change case holds, the result always clears stored authorities with
        // no PEM, whatever draft is pending.
        if (WillRemoveLiveInputCertificatesOnProtocolChange
            && SelectedLiveInput?.Protocol == SelectedLiveInputProtocol?.Id)
        {
            return (edits ?? new(null, false, null, false, null, false)) with { CertificateAuthorityPem = null, ClearCertificateAuthorities = true };
        }
        // When the section is hidden or nothing is pending, the edits pass through unchanged, so a
        // save without certificate changes leaves them as they are.
        if (!IsLiveInputCertificateVisible
            || (_liveInputCertificateDraft is null && !_removeLiveInputCertificateAuthorities))
            return edits;
        return (edits ?? new(null, false, null, false, null, false)) with
        {
            CertificateAuthorityPem = _liveInputCertificateDraft?.PublicPem,
            ClearCertificateAuthorities = _removeLiveInputCertificateAuthorities,
        };
    }

    /// <summary>
    /// Does nothing unless a draft or removal is pending and the section is visible. It also blocks
    /// a save while a file is still being read, using the same host-upgrade message, and sends
    /// focus to the choose button before throwing.
    /// </summary>
    private void ValidateLiveInputCertificateEditor()
    {
        if (!IsLiveInputCertificateVisible
            || (_liveInputCertificateDraft is null && !_removeLiveInputCertificateAuthorities))
            return;
        if (IsLiveInputCertificateProtocolSupported && !IsReadingLiveInputCertificateAuthorities)
            return;
        LiveInputFieldFocusRequested?.Invoke("LiveInputCertificateChooseButton");
        throw new ArgumentException(Localization.Get(
            "playoutLiveCaHostUpgrade",
            "Update the playout server to select extra certificates."));
    }
    /// <summary>
    /// Rebuilt in place by RefreshLiveInputsAsync each time a snapshot arrives, so views bound to
    /// it see a clear followed by adds.
    /// </summary>
    public ObservableCollection<PlayoutLiveInputViewModel> LiveInputs { get; } = new();
    /// <summary>
    /// The Id values are compared as plain strings elsewhere, such as "Srt" and "Rtsp", and the
    /// first entry of each list is the default chosen by ResetLiveInputEditor, so both the ids and
    /// the order matter.
    /// </summary>
    public IReadOnlyList<PlayoutNamedOption> LiveInputProtocolOptions { get; } =
        [new("Srt", "SRT", "playoutLiveProtocolSrt"), new("Rtmp", "RTMP", "playoutLiveProtocolRtmp"), new("Rtsp", "RTSP", "playoutLiveProtocolRtsp"), new("Udp", "UDP", "playoutLiveProtocolUdp"), new("Hls", "HLS", "playoutLiveProtocolHls")];
    public IReadOnlyList<PlayoutNamedOption> LiveInputAudioModeOptions { get; } =
        [new("Source", "Source audio", "playoutLiveAudioSource"), new("Silence", "Silence", "playoutLiveAudioSilence")];
    public IReadOnlyList<PlayoutNamedOption> LiveInputReturnPolicyOptions { get; } =
        [new("Automatic", "Automatically", "playoutLiveReturnAutomatic"), new("Manual", "By the operator", "playoutLiveReturnManual")];
    public IReadOnlyList<PlayoutNamedOption> LiveInputSrtModeOptions { get; } =
        [new("Caller", "Caller", "playoutSrtCaller"), new("Listener", "Listener", "playoutSrtListener"), new("Rendezvous", "Rendezvous", "playoutSrtRendezvous")];
    public IReadOnlyList<PlayoutNamedOption> LiveInputRtspTransportOptions { get; } =
        [new("Tcp", "TCP", "playoutRtspTcp"), new("Udp", "UDP", "playoutRtspUdp")];
    public bool IsLiveInputWorkspaceEmpty => IsHostReady && ActiveChannel is not null && !HasLiveInputs;
    public bool IsLiveInputSelectionEmpty => IsEventLiveSource && !HasLiveInputs;
    public bool IsEditingLiveInput => SelectedLiveInput is not null;
    public bool IsLiveInputSrt => SelectedLiveInputProtocol?.Id == "Srt";
    public bool IsLiveInputRtsp => SelectedLiveInputProtocol?.Id == "Rtsp";
    /// <summary>
    /// Inputs can only be configured while the active channel is stopped and no other command is
    /// running.
    /// </summary>
    public bool CanConfigureLiveInputs => CanConfigure && ActiveChannel?.IsStopped == true && !IsBusy;
    public string LiveInputSaveText => IsEditingLiveInput
        ? Localization.Get("playoutSaveChanges", "Save changes")
        : Localization.Get("playoutLiveInputCreate", "Add input");

    /// <summary>Opens the input editor with its safe defaults.</summary>
    [RelayCommand]
    private void BeginAddLiveInput()
    {
        // Resets all fields, including any pending save state, before opening, so a new input
        // never inherits values from the last edit.
        if (!CanConfigureLiveInputs || ActiveChannel is null) return;
        ResetLiveInputEditor();
        ClearSetupError();
        IsLiveInputEditorOpen = true;
    }

    /// <summary>Loads one configured input into the editor.</summary>
    [RelayCommand]
    private void EditLiveInput(PlayoutLiveInputViewModel item)
    {
        // Fields missing on non-SRT or non-RTSP inputs fall back to Caller, 120 ms and Tcp, the
        // same defaults ResetLiveInputEditor uses, so switching protocol in the editor shows
        // sensible values.
        if (!CanConfigureLiveInputs || item is null) return;
        SelectedLiveInput = item;
        LiveInputName = item.Name;
        LiveInputEnabled = item.Enabled;
        LiveInputNormaliseLoudness = item.NormaliseLoudness;
        SelectedLiveInputProtocol = FindLiveOption(LiveInputProtocolOptions, item.Protocol);
        LiveInputSourceUri = item.SourceUri;
        SelectedLiveInputAudioMode = FindLiveOption(LiveInputAudioModeOptions, item.AudioMode);
        LiveInputConnectTimeoutMilliseconds = item.ConnectTimeoutMilliseconds;
        LiveInputLossTimeoutMilliseconds = item.LossTimeoutMilliseconds;
        LiveInputPrerollMilliseconds = item.PrerollMilliseconds;
        SelectedLiveInputReturnPolicy = FindLiveOption(LiveInputReturnPolicyOptions, item.ReturnPolicy);
        SelectedLiveInputSrtMode = FindLiveOption(LiveInputSrtModeOptions, item.SrtMode ?? "Caller");
        LiveInputSrtLatencyMilliseconds = item.SrtLatencyMilliseconds ?? 120m;
        LiveInputSrtStreamId = item.SrtStreamId ?? string.Empty;
        SelectedLiveInputRtspTransport = FindLiveOption(LiveInputRtspTransportOptions, item.RtspTransport ?? "Tcp");
        // The stored passphrase is never loaded back; the editor shows only that one exists, and
        // an empty field means no change when saving.
        LiveInputPassphrase = string.Empty;
        LiveInputHasStoredPassphrase = item.HasPassphrase;
        LiveInputRemovePassphrase = false;
        ResetLiveAuthenticationEditor();
        ResetLiveInputCertificateEditor();
        IsLiveInputDeleteConfirmationOpen = false;
        ClearSetupError();
        IsLiveInputEditorOpen = true;
    }

    /// <summary>Creates or replaces one host-owned input.</summary>
    [RelayCommand]
    private async Task SaveLiveInput()
    {
        // saveEditorGeneration is captured before the try so every catch block can tell whether
        // the editor was reset or reopened while the save was in flight.
        if (!CanSaveLiveInput || ActiveChannel is null || _client is not { IsConnected: true } client) return;
        var awaitingSaveResult = false;
        var saveEditorGeneration = _liveInputEditorGeneration;
        try
        {
            // Validation runs before IsBusy is set, so a form error leaves the editor usable and
            // moves focus to the faulty field.
            ValidateLiveInputEditor();
            IsBusy = true;
            ClearSetupError();
            var channelId = ActiveChannel.Id;
            var editorGeneration = _liveInputEditorGeneration;
            // The 10-second budget covers only fetching the save context, not the create or update
            // call.
            using var contextBudget = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var context = await client.GetLiveInputSaveContextAsync(contextBudget.Token);
            // Each save attempt gets a new operation id: a GUID in "N" format, 32 hex digits
            // without hyphens, tied to the host id and its database generation.
            var saveOperation = new PlayoutLiveInputSaveOperation(
                context.HostId,
                context.DatabaseGeneration,
                Guid.NewGuid().ToString("N"));
            saveOperation.Validate();
            // The await may have let the user close or reopen the editor, switch channel or
            // reconnect. In those cases the save is silently abandoned before anything is sent.
            if (!IsLiveInputEditorOpen || _liveInputEditorGeneration != editorGeneration
                || ActiveChannel?.Id != channelId || _client is not { } currentClient || !ReferenceEquals(currentClient, client))
                return;
            // Validated again because the fields may have been edited during the context request.
            ValidateLiveInputEditor();
            var protocol = SelectedLiveInputProtocol!.Id;
            var srtMode = protocol == "Srt" ? SelectedLiveInputSrtMode!.Id : null;
            // Latency is sent only for SRT and is range-checked to 20–8000 ms; other protocols
            // send null.
            var srtLatency = protocol == "Srt"
                ? RangedInt(LiveInputSrtLatencyMilliseconds, 20, 8000, nameof(LiveInputSrtLatencyMilliseconds))
                : (int?)null;
            var rtspTransport = protocol == "Rtsp" ? SelectedLiveInputRtspTransport!.Id : null;
            var authenticationEdits = BuildLiveInputProtectedEdits();
            // The pending record is stored before the host call, so if the outcome is unknown, a
            // later check can match the host's state against this operation and draft.
            var pending = new PendingLiveInputSave(
                saveOperation,
                channelId,
                SelectedLiveInput?.Id,
                SelectedLiveInput?.Revision,
                editorGeneration,
                CaptureLiveInputSaveDraft());
            _pendingLiveInputSave = pending;
            if (SelectedLiveInput is null)
            {
                // Set just before the send, so any exception other than a host command error
                // thrown by the call counts as an unknown outcome, not a plain failure.
                awaitingSaveResult = true;
                await client.CreateLiveInputFormAsync(new(
                    new(ActiveChannel.Id, LiveInputName, LiveInputEnabled,
                        protocol, LiveInputSourceUri, SelectedLiveInputAudioMode!.Id,
                        RangedInt(LiveInputConnectTimeoutMilliseconds, 250, 60000, nameof(LiveInputConnectTimeoutMilliseconds)),
                        RangedInt(LiveInputLossTimeoutMilliseconds, 250, 60000, nameof(LiveInputLossTimeoutMilliseconds)),
                        RangedInt(LiveInputPrerollMilliseconds, 0, 10000, nameof(LiveInputPrerollMilliseconds)),
                        SelectedLiveInputReturnPolicy!.Id, srtMode, srtLatency,
                        protocol == "Srt" ? EmptyToNull(LiveInputSrtStreamId) : null, null, rtspTransport,
                        LiveInputNormaliseLoudness),
                    authenticationEdits, saveOperation));
            }
            else
            {
                awaitingSaveResult = true;
                await client.UpdateLiveInputFormAsync(new(
                    new(SelectedLiveInput.Id, ActiveChannel.Id, LiveInputName, LiveInputEnabled,
                        protocol, LiveInputSourceUri, SelectedLiveInputAudioMode!.Id,
                        RangedInt(LiveInputConnectTimeoutMilliseconds, 250, 60000, nameof(LiveInputConnectTimeoutMilliseconds)),
                        RangedInt(LiveInputLossTimeoutMilliseconds, 250, 60000, nameof(LiveInputLossTimeoutMilliseconds)),
                        RangedInt(LiveInputPrerollMilliseconds, 0, 10000, nameof(LiveInputPrerollMilliseconds)),
                        SelectedLiveInputReturnPolicy!.Id, srtMode, srtLatency,
                        protocol == "Srt" ? EmptyToNull(LiveInputSrtStreamId) : null, null, rtspTransport,
                        SelectedLiveInput.Revision, LiveInputNormaliseLoudness),
                    authenticationEdits, saveOperation));
            }
            // Cleared once the host replies, so an exception from completion or refresh is
            // reported as an ordinary error.
            awaitingSaveResult = false;
            CompletePendingLiveInputSave(pending);
            await RefreshLiveInputsAsync(CancellationToken.None);
        }
        catch (PlayoutHostCommandException exception) when (exception.Code == "ipc.request.unsupported")
        {
            // Every catch reports only when the same editor session is still open, so errors from
            // an abandoned save do not appear in a newer form.
            if (!IsLiveInputEditorOpen || _liveInputEditorGeneration != saveEditorGeneration) return;
            SetSetupError(Localization.Get(
                "playoutLiveInputHostUpgradeRequired",
                "Update the playout host before saving this input. No changes were saved."));
        }
        catch (PlayoutHostCommandException exception) when (exception.Code == "live_input.save_outcome_unknown")
        {
            if (!IsLiveInputEditorOpen || _liveInputEditorGeneration != saveEditorGeneration) return;
            ReportUnknownLiveInputSave();
        }
        catch (PlayoutHostCommandException exception)
        {
            if (IsLiveInputEditorOpen && _liveInputEditorGeneration == saveEditorGeneration)
                SetHostError(exception);
        }
        catch when (awaitingSaveResult)
        {
            if (!IsLiveInputEditorOpen || _liveInputEditorGeneration != saveEditorGeneration) return;
            ReportUnknownLiveInputSave();
        }
        catch (Exception exception)
        {
            if (IsLiveInputEditorOpen && _liveInputEditorGeneration == saveEditorGeneration)
                SetSetupError(exception.Message);
        }
        finally
        {
            // The pending record is kept while the outcome is unknown or needs review, so a later
            // check can still use it.
            if (!LiveInputSaveOutcomeUnknown && !LiveInputSaveConfirmedNeedsReview)
                _pendingLiveInputSave = null;
            IsBusy = false;
            OnPropertyChanged(nameof(CanCheckLiveInputSave));
        }
    }

    private void ReportUnknownLiveInputSave()
    {
        LiveInputSaveOutcomeUnknown = true;
        SetSetupError(Localization.Get(
            "playoutLiveInputSaveOutcomeUnknown",
            "The host did not confirm saving. Checking continues when connected. You can check again without resending changes."));
    }

    /// <summary>
    /// For SRT, a removal request clears the stored passphrase, an empty field sends no passphrase
    /// edit (null), and any other text replaces it. Other protocols use the authentication edits
    /// instead. Certificate changes are then merged in.
    /// </summary>
    private PlayoutLiveInputProtectedEditsRequest? BuildLiveInputProtectedEdits()
    {
        var passphraseEdits = IsLiveInputSrt
            ? LiveInputRemovePassphrase
                ? new PlayoutLiveInputProtectedEditsRequest(null, false, null, true, null, false)
                : string.IsNullOrEmpty(LiveInputPassphrase) ? null : new(null, false, LiveInputPassphrase, false, null, false)
            : BuildLiveInputAuthenticationEdits();
        return BuildLiveInputCertificateEdits(passphraseEdits);
    }

    [RelayCommand]
    private async Task ProbeLiveInput(PlayoutLiveInputViewModel item)
    {
        // Only one probe runs at a time: a second request is ignored while ProbingLiveInputId is
        // set.
        if (item is null || _client is not { IsConnected: true } || ProbingLiveInputId is not null) return;
        ProbingLiveInputId = item.Id;
        LastLiveInputProbe = null;
        try
        {
            var response = await _client.ProbeLiveInputAsync(new(item.Id));
            // Results and the probing flag are written through SetOnUi because the probe reply may
            // arrive off the UI thread.
            SetOnUi(() => LastLiveInputProbe = PlayoutLiveInputProbeViewModel.FromDto(response, item.Name));
        }
        catch (PlayoutHostCommandException exception)
        {
            SetOnUi(() => LastLiveInputProbe = PlayoutLiveInputProbeViewModel.Failed(item.Id, item.Name, LocalizeCommandError(exception)));
        }
        catch (Exception exception)
        {
            SetOnUi(() => LastLiveInputProbe = PlayoutLiveInputProbeViewModel.Failed(item.Id, item.Name, exception.Message));
        }
        finally
        {
            SetOnUi(() => ProbingLiveInputId = null);
        }
    }

    /// <summary>Asks for confirmation before destructive deletion.</summary>
    [RelayCommand]
    private void BeginDeleteLiveInput()
    {
        // Only opens the confirmation; nothing is deleted until ConfirmDeleteLiveInput runs.
        if (SelectedLiveInput is not null)
            IsLiveInputDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task ConfirmDeleteLiveInput()
    {
        if (_client is not { IsConnected: true } || SelectedLiveInput is null) return;
        try
        {
            IsBusy = true;
            // The revision is sent with the id. The editor and confirmation close only after the
            // host accepts, so on an error both stay open with the message shown.
            await _client.DeleteLiveInputAsync(new(SelectedLiveInput.Id, SelectedLiveInput.Revision));
            IsLiveInputEditorOpen = false;
            IsLiveInputDeleteConfirmationOpen = false;
            await RefreshLiveInputsAsync(CancellationToken.None);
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
            IsBusy = false;
        }
    }

    /// <summary>
    /// Unlike the capability refresh, only host command errors are caught here; other exceptions,
    /// cancellation among them, reach the caller.
    /// </summary>
    internal async Task RefreshLiveInputsAsync(CancellationToken cancellationToken)
    {
        if (_client is not { IsConnected: true } client || ActiveChannel is null) return;
        var channelId = ActiveChannel.Id;
        var certificateHostEpoch = _liveInputCertificateHostEpoch;
        try
        {
            var snapshot = await client.GetLiveInputsAsync(new(channelId), cancellationToken);
            SetOnUi(() =>
            {
                // Drops a snapshot that belongs to another channel, client or certificate epoch,
                // so a late reply cannot overwrite a newer list.
                if (ActiveChannel?.Id != channelId || !ReferenceEquals(_client, client)
                    || certificateHostEpoch != _liveInputCertificateHostEpoch) return;
                ApplyLiveInputCertificateCapability(snapshot);
                // The scheduled input's id is saved before the list is cleared, then looked up
                // again by id. It becomes null if that input is no longer in the snapshot.
                var selectedScheduleId = SelectedScheduleLiveInput?.Id ?? ScheduleEventSourceId;
                LiveInputs.Clear();
                foreach (var item in snapshot.Inputs)
                {
                    LiveInputs.Add(new(item.Id, item.Name, item.Enabled, item.Protocol,
                        item.SourceUri, item.AudioMode, item.ConnectTimeoutMilliseconds,
                        item.LossTimeoutMilliseconds, item.PrerollMilliseconds, item.ReturnPolicy,
                        item.SrtMode, item.SrtLatencyMilliseconds, item.SrtStreamId, item.HasPassphrase,
                        item.RtspTransport, item.Revision, item.NormaliseLoudness,
                        item.AuthenticationMode, item.HasAuthentication,
                        item.HasCertificateAuthorities, item.CertificateAuthorityFingerprint,
                        item.CertificateAuthorityCount, item.CertificateAuthorityStatus));
                }
                HasLiveInputs = LiveInputs.Count > 0;
                SelectedScheduleLiveInput = LiveInputs.FirstOrDefault(item => item.Id == selectedScheduleId);
            });
        }
        catch (PlayoutHostCommandException exception)
        {
            SetOnUi(() => SetHostError(exception));
        }
    }

    /// <summary>
    /// Raised with the name of the field that should take focus, such as "LiveInputNameBox" or
    /// "LiveInputCertificateChooseButton".
    /// </summary>
    internal event Action<string>? LiveInputFieldFocusRequested;

    /// <summary>Keeps blocking editor feedback visible and sends focus to the offending field.</summary>
    private void ValidateLiveInputEditor()
    {
        // focusTarget is set before each check, so when an ArgumentException is thrown the catch
        // sends focus to the field that failed.
        var focusTarget = "LiveInputNameBox";
        try
        {
            if (string.IsNullOrWhiteSpace(LiveInputName))
                throw new ArgumentException(Localization.Get("playoutLiveNameRequired", "Enter an input name."));
            // Focus goes to the first missing choice in the order protocol, audio, return policy.
            focusTarget = SelectedLiveInputProtocol is null ? "LiveInputProtocolSelect"
                : SelectedLiveInputAudioMode is null ? "LiveInputAudioSelect"
                : "LiveInputReturnSelect";
            if (SelectedLiveInputProtocol is null || SelectedLiveInputAudioMode is null || SelectedLiveInputReturnPolicy is null)
                throw new ArgumentException(Localization.Get("playoutLiveOptionsRequired", "Choose protocol, audio and return mode."));
            focusTarget = "LiveInputUriBox";
            // The address must be absolute and its scheme must be one of those allowed for the
            // chosen protocol, compared without regard to case.
            if (!Uri.TryCreate(LiveInputSourceUri, UriKind.Absolute, out var uri)
                || !LiveInputSchemes(SelectedLiveInputProtocol.Id).Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException(Localization.Get("playoutLiveUriInvalid", "Enter an address that matches the selected protocol."));
            focusTarget = "LiveInputConnectTimeoutNumber";
            RangedInt(LiveInputConnectTimeoutMilliseconds, 250, 60000, nameof(LiveInputConnectTimeoutMilliseconds));
            focusTarget = "LiveInputLossTimeoutNumber";
            RangedInt(LiveInputLossTimeoutMilliseconds, 250, 60000, nameof(LiveInputLossTimeoutMilliseconds));
            focusTarget = "LiveInputPrerollNumber";
            RangedInt(LiveInputPrerollMilliseconds, 0, 10000, nameof(LiveInputPrerollMilliseconds));
            if (IsLiveInputSrt)
            {
                focusTarget = "LiveInputSrtModeSelect";
                if (SelectedLiveInputSrtMode is null)
                    throw new ArgumentException(Localization.Get("playoutLiveSrtModeRequired", "Choose the SRT connection mode."));
                focusTarget = "LiveInputSrtLatencyNumber";
                RangedInt(LiveInputSrtLatencyMilliseconds, 20, 8000, nameof(LiveInputSrtLatencyMilliseconds));
                focusTarget = "LiveInputPassphraseBox";
                // The passphrase is checked only when it is being set; an empty field or a pending
                // removal skips the check.
                if (!LiveInputRemovePassphrase && !string.IsNullOrEmpty(LiveInputPassphrase))
                {
                    var valid = false;
                    try
                    {
                        // The limit counts UTF-8 bytes, not characters. For example, ten ASCII
                        // letters make 10 bytes and pass, while three 3-byte characters make 9
                        // bytes and fail.
                        valid = !string.IsNullOrWhiteSpace(LiveInputPassphrase)
                            && !LiveInputPassphrase.Any(char.IsControl)
                            && new UTF8Encoding(false, true).GetByteCount(LiveInputPassphrase) is >= 10 and <= 79;
                    }
                    catch (EncoderFallbackException)
                    {
                        // A lone surrogate cannot be encoded by the strict encoder, so it counts
                        // as an invalid passphrase.
                        valid = false;
                    }
                    if (!valid)
                        throw new ArgumentException(Localization.Get("playoutLiveInputPassphraseInvalid", "Use an SRT password of 10–79 UTF-8 bytes without control characters."));
                }
            }
            // This check runs for every protocol but throws only when RTSP is selected without a
            // transport.
            focusTarget = "LiveInputRtspTransportSelect";
            if (IsLiveInputRtsp && SelectedLiveInputRtspTransport is null)
                throw new ArgumentException(Localization.Get("playoutLiveRtspTransportRequired", "Choose the RTSP transport."));
        }
        catch (ArgumentException)
        {
            LiveInputFieldFocusRequested?.Invoke(focusTarget);
            throw;
        }
        // These run outside the try, so their exceptions do not trigger the focus handler above;
        // the certificate check requests its own focus.
        ValidateLiveAuthenticationEditor();
        ValidateLiveInputCertificateEditor();
    }

    /// <summary>
    /// Clears the pending save and both save-status flags, so an unconfirmed save from the previous
    /// session is no longer tracked.
    /// </summary>
    private void ResetLiveInputEditor()
    {
        const int connectTimeoutMilliseconds = 3000;
        const int lossTimeoutMilliseconds = 2000;
        const decimal prerollMilliseconds = 500m;
        const decimal srtLatencyMilliseconds = 120m;
        _pendingLiveInputSave = null;
        LiveInputSaveConfirmedNeedsReview = false;
        LiveInputSaveOutcomeUnknown = false;
        SelectedLiveInput = null;
        LiveInputName = string.Empty;
        LiveInputEnabled = true;
        LiveInputNormaliseLoudness = false;
        SelectedLiveInputProtocol = LiveInputProtocolOptions[0];
        // The default address follows the default protocol, keeping the two consistent in a new
        // form.
        LiveInputSourceUri = DefaultLiveInputUri(SelectedLiveInputProtocol.Id);
        SelectedLiveInputAudioMode = LiveInputAudioModeOptions[0];
        LiveInputConnectTimeoutMilliseconds = connectTimeoutMilliseconds;
        LiveInputLossTimeoutMilliseconds = lossTimeoutMilliseconds;
        LiveInputPrerollMilliseconds = prerollMilliseconds;
        SelectedLiveInputReturnPolicy = LiveInputReturnPolicyOptions[0];
        SelectedLiveInputSrtMode = LiveInputSrtModeOptions[0];
        LiveInputSrtLatencyMilliseconds = srtLatencyMilliseconds;
        LiveInputSrtStreamId = string.Empty;
        SelectedLiveInputRtspTransport = LiveInputRtspTransportOptions[0];
        LiveInputPassphrase = string.Empty;
        LiveInputHasStoredPassphrase = false;
        LiveInputRemovePassphrase = false;
        ResetLiveAuthenticationEditor();
        ResetLiveInputCertificateEditor();
        IsLiveInputDeleteConfirmationOpen = false;
    }

    /// <summary>
    /// When the delete confirmation is open, only that dialog closes and the editor stays.
    /// Otherwise the editor closes and the selected input is cleared.
    /// </summary>
    private void CloseLiveInputDialogs()
    {
        if (IsLiveInputDeleteConfirmationOpen)
        {
            IsLiveInputDeleteConfirmationOpen = false;
            ClearSetupError();
            return;
        }
        IsLiveInputEditorOpen = false;
        SelectedLiveInput = null;
        ClearSetupError();
    }
}
