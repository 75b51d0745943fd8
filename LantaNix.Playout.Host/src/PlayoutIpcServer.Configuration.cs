/*
 * Serves the configuration side of the IPC server and converts data in both directions between
 * contract payloads and domain objects. The reorder handler moves a channel group one slot earlier
 * or later by swapping its SortOrder with its neighbour, and saves both groups together. Request
 * payloads become live inputs, output variants and endpoints through strict enum parsing and
 * format presets. Capability checks compare a built variant or endpoint against what the host
 * detected, and the To* mappers turn domain objects back into summaries and DTOs. Shared state is
 * read from `_database`, `_snapshots`, `_outputCapabilities` and `MaximumChannels`.
 */
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using System.Text;
using System.Text.Json;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Returns a failure envelope for a missing group, a stale revision or an invalid order. A move
    /// past either end of the list is reported as success with code "group.order.unchanged" and a
    /// null neighbour.
    /// </summary>
    private async Task<IpcResponseEnvelope> HandleReorderGroupAsync(
        IpcRequestEnvelope request,
        string actor,
        CancellationToken cancellationToken)
    {
        // Runs before the payload is read, so nothing touches the database until it is ready and
        // the entitlement allows configuration.
        var unavailable = RejectConfigurationIfUnavailable(request.RequestId);
        if (unavailable is not null)
        {
            return unavailable;
        }

        try
        {
            // A null payload throws JsonException, and no catch below handles it, so it propagates
            // to the caller.
            var payload = JsonSerializer.Deserialize<ReorderPlayoutChannelGroupRequest>(
                request.Payload,
                PlayoutContractsJsonContext.Default.ReorderPlayoutChannelGroupRequest)
                ?? throw new JsonException("Reorder group payload is required.");
            var group = await _database.GetGroupAsync(payload.GroupId, cancellationToken);
            if (group is null)
            {
                return Failure(request.RequestId, "group.not_found", "The group no longer exists.");
            }

            // Optimistic concurrency check on the group before any change. The
            // DomainConcurrencyException is caught below and becomes "group.revision.conflict".
            if (group.Revision != payload.ExpectedRevision)
            {
                throw new DomainConcurrencyException(group.Id, payload.ExpectedRevision, group.Revision);
            }

            // The tie-breakers on name and then id give each group a fixed position even when
            // SortOrder values are equal. Without them, "earlier" and "later" could change between
            // calls.
            var groups = (await _database.ListGroupsAsync(cancellationToken))
                .OrderBy(item => item.SortOrder)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
            // Worked example: A=10, B=20, C=30 and a request to move B earlier. B is at index 1,
            // so the target is index 0 (A). B ends with 10 and A with 20.
            var index = Array.FindIndex(groups, item => item.Id == group.Id);
            var targetIndex = index + (payload.MoveEarlier ? -1 : 1);
            // index is -1 if the group is absent from the list. Moving the first group earlier or
            // the last group later also lands here. All of these cases are audited as "NoChange"
            // and nothing is saved.
            if (index < 0 || targetIndex < 0 || targetIndex >= groups.Length)
            {
                await _database.AppendAuditAsync(
                    Audit(actor, "group.reorder", group.Id, request.RequestId, "NoChange"), cancellationToken);
                return Success(
                    request.RequestId,
                    "group.order.unchanged",
                    JsonSerializer.SerializeToElement(
                        new ReorderPlayoutChannelGroupResponse(ToSummary(group), null),
                        PlayoutContractsJsonContext.Default.ReorderPlayoutChannelGroupResponse));
            }

            var neighbor = groups[targetIndex];
            // Both values are captured before ChangeSortOrder runs. The swap needs the group's
            // original order, and the save needs the neighbour's revision as it was read.
            var originalSortOrder = group.SortOrder;
            var neighborRevision = neighbor.Revision;
            // Swaps the two SortOrder values. Each object is checked against its own expected
            // revision.
            group.ChangeSortOrder(neighbor.SortOrder, payload.ExpectedRevision);
            neighbor.ChangeSortOrder(originalSortOrder, neighborRevision);
            // Both groups are written together with the expected revisions and the success audit
            // entry. A concurrent change surfaces as PlayoutPersistenceConflictException.
            await _database.SaveGroupOrderPairAsync(
                group,
                payload.ExpectedRevision,
                neighbor,
                neighborRevision,
                cancellationToken,
                Audit(actor, "group.reorder", group.Id, request.RequestId, "Succeeded"));
            return Success(
                request.RequestId,
                "group.reordered",
                JsonSerializer.SerializeToElement(
                    new ReorderPlayoutChannelGroupResponse(ToSummary(group), ToSummary(neighbor)),
                    PlayoutContractsJsonContext.Default.ReorderPlayoutChannelGroupResponse));
        }
        catch (PlayoutPersistenceConflictException)
        {
            // A save-time conflict and the earlier revision check give the client the same code
            // and message.
            return Failure(request.RequestId, "group.revision.conflict", "A group was changed by another client.");
        }
        catch (DomainConcurrencyException)
        {
            return Failure(request.RequestId, "group.revision.conflict", "A group was changed by another client.");
        }
        catch (ArgumentException exception)
        {
            // The exception message is returned to the client as is.
            return Failure(request.RequestId, "group.order.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Returns null when configuration may proceed. Otherwise it returns the first failure,
    /// checking database readiness before the entitlement.
    /// </summary>
    private IpcResponseEnvelope? RejectConfigurationIfUnavailable(string requestId)
    {
        if (!_snapshots.Get().DatabaseReady)
        {
            return Failure(requestId, "workspace.database.not_ready", "Channel data is still loading.");
        }

        // `is not > 0` is true for a null limit as well as for zero or a negative one, so a
        // missing entitlement is rejected too.
        if (MaximumChannels is not > 0)
        {
            return Failure(
                requestId,
                "entitlement.playout.required",
                "A signed Playout entitlement with max_channels is required.");
        }

        return null;
    }

    /// <summary>
    /// Builds a live input from a create request. Protocol, AudioMode and ReturnPolicy must parse
    /// to defined names, while SrtMode and RtspTransport may be blank and then become null. A bad
    /// name throws ArgumentException naming the payload property.
    /// </summary>
    private static LiveInput CreateLiveInput(
        CreatePlayoutLiveInputRequest payload,
        string id,
        long revision) =>
        new(
            id,
            payload.ChannelId,
            payload.Name,
            payload.Enabled,
            ParseOutputEnum<LiveInputProtocol>(payload.Protocol, nameof(payload.Protocol)),
            payload.SourceUri,
            ParseOutputEnum<LiveInputAudioMode>(payload.AudioMode, nameof(payload.AudioMode)),
            payload.ConnectTimeoutMilliseconds,
            payload.LossTimeoutMilliseconds,
            payload.PrerollMilliseconds,
            ParseOutputEnum<LiveInputReturnPolicy>(payload.ReturnPolicy, nameof(payload.ReturnPolicy)),
            ParseOptionalOutputEnum<LiveInputSrtMode>(payload.SrtMode, nameof(payload.SrtMode)),
            payload.SrtLatencyMilliseconds,
            payload.SrtStreamId,
            payload.PassphraseSecretReference,
            ParseOptionalOutputEnum<LiveInputRtspTransport>(payload.RtspTransport, nameof(payload.RtspTransport)),
            revision,
            payload.NormaliseLoudness);

    /// <summary>
    /// The update overload takes the passphrase reference from the caller instead of the payload.
    /// Authentication stays Anonymous with no secret unless the caller passes other values.
    /// </summary>
    private static LiveInput CreateLiveInput(
        UpdatePlayoutLiveInputRequest payload,
        string id,
        string? passphraseSecretReference,
        long revision,
        LiveInputAuthenticationMode authenticationMode = LiveInputAuthenticationMode.Anonymous,
        string? authenticationSecretReference = null) =>
        new(
            id,
            payload.ChannelId,
            payload.Name,
            payload.Enabled,
            ParseOutputEnum<LiveInputProtocol>(payload.Protocol, nameof(payload.Protocol)),
            payload.SourceUri,
            ParseOutputEnum<LiveInputAudioMode>(payload.AudioMode, nameof(payload.AudioMode)),
            payload.ConnectTimeoutMilliseconds,
            payload.LossTimeoutMilliseconds,
            payload.PrerollMilliseconds,
            ParseOutputEnum<LiveInputReturnPolicy>(payload.ReturnPolicy, nameof(payload.ReturnPolicy)),
            ParseOptionalOutputEnum<LiveInputSrtMode>(payload.SrtMode, nameof(payload.SrtMode)),
            payload.SrtLatencyMilliseconds,
            payload.SrtStreamId,
            passphraseSecretReference,
            ParseOptionalOutputEnum<LiveInputRtspTransport>(payload.RtspTransport, nameof(payload.RtspTransport)),
            revision,
            payload.NormaliseLoudness,
            authenticationMode,
            authenticationSecretReference);

    /// <summary>
    /// Builds an output variant from a create request. The format preset supplies width, height,
    /// frame rate and scan mode. The codec, encoder, rate control and audio codec strings are
    /// parsed strictly; other numbers pass through unchanged.
    /// </summary>
    private static OutputVariant CreateOutputVariant(
        CreatePlayoutOutputVariantRequest payload,
        string id,
        long revision)
    {
        // Only the dimensions, frame rate and scan mode of this ChannelFormat are used. Its pixel
        // format, colour, HDR and audio fields are ignored here.
        var format = CreateFormat(payload.FormatPreset);
        return new OutputVariant(
            id,
            payload.ChannelId,
            payload.Name,
            payload.Enabled,
            format.Width,
            format.Height,
            format.FrameRate,
            ToMediaScanMode(format.ScanMode),
            ParseOutputEnum<OutputVideoCodec>(payload.VideoCodec, nameof(payload.VideoCodec)),
            ParseOutputEnum<OutputEncoder>(payload.Encoder, nameof(payload.Encoder)),
            ParseOutputEnum<OutputRateControl>(payload.RateControl, nameof(payload.RateControl)),
            payload.VideoBitRateKbps,
            payload.MaximumVideoBitRateKbps,
            payload.GopFrames,
            ParseOutputEnum<OutputAudioCodec>(payload.AudioCodec, nameof(payload.AudioCodec)),
            payload.AudioBitRateKbps,
            payload.AudioSampleRate,
            payload.AudioLayout,
            revision,
            payload.EncoderDevice);
    }

    /// <summary>
    /// Mirror of the create overload for update requests; the two must stay in step so a variant
    /// reads the same after either path.
    /// </summary>
    private static OutputVariant CreateOutputVariant(
        UpdatePlayoutOutputVariantRequest payload,
        string id,
        long revision)
    {
        var format = CreateFormat(payload.FormatPreset);
        return new OutputVariant(
            id,
            payload.ChannelId,
            payload.Name,
            payload.Enabled,
            format.Width,
            format.Height,
            format.FrameRate,
            ToMediaScanMode(format.ScanMode),
            ParseOutputEnum<OutputVideoCodec>(payload.VideoCodec, nameof(payload.VideoCodec)),
            ParseOutputEnum<OutputEncoder>(payload.Encoder, nameof(payload.Encoder)),
            ParseOutputEnum<OutputRateControl>(payload.RateControl, nameof(payload.RateControl)),
            payload.VideoBitRateKbps,
            payload.MaximumVideoBitRateKbps,
            payload.GopFrames,
            ParseOutputEnum<OutputAudioCodec>(payload.AudioCodec, nameof(payload.AudioCodec)),
            payload.AudioBitRateKbps,
            payload.AudioSampleRate,
            payload.AudioLayout,
            revision,
            payload.EncoderDevice);
    }

    /// <summary>
    /// Builds an endpoint from a create request. Protocol and FailurePolicy are required enum
    /// names, and SrtMode may be blank and then becomes null.
    /// </summary>
    private static OutputEndpoint CreateOutputEndpoint(
        CreatePlayoutOutputEndpointRequest payload,
        string id,
        long revision) => new(
            id,
            payload.VariantId,
            payload.Name,
            payload.Enabled,
            payload.IsRequired,
            ParseOutputEnum<OutputProtocol>(payload.Protocol, nameof(payload.Protocol)),
            payload.Destination,
            payload.ReconnectInitialMilliseconds,
            payload.ReconnectMaximumMilliseconds,
            ParseOutputEnum<OutputFailurePolicy>(payload.FailurePolicy, nameof(payload.FailurePolicy)),
            ParseOptionalOutputEnum<SrtConnectionMode>(payload.SrtMode, nameof(payload.SrtMode)),
            payload.SrtLatencyMilliseconds,
            payload.SrtStreamId,
            payload.PassphraseSecretReference,
            payload.UdpPacketSize,
            payload.MpegTsServiceName,
            payload.MpegTsProviderName,
            payload.MpegTsServiceId,
            payload.MpegTsMuxRateKbps,
            payload.RetentionDays,
            revision,
            payload.Scte35Enabled);

    /// <summary>
    /// Update counterpart of the endpoint builder, with the same parsing rules.
    /// </summary>
    private static OutputEndpoint CreateOutputEndpoint(
        UpdatePlayoutOutputEndpointRequest payload,
        string id,
        long revision) => new(
            id,
            payload.VariantId,
            payload.Name,
            payload.Enabled,
            payload.IsRequired,
            ParseOutputEnum<OutputProtocol>(payload.Protocol, nameof(payload.Protocol)),
            payload.Destination,
            payload.ReconnectInitialMilliseconds,
            payload.ReconnectMaximumMilliseconds,
            ParseOutputEnum<OutputFailurePolicy>(payload.FailurePolicy, nameof(payload.FailurePolicy)),
            ParseOptionalOutputEnum<SrtConnectionMode>(payload.SrtMode, nameof(payload.SrtMode)),
            payload.SrtLatencyMilliseconds,
            payload.SrtStreamId,
            payload.PassphraseSecretReference,
            payload.UdpPacketSize,
            payload.MpegTsServiceName,
            payload.MpegTsProviderName,
            payload.MpegTsServiceId,
            payload.MpegTsMuxRateKbps,
            payload.RetentionDays,
            revision,
            payload.Scte35Enabled);

    /// <summary>
    /// A null or whitespace folder means no control recording, and the result is null. Otherwise
    /// the trimmed folder is made absolute with Path.GetFullPath, so a relative folder like "rec"
    /// resolves against the process's current directory. Retention defaults to 31 days.
    /// </summary>
    private static ControlRecordingPolicy? ReadControlRecording(string? folder, int? retentionDays)
    {
        return string.IsNullOrWhiteSpace(folder)
            ? null
            : new ControlRecordingPolicy(Path.GetFullPath(folder.Trim()), retentionDays ?? 31);
    }

    /// <summary>
    /// Parsing is case-sensitive. Enum.TryParse also accepts numeric strings, so IsDefined rejects
    /// numbers with no named member; for example, "99" fails unless some member equals 99.
    /// </summary>
    private static T ParseOutputEnum<T>(string value, string parameterName)
        where T : struct, Enum
    {
        if (!Enum.TryParse<T>(value, ignoreCase: false, out var result) || !Enum.IsDefined(result))
        {
            throw new ArgumentException($"Unsupported {typeof(T).Name} value '{value}'.", parameterName);
        }

        return result;
    }

    /// <summary>
    /// Throws when detection has not produced capabilities yet. The encoder, codec and device
    /// combination is checked before the audio codec, so the first problem found is the one
    /// reported.
    /// </summary>
    private void EnsureOutputCapability(OutputVariant variant)
    {
        var capabilities = _outputCapabilities
            ?? throw new OutputCapabilityUnavailableException("Output capability detection is not ready.");
        if (!capabilities.IsEncoderAvailable(
                variant.Encoder,
                variant.VideoCodec,
                variant.EncoderDevice))
        {
            throw new OutputCapabilityUnavailableException(
                $"{variant.Encoder} is not available for {variant.VideoCodec} on this Playout host.");
        }

        if (!capabilities.AudioCodecs.Contains(variant.AudioCodec))
        {
            throw new OutputCapabilityUnavailableException(
                $"{variant.AudioCodec} is not available on this Playout host.");
        }
    }

    /// <summary>
    /// Endpoints are checked only for protocol support.
    /// </summary>
    private void EnsureOutputCapability(OutputEndpoint endpoint)
    {
        var capabilities = _outputCapabilities
            ?? throw new OutputCapabilityUnavailableException("Output capability detection is not ready.");
        if (!capabilities.IsProtocolAvailable(endpoint.Protocol))
        {
            throw new OutputCapabilityUnavailableException(
                $"{endpoint.Protocol} is not available on this Playout host.");
        }
    }

    /// <summary>
    /// Blank input maps to null instead of an error. Any other text goes through the strict parser.
    /// </summary>
    private static T? ParseOptionalOutputEnum<T>(string? value, string parameterName)
        where T : struct, Enum => string.IsNullOrWhiteSpace(value)
            ? null
            : ParseOutputEnum<T>(value, parameterName);

    /// <summary>
    /// Translates the settings scan mode into the media scan mode. A value outside the three named
    /// cases throws ArgumentOutOfRangeException.
    /// </summary>
    private static VideoScanMode ToMediaScanMode(VideoScanModeSetting scanMode) => scanMode switch
    {
        VideoScanModeSetting.Progressive => VideoScanMode.Progressive,
        VideoScanModeSetting.InterlacedTopFieldFirst => VideoScanMode.InterlacedTopFieldFirst,
        VideoScanModeSetting.InterlacedBottomFieldFirst => VideoScanMode.InterlacedBottomFieldFirst,
        _ => throw new ArgumentOutOfRangeException(nameof(scanMode))
    };

    /// <summary>
    /// Every interlaced preset maps to top-field-first. Pixel format, SDR Rec.709 colour, 48 kHz
    /// and stereo are fixed here. The frame rate keeps the preset's numerator and denominator as a
    /// Rational instead of a rounded number.
    /// </summary>
    private static ChannelFormat CreateFormat(string preset)
    {
        var format = PlayoutFormatPresets.Require(preset);
        return new ChannelFormat(
            format.Width,
            format.Height,
            new Rational(format.FrameRateNumerator, format.FrameRateDenominator),
            format.Interlaced ? VideoScanModeSetting.InterlacedTopFieldFirst : VideoScanModeSetting.Progressive,
            "yuv420p",
            ChannelColorProfile.SdrRec709,
            ChannelHdrMode.Sdr,
            48_000,
            "stereo");
    }

    /// <summary>
    /// Requires the exact "HH:mm" 24-hour form with the invariant culture, so an hour such as
    /// "24:00" is rejected. ToSummary formats with the same pattern, so a value round-trips
    /// unchanged.
    /// </summary>
    private static bool TryParseBroadcastDayStart(
        string value,
        out TimeOnly dayStart) =>
        TimeOnly.TryParseExact(
            value,
            "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out dayStart);

    /// <summary>
    /// Places a channel after the others in its group by taking the highest SortOrder there plus
    /// 10. The channel itself is excluded, so moving it within its current group does not count its
    /// own slot.
    /// </summary>
    private async Task<int> GetNextChannelSortOrderAsync(
        string channelId,
        string groupId,
        CancellationToken cancellationToken)
    {
        var channels = await _database.ListAsync(cancellationToken);
        // An empty group yields -10, so the first channel gets 0. For orders 0, 10 and 30 the
        // result is 40.
        var maximum = channels
            .Where(item => item.Id != channelId
                && string.Equals(item.GroupId, groupId, StringComparison.Ordinal))
            .Select(item => item.SortOrder)
            .DefaultIfEmpty(-10)
            .Max();
        // Capped at 1,000,000. Once the maximum reaches 999,990, every further channel gets
        // 1,000,000 and shares that value.
        return Math.Min(1_000_000, maximum + 10);
    }

    /// <summary>
    /// Reverse lookup from stored format values to a preset name. Any non-progressive mode counts
    /// as interlaced, so bottom-field-first looks up the same preset as top-field-first.
    /// </summary>
    private static string GetFormatPreset(ChannelFormat format) =>
        PlayoutFormatPresets.NameOf(
            format.Width,
            format.Height,
            format.FrameRate.Numerator,
            format.FrameRate.Denominator,
            format.ScanMode != VideoScanModeSetting.Progressive);

    private static PlayoutChannelGroupSummary ToSummary(ChannelGroup group) => new(
        group.Id,
        group.Name,
        group.ColorHex,
        group.SortOrder,
        group.Revision);

    /// <summary>
    /// Broadcast day start uses "HH:mm", matching TryParseBroadcastDayStart. The preparation window
    /// is truncated to whole seconds, and the checked cast throws OverflowException beyond int
    /// range. With no control recording, the folder is null and retention shows 31, the same
    /// default ReadControlRecording applies.
    /// </summary>
    private static PlayoutChannelSummary ToSummary(PlayoutChannel channel) => new(
        channel.Id,
        channel.GroupId,
        channel.SortOrder,
        channel.Configuration.Name,
        channel.State.StoredName(),
        channel.FailureCode,
        channel.Revision,
        channel.Configuration.TimeZoneId,
        channel.Configuration.BroadcastDayStart.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        GetFormatPreset(channel.Configuration.Format),
        channel.Configuration.DefaultSlateAssetRevisionId,
        channel.Configuration.FallbackAssetRevisionId,
        channel.Configuration.FillerPolicyId,
        checked((int)channel.Configuration.PreparationWindow.TotalSeconds),
        channel.Configuration.RecoveryPolicy.ToString(),
        channel.Configuration.AutoStartPolicy.ToString(),
        channel.Configuration.AudioNormalisation.ToString(),
        channel.Configuration.MovingPreview.ToString(),
        channel.Configuration.RequireAgeRating,
        channel.Configuration.ControlRecording?.Folder,
        channel.Configuration.ControlRecording?.RetentionDays ?? 31);

    /// <summary>
    /// Secret and certificate-authority references become booleans, so the DTO tells only whether
    /// each is set. The fingerprint is copied as is.
    /// </summary>
    private static PlayoutLiveInputDto ToLiveInputDto(LiveInput input) => new(
        input.Id,
        input.ChannelId,
        input.Name,
        input.Enabled,
        input.Protocol.ToString(),
        input.SourceUri,
        input.AudioMode.ToString(),
        input.ConnectTimeoutMilliseconds,
        input.LossTimeoutMilliseconds,
        input.PrerollMilliseconds,
        input.ReturnPolicy.ToString(),
        input.SrtMode?.ToString(),
        input.SrtLatencyMilliseconds,
        input.SrtStreamId,
        input.PassphraseSecretReference is not null,
        input.RtspTransport?.ToString(),
        input.Revision,
        input.NormaliseLoudness,
        input.AuthenticationMode.ToString(),
        input.AuthenticationSecretReference is not null,
        input.CertificateAuthorityReference is not null,
        input.CertificateAuthorityFingerprint);

    /// <summary>
    /// Each variant is nested with its own endpoints, keeping the grouping the workspace holds.
    /// </summary>
    private static PlayoutOutputWorkspaceSnapshot ToOutputWorkspaceDto(OutputProfileWorkspace workspace) => new(
        workspace.ChannelId,
        workspace.Variants.Select(item => ToOutputVariantDto(item.Variant, item.Endpoints)).ToArray(),
        workspace.UpdatedAt);

    /// <summary>
    /// Stored dimensions, rate and scan mode are turned back into a preset name via
    /// GetOutputFormatPreset, so clients see the same preset string they sent.
    /// </summary>
    private static PlayoutOutputVariantDto ToOutputVariantDto(
        OutputVariant variant,
        IReadOnlyList<OutputEndpoint> endpoints) => new(
        variant.Id,
        variant.ChannelId,
        variant.Name,
        variant.Enabled,
        GetOutputFormatPreset(variant),
        variant.VideoCodec.ToString(),
        variant.Encoder.ToString(),
        variant.EncoderDevice,
        variant.RateControl.ToString(),
        variant.VideoBitRateKbps,
        variant.MaximumVideoBitRateKbps,
        variant.GopFrames,
        variant.AudioCodec.ToString(),
        variant.AudioBitRateKbps,
        variant.AudioSampleRate,
        variant.AudioLayout,
        variant.Revision,
        endpoints.Select(ToOutputEndpointDto).ToArray());

    /// <summary>
    /// As with live inputs, the passphrase reference is exposed only as a set/unset flag.
    /// </summary>
    private static PlayoutOutputEndpointDto ToOutputEndpointDto(
        OutputEndpoint endpoint) => new(
        endpoint.Id,
        endpoint.VariantId,
        endpoint.Name,
        endpoint.Enabled,
        endpoint.IsRequired,
        endpoint.Protocol.ToString(),
        endpoint.Destination,
        endpoint.ReconnectInitialMilliseconds,
        endpoint.ReconnectMaximumMilliseconds,
        endpoint.FailurePolicy.ToString(),
        endpoint.SrtMode?.ToString(),
        endpoint.SrtLatencyMilliseconds,
        endpoint.SrtStreamId,
        endpoint.PassphraseSecretReference is not null,
        endpoint.UdpPacketSize,
        endpoint.MpegTsServiceName,
        endpoint.MpegTsProviderName,
        endpoint.MpegTsServiceId,
        endpoint.MpegTsMuxRateKbps,
        endpoint.RetentionDays,
        endpoint.Revision,
        endpoint.Scte35Enabled);

    /// <summary>
    /// Same lookup as GetFormatPreset, but reads the media scan mode stored on a variant.
    /// </summary>
    private static string GetOutputFormatPreset(OutputVariant variant) =>
        PlayoutFormatPresets.NameOf(
            variant.Width,
            variant.Height,
            variant.FrameRate.Numerator,
            variant.FrameRate.Denominator,
            variant.ScanMode != VideoScanMode.Progressive);
}
