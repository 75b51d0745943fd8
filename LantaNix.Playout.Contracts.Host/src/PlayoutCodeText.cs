/*
 * Turns a machine code and an optional detail string into one line of operator text. Codes are
 * looked up in a static dictionary that is filled once when the type first initialises and is only
 * read by the methods here. Find does the lookup. Describe uses Find and then formats the result
 * according to the two flags on the matched Sentence. Codes with no entry, including null ones, go
 * to Unknown, which builds a generic headline. No method keeps state between calls, so the order
 * of calls does not matter.
 */
namespace LantaNix.Playout.Contracts.Host;
/// <summary>
/// Turns the machine codes an operator can actually see into one plain sentence each.
///
/// Nothing here is shown raw. An id with no sentence comes back as a plain acknowledgement of
/// the failure, with the code and detail kept in brackets.
/// </summary>
public static class PlayoutCodeText
{
    /// <summary>The sentence for one machine code, or null when there is none.</summary>
    public static Sentence? Find(string? code) =>
        code is not null && Catalog.TryGetValue(code, out var sentence) ? sentence : null;

    /// <summary>
    /// The line to show: the sentence first, then in brackets the code and the original
    /// detail, as far as the sentence allows them to be shown.
    /// </summary>
    public static string Describe(string? code, string? detail)
    {
        // Find returns null both for a null code and for a code with no entry. The match is
        // ordinal, so it is exact and case-sensitive. "Channel.not_found" or a code with a
        // trailing space does not match "channel.not_found" and ends up in Unknown. Because a
        // non-null sentence only comes back when code was non-null, the branches below can put
        // code into the text without a null check.
        var sentence = Find(code);
        // A missing sentence is the only case that reaches Unknown from here. That path always
        // keeps the code and detail, whatever they are, because no Sentence flags exist to decide
        // otherwise.
        if (sentence is null)
        {
            // Unknown is given the raw arguments, not a cleaned-up code. A non-null code that is
            // simply not in the catalog is still shown in brackets, for example "Unknown host
            // error (new.code)". A whitespace-only code is dropped there.
            return Unknown(code, detail);
        }

        // The detail appears only when the entry allows it and the detail holds more than
        // whitespace. Both flags default to false in Sentence, and many entries set CarriesDetail:
        // false explicitly, which behaves the same as leaving it out. For those entries a detail
        // of any length is thrown away. For example, "channel.not_found" with detail "id 42"
        // yields just "The channel no longer exists.". When the detail is kept, it is inserted
        // exactly as given, without trimming.
        var hasDetail = sentence.CarriesDetail && !string.IsNullOrWhiteSpace(detail);
        // CarriesCode is checked on its own, separately from the detail. An entry that carries the
        // code but whose detail is absent or blank still shows the code alone in brackets. Entries
        // that share the generic text "The host rejected the request." set both flags, so the
        // bracketed code is what tells them apart on screen.
        if (sentence.CarriesCode)
        {
            // Code and detail share one pair of brackets, separated by a colon. For example,
            // "channel.invalid" with detail "name is empty" gives "The host rejected the request.
            // (channel.invalid: name is empty)". The same code with a null detail gives "The host
            // rejected the request. (channel.invalid)".
            return hasDetail ? $"{sentence.Text} ({code}: {detail})" : $"{sentence.Text} ({code})";
        }

        // Here the code is never shown. If the detail is allowed and present, it goes alone in
        // brackets. For example, "channel.engine.failed" with detail "exit code 1" gives "The
        // broadcast engine stopped with an error. (exit code 1)". Otherwise the sentence is
        // returned unchanged, as it is for "channel.stopped" whatever detail arrives.
        return hasDetail ? $"{sentence.Text} ({detail})" : sentence.Text;
    }

    /// <summary>
    /// A line for a code this build has no sentence for. The code and detail are kept in
    /// brackets, but they are not the headline.
    /// </summary>
    public static string Unknown(string? code, string? detail)
    {
        // A null, empty or whitespace-only code adds nothing to the brackets. Any other code is
        // kept exactly as passed, so its surrounding spaces survive. The suffix is built up as a
        // string, and its length decides the final shape below.
        var suffix = string.IsNullOrWhiteSpace(code) ? string.Empty : code;
        // Whitespace-only detail counts as absent, the same rule Describe applies. So
        // Unknown("x.y", "  ") gives "Unknown host error (x.y)", not a bracket ending in a colon
        // and blanks.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            // When there is no code the detail stands alone, and when both are present they are
            // joined by ": ". For example, Unknown(null, "boom") makes the suffix "boom", and
            // Unknown("x.y", "boom") makes it "x.y: boom". The detail is not trimmed before it is
            // appended.
            suffix = suffix.Length == 0 ? detail! : suffix + ": " + detail;
        }

        // An empty suffix means neither a usable code nor a usable detail arrived, so the bare
        // headline is returned with no empty brackets. Unknown(null, null) gives "Unknown host
        // error". Otherwise the suffix is wrapped in brackets after the headline, giving for
        // example "Unknown host error (x.y: boom)". The headline text is the same in every case,
        // so only the bracket shows what failed.
        return suffix.Length == 0
            ? "Unknown host error"
            : "Unknown host error" + " (" + suffix + ")";
    }

    /// <summary>A sentence for one code and what may be shown alongside it.</summary>
    /// <param name="Text">A complete sentence that states the problem in the operator's terms.</param>
    /// <param name="CarriesDetail">Whether the detail that came with the code is shown in brackets after the sentence.</param>
    /// <param name="CarriesCode">Whether the machine code is shown in brackets after the sentence.</param>
    public sealed record Sentence(string Text, bool CarriesDetail = false, bool CarriesCode = false);

    /// <summary>
    /// The sentence for every machine code this build knows.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Sentence> Catalog = new Dictionary<string, Sentence>(StringComparer.Ordinal)
    {
        ["live_input.authentication.invalid"] = new(Text: "Check the access method and its fields."),
        ["live_input.authentication.protection_unavailable"] = new(Text: "Protected storage is unavailable. Check the host account and enter access details again."),
        ["live_input.authentication.save_failed"] = new(Text: "Access details were not saved. Check the host version and storage."),
        ["live_input.authentication_unavailable"] = new(Text: "Authenticated playback is not supported for this protocol yet. Choose another source."),
        ["engine.live.authentication_unavailable"] = new(Text: "Authenticated playback is not supported for this protocol yet. Choose another source.", CarriesDetail: false),
        ["engine.live.authentication_failed"] = new(Text: "The source did not accept the login or password. Check the input access settings.", CarriesDetail: false),
        ["engine.live.rtsp.exchange_invalid"] = new(Text: "The RTSP server returned an invalid or unsupported response. Check the source server settings.", CarriesDetail: false),
        ["engine.live.connect_timeout"] = new(Text: "The source did not become ready in time. Check its address, availability and connection timeout.", CarriesDetail: false),
        ["engine.live.authentication.invalid_profile"] = new(Text: "Saved access details are invalid. Enter them again in the live input settings.", CarriesDetail: false),
        ["engine.live.authentication.secret_unavailable"] = new(Text: "Saved access details cannot be read on this PC. Enter them again in the live input settings.", CarriesDetail: false),
        ["engine.live.tls_verification_failed"] = new(Text: "The server certificate or secure connection could not be verified. Check the source server certificate and the PC clock.", CarriesDetail: false),
        ["engine.live.tls_transport_failed"] = new(Text: "The secure source connection failed. Check the network and source server.", CarriesDetail: false),
        ["engine.live.tls_connect_timeout"] = new(Text: "The secure source did not connect in time. Check the source and its connection timeout.", CarriesDetail: false),
        ["engine.live.tls_redirect_refused"] = new(Text: "The secure source returned an unsafe or invalid redirect. Check the source server configuration.", CarriesDetail: false),
        ["engine.live.tls_trust_unavailable"] = new(Text: "Additional certificate authorities are not supported for this source protocol yet. Choose another source.", CarriesDetail: false),
        ["engine.live.tls_trust_missing"] = new(Text: "Selected certificates are unavailable. Select the certificate file again and republish the schedule.", CarriesDetail: false),
        ["engine.live.tls_trust_invalid"] = new(Text: "Selected certificates are damaged or do not match this input. Select the certificate file again and republish the schedule.", CarriesDetail: false),
        ["engine.live.authentication.http_failed"] = new(Text: "Cannot connect to the HLS source. Check the network and the server certificate.", CarriesDetail: false),
        ["engine.live.authentication.http_rejected"] = new(Text: "The HLS server refused the request. Check access details and source availability.", CarriesDetail: false),
        ["engine.live.authentication.redirect_failed"] = new(Text: "The HLS server returned an invalid or repeated redirect. Check the source address.", CarriesDetail: false),
        ["engine.live.authentication.origin_refused"] = new(Text: "HLS refers to an unapproved address. Access details were not sent to that address.", CarriesDetail: false),
        ["engine.live.authentication.playlist_refused"] = new(Text: "The HLS playlist is invalid or uses an unsupported feature. Check the source format.", CarriesDetail: false),
        ["engine.live.authentication.key_refused"] = new(Text: "The HLS encryption key is invalid. Check the source encryption settings.", CarriesDetail: false),
        ["engine.live.authentication.body_limit"] = new(Text: "The HLS source returned a file that is too large. Check the source format.", CarriesDetail: false),
        ["engine.live.authentication.range_refused"] = new(Text: "The HLS server returned an invalid file range. Check the source server.", CarriesDetail: false),
        ["engine.live.authentication.body_incomplete"] = new(Text: "The HLS file was not received in full. Check the network and source server.", CarriesDetail: false),
        ["engine.live.authentication.request_cancelled"] = new(Text: "The HLS request was cancelled or timed out. Check source availability.", CarriesDetail: false),
        ["engine.live.authentication.relay_failed"] = new(Text: "The local HLS receiver stopped unexpectedly. Restart the channel; check the host log if it happens again.", CarriesDetail: false),
        ["engine.live.authentication.route_unavailable"] = new(Text: "The local HLS link is no longer available. Restart the channel.", CarriesDetail: false),
        ["engine.live.authentication.route_limit"] = new(Text: "The HLS playlist has too many links. Check the source playlist size.", CarriesDetail: false),
        ["host.encoders.checking"] = new(Text: "Checking video encoders. Wait for the check to finish."),
        ["host.channels.recovering"] = new(Text: "Restoring saved channels. Wait for startup to finish."),
        ["channel.limit.reached"] = new(Text: "The channel limit has been reached."),
        ["channel.limit.on_air"] = new(Text: "All the channels the licence allows are already on air."),
        ["entitlement.free.redundancy"] = new(Text: "A standby server (1+1 redundancy) comes with a paid licence. Activate one to set it up."),
        ["entitlement.free.reports"] = new(Text: "Exporting the as-run report and the programme guide comes with a paid licence."),
        ["entitlement.free.automation"] = new(Text: "Schedule rules, week templates and generating days come with a paid licence. In the free edition the schedule is planned by hand."),
        ["entitlement.free.remote"] = new(Text: "The web monitor wall and remote access come with a paid licence."),
        ["entitlement.free.outputs"] = new(Text: "The free edition sends a channel to one destination in one quality. More destinations and quality ladders come with a paid licence."),
        ["entitlement.free.live_inputs"] = new(Text: "The free edition has one live input per channel. More inputs come with a paid licence."),
        ["entitlement.free.graphics"] = new(Text: "The free edition has one graphics layer per day, such as a logo. More layers and tickers come with a paid licence."),
        ["entitlement.free.ad_markers"] = new(Text: "SCTE-35 ad marks come with a paid licence."),
        ["entitlement.free.recording"] = new(Text: "Control recording of the air comes with a paid licence."),
        ["group.name.exists"] = new(Text: "A group with this name already exists."),
        ["channel.day_start.invalid"] = new(Text: "Use time in HH:mm format."),
        ["entitlement.playout.required"] = new(Text: "The Playout license does not allow changes."),
        ["channel.group.not_found"] = new(Text: "The selected group no longer exists."),
        ["channel.not_found"] = new(Text: "The channel no longer exists."),
        ["channel.recovery.superseded"] = new(Text: "The saved restart request changed or was cancelled. Automatic restart was not performed."),
        ["channel.revision.conflict"] = new(Text: "The channel was changed. Refresh and try again."),
        ["group.revision.conflict"] = new(Text: "The group was changed. Refresh and try again."),
        ["group.not_found"] = new(Text: "The selected group no longer exists."),
        ["group.not_empty"] = new(Text: "Move the channels out of the group before deleting it."),
        ["channel.delete.state_blocked"] = new(Text: "Stop the channel before deleting it."),
        ["channel.delete.has_schedules"] = new(Text: "The channel still has schedules. Delete them first, or keep the channel."),
        ["schedule.day.on_air"] = new(Text: "This day is on air or being prepared: it cannot be deleted until the channel is stopped."),
        ["schedule.day.not_found"] = new(Text: "There is no schedule for this day."),
        ["host.shutdown.not_implemented"] = new(Text: "This host build cannot be stopped by command yet. Stop the process from the runbook."),
        ["host.shutdown.channels_on_air"] = new(Text: "Channels are still on air. Stop them first, or confirm stopping the host anyway."),
        ["host.shutdown.pending"] = new(Text: "The server is preparing to stop. Channel start was not accepted."),
        ["channel.update.state_blocked"] = new(Text: "Stop the channel before changing these settings."),
        ["channel.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["channel.delete.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["channel.move.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["channel.order.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["group.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["group.delete.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["group.order.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["alert.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["alert.not_open"] = new(Text: "This alert is no longer open."),
        ["as_run.not_found"] = new(Text: "That broadcast record no longer exists."),
        ["as_run.note.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["backup.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["backup.path.invalid"] = new(Text: "Use an absolute path for the backup file."),
        ["path.outside_allowed_roots"] = new(Text: "The host may only read and write inside its own data folder, the registered media storages, the watch folders and the recording folders. Choose a path inside one of them."),
        ["backup.failed"] = new(Text: "The backup could not be created.", CarriesDetail: true, CarriesCode: true),
        ["restore.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["restore.path.invalid"] = new(Text: "Use an absolute path for the backup file."),
        ["restore.failed"] = new(Text: "The backup could not be restored.", CarriesDetail: true, CarriesCode: true),
        ["restore.channel_on_air"] = new(Text: "Stop the channels that are on air before restoring: a restore replaces the schedule they run from."),
        ["support_bundle.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["support_bundle.path.invalid"] = new(Text: "Use an absolute path for the diagnostic package."),
        ["support_bundle.failed"] = new(Text: "The diagnostic package could not be written.", CarriesDetail: true, CarriesCode: true),
        ["branding.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["branding.render_failed"] = new(Text: "The branding preview could not be rendered.", CarriesDetail: true, CarriesCode: true),
        ["graphics.preset.empty"] = new(Text: "A preset needs at least one layer. Add a layer to the day first."),
        ["graphics.preset.invalid"] = new(Text: "The preset could not be saved.", CarriesDetail: true, CarriesCode: true),
        ["fonts.request.invalid"] = new(Text: "The host could not list its fonts.", CarriesDetail: true, CarriesCode: true),
        ["operations.request.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["operations.limit.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["operations.export.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["operations.export.channel_missing"] = new(Text: "The channel no longer exists."),
        ["operations.export.date_invalid"] = new(Text: "Broadcast dates must be in the form yyyy-MM-dd."),
        ["operations.export.range_inverted"] = new(Text: "The end of the period is before its start."),
        ["epg.export.channel_missing"] = new(Text: "The channel no longer exists."),
        ["epg.export.date_invalid"] = new(Text: "Broadcast dates must be in the form yyyy-MM-dd."),
        ["epg.export.range_inverted"] = new(Text: "The end of the period is before its start."),
        ["epg.export.range_too_long"] = new(Text: "The guide covers too many days at once. Narrow the period."),
        ["host.command.failed"] = new(Text: "The host could not complete the command.", CarriesDetail: true, CarriesCode: true),
        ["ipc.payload.malformed"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["ipc.request.unsupported"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["ipc.request_id.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["workspace.database.not_ready"] = new(Text: "Channel data is still loading."),
        ["secret.protection_unavailable"] = new(Text: "This machine cannot protect a stored secret, so encrypted sources are refused."),
        ["schedule.revision.conflict"] = new(Text: "The schedule was changed. Reload it and try again."),
        ["schedule.protected.locked"] = new(Text: "This change touches an item that is on air or about to be."),
        ["schedule.publish.blocked"] = new(Text: "Fix blocking schedule issues before publishing."),
        ["schedule.not_found"] = new(Text: "The schedule no longer exists."),
        ["schedule.version.not_found"] = new(Text: "The schedule version no longer exists."),
        ["schedule.channel.not_found"] = new(Text: "The channel no longer exists."),
        ["schedule.already_exists"] = new(Text: "A schedule for this day already exists."),
        ["schedule.draft.exists"] = new(Text: "This day already has an open draft."),
        ["schedule.not_published"] = new(Text: "Publish the schedule for the current broadcast day."),
        ["schedule.constraint.failed"] = new(Text: "The change conflicts with saved data."),
        ["schedule.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["schedule.failed"] = new(Text: "The schedule change failed.", CarriesDetail: true, CarriesCode: true),
        ["schedule.rule.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["schedule.rule.conflict"] = new(Text: "The rule was changed. Refresh and try again."),
        ["schedule.rule.missing"] = new(Text: "The rule no longer exists."),
        ["schedule.template.not_found"] = new(Text: "That template no longer exists."),
        ["media.slate.runtime_not_ready"] = new(Text: "The media runtime is still starting. Try again in a moment."),
        ["media.slate.ingest_failed"] = new(Text: "The generated slate could not be added to the library."),
        ["schedule.rules.none"] = new(Text: "This channel has no rules yet."),
        ["schedule.rules.no_draft"] = new(Text: "Rules fill a draft, and this day has none open."),
        ["schedule.rules.draft_changed"] = new(Text: "The draft changed while it was being reviewed. Generate it again."),
        ["schedule.rules.channel_missing"] = new(Text: "The channel no longer exists."),
        ["media.revision.conflict"] = new(Text: "Media settings changed. Refresh and try again."),
        ["media.not_found"] = new(Text: "The media item no longer exists."),
        ["media.path.access_denied"] = new(Text: "Access to the selected folder was denied."),
        ["media.path.unavailable"] = new(Text: "The selected file or folder is unavailable."),
        ["media.file.missing"] = new(Text: "File missing"),
        ["media.file.changed"] = new(Text: "The file changed after import. Relink or import it again."),
        ["media.qc.runtime_not_ready"] = new(Text: "Quality control is still starting. Try again shortly."),
        ["media.relink.mismatch"] = new(Text: "Choose the same file content that was checked earlier."),
        ["media.invalid"] = new(Text: "Check the entered media settings."),
        ["media.constraint.failed"] = new(Text: "The change conflicts with saved data."),
        ["media.failed"] = new(Text: "The media operation failed.", CarriesDetail: true, CarriesCode: true),
        ["output.not_found"] = new(Text: "The output no longer exists."),
        ["output.revision.conflict"] = new(Text: "The outputs were changed. Refresh and try again."),
        ["output.configuration.on_air"] = new(Text: "Stop the channel before changing its outputs."),
        ["output.capability.unavailable"] = new(Text: "The selected encoder or protocol is unavailable on this machine.", CarriesDetail: true, CarriesCode: true),
        ["output.capabilities.not_ready"] = new(Text: "Output capability detection is still running. Try again shortly."),
        ["output.constraint.failed"] = new(Text: "The change conflicts with saved data."),
        ["output.passphrase_not_supported"] = new(Text: "Only SRT destinations accept a passphrase."),
        ["output.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["output.failed"] = new(Text: "The output change failed.", CarriesDetail: true, CarriesCode: true),
        ["output.preflight.no_enabled_variant"] = new(Text: "Add and enable at least one output profile."),
        ["output.preflight.capabilities_clock_invalid"] = new(Text: "The host clock and capability check time do not match."),
        ["output.preflight.capabilities_stale"] = new(Text: "Hardware capabilities have not been checked for more than 24 hours."),
        ["output.preflight.encoder_unavailable"] = new(Text: "The selected codec, encoder or video device is unavailable."),
        ["output.preflight.audio_encoder_unavailable"] = new(Text: "The selected audio codec is unavailable."),
        ["output.preflight.no_enabled_endpoint"] = new(Text: "An enabled encode variant has no enabled destination."),
        ["output.preflight.no_required_endpoint"] = new(Text: "No destination is marked as required."),
        ["output.preflight.endpoint_variant_mismatch"] = new(Text: "A destination is linked to another encode variant."),
        ["output.preflight.protocol_unavailable"] = new(Text: "The selected delivery protocol is unavailable."),
        ["output.preflight.srt_runtime_unavailable"] = new(Text: "The SRT component is missing, damaged or incompatible with this computer."),
        ["first_air.srt_input_invalid"] = new(Text: "Check the SRT input address, selected mode and latency."),
        ["first_air.srt_output_invalid"] = new(Text: "Check the SRT destination address, selected mode and latency."),
        ["first_air.srt_runtime_unavailable"] = new(Text: "The SRT component is missing, damaged or incompatible with this computer. Reinstall the application on the broadcast computer."),
        ["first_air.srt_runtime_check_timeout"] = new(Text: "The SRT component check did not finish in time. Try again."),
        ["first_air.srt_preflight_not_supported"] = new(Text: "Update the Playout host before creating an SRT channel with this wizard."),
        ["first_air.srt_preflight_invalid_request"] = new(Text: "The SRT check could not be completed. Reconnect to the broadcast server and try again."),
        ["first_air.srt_preflight_malformed"] = new(Text: "The SRT check could not be completed. Reconnect to the broadcast server and try again."),
        ["output.preflight.srt_runtime_check_timeout"] = new(Text: "The SRT component check did not finish in time. Try starting again."),
        ["output.preflight.srt_options_invalid"] = new(Text: "Check the parameters in the SRT destination address."),
        ["output.preflight.rtmp_codec_incompatible"] = new(Text: "RTMP requires H.264 video and AAC audio."),
        ["output.preflight.rtmp_address_invalid"] = new(Text: "Check the RTMP address: it is too long or contains unsupported characters."),
        ["output.preflight.srt_secret_adapter_unavailable"] = new(Text: "Encrypted SRT is unavailable until secure secret transport is configured."),
        ["output.preflight.udp_packet_size_nonstandard"] = new(Text: "Use 1316-byte UDP packets unless the receiver requires another size."),
        ["output.preflight.mpegts_muxrate_too_low"] = new(Text: "MPEG-TS mux rate is lower than the configured video and audio bitrate."),
        ["output.preflight.duplicate_destination"] = new(Text: "The same receiver address is used more than once."),
        // Channel lifecycle failures.
        ["channel.preflight.schedule_not_published"] = new(Text: "Publish the schedule for the current broadcast day."),
        ["channel.preflight.fallback_unavailable"] = new(Text: "Choose and check a fallback clip."),
        ["channel.preflight.slate_unavailable"] = new(Text: "Choose and check a slate clip."),
        ["channel.preflight.format_changed"] = new(Text: "The channel format changed. Publish the schedule again."),
        ["channel.preflight.source_offline"] = new(Text: "A scheduled media file is offline."),
        ["channel.preflight.output_reservation_missing"] = new(Text: "A published output profile is no longer enabled."),
        ["channel.preflight.output_reservation_changed"] = new(Text: "The schedule was published for an output the channel is not on air with. Publish it again for the current outputs, or restart the channel.", CarriesDetail: true),
        ["channel.preflight.schedule_version_missing"] = new(Text: "The published schedule version no longer exists. Publish the day again."),
        ["channel.preflight.outside_execution_plan"] = new(Text: "The published day does not cover the current time."),
        ["channel.preflight.protocol_too_new"] = new(Text: "The published plan was made by a newer version. Update the host."),
        ["channel.preflight.source_adapter_unavailable"] = new(Text: "A scheduled source type is not supported by this host."),
        ["channel.preflight.live_input_invalid"] = new(Text: "A live input in the schedule is misconfigured."),
        ["channel.preflight.blocked"] = new(Text: "Pre-flight checks did not pass."),
        ["channel.preflight.failed"] = new(Text: "A pre-flight check failed unexpectedly.", CarriesDetail: true),
        ["channel.live_input.passphrase_unavailable"] = new(Text: "The passphrase of a live input could not be read."),
        ["channel.output.preflight_blocked"] = new(Text: "Fix output settings before start"),
        ["channel.runtime.not_ready"] = new(Text: "The broadcast engine is still starting."),
        ["channel.runtime.state_invalid"] = new(Text: "This action is not available in the current channel state."),
        ["channel.start.cancelled"] = new(Text: "Channel start was cancelled."),
        ["channel.output.stop_unconfirmed"] = new(Text: "The channel outputs have not been confirmed stopped. Check processes and the actual signal before starting another server."),
        ["channel.ownership.pending"] = new(Text: "Channel binding is unfinished. Complete or cancel it before starting the channel."),
        ["channel.ownership.other_host"] = new(Text: "This channel belongs to the other server. Use a confirmed transfer to move it here."),
        ["channel.ownership.binding_required"] = new(Text: "Channel binding was cancelled. Agree its owner on both servers before starting."),
        ["channel.ownership.operation_required"] = new(Text: "This channel requires a confirmed ownership transfer. An ordinary remote start or legacy switch cannot transfer it."),
        ["channel.ownership.binding_invalid"] = new(Text: "Check the channel and both server IDs. The binding request is invalid."),
        ["channel.ownership.binding_conflict"] = new(Text: "This binding conflicts with a saved operation or channel owner. Check its state before continuing."),
        ["channel.ownership.binding_peer_only"] = new(Text: "This step requires a verified connection from the other server. Use the channel binding command."),
        ["channel.ownership.binding_target_active"] = new(Text: "The non-selected server is still broadcasting this channel or releasing its outputs. Stop it and wait before binding."),
        ["channel.ownership.binding_agreement_unknown"] = new(Text: "Could not confirm the binding on both servers. Check the saved operation and continue with the same ID. Do not start the other server blindly."),
        ["channel.runtime.invalid"] = new(Text: "The host rejected the request.", CarriesDetail: true, CarriesCode: true),
        ["channel.runtime.failed"] = new(Text: "The broadcast command failed.", CarriesDetail: true),
        ["channel.engine.failed"] = new(Text: "The broadcast engine stopped with an error.", CarriesDetail: true),
        ["channel.engine.timeout"] = new(Text: "The broadcast engine did not respond in time.", CarriesDetail: false),
        ["channel.engine.io_failed"] = new(Text: "The broadcast engine could not read or write a file.", CarriesDetail: true),
        ["output.hls.folder_in_use"] = new(Text: "This HLS folder is already used by another broadcast. Select a different folder for this output, or stop the broadcast using it.", CarriesDetail: true),
        ["output.hls.owner_unverified"] = new(Text: "Could not confirm that this HLS folder is free. Select a different folder, or check the previous broadcast server before starting.", CarriesDetail: true),
        ["output.hls.folder_unavailable"] = new(Text: "Could not access the HLS folder. Check that the drive is connected and writing is allowed, or select a different folder.", CarriesDetail: true),
        ["output.hls.cleanup_failed"] = new(Text: "Old HLS files could not be removed. Check access to the output folder.", CarriesDetail: true),
        ["channel.media.offline"] = new(Text: "A scheduled media file is offline."),
        ["channel.media.access_denied"] = new(Text: "Access to a required media file was denied."),
        ["channel.host.interrupted"] = new(Text: "The host was restarted while the channel was on air."),
        ["channel.rollover.failed"] = new(Text: "The channel could not cross into the next broadcast day.", CarriesDetail: true),
        ["channel.rollover.slate_unavailable"] = new(Text: "The next broadcast day could not be prepared and the channel slate cannot stand in for it. Choose and check a slate clip, then start the channel again.", CarriesDetail: true),
        ["channel.control.not_on_fallback"] = new(Text: "The programme is not on the fallback for a live item with a manual return."),
        ["schedule.next_day_missing"] = new(Text: "The next broadcast day has no published schedule"),
        ["schedule.join_failed"] = new(Text: "The published schedule could not replace the slate", CarriesDetail: true),
        ["schedule.next_day.prepare_failed"] = new(Text: "The next broadcast day could not be prepared; the channel is on the slate until it can be", CarriesDetail: true),
        ["channel.control.not_on_air"] = new(Text: "Start the channel before using on-air controls."),
        ["channel.control.already_held"] = new(Text: "The channel is already held."),
        ["channel.control.not_held"] = new(Text: "The channel is not held."),
        ["channel.control.next_unavailable"] = new(Text: "There is no next schedule item."),
        ["channel.control.skip_on_air"] = new(Text: "That item is already on air. Use take next to end it early."),
        ["channel.control.skip_unavailable"] = new(Text: "That item is no longer ahead of the play head."),
        ["channel.control.rejected"] = new(Text: "The running engine rejected the command."),
        ["cue.failed"] = new(Text: "No preview of the next item."),
        ["channel.journal.entries_lost"] = new(Text: "Some broadcast history entries were lost. Air continues.", CarriesDetail: true),
        ["channel.stopped"] = new(Text: "The channel was stopped."),
        ["schedule.action_ended"] = new(Text: "The programme item ended."),
        ["schedule.day.changed"] = new(Text: "The channel switched to the next broadcast day."),
        ["source.early_eof"] = new(Text: "The source ended before the item finished."),
        ["trigger.returned"] = new(Text: "The programme returned before the advertising break ended."),
        ["engine.output.slate"] = new(Text: "Safety slate used"),
        ["engine.source.fallback_active"] = new(Text: "Emergency fallback is on air"),
        ["engine.source.upcoming_not_ready"] = new(Text: "An upcoming item is not ready"),
        ["graphics.failed"] = new(Text: "A layer could not be drawn; the programme went out without it."),
        ["graphics.layer_failed"] = new(Text: "A layer could not be drawn; the programme went out without it."),
        ["graphics.crawl.source_failed"] = new(Text: "The crawl's source stopped answering; the last text it delivered is still on air.", CarriesDetail: true),
        ["graphics.field_feed.failed"] = new(Text: "The data feed behind a dynamic field stopped answering; the last values it delivered are still on air.", CarriesDetail: true),
        ["output.required_unavailable"] = new(Text: "Required output is unavailable"),
        ["output.optional_unavailable"] = new(Text: "Optional output is unavailable"),
        ["output.variant_restarted"] = new(Text: "An output encoder was restarted; the channel stayed on air"),
        ["output.variant_lost"] = new(Text: "An output encoder could not be restarted and this profile is off air"),
        ["output.variant_restart_exhausted"] = new(Text: "The output encoder stopped five times in five minutes and was not started again.", CarriesDetail: true),
        ["output.variant_restart_failed"] = new(Text: "The output encoder stopped and could not be started again.", CarriesDetail: true),
        ["channel.control_recording.no_font"] = new(Text: "No font was found to draw the control recording's clock; the recording would carry no time stamp."),
        ["block.missed"] = new(Text: "An advertising block did not air.", CarriesDetail: true),
        ["trigger.unclaimed"] = new(Text: "A mark arrived that no advertising break answers"),
        ["trigger.listener_degraded"] = new(Text: "The mark listener is degraded"),
        // Redundancy.
        ["redundancy.role.invalid"] = new(Text: "The role must be Primary or Standby."),
        ["redundancy.settings.invalid"] = new(Text: "The reserve settings are out of range.", CarriesDetail: true),
        ["redundancy.peer.required"] = new(Text: "A standby needs the address of its primary."),
        ["redundancy.role.not_standby"] = new(Text: "Only a standby can be switched to, or hand air back."),
        ["redundancy.key.too_short"] = new(Text: "The shared key must be at least 16 characters."),
        ["redundancy.key.missing"] = new(Text: "This machine has no shared key, so it cannot reach its primary."),
        ["redundancy.peer.unreachable"] = new(Text: "The primary did not answer. Confirm it is off air, then switch over without waiting for it."),
        ["redundancy.peer.stop_unconfirmed"] = new(Text: "The other server did not confirm that its outputs stopped. Check both servers before switching air."),
        ["redundancy.target.not_ready"] = new(Text: "The reserve is not ready. Check its channels, media and outputs. No channels were stopped on the primary."),
        ["redundancy.peer.unauthenticated"] = new(Text: "The shared key did not match, so the pair could not recognise each other."),
        ["redundancy.peer.identity_required"] = new(Text: "Update both servers before transferring channels. The connection could not confirm the other server's identity."),
        ["redundancy.peer.identity_mismatch"] = new(Text: "The server identity does not match this pair. No channel transfer was started."),
        ["redundancy.peer.certificate_mismatch"] = new(Text: "The primary named a different certificate from the one it presented. Something is between the two machines."),
        ["redundancy.command.not_allowed"] = new(Text: "This command may only be issued from a workstation, not across the reserve link.", CarriesDetail: true),
        ["redundancy.listener.unavailable"] = new(Text: "The reserve port is already in use on this machine."),
        ["replication.unreachable"] = new(Text: "The primary could not be reached, so the copy is older than it says.", CarriesDetail: true),
        // Monitor wall.
        ["monitor.settings.invalid"] = new(Text: "The wall's settings are out of range.", CarriesDetail: true),
        ["monitor.token.required"] = new(Text: "A wall reachable from the network needs a token. Set one, then turn it on."),
        ["monitor.token.too_short"] = new(Text: "The token must be at least 16 characters."),
        ["monitor.token.in_use"] = new(Text: "Turn the wall off, or move it back to this machine, before removing its token."),
        ["monitor.port.unavailable"] = new(Text: "The wall's port is already in use on this machine."),
        ["output.preflight.hls_folder_unwritable"] = new(Text: "The HLS folder cannot be written.", CarriesDetail: true),
        ["output.preflight.hls_gop_longer_than_segment"] = new(Text: "The key-frame interval is longer than a segment, so segments will not start on a key frame and players will stall at each one. Shorten the GOP.", CarriesDetail: true),
        ["output.preflight.format_beyond_measured_budget"] = new(Text: "4K has not been measured on a broadcast machine yet: at 2160p50 the graphics compositor does eight times the work of 1080p25. Check the frame counters after the first hour.", CarriesDetail: true),
        ["block.trigger.empty"] = new(Text: "This break waits for a mark but holds nothing to play. Put at least one item in it."),
        ["block.trigger.duplicate"] = new(Text: "Two breaks wait for the same mark. Give each of them a mark name of its own."),
        ["block.trigger.conflicts_with_hard_time"] = new(Text: "A break cannot both start at an exact time and wait for a mark. Remove one of the two."),
        ["block.external_trigger.unsupported"] = new(Text: "This channel does not accept external marks, so a break cannot wait for one."),
        ["block.external_trigger.no_source"] = new(Text: "No live source in this day carries marks, so nothing will ever start this break."),
        ["block.armed.fill_ignored"] = new(Text: "A break started by a mark plays what it holds and no more, so the filler set for its hard end is ignored."),
        ["gap.hold_previous"] = new(Text: "The gap before this item is covered by holding the last frame of the previous one."),
        ["gap.hold_without_previous"] = new(Text: "The gap is set to hold the previous item, but there is nothing before it to hold."),
        ["rundown.not_published"] = new(Text: "This schedule has not been published, so there is nothing to put to air."),
        ["rundown.integrity_mismatch"] = new(Text: "The published schedule has changed since it was published. Publish it again."),
        ["rundown.validation_blocked"] = new(Text: "The schedule still has blocking checks. Clear them, then publish."),
        ["day.slate.before_first_item"] = new(Text: "Nothing is scheduled before the first item, so the channel slate fills the start of the day."),
        ["day.slate.after_last_item"] = new(Text: "Nothing is scheduled after the last item, so the channel slate fills the rest of the day."),
        ["day.trimmed_at_end"] = new(Text: "The last item runs past the end of the broadcast day and is cut at the boundary."),
        ["day.dropped_after_end"] = new(Text: "This item starts after the broadcast day ends, so it will not air."),
        ["copy.source.missing"] = new(Text: "The material this item named is no longer in the library, so the copy carries it unresolved."),
        ["copy.time.shifted"] = new(Text: "Daylight saving moves this item's exact time on the target day; it was shifted to keep the running order."),
        ["copy.time.ambiguous"] = new(Text: "This exact time happens twice on the target day because the clocks go back; the earlier one was taken."),
        ["source.loudness.not_measured"] = new(Text: "This channel levels what it airs, but this item's loudness has never been measured."),
        ["source.missing_slate"] = new(Text: "The item could not be played, so the channel slate went out in its place."),
        ["source.missing_fallback"] = new(Text: "The item could not be played, so the channel fallback went out in its place."),
        ["schedule.rules.malformed"] = new(Text: "The rules preview could not be read.", CarriesDetail: true, CarriesCode: true),
        ["epg.export.malformed"] = new(Text: "The programme guide could not be read.", CarriesDetail: true, CarriesCode: true),
        // Media library.
        ["media.approval.missing"] = new(Text: "This material has not been approved for air."),
        ["media.do_not_air"] = new(Text: "This material is marked do-not-air."),
        ["media.rights.start_after_required_use"] = new(Text: "The rights for this material start after the time it is scheduled to air."),
        ["media.rights.end_before_required_use"] = new(Text: "The rights for this material end before the time it is scheduled to air."),
        ["media.location.offline"] = new(Text: "The storage holding this material is offline."),
        ["media.location.invalid_path"] = new(Text: "The storage holding this material has an unusable path."),
        ["media.revision.not_found"] = new(Text: "This version of the material is no longer in the library."),
        ["media.qc.verdict.invalid"] = new(Text: "The quality-control verdict on this material could not be read."),
        ["media.qc.warning"] = new(Text: "Quality control passed this material with warnings."),
        ["media.file.empty"] = new(Text: "The file is empty."),
        ["media.file.growing"] = new(Text: "The file is still being written; ingest waits until it stops growing."),
        ["media.io.failed"] = new(Text: "The file could not be read.", CarriesDetail: true),
        ["media.path.root_missing"] = new(Text: "The folder this material was taken from no longer exists."),
        ["media.probe.failed"] = new(Text: "The file could not be inspected, so nothing is known about what is in it.", CarriesDetail: true),
        ["media.ingest.failed"] = new(Text: "The material could not be taken into the library.", CarriesDetail: true),
        ["media.storage.unavailable"] = new(Text: "The storage did not answer.", CarriesDetail: true),
        ["media.storage.access_denied"] = new(Text: "The storage refused access. Check the account the host runs as.", CarriesDetail: true),
        ["media.storage.timeout"] = new(Text: "The storage took too long to answer."),
        ["media.qc.failed"] = new(Text: "Quality control could not finish on this material.", CarriesDetail: true),
        ["media.qc.io_failed"] = new(Text: "Quality control could not read the file.", CarriesDetail: true),
        // Live inputs.
        ["live_input.not_found"] = new(Text: "That live input no longer exists."),
        ["live_input.disabled"] = new(Text: "That live input is switched off."),
        ["live_input.invalid"] = new(Text: "The live input could not be saved.", CarriesDetail: true, CarriesCode: true),
        ["live_input.failed"] = new(Text: "The live input could not be saved.", CarriesDetail: true, CarriesCode: true),
        ["live_input.revision.conflict"] = new(Text: "The live input was changed elsewhere. Refresh and try again."),
        ["live_input.configuration.on_air"] = new(Text: "Stop the channels using this input before changing it."),
        ["live_input.constraint.failed"] = new(Text: "Another live input already uses this name or address."),
        ["live_input.passphrase_not_supported"] = new(Text: "Only SRT inputs take a passphrase."),
        ["live_input.passphrase_unavailable"] = new(Text: "This input's passphrase is not on this machine, so it cannot be opened."),
        ["live_input.probe_failed"] = new(Text: "The live input did not answer when it was checked.", CarriesDetail: true),
        // Engine.
        ["engine.program.failed"] = new(Text: "The channel programme stopped with an error.", CarriesDetail: true),
        ["engine.source.prepare_failed"] = new(Text: "The next item could not be prepared for air.", CarriesDetail: true),
        ["engine.source.prepare_cancelled"] = new(Text: "Preparing the next item was cancelled."),
        ["engine.source.active_failed"] = new(Text: "The item on air stopped delivering frames.", CarriesDetail: true),
        ["engine.source.read_failed"] = new(Text: "The file on air could not be read to the end.", CarriesDetail: true),
        ["engine.source.unexpected_eof"] = new(Text: "The file on air ended earlier than the schedule expected."),
        ["engine.source.return_failed"] = new(Text: "The channel could not return to its scheduled source.", CarriesDetail: true),
        ["engine.live.decoder_failed"] = new(Text: "The live source's decoder stopped.", CarriesDetail: true),
        ["engine.live.read_failed"] = new(Text: "The live source could not be read.", CarriesDetail: true),
        ["engine.live.srt.not_ready"] = new(Text: "The SRT source is not ready. Check the connection and password, if set."),
        ["engine.live.loss_timeout"] = new(Text: "The live source went quiet for longer than it is allowed to."),
        ["engine.live.prepare_eof"] = new(Text: "The live source ended while it was being prepared."),
        ["engine.live.rtsp.transport_refused"] = new(Text: "The RTSP server refused the connection (461). Check TCP/UDP in the input settings."),
        ["live_input.save_outcome_unknown"] = new(Text: "The host did not confirm saving. The input may already be saved. Close this window, reconnect and check the input list before making another change."),
        ["engine.live.unexpected_eof"] = new(Text: "The live source ended without warning."),
        ["engine.break.prepare_failed"] = new(Text: "The advertising break could not be prepared.", CarriesDetail: true),
        ["engine.output.required_lost"] = new(Text: "A destination marked required stopped accepting the programme.", CarriesDetail: true),
        ["engine.preview.convert_failed"] = new(Text: "The programme preview frame could not be converted.", CarriesDetail: true),
        ["engine.preview.write_failed"] = new(Text: "The programme preview frame could not be written.", CarriesDetail: true),
        // Outputs.
        ["output.encoder.exited"] = new(Text: "The output encoder stopped.", CarriesDetail: true),
        ["output.encoder.write_failed"] = new(Text: "Frames could not be handed to the output encoder.", CarriesDetail: true),
        ["output.encoder.transport_failed"] = new(Text: "The output encoder could not deliver to its destination.", CarriesDetail: true),
        ["output.encoder.not_compiled"] = new(Text: "This build of FFmpeg was not compiled with that encoder."),
        ["output.encoder.platform_unsupported"] = new(Text: "That encoder does not run on this operating system."),
        ["output.encoder.probe_failed"] = new(Text: "That encoder is listed but did not survive a test encode; this machine probably has no card or driver for it.", CarriesDetail: true),
        ["output.protocol.probe_timeout"] = new(Text: "That protocol was not probed in time at start; it counts as unavailable until the probe runs again."),
        ["output.encoder.probe_timeout"] = new(Text: "That encoder was not probed in time at start; it counts as unavailable until the probe runs again."),
        ["output.protocol.unavailable"] = new(Text: "This build of FFmpeg cannot speak that protocol."),
        ["output.protocol.srt_runtime_unavailable"] = new(Text: "The SRT component is missing, damaged or incompatible with this computer."),
        ["output.endpoint.completion_failed"] = new(Text: "Complete delivery of the stream could not be confirmed."),
        ["output.endpoint.reconnecting"] = new(Text: "The destination dropped the connection; the host is reconnecting."),
        ["output.endpoint.tls_verification_failed"] = new(Text: "The destination certificate could not be verified. Check its certificate and the PC clock."),
        ["output.endpoint.tls_transport_failed"] = new(Text: "The secure destination connection failed. Check the network and destination server."),
        ["output.endpoint.tls_connect_timeout"] = new(Text: "The secure destination did not connect in time. Check availability and the connection timeout."),
        ["output.endpoint.backpressure"] = new(Text: "The destination is taking the stream more slowly than it is produced."),
        ["output.endpoint.restart_limit"] = new(Text: "The destination was reconnected too many times in a row and is now left alone."),
        ["output.endpoint.completed_after_failure"] = new(Text: "The destination stopped after a failure and is no longer being fed."),
        ["output.preflight.recording_folder_unwritable"] = new(Text: "The recording folder cannot be written.", CarriesDetail: true),
        ["output.preflight.recording_disk_full"] = new(Text: "The recording disk has no room left.", CarriesDetail: true),
        ["output.preflight.recording_disk_low"] = new(Text: "The recording disk is nearly full.", CarriesDetail: true),
        ["output.preflight.recording_keeps_everything"] = new(Text: "This recording deletes nothing, so it will fill the disk sooner or later."),
        ["output.preflight.passphrase_unavailable"] = new(Text: "This destination's passphrase is not on this machine, so it cannot be opened."),
        ["output.preflight.passphrase_not_supported"] = new(Text: "Only SRT destinations take a passphrase."),
        ["output.preflight.scte35_requires_variable_muxrate"] = new(Text: "SCTE-35 marks need a variable mux rate, and this destination is set to a fixed one."),
        // Graphics and branding.
        ["graphics.compose_failed"] = new(Text: "The branding layers could not be composed over the programme.", CarriesDetail: true),
        ["graphics.ffmpeg_failed"] = new(Text: "A branding layer could not be drawn.", CarriesDetail: true),
        ["graphics.ffmpeg_missing"] = new(Text: "The media runtime is missing, so branding layers cannot be drawn."),
        ["graphics.timeout"] = new(Text: "Drawing a branding layer took too long and was given up."),
        ["graphics.logo.unresolved"] = new(Text: "The picture this layer uses could not be found."),
        ["graphics.permission_check_failed"] = new(Text: "Could not verify permission to show this layer. It has been hidden; check the media library and the host connection to its database."),
        ["graphics.logo.not_a_file"] = new(Text: "The picture this layer names is not a file."),
        ["graphics.squeeze.not_a_file"] = new(Text: "The picture behind the squeeze-back is not a file."),
        ["graphics.short_frame"] = new(Text: "The drawn layer came back incomplete."),
        ["graphics.too_small"] = new(Text: "The layer is too small to appear on screen."),
        ["graphics.unknown_size"] = new(Text: "The size of the drawn layer could not be read."),
        ["branding.ffmpeg_missing"] = new(Text: "The media runtime is missing, so the branding preview cannot be rendered."),
        ["branding.encode_failed"] = new(Text: "The branding preview could not be encoded.", CarriesDetail: true),
        // Cue frames.
        ["cue.timeout"] = new(Text: "The cue frame took too long and was given up."),
        ["cue.ffmpeg_failed"] = new(Text: "The cue frame could not be taken.", CarriesDetail: true),
        ["cue.ffmpeg_missing"] = new(Text: "The media runtime is missing, so a cue frame cannot be taken."),
        ["cue.source.unknown"] = new(Text: "There is nothing resolved to take a cue frame from."),
        ["cue.live_not_supported"] = new(Text: "A live source has no cue frame to show before it starts."),
        // Host startup and runtime.
        ["host.startup.failed"] = new(Text: "The Playout host could not start.", CarriesDetail: true),
        ["host.ownership.unavailable"] = new(Text: "The saved output ownership information cannot be read. Channels were not started. Check the host data folder; do not delete this information to bypass the check."),
        ["host.encoder_probe.timeout"] = new(Text: "The encoder probe did not finish in time; encoders it did not reach count as unavailable until it runs again.", CarriesDetail: true),
        ["database.initialize.timeout"] = new(Text: "The Playout database took too long to open. Another copy of the host may still be holding it."),
        ["runtime.verify.failed"] = new(Text: "The pinned media runtime did not verify.", CarriesDetail: true),
        ["runtime.verify.timeout"] = new(Text: "Verifying the pinned media runtime took too long."),
        ["runtime.manifest.missing"] = new(Text: "The media runtime's manifest is missing, so the version on disk cannot be trusted."),
        ["runtime.manifest.unreadable"] = new(Text: "The media runtime's manifest could not be read.", CarriesDetail: true),
        ["runtime.manifest.malformed"] = new(Text: "The media runtime's manifest is not in a form this build understands."),
        ["runtime.manifest.incomplete"] = new(Text: "The media runtime's manifest does not list everything it should."),
        ["runtime.manifest.unsupported"] = new(Text: "The media runtime on disk is a version this build does not support."),
        // Backups.
        ["backup.missing"] = new(Text: "There is no file at that path."),
        ["backup.unreadable"] = new(Text: "The backup file could not be read.", CarriesDetail: true),
        ["backup.corrupt"] = new(Text: "The backup file is damaged."),
        ["backup.not_playout"] = new(Text: "That file is not a Playout backup."),
        ["backup.schema_missing"] = new(Text: "The backup does not say which schema it was written with."),
        ["backup.schema_newer"] = new(Text: "The backup was written by a newer version of the program. Update, then restore."),
        // Replication.
        ["replication.no_snapshot"] = new(Text: "The primary has not sent a copy yet."),
        ["replication.snapshot_unreachable"] = new(Text: "The primary's copy is not reachable from this machine, so the replica is older than it says."),
        ["replication.not_applied"] = new(Text: "The copy from the primary could not be applied.", CarriesDetail: true),
        ["replication.holding_air"] = new(Text: "This machine is on air, so it is not taking copies from the primary."),
        // Media inspection.
        ["probe.tool.missing"] = new(Text: "The media runtime's inspector is missing."),
        ["probe.tool.unavailable"] = new(Text: "The media runtime's inspector could not be started.", CarriesDetail: true),
        ["probe.process.failed"] = new(Text: "The inspector rejected the file.", CarriesDetail: true),
        ["probe.timeout"] = new(Text: "Inspecting the file took too long."),
        ["probe.cancelled"] = new(Text: "Inspecting the file was cancelled."),
        ["probe.source.empty"] = new(Text: "There is no path to inspect."),
        ["probe.output.malformed"] = new(Text: "The inspector's answer could not be read."),
        ["probe.output.too_large"] = new(Text: "The inspector's answer was too large to read."),
        ["probe.output.invalid_value"] = new(Text: "The inspector reported a value that makes no sense.", CarriesDetail: true),
        // Marks and triggers.
        ["scte35.pmt_unsupported"] = new(Text: "SCTE-35 marks cannot be inserted into this destination's stream"),
        ["trigger.stream_absent"] = new(Text: "The source the mark listener watches carries no audio to listen to."),
        ["trigger.audio_missing"] = new(Text: "Input audio is missing; audio marks cannot be detected."),
        ["trigger.clock_failed"] = new(Text: "Mark timing could not be determined. Check the input stream."),
        ["trigger.listener_failed"] = new(Text: "Input marks could not be read. Check the input stream."),
        ["trigger.queue_full"] = new(Text: "The mark queue is full. Some marks may have been missed."),
        ["trigger.listener_restarting"] = new(Text: "The mark listener stopped and is being started again."),
        ["trigger.listener_stop_unconfirmed"] = new(Text: "The mark listener could not confirm that it stopped. Reconnection is disabled. Check its processes before restarting the channel."),
        ["block.armed.event_trigger_unsupported"] = new(Text: "In a break that waits for a mark, items only follow one another. Remove the exact time, the join-in-progress or the deadline from this item."),
        ["schedule.publish.compile_failed"] = new(Text: "The day could not be compiled for air, so it stays a draft.", CarriesDetail: true),
        ["event.external_trigger.use_block"] = new(Text: "Waiting for a mark is set on an advertising break, not on an item. Put this item in a break that waits for the mark."),
        ["event.overrun_policy.ignored_before_hard_time"] = new(Text: "The next item starts at an exact time, and that time decides what happens if this one runs long; the overrun setting on this item will not be read."),
    };
}
