/*
 * Turns the result codes that the playout host reports into text a user can read. Catalog maps
 * each known code to a localization key. TryLocalize resolves that key through Localization.Get,
 * using the Text from PlayoutCodeText.Find, or the key itself, as the fallback. Describe wraps
 * that text with the code and the detail according to flags on the same Find result. Every case
 * Describe cannot resolve goes to Unknown, which starts from a generic localized message. The only
 * state is the read-only Catalog built once at type initialization, so the methods can be called
 * in any order.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Modules.BuiltIn;
using LibVLCSharp.Shared;
using LantaNix.Modules.Sdk;
using LantaNix.Playout.Contracts;
using LantaNix.Playout.Domain;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Static holder with no instance state, internal so only this assembly reaches it. The three
/// methods form a chain: Describe calls TryLocalize, and both of Describe's failure branches end in
/// Unknown. Changing the text shape Unknown produces therefore changes the message for every code
/// that is null, blank, missing from Catalog, or lacking a Find result. Changing Catalog changes
/// which codes reach the formatted branches at all.
/// </summary>
internal static class PlayoutHostCodes
{
    /// <summary>
    /// Returns localized text for a code listed in Catalog, or null when the code is null or not
    /// listed. Describe uses that null as its signal to switch to the generic message, so a
    /// maintainer adding codes must add them here for them to count as known. The lookup is ordinal
    /// and case-sensitive. A code with different casing or surrounding spaces, such as
    /// "Channel.Not_Found" or " channel.not_found", is not found and yields null. The result
    /// carries no code or detail; Describe adds those.
    /// </summary>
    internal static string? TryLocalize(string? code)
    {
        // This check must come before the dictionary lookup because Dictionary.TryGetValue throws
        // ArgumentNullException for a null key. Without it, a null code would raise an exception
        // instead of producing null, and Describe would never reach its generic message for a
        // missing code. Describe's later use of code! also relies on this line, since a non-null
        // result here implies a non-null code.
        if (code is null) return null;
        // Membership in Catalog, not a Find result, decides whether a code counts as known here. A
        // code that Find recognizes but Catalog lacks still returns null and ends up in Unknown.
        // The out key is the localization key, not the code. Many codes share one key:
        // channel.invalid, group.invalid, ipc.payload.malformed and others all map to
        // playoutHostRequestInvalid. Such codes localize to identical text, and only Describe's
        // code flag can tell them apart for the user.
        if (!Catalog.TryGetValue(code, out string? key)) return null;
        // Builds the fallback handed to Localization.Get: the Text of the Find result when Find
        // returns one, otherwise the localization key string itself. Example: if Find returned
        // null for the mapped code "group.not_empty", the fallback would be
        // "playoutGroupNotEmpty". Find is called again in Describe, so a code passes through Find
        // twice on the Describe path.
        string fallback = LantaNix.Playout.Contracts.Host.PlayoutCodeText.Find(code)?.Text ?? key;
        // Passes the key and the fallback to Localization.Get and returns its result unchanged,
        // without adding the code or the detail. Describe relies on getting bare text here,
        // because it appends the code and the detail itself according to the Find flags. Appending
        // them in this method as well would duplicate them in Describe's output.
        return Localization.Get(key, fallback);
    }

    /// <summary>
    /// Produces the complete message for a code and an optional detail. It gets the text from
    /// TryLocalize, then looks up the Find result again for its CarriesCode and CarriesDetail
    /// flags. The output takes one of four shapes: text alone, text with detail, text with code, or
    /// text with code and detail. Any miss along the way returns Unknown(code, detail) instead, so
    /// the raw code and detail still reach the user even when the code has no localized entry.
    /// </summary>
    internal static string Describe(string? code, string? detail)
    {
        // Resolves the text first. A null here means either a null code or one absent from
        // Catalog, and both cases go straight to the generic message below. This early exit also
        // gives the later code! its justification.
        string? localized = TryLocalize(code);
        // The original code and detail are passed through untouched. An unmapped code such as
        // "foo.bar" with detail "x" still appears in the generic message rather than being
        // dropped. A null or blank code with a usable detail shows just the detail.
        if (localized is null) return Unknown(code, detail);
        // Fetches the same Find result TryLocalize consulted, this time for its formatting flags.
        // The null-forgiving operator rests on the branch above: TryLocalize returns non-null only
        // after its own null check on code has passed. Reordering these steps or removing that
        // check would make this call receive a null code.
        LantaNix.Playout.Contracts.Host.PlayoutCodeText.Sentence? card =
            LantaNix.Playout.Contracts.Host.PlayoutCodeText.Find(code!);
        // A code can be in Catalog yet have no Find result. In that case TryLocalize still
        // produced text from the key fallback, but without flags this method cannot choose a
        // shape. It discards that text and reports the code through Unknown. Adding a code to
        // Catalog alone is therefore not enough to get a formatted localized message from
        // Describe; Find must also return a result for it.
        if (card is null) return Unknown(code, detail);
        // The detail is shown only when the Find result allows it and the detail has visible
        // content. An empty or whitespace-only detail is dropped. Any detail for a result whose
        // CarriesDetail is false is dropped too, however useful it may be. In those cases the
        // message falls back to the shorter shapes below, with no empty parentheses or trailing
        // colon.
        bool withDetail = card.CarriesDetail && !string.IsNullOrWhiteSpace(detail);
        // When the Find result carries the code, the code goes in parentheses after the text, and
        // a shown detail follows it after a colon and a space. Example: text T, code
        // "channel.not_found" and detail "id 7" give "T (channel.not_found: id 7)". With the
        // detail dropped, the same inputs give "T (channel.not_found)". This is the only branch
        // that exposes the raw code for a known entry.
        if (card.CarriesCode)
            return withDetail ? $"{localized} ({code}: {detail})" : $"{localized} ({code})";
        // Without the code flag, the code never appears. A shown detail alone goes in parentheses;
        // otherwise the bare localized text is returned. Example: text T with detail "x" gives "T
        // (x)", and with a blank detail, or CarriesDetail false, it gives just "T". Codes that
        // share a localization key and lack the code flag are therefore indistinguishable in this
        // output.
        return withDetail ? $"{localized} ({detail})" : localized;
    }

    /// <summary>
    /// Builds the generic message for anything Describe cannot resolve; being internal, it can also
    /// be called directly. It never consults Catalog or Find, so null, blank and unmapped codes are
    /// handled alike. Four outcomes, with G as the generic text: no usable parts give "G", a code
    /// only gives "G (code)", a detail only gives "G (detail)", and both give "G (code: detail)".
    /// The separators match Describe's code-carrying shape, so known and unknown messages read
    /// alike.
    /// </summary>
    internal static string Unknown(string? code, string? detail)
    {
        // The generic text comes from its own localization key with an English fallback string,
        // independent of Catalog. A base message is therefore available even when the code has no
        // entry and no Find result.
        string result = Localization.Get("playoutHostUnknownError", "Unknown host error");
        // Blank codes, including whitespace-only ones, become an empty string so they behave
        // exactly like null. Without this, a code of "  " would produce "G (  )". The
        // null-forgiving operator is sound because IsNullOrWhiteSpace has just returned false for
        // this branch.
        string text = string.IsNullOrWhiteSpace(code) ? string.Empty : code!;
        // The detail is appended only when it has visible content. With no code, the detail stands
        // alone; otherwise it follows ": ". Example: code "x.y" and detail "z" give "x.y: z",
        // while a null code and detail "z" give "z" with no leading colon or space.
        if (!string.IsNullOrWhiteSpace(detail))
            text = text.Length == 0 ? detail! : text + ": " + detail;
        // An empty combined text means neither part was usable, so the generic text is returned as
        // it is. Otherwise the combined text is wrapped in a single pair of parentheses after a
        // space. Example: generic text G, code "x.y" and detail "z" give "G (x.y: z)"; a null code
        // with detail "z" gives "G (z)".
        return text.Length == 0 ? result : result + " (" + text + ")";
    }

    /// <summary>
    /// Maps host result codes to localization keys, compared ordinally and case-sensitively. It is
    /// the gate TryLocalize checks: only codes listed here can be localized. The index-initializer
    /// syntax assigns rather than adds, so a repeated code would not throw at type initialization;
    /// the later entry would silently replace the earlier one. Keys are shared freely:
    /// channel.group.not_found and group.not_found both map to playoutGroupNoLongerExists. Editing
    /// one shared key's text changes every code mapped to it. Exposed as IReadOnlyDictionary, so
    /// callers cannot add entries through this type.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Catalog =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["channel.limit.reached"] = "playoutChannelLimitReached",
            ["channel.limit.on_air"] = "playoutChannelOnAirLimitReached",
            ["entitlement.free.redundancy"] = "playoutFreeRedundancy",
            ["entitlement.free.reports"] = "playoutFreeReports",
            ["entitlement.free.automation"] = "playoutFreeAutomation",
            ["entitlement.free.remote"] = "playoutFreeRemote",
            ["entitlement.free.outputs"] = "playoutFreeOutputs",
            ["entitlement.free.live_inputs"] = "playoutFreeLiveInputs",
            ["entitlement.free.graphics"] = "playoutFreeGraphics",
            ["entitlement.free.ad_markers"] = "playoutFreeAdMarkers",
            ["entitlement.free.recording"] = "playoutFreeRecording",
            ["group.name.exists"] = "playoutGroupNameExists",
            ["channel.day_start.invalid"] = "playoutDayStartInvalid",
            ["entitlement.playout.required"] = "playoutEntitlementRequired",
            ["channel.group.not_found"] = "playoutGroupNoLongerExists",
            ["channel.not_found"] = "playoutChannelNoLongerExists",
            ["channel.revision.conflict"] = "playoutChannelChanged",
            ["group.revision.conflict"] = "playoutGroupChanged",
            ["group.not_found"] = "playoutGroupNoLongerExists",
            ["group.not_empty"] = "playoutGroupNotEmpty",
            ["channel.delete.state_blocked"] = "playoutChannelDeleteStateBlocked",
            ["channel.delete.has_schedules"] = "playoutHostChannelHasSchedules",
            ["schedule.day.on_air"] = "playoutHostScheduleDayOnAir",
            ["schedule.day.not_found"] = "playoutHostScheduleDayNotFound",
            ["host.shutdown.not_implemented"] = "playoutHostShutdownNotImplemented",
            ["host.shutdown.channels_on_air"] = "playoutHostShutdownChannelsOnAir",
            ["host.shutdown.pending"] = "playoutHostShutdownPending",
            ["channel.update.state_blocked"] = "playoutChannelUpdateStateBlocked",
            ["channel.invalid"] = "playoutHostRequestInvalid",
            ["channel.delete.invalid"] = "playoutHostRequestInvalid",
            ["channel.move.invalid"] = "playoutHostRequestInvalid",
            ["channel.order.invalid"] = "playoutHostRequestInvalid",
            ["group.invalid"] = "playoutHostRequestInvalid",
            ["group.delete.invalid"] = "playoutHostRequestInvalid",
            ["group.order.invalid"] = "playoutHostRequestInvalid",
            ["alert.request.invalid"] = "playoutHostRequestInvalid",
            ["alert.not_open"] = "playoutHostAlertNotOpen",
            ["as_run.not_found"] = "playoutHostAsRunNotFound",
            ["as_run.note.invalid"] = "playoutHostRequestInvalid",
            ["backup.request.invalid"] = "playoutHostRequestInvalid",
            ["backup.path.invalid"] = "playoutHostBackupPathInvalid",
            ["path.outside_allowed_roots"] = "playoutHostPathOutsideRoots",
            ["backup.failed"] = "playoutHostBackupFailed",
            ["restore.request.invalid"] = "playoutHostRequestInvalid",
            ["restore.path.invalid"] = "playoutHostBackupPathInvalid",
            ["restore.failed"] = "playoutHostRestoreFailed",
            ["restore.channel_on_air"] = "playoutHostRestoreChannelOnAir",
            ["support_bundle.request.invalid"] = "playoutHostRequestInvalid",
            ["support_bundle.path.invalid"] = "playoutHostSupportBundlePathInvalid",
            ["support_bundle.failed"] = "playoutHostSupportBundleFailed",
            ["branding.request.invalid"] = "playoutHostRequestInvalid",
            ["branding.render_failed"] = "playoutHostBrandingRenderFailed",
            ["graphics.preset.empty"] = "playoutHostPresetEmpty",
            ["graphics.preset.invalid"] = "playoutHostPresetInvalid",
            ["fonts.request.invalid"] = "playoutHostFontsRequestInvalid",
            ["operations.request.invalid"] = "playoutHostRequestInvalid",
            ["operations.limit.invalid"] = "playoutHostRequestInvalid",
            ["operations.export.invalid"] = "playoutHostRequestInvalid",
            ["operations.export.channel_missing"] = "playoutChannelNoLongerExists",
            ["operations.export.date_invalid"] = "playoutHostExportDateInvalid",
            ["operations.export.range_inverted"] = "playoutHostExportRangeInverted",
            ["epg.export.channel_missing"] = "playoutChannelNoLongerExists",
            ["epg.export.date_invalid"] = "playoutHostExportDateInvalid",
            ["epg.export.range_inverted"] = "playoutHostExportRangeInverted",
            ["epg.export.range_too_long"] = "playoutHostExportRangeTooLong",
            ["host.command.failed"] = "playoutHostCommandFailed",
            ["ipc.payload.malformed"] = "playoutHostRequestInvalid",
            ["ipc.request.unsupported"] = "playoutHostRequestInvalid",
            ["ipc.request_id.invalid"] = "playoutHostRequestInvalid",
            ["workspace.database.not_ready"] = "playoutHostDatabaseNotReady",
            ["secret.protection_unavailable"] = "playoutHostSecretProtectionUnavailable",
            ["schedule.revision.conflict"] = "playoutScheduleChanged",
            ["schedule.protected.locked"] = "playoutScheduleProtectedLocked",
            ["schedule.publish.blocked"] = "playoutSchedulePublishBlocked",
            ["schedule.not_found"] = "playoutScheduleNotFound",
            ["schedule.version.not_found"] = "playoutScheduleVersionNotFound",
            ["schedule.channel.not_found"] = "playoutChannelNoLongerExists",
            ["schedule.already_exists"] = "playoutHostScheduleExists",
            ["schedule.draft.exists"] = "playoutHostDraftExists",
            ["schedule.not_published"] = "playoutRuntimeScheduleRequired",
            ["schedule.constraint.failed"] = "playoutHostConstraintFailed",
            ["schedule.invalid"] = "playoutHostRequestInvalid",
            ["schedule.failed"] = "playoutHostScheduleFailed",
            ["schedule.rule.invalid"] = "playoutHostRequestInvalid",
            ["schedule.rule.conflict"] = "playoutHostRuleChanged",
            ["schedule.rule.missing"] = "playoutHostRuleMissing",
            ["schedule.template.not_found"] = "playoutHostTemplateMissing",
            ["media.slate.runtime_not_ready"] = "playoutHostSlateRuntimeNotReady",
            ["media.slate.ingest_failed"] = "playoutHostSlateIngestFailed",
            ["schedule.rules.none"] = "playoutRulesNone",
            ["schedule.rules.no_draft"] = "playoutHostRulesNoDraft",
            ["schedule.rules.draft_changed"] = "playoutHostRulesDraftChanged",
            ["schedule.rules.channel_missing"] = "playoutChannelNoLongerExists",
            ["media.revision.conflict"] = "playoutMediaChanged",
            ["media.not_found"] = "playoutMediaNoLongerExists",
            ["media.path.access_denied"] = "playoutMediaAccessDenied",
            ["media.path.unavailable"] = "playoutMediaPathUnavailable",
            ["media.file.missing"] = "playoutMediaMissing",
            ["media.file.changed"] = "playoutMediaQcSourceChanged",
            ["media.qc.runtime_not_ready"] = "playoutMediaQcRuntimeNotReady",
            ["media.relink.mismatch"] = "playoutMediaRelinkMismatch",
            ["media.invalid"] = "playoutMediaInvalid",
            ["media.constraint.failed"] = "playoutHostConstraintFailed",
            ["media.failed"] = "playoutHostMediaFailed",
            ["output.not_found"] = "playoutHostOutputNotFound",
            ["output.revision.conflict"] = "playoutHostOutputChanged",
            ["output.configuration.on_air"] = "playoutHostOutputOnAir",
            ["output.capability.unavailable"] = "playoutHostOutputCapabilityUnavailable",
            ["output.capabilities.not_ready"] = "playoutHostOutputCapabilitiesNotReady",
            ["output.constraint.failed"] = "playoutHostConstraintFailed",
            ["output.passphrase_not_supported"] = "playoutHostPassphraseNotSupported",
            ["output.invalid"] = "playoutHostRequestInvalid",
            ["output.failed"] = "playoutHostOutputFailed",
            ["output.preflight.no_enabled_variant"] = "playoutOutputPreflightNoVariant",
            ["output.preflight.capabilities_clock_invalid"] = "playoutOutputPreflightClock",
            ["output.preflight.capabilities_stale"] = "playoutOutputPreflightStale",
            ["output.preflight.encoder_unavailable"] = "playoutOutputPreflightEncoder",
            ["output.preflight.audio_encoder_unavailable"] = "playoutOutputPreflightAudio",
            ["output.preflight.no_enabled_endpoint"] = "playoutOutputPreflightNoEndpoint",
            ["output.preflight.no_required_endpoint"] = "playoutOutputPreflightNoRequired",
            ["output.preflight.endpoint_variant_mismatch"] = "playoutOutputPreflightMismatch",
            ["output.preflight.protocol_unavailable"] = "playoutOutputPreflightProtocol",
            ["output.preflight.srt_runtime_unavailable"] = "playoutCodeSrtRuntimeUnavailable",
            ["first_air.srt_input_invalid"] = "playoutFirstAirSrtInputInvalid",
            ["first_air.srt_output_invalid"] = "playoutFirstAirSrtOutputInvalid",
            ["first_air.srt_runtime_unavailable"] = "playoutFirstAirSrtRuntimeUnavailable",
            ["first_air.srt_runtime_check_timeout"] = "playoutFirstAirSrtRuntimeTimeout",
            ["first_air.srt_preflight_not_supported"] = "playoutFirstAirSrtHostUpdate",
            ["first_air.srt_preflight_invalid_request"] = "playoutFirstAirSrtCheckInvalid",
            ["first_air.srt_preflight_malformed"] = "playoutFirstAirSrtCheckInvalid",
            ["output.preflight.srt_runtime_check_timeout"] = "playoutCodeSrtRuntimeCheckTimeout",
            ["output.preflight.srt_options_invalid"] = "playoutCodeSrtOptionsInvalid",
            ["channel.recovery.superseded"] = "playoutCodeRecoverySuperseded",
            ["output.preflight.rtmp_codec_incompatible"] = "playoutOutputPreflightRtmp",
            ["output.preflight.rtmp_address_invalid"] = "playoutOutputPreflightRtmpAddressInvalid",
            ["output.preflight.srt_secret_adapter_unavailable"] = "playoutOutputPreflightSrtSecret",
            ["output.preflight.udp_packet_size_nonstandard"] = "playoutOutputPreflightUdpPacket",
            ["output.preflight.mpegts_muxrate_too_low"] = "playoutOutputPreflightMuxRate",
            ["output.preflight.duplicate_destination"] = "playoutOutputPreflightDuplicate",
            ["channel.preflight.schedule_not_published"] = "playoutRuntimeScheduleRequired",
            ["channel.preflight.fallback_unavailable"] = "playoutRuntimeFallbackRequired",
            ["channel.preflight.slate_unavailable"] = "playoutHostPreflightSlateUnavailable",
            ["channel.preflight.format_changed"] = "playoutRuntimeRepublishFormat",
            ["channel.preflight.source_offline"] = "playoutRuntimeSourceOffline",
            ["channel.preflight.output_reservation_missing"] = "playoutRuntimeOutputChanged",
            ["channel.preflight.output_reservation_changed"] = "playoutHostPreflightOutputReservationChanged",
            ["channel.preflight.schedule_version_missing"] = "playoutHostPreflightVersionMissing",
            ["channel.preflight.outside_execution_plan"] = "playoutHostPreflightOutsidePlan",
            ["channel.preflight.protocol_too_new"] = "playoutHostPreflightProtocolTooNew",
            ["channel.preflight.source_adapter_unavailable"] = "playoutHostPreflightSourceAdapter",
            ["channel.preflight.live_input_invalid"] = "playoutHostPreflightLiveInputInvalid",
            ["channel.preflight.blocked"] = "playoutHostPreflightBlocked",
            ["channel.preflight.failed"] = "playoutHostPreflightFailed",
            ["channel.live_input.passphrase_unavailable"] = "playoutHostLiveInputPassphraseUnavailable",
            ["channel.output.preflight_blocked"] = "playoutOutputPreflightBlocked",
            ["channel.runtime.not_ready"] = "playoutRuntimeHostNotReady",
            ["channel.runtime.state_invalid"] = "playoutRuntimeStateInvalid",
            ["channel.start.cancelled"] = "playoutChannelStartCancelled",
            ["channel.output.stop_unconfirmed"] = "playoutRuntimeStopUnconfirmed",
            ["channel.ownership.pending"] = "playoutOwnershipPending",
            ["channel.ownership.other_host"] = "playoutOwnershipOtherHost",
            ["channel.ownership.binding_required"] = "playoutOwnershipBindingRequired",
            ["channel.ownership.operation_required"] = "playoutOwnershipOperationRequired",
            ["channel.ownership.binding_invalid"] = "playoutOwnershipBindingInvalid",
            ["channel.ownership.binding_conflict"] = "playoutOwnershipBindingConflict",
            ["channel.ownership.binding_peer_only"] = "playoutOwnershipBindingPeerOnly",
            ["channel.ownership.binding_target_active"] = "playoutOwnershipBindingTargetActive",
            ["channel.ownership.binding_agreement_unknown"] = "playoutOwnershipBindingAgreementUnknown",
            ["channel.runtime.invalid"] = "playoutHostRequestInvalid",
            ["channel.runtime.failed"] = "playoutRuntimeCommandFailed",
            ["channel.engine.failed"] = "playoutHostEngineFailed",
            ["channel.engine.timeout"] = "playoutHostEngineTimeout",
            ["channel.engine.io_failed"] = "playoutHostEngineIoFailed",
            ["output.hls.folder_in_use"] = "playoutHostHlsFolderInUse",
            ["output.hls.owner_unverified"] = "playoutHostHlsOwnerUnverified",
            ["output.hls.folder_unavailable"] = "playoutHostHlsFolderUnavailable",
            ["output.hls.cleanup_failed"] = "playoutHostHlsCleanupFailed",
            ["channel.media.offline"] = "playoutRuntimeSourceOffline",
            ["channel.media.access_denied"] = "playoutHostMediaAccessDenied",
            ["channel.host.interrupted"] = "playoutHostInterrupted",
            ["channel.rollover.failed"] = "playoutHostRolloverFailed",
            ["channel.rollover.slate_unavailable"] = "playoutHostRolloverSlateUnavailable",
            ["channel.control.not_on_fallback"] = "playoutControlNotOnFallback",
            ["schedule.next_day_missing"] = "playoutAlertNextDayMissing",
            ["schedule.join_failed"] = "playoutAlertScheduleJoinFailed",
            ["schedule.next_day.prepare_failed"] = "playoutAlertNextDayPrepareFailed",
            ["channel.control.not_on_air"] = "playoutControlNotOnAir",
            ["channel.control.already_held"] = "playoutControlAlreadyHeld",
            ["channel.control.not_held"] = "playoutControlNotHeld",
            ["channel.control.next_unavailable"] = "playoutControlNextUnavailable",
            ["channel.control.skip_on_air"] = "playoutControlSkipOnAir",
            ["channel.control.skip_unavailable"] = "playoutControlSkipUnavailable",
            ["channel.control.rejected"] = "playoutControlRejected",
            ["cue.failed"] = "playoutCuePreviewUnavailable",
            ["channel.journal.entries_lost"] = "playoutAlertJournalEntriesLost",
            ["channel.stopped"] = "playoutHostChannelStopped",
            ["schedule.action_ended"] = "playoutHostProgrammeItemEnded",
            ["schedule.day.changed"] = "playoutHostBroadcastDayChanged",
            ["source.early_eof"] = "playoutHostSourceEndedEarly",
            ["trigger.returned"] = "playoutHostProgrammeReturnedEarly",
            ["engine.output.slate"] = "playoutAsRunSlate",
            ["engine.source.fallback_active"] = "playoutAlertFallbackActive",
            ["engine.source.upcoming_not_ready"] = "playoutAlertUpcomingNotReady",
            ["graphics.failed"] = "playoutIssueGraphicsFailed",
            ["graphics.layer_failed"] = "playoutIssueGraphicsFailed",
            ["graphics.crawl.source_failed"] = "playoutIssueGraphicsSourceFailed",
            ["graphics.field_feed.failed"] = "playoutIssueGraphicsFieldFeedFailed",
            ["output.required_unavailable"] = "playoutAlertRequiredOutputLost",
            ["output.optional_unavailable"] = "playoutAlertOptionalOutputLost",
            ["output.variant_restarted"] = "playoutAlertVariantRestarted",
            ["output.variant_lost"] = "playoutAlertVariantLost",
            ["output.variant_restart_exhausted"] = "playoutOutputVariantRestartExhausted",
            ["output.variant_restart_failed"] = "playoutOutputVariantRestartFailed",
            ["channel.control_recording.no_font"] = "playoutIssueControlRecordingNoFont",
            ["block.missed"] = "playoutAlertBlockMissed",
            ["trigger.unclaimed"] = "playoutAlertTriggerUnclaimed",
            ["trigger.listener_degraded"] = "playoutAlertTriggerListener",
            ["redundancy.role.invalid"] = "playoutHostRedundancyRoleInvalid",
            ["redundancy.settings.invalid"] = "playoutHostRedundancySettingsInvalid",
            ["redundancy.peer.required"] = "playoutHostRedundancyPeerRequired",
            ["redundancy.role.not_standby"] = "playoutHostRedundancyRoleNotStandby",
            ["redundancy.key.too_short"] = "playoutHostRedundancyKeyTooShort",
            ["redundancy.key.missing"] = "playoutHostRedundancyKeyMissing",
            ["redundancy.peer.unreachable"] = "playoutHostRedundancyPeerUnreachable",
            ["redundancy.peer.stop_unconfirmed"] = "playoutHostRedundancyStopUnconfirmed",
            ["redundancy.peer.unauthenticated"] = "playoutHostRedundancyPeerUnauthenticated",
            ["redundancy.peer.identity_required"] = "playoutHostRedundancyIdentityRequired",
            ["redundancy.target.not_ready"] = "playoutHostRedundancyTargetNotReady",
            ["redundancy.peer.identity_mismatch"] = "playoutHostRedundancyIdentityMismatch",
            ["redundancy.peer.certificate_mismatch"] = "playoutHostRedundancyCertificateMismatch",
            ["redundancy.command.not_allowed"] = "playoutHostRedundancyCommandNotAllowed",
            ["redundancy.listener.unavailable"] = "playoutHostRedundancyListenerUnavailable",
            ["replication.unreachable"] = "playoutHostReplicationUnreachable",
            ["monitor.settings.invalid"] = "playoutHostMonitorSettingsInvalid",
            ["monitor.token.required"] = "playoutHostMonitorTokenRequired",
            ["monitor.token.too_short"] = "playoutHostMonitorTokenTooShort",
            ["monitor.token.in_use"] = "playoutHostMonitorTokenInUse",
            ["monitor.port.unavailable"] = "playoutHostMonitorPortUnavailable",
            ["output.preflight.hls_folder_unwritable"] = "playoutHostHlsFolderUnwritable",
            ["output.preflight.hls_gop_longer_than_segment"] = "playoutHostHlsGopLongerThanSegment",
            ["output.preflight.format_beyond_measured_budget"] = "playoutHostFormatBeyondBudget",
            ["block.trigger.empty"] = "playoutCodeBlockTriggerEmpty",
            ["block.trigger.duplicate"] = "playoutCodeBlockTriggerDuplicate",
            ["block.trigger.conflicts_with_hard_time"] = "playoutCodeBlockTriggerHardTime",
            ["block.external_trigger.unsupported"] = "playoutCodeBlockExternalUnsupported",
            ["block.external_trigger.no_source"] = "playoutCodeBlockExternalNoSource",
            ["block.armed.fill_ignored"] = "playoutCodeBlockArmedFillIgnored",
            ["gap.hold_previous"] = "playoutCodeGapHoldPrevious",
            ["gap.hold_without_previous"] = "playoutCodeGapHoldWithoutPrevious",
            ["rundown.not_published"] = "playoutCodeRundownNotPublished",
            ["rundown.integrity_mismatch"] = "playoutCodeRundownIntegrityMismatch",
            ["rundown.validation_blocked"] = "playoutCodeRundownValidationBlocked",
            ["day.slate.before_first_item"] = "playoutCodeDaySlateBeforeFirst",
            ["day.slate.after_last_item"] = "playoutCodeDaySlateAfterLast",
            ["day.trimmed_at_end"] = "playoutCodeDayTrimmedAtEnd",
            ["day.dropped_after_end"] = "playoutCodeDayDroppedAfterEnd",
            ["copy.source.missing"] = "playoutCodeCopySourceMissing",
            ["copy.time.shifted"] = "playoutCodeCopyTimeShifted",
            ["copy.time.ambiguous"] = "playoutCodeCopyTimeAmbiguous",
            ["source.loudness.not_measured"] = "playoutCodeSourceLoudnessNotMeasured",
            ["source.missing_slate"] = "playoutCodeSourceMissingSlate",
            ["source.missing_fallback"] = "playoutCodeSourceMissingFallback",
            ["schedule.rules.malformed"] = "playoutCodeScheduleRulesMalformed",
            ["epg.export.malformed"] = "playoutCodeEpgExportMalformed",
            ["media.approval.missing"] = "playoutCodeMediaApprovalMissing",
            ["media.do_not_air"] = "playoutCodeMediaDoNotAir",
            ["media.rights.start_after_required_use"] = "playoutCodeMediaRightsNotYet",
            ["media.rights.end_before_required_use"] = "playoutCodeMediaRightsExpired",
            ["media.location.offline"] = "playoutCodeMediaLocationOffline",
            ["media.location.invalid_path"] = "playoutCodeMediaLocationInvalidPath",
            ["media.revision.not_found"] = "playoutCodeMediaRevisionNotFound",
            ["media.qc.verdict.invalid"] = "playoutCodeMediaQcVerdictInvalid",
            ["media.qc.warning"] = "playoutCodeMediaQcWarning",
            ["media.file.empty"] = "playoutCodeMediaFileEmpty",
            ["media.file.growing"] = "playoutCodeMediaFileGrowing",
            ["media.io.failed"] = "playoutCodeMediaIoFailed",
            ["media.path.root_missing"] = "playoutCodeMediaPathRootMissing",
            ["media.probe.failed"] = "playoutCodeMediaProbeFailed",
            ["media.ingest.failed"] = "playoutCodeMediaIngestFailed",
            ["media.storage.unavailable"] = "playoutCodeMediaStorageUnavailable",
            ["media.storage.access_denied"] = "playoutCodeMediaStorageAccessDenied",
            ["media.storage.timeout"] = "playoutCodeMediaStorageTimeout",
            ["media.qc.failed"] = "playoutCodeMediaQcFailed",
            ["media.qc.io_failed"] = "playoutCodeMediaQcIoFailed",
            ["live_input.authentication.invalid"] = "playoutCodeLiveAuthInvalid",
            ["live_input.authentication.protection_unavailable"] = "playoutCodeLiveAuthProtectionUnavailable",
            ["live_input.authentication.save_failed"] = "playoutCodeLiveAuthSaveFailed",
            ["live_input.authentication_unavailable"] = "playoutCodeLiveAuthUnavailable",
            ["engine.live.authentication_unavailable"] = "playoutCodeEngineLiveAuthUnavailable",
            ["engine.live.authentication_failed"] = "playoutCodeEngineLiveRtspAuthFailed",
            ["engine.live.rtsp.exchange_invalid"] = "playoutCodeEngineLiveRtspExchangeInvalid",
            ["engine.live.connect_timeout"] = "playoutCodeEngineLiveConnectTimeout",
            ["engine.live.authentication.invalid_profile"] = "playoutCodeEngineLiveAuthInvalidProfile",
            ["engine.live.authentication.secret_unavailable"] = "playoutCodeEngineLiveAuthSecretUnavailable",
            ["engine.live.tls_verification_failed"] = "playoutCodeEngineLiveTlsVerificationFailed",
            ["engine.live.tls_transport_failed"] = "playoutCodeEngineLiveTlsTransportFailed",
            ["engine.live.tls_connect_timeout"] = "playoutCodeEngineLiveTlsConnectTimeout",
            ["engine.live.tls_redirect_refused"] = "playoutCodeEngineLiveTlsRedirectRefused",
            ["engine.live.tls_trust_unavailable"] = "playoutCodeEngineLiveTlsTrustUnavailable",
            ["engine.live.tls_trust_missing"] = "playoutCodeEngineLiveTlsTrustMissing",
            ["engine.live.tls_trust_invalid"] = "playoutCodeEngineLiveTlsTrustInvalid",
            ["engine.live.authentication.http_failed"] = "playoutCodeEngineLiveAuthHttpFailed",
            ["engine.live.authentication.http_rejected"] = "playoutCodeEngineLiveAuthHttpRejected",
            ["engine.live.authentication.redirect_failed"] = "playoutCodeEngineLiveAuthRedirectFailed",
            ["engine.live.authentication.origin_refused"] = "playoutCodeEngineLiveAuthOriginRefused",
            ["engine.live.authentication.playlist_refused"] = "playoutCodeEngineLiveAuthPlaylistRefused",
            ["engine.live.authentication.key_refused"] = "playoutCodeEngineLiveAuthKeyRefused",
            ["engine.live.authentication.body_limit"] = "playoutCodeEngineLiveAuthBodyLimit",
            ["engine.live.authentication.range_refused"] = "playoutCodeEngineLiveAuthRangeRefused",
            ["engine.live.authentication.body_incomplete"] = "playoutCodeEngineLiveAuthBodyIncomplete",
            ["engine.live.authentication.request_cancelled"] = "playoutCodeEngineLiveAuthRequestCancelled",
            ["engine.live.authentication.relay_failed"] = "playoutCodeEngineLiveAuthRelayFailed",
            ["engine.live.authentication.route_unavailable"] = "playoutCodeEngineLiveAuthRouteUnavailable",
            ["engine.live.authentication.route_limit"] = "playoutCodeEngineLiveAuthRouteLimit",
            ["host.encoders.checking"] = "playoutCodeHostEncodersChecking",
            ["host.channels.recovering"] = "playoutCodeHostChannelsRecovering",
            ["live_input.not_found"] = "playoutCodeLiveInputNotFound",
            ["live_input.disabled"] = "playoutCodeLiveInputDisabled",
            ["live_input.invalid"] = "playoutCodeLiveInputInvalid",
            ["live_input.failed"] = "playoutCodeLiveInputFailed",
            ["live_input.revision.conflict"] = "playoutCodeLiveInputRevisionConflict",
            ["live_input.configuration.on_air"] = "playoutCodeLiveInputOnAir",
            ["live_input.constraint.failed"] = "playoutCodeLiveInputConstraint",
            ["live_input.passphrase_not_supported"] = "playoutCodeLiveInputPassphraseUnsupported",
            ["live_input.passphrase_unavailable"] = "playoutCodeLiveInputPassphraseUnavailable",
            ["live_input.probe_failed"] = "playoutCodeLiveInputProbeFailed",
            ["engine.program.failed"] = "playoutCodeEngineProgramFailed",
            ["engine.source.prepare_failed"] = "playoutCodeEngineSourcePrepareFailed",
            ["engine.source.prepare_cancelled"] = "playoutCodeEngineSourcePrepareCancelled",
            ["engine.source.active_failed"] = "playoutCodeEngineSourceActiveFailed",
            ["engine.source.read_failed"] = "playoutCodeEngineSourceReadFailed",
            ["engine.source.unexpected_eof"] = "playoutCodeEngineSourceUnexpectedEof",
            ["engine.source.return_failed"] = "playoutCodeEngineSourceReturnFailed",
            ["engine.live.decoder_failed"] = "playoutCodeEngineLiveDecoderFailed",
            ["engine.live.read_failed"] = "playoutCodeEngineLiveReadFailed",
            ["engine.live.srt.not_ready"] = "playoutCodeEngineLiveSrtNotReady",
            ["engine.live.loss_timeout"] = "playoutCodeEngineLiveLossTimeout",
            ["engine.live.prepare_eof"] = "playoutCodeEngineLivePrepareEof",
            ["engine.live.rtsp.transport_refused"] = "playoutCodeEngineLiveRtspTransportRefused",
            ["live_input.save_outcome_unknown"] = "playoutLiveInputSaveOutcomeUnknown",
            ["engine.live.unexpected_eof"] = "playoutCodeEngineLiveUnexpectedEof",
            ["engine.break.prepare_failed"] = "playoutCodeEngineBreakPrepareFailed",
            ["engine.output.required_lost"] = "playoutCodeEngineRequiredOutputLost",
            ["engine.preview.convert_failed"] = "playoutCodeEnginePreviewConvertFailed",
            ["engine.preview.write_failed"] = "playoutCodeEnginePreviewWriteFailed",
            ["output.encoder.exited"] = "playoutCodeOutputEncoderExited",
            ["output.encoder.write_failed"] = "playoutCodeOutputEncoderWriteFailed",
            ["output.encoder.transport_failed"] = "playoutCodeOutputEncoderTransportFailed",
            ["output.encoder.not_compiled"] = "playoutCodeOutputEncoderNotCompiled",
            ["output.encoder.platform_unsupported"] = "playoutCodeOutputEncoderPlatformUnsupported",
            ["output.encoder.probe_failed"] = "playoutCodeOutputEncoderProbeFailed",
            ["output.protocol.probe_timeout"] = "playoutCodeOutputProtocolProbeTimeout",
            ["output.encoder.probe_timeout"] = "playoutCodeOutputEncoderProbeTimeout",
            ["output.protocol.unavailable"] = "playoutCodeOutputProtocolUnavailable",
            ["output.protocol.srt_runtime_unavailable"] = "playoutCodeSrtRuntimeUnavailable",
            ["output.endpoint.completion_failed"] = "playoutCodeOutputCompletionFailed",
            ["output.endpoint.reconnecting"] = "playoutCodeOutputEndpointReconnecting",
            ["output.endpoint.tls_verification_failed"] = "playoutCodeOutputTlsVerificationFailed",
            ["output.endpoint.tls_transport_failed"] = "playoutCodeOutputTlsTransportFailed",
            ["output.endpoint.tls_connect_timeout"] = "playoutCodeOutputTlsConnectTimeout",
            ["output.endpoint.backpressure"] = "playoutCodeOutputEndpointBackpressure",
            ["output.endpoint.restart_limit"] = "playoutCodeOutputEndpointRestartLimit",
            ["output.endpoint.completed_after_failure"] = "playoutCodeOutputEndpointCompletedAfterFailure",
            ["output.preflight.recording_folder_unwritable"] = "playoutCodeOutputRecordingFolderUnwritable",
            ["output.preflight.recording_disk_full"] = "playoutCodeOutputRecordingDiskFull",
            ["output.preflight.recording_disk_low"] = "playoutCodeOutputRecordingDiskLow",
            ["output.preflight.recording_keeps_everything"] = "playoutCodeOutputRecordingKeepsEverything",
            ["output.preflight.passphrase_unavailable"] = "playoutCodeOutputPassphraseUnavailable",
            ["output.preflight.passphrase_not_supported"] = "playoutCodeOutputPassphraseNotSupported",
            ["output.preflight.scte35_requires_variable_muxrate"] = "playoutCodeOutputScte35Muxrate",
            ["graphics.compose_failed"] = "playoutCodeGraphicsComposeFailed",
            ["graphics.ffmpeg_failed"] = "playoutCodeGraphicsFfmpegFailed",
            ["graphics.ffmpeg_missing"] = "playoutCodeGraphicsFfmpegMissing",
            ["graphics.timeout"] = "playoutCodeGraphicsTimeout",
            ["graphics.logo.unresolved"] = "playoutCodeGraphicsLogoUnresolved",
            ["graphics.permission_check_failed"] = "playoutCodeGraphicsPermissionCheckFailed",
            ["graphics.logo.not_a_file"] = "playoutCodeGraphicsLogoNotAFile",
            ["graphics.squeeze.not_a_file"] = "playoutCodeGraphicsSqueezeNotAFile",
            ["graphics.short_frame"] = "playoutCodeGraphicsShortFrame",
            ["graphics.too_small"] = "playoutCodeGraphicsTooSmall",
            ["graphics.unknown_size"] = "playoutCodeGraphicsUnknownSize",
            ["branding.ffmpeg_missing"] = "playoutCodeBrandingFfmpegMissing",
            ["branding.encode_failed"] = "playoutCodeBrandingEncodeFailed",
            ["cue.timeout"] = "playoutCodeCueTimeout",
            ["cue.ffmpeg_failed"] = "playoutCodeCueFfmpegFailed",
            ["cue.ffmpeg_missing"] = "playoutCodeCueFfmpegMissing",
            ["cue.source.unknown"] = "playoutCodeCueSourceUnknown",
            ["cue.live_not_supported"] = "playoutCodeCueLiveNotSupported",
            ["host.startup.failed"] = "playoutCodeHostStartupFailed",
            ["host.ownership.unavailable"] = "playoutCodeHostOwnershipUnavailable",
            ["host.encoder_probe.timeout"] = "playoutCodeHostEncoderProbeTimeout",
            ["database.initialize.timeout"] = "playoutCodeDatabaseInitializeTimeout",
            ["runtime.verify.failed"] = "playoutCodeRuntimeVerifyFailed",
            ["runtime.verify.timeout"] = "playoutCodeRuntimeVerifyTimeout",
            ["runtime.manifest.missing"] = "playoutCodeRuntimeManifestMissing",
            ["runtime.manifest.unreadable"] = "playoutCodeRuntimeManifestUnreadable",
            ["runtime.manifest.malformed"] = "playoutCodeRuntimeManifestMalformed",
            ["runtime.manifest.incomplete"] = "playoutCodeRuntimeManifestIncomplete",
            ["runtime.manifest.unsupported"] = "playoutCodeRuntimeManifestUnsupported",
            ["backup.missing"] = "playoutCodeBackupMissing",
            ["backup.unreadable"] = "playoutCodeBackupUnreadable",
            ["backup.corrupt"] = "playoutCodeBackupCorrupt",
            ["backup.not_playout"] = "playoutCodeBackupNotPlayout",
            ["backup.schema_missing"] = "playoutCodeBackupSchemaMissing",
            ["backup.schema_newer"] = "playoutCodeBackupSchemaNewer",
            ["replication.no_snapshot"] = "playoutCodeReplicationNoSnapshot",
            ["replication.snapshot_unreachable"] = "playoutReplicationSnapshotUnreachable",
            ["replication.not_applied"] = "playoutCodeReplicationNotApplied",
            ["replication.holding_air"] = "playoutCodeReplicationHoldingAir",
            ["probe.tool.missing"] = "playoutCodeProbeToolMissing",
            ["probe.tool.unavailable"] = "playoutCodeProbeToolUnavailable",
            ["probe.process.failed"] = "playoutCodeProbeProcessFailed",
            ["probe.timeout"] = "playoutCodeProbeTimeout",
            ["probe.cancelled"] = "playoutCodeProbeCancelled",
            ["probe.source.empty"] = "playoutCodeProbeSourceEmpty",
            ["probe.output.malformed"] = "playoutCodeProbeOutputMalformed",
            ["probe.output.too_large"] = "playoutCodeProbeOutputTooLarge",
            ["probe.output.invalid_value"] = "playoutCodeProbeOutputInvalidValue",
            ["scte35.pmt_unsupported"] = "playoutAlertScte35Unsupported",
            ["trigger.stream_absent"] = "playoutCodeTriggerStreamAbsent",
            ["trigger.audio_missing"] = "playoutCodeTriggerAudioMissing",
            ["trigger.clock_failed"] = "playoutCodeTriggerClockFailed",
            ["trigger.listener_failed"] = "playoutCodeTriggerListenerFailed",
            ["trigger.queue_full"] = "playoutCodeTriggerQueueFull",
            ["trigger.listener_restarting"] = "playoutCodeTriggerListenerRestarting",
            ["trigger.listener_stop_unconfirmed"] = "playoutCodeTriggerListenerStopUnconfirmed",
            ["block.armed.event_trigger_unsupported"] = "playoutCodeBlockArmedEventTriggerUnsupported",
            ["schedule.publish.compile_failed"] = "playoutCodeSchedulePublishCompileFailed",
            ["event.external_trigger.use_block"] = "playoutCodeEventExternalTriggerUseBlock",
            ["event.overrun_policy.ignored_before_hard_time"] = "playoutCodeEventOverrunIgnoredBeforeHardTime",
        };
}
