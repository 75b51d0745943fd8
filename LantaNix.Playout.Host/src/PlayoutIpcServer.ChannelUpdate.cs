/*
 * Handles the channel-update request and two related host queries. UpdateChannelAsync checks that
 * configuration is available, deserializes the payload, and applies the free-edition recording
 * rule. It then validates the channel, group and day start, and builds a new configuration in
 * which omitted fields keep their stored values. It saves the channel against the expected
 * revision and maps known exceptions to failure codes. GetUpdateReadinessAsync reports whether the
 * host is idle enough to update, while holding the shutdown gate. ToLiveInputDtoAsync adds
 * certificate-authority status to a live-input DTO.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Security;
using Microsoft.Data.Sqlite;
using Serilog;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope?> UpdateChannelAsync(IpcRequestEnvelope request, CancellationToken cancellationToken, string actor)
    {
        // When configuration cannot be served, the pattern binds the ready-made refusal and
        // returns it before the payload is read.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
            return unavailable;
        try
        {
            var update = JsonSerializer.Deserialize(
                request.Payload,
                PlayoutContractsJsonContext.Default.UpdatePlayoutChannelRequest
            );
            // A JSON null payload deserializes to null and is turned into a JsonException; none of
            // the catch blocks below handles JsonException, so it reaches the caller.
            if (update is null)
                throw new JsonException("Update channel payload is required.");
            // The stored channel is loaded here only on the free edition, so the recording check
            // can compare against the saved folder.
            var existingFree = IsFreeEdition
                ? await _database.GetAsync(update.ChannelId, cancellationToken)
                : null;
            // The refusal applies only when the requested folder differs from the stored one,
            // compared case-insensitively. A free channel that already records to "D:\Rec" can
            // still save other fields while sending "d:\rec". Because this check runs first, a
            // missing channel with a refused folder gets the entitlement failure rather than
            // not-found.
            if (
                IsFreeEdition
                && FreeEditionPolicy.RefusesRecording(update.ControlRecordingFolder)
                && !string.Equals(
                    update.ControlRecordingFolder,
                    existingFree?.Configuration.ControlRecording?.Folder,
                    StringComparison.OrdinalIgnoreCase
                )
            )
                return Failure(
                    request.RequestId,
                    "entitlement.free.recording",
                    "Control recording needs a paid licence."
                );
            var existing = await _database.GetAsync(update.ChannelId, cancellationToken);
            if (existing is null)
                return Failure(request.RequestId, "channel.not_found", "The channel no longer exists.");
            // A null GroupId places the channel outside any group, so only a non-null id is looked
            // up.
            if (
                update.GroupId is not null
                && await _database.GetGroupAsync(update.GroupId, cancellationToken) is null
            )
                return Failure(
                    request.RequestId,
                    "channel.group.not_found",
                    "The selected group no longer exists."
                );
            if (!TryParseBroadcastDayStart(update.BroadcastDayStart, out var dayStart))
                return Failure(
                    request.RequestId,
                    "channel.day_start.invalid",
                    "Broadcast day start must use HH:mm."
                );
            // The channel keeps its position unless the group changes, compared ordinally. Moving
            // from a group to no group (null) also counts as a change and draws a fresh sort
            // order.
            var sortOrder = existing.SortOrder;
            if (!string.Equals(existing.GroupId, update.GroupId, StringComparison.Ordinal))
                sortOrder = await GetNextChannelSortOrderAsync(
                    existing.Id,
                    update.GroupId,
                    cancellationToken
                );
            // Name, time zone, day start and format always come from the update; the other fields
            // fall back to the stored configuration when null. Retention is the update's value,
            // else the stored recording's, else 31. For example, a new folder with no retention on
            // a channel that never recorded gets 31 days. A null folder keeps the stored recording
            // as it is, even if a retention is sent.
            var configuration = new PlayoutChannelConfiguration(
                update.Name,
                update.TimeZoneId,
                dayStart,
                CreateFormat(update.FormatPreset),
                update.DefaultSlateAssetRevisionId ?? existing.Configuration.DefaultSlateAssetRevisionId,
                update.FallbackAssetRevisionId ?? existing.Configuration.FallbackAssetRevisionId,
                update.FillerAssetRevisionId ?? existing.Configuration.FillerPolicyId,
                update.PreparationWindowSeconds is { } preparationSeconds
                    ? TimeSpan.FromSeconds(preparationSeconds)
                    : existing.Configuration.PreparationWindow,
                update.RecoveryPolicy is null
                    ? existing.Configuration.RecoveryPolicy
                    : ParseOutputEnum<PlayoutRecoveryPolicy>(update.RecoveryPolicy, nameof(update.RecoveryPolicy)),
                update.AutoStartPolicy is null
                    ? existing.Configuration.AutoStartPolicy
                    : ParseOutputEnum<PlayoutAutoStartPolicy>(
                        update.AutoStartPolicy,
                        nameof(update.AutoStartPolicy)
                    ),
                update.AudioNormalisation is null
                    ? existing.Configuration.AudioNormalisation
                    : ParseOutputEnum<AudioNormalisationPolicy>(
                        update.AudioNormalisation,
                        nameof(update.AudioNormalisation)
                    ),
                update.MovingPreview is null
                    ? existing.Configuration.MovingPreview
                    : ParseOutputEnum<MovingPreviewPolicy>(
                        update.MovingPreview,
                        nameof(update.MovingPreview)
                    ),
                update.RequireAgeRating ?? existing.Configuration.RequireAgeRating,
                update.ControlRecordingFolder is null
                    ? existing.Configuration.ControlRecording
                    : ReadControlRecording(
                        update.ControlRecordingFolder,
                        update.ControlRecordingRetentionDays ?? existing.Configuration.ControlRecording?.RetentionDays ?? 31
                    )
            );
            // This must run before ReconfigureAndMove because it reads the pre-update state and
            // failure code. A null result means there is no cleared failure to record.
            var staleFailureAudit = ChannelReconfigureAudit.ClearedFailure(
                existing.State,
                existing.FailureCode,
                existing.Id,
                actor,
                request.RequestId
            );
            // The same expected revision goes to the domain check and to the save, so a stale
            // client fails in either place with the same conflict code.
            existing.ReconfigureAndMove(configuration, update.GroupId, sortOrder, update.ExpectedRevision);
            await _database.SaveAsync(
                existing,
                update.ExpectedRevision,
                cancellationToken,
                Audit(actor, "channel.update", existing.Id, request.RequestId)
            );
            // This is appended only after the save returns, so a failed save leaves no
            // cleared-failure audit entry.
            if (staleFailureAudit is not null)
                await _database.AppendAuditAsync(staleFailureAudit, cancellationToken);
            // The summary is built from the entity after reconfiguration, so the client sees the
            // stored values, including fallbacks and the new sort order.
            var response = new UpdatePlayoutChannelResponse(ToSummary(existing));
            return Success(
                request.RequestId,
                "channel.updated",
                JsonSerializer.SerializeToElement(
                    response,
                    PlayoutContractsJsonContext.Default.UpdatePlayoutChannelResponse
                )
            );
        }
        catch (PlayoutPersistenceConflictException)
        {
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "The channel was changed by another client."
            );
        }
        catch (DomainConcurrencyException)
        {
            return Failure(
                request.RequestId,
                "channel.revision.conflict",
                "The channel was changed by another client."
            );
        }
        catch (InvalidOperationException exception)
        {
            // OutputCapabilityUnavailableException and ChannelRuntimeUnavailableException derive
            // from InvalidOperationException, so either one thrown during the update lands here.
            return Failure(request.RequestId, "channel.update.state_blocked", exception.Message);
        }
        catch (ArgumentException exception)
        {
            return Failure(request.RequestId, "channel.invalid", exception.Message);
        }
    }

    /// <summary>
    /// Ready only when shutdown has not been accepted, the host is Ready, the database and media
    /// runtime are verified, and the supervisor reports idle. A null supervisor makes the
    /// comparison with true fail, so the result is not ready.
    /// </summary>
    private async Task<PlayoutUpdateReadiness> GetUpdateReadinessAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so Release runs only after the gate was acquired; a
        // cancelled wait throws without releasing.
        await _shutdownAdmissionGate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = _snapshots.Get();
            var ready =
                !_shutdownAccepted
                && snapshot.State == HostOperationalState.Ready
                && snapshot.DatabaseReady
                && snapshot.MediaRuntimeVerified
                && _runtimeSupervisor?.IsIdleForUpdate() == true;
            return new PlayoutUpdateReadiness(snapshot.HostInstanceId, ready);
        }
        finally
        {
            _shutdownAdmissionGate.Release();
        }
    }

    /// <summary>
    /// Inputs without a certificate-authority reference return the plain DTO without touching the
    /// database.
    /// </summary>
    private async Task<PlayoutLiveInputDto> ToLiveInputDtoAsync(LiveInput input, CancellationToken token)
    {
        var dto = ToLiveInputDto(input);
        if (input.CertificateAuthorityReference is not { } reference)
            return dto;
        var (authorities, failure) = await _database.ResolveCertificateAuthoritiesAsync(
            input.Id,
            reference,
            input.CertificateAuthorityFingerprint,
            token
        );
        // The failure maps None to "Ready", NotFound to "Missing" and every other value to
        // "Invalid". The count stays null when no authorities were resolved.
        return dto with
        {
            CertificateAuthorityCount = authorities?.CertificateCount,
            CertificateAuthorityStatus = failure switch
            {
                LiveInputCertificateAuthorityFailure.None => "Ready",
                LiveInputCertificateAuthorityFailure.NotFound => "Missing",
                _ => "Invalid",
            },
        };
    }
}
