/*
 * Handles a save-draft IPC request by deserializing the payload, loading the channel's workspace
 * for the broadcast date and checking that the submitted draft and rundown ids match the stored
 * ones. In the free edition it then applies graphics and armed-block limits before the revision
 * and protected-zone checks, the save with the expected revision and actor, and the recording of
 * block categories. The saved draft is validated afterwards, and both are returned. Errors
 * accepted by IsScheduleRequestError become a schedule failure response carrying the request id.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Installation;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    private async Task<IpcResponseEnvelope> SaveScheduleDraftAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken,
        string actor)
    {
        // A non-null envelope from this check is returned unchanged, so no payload parsing or
        // workspace loading happens.
        if (RejectConfigurationIfUnavailable(request.RequestId) is { } unavailable)
        {
            return unavailable;
        }

        try
        {
        var payload = JsonSerializer.Deserialize(
            request.Payload,
            PlayoutContractsJsonContext.Default.SavePlayoutScheduleDraftRequest)
            ?? throw new JsonException("Save schedule payload is required.");
        var broadcastDate = ScheduleContractMapper.ParseDate(payload.BroadcastDate);
        var workspace = await _scheduleService.GetWorkspaceAsync(
            payload.ChannelId,
            broadcastDate,
            cancellationToken);
        // A missing rundown, a draft id that differs from the stored draft's, or a rundown
        // mismatch all raise the same not-found exception for the submitted draft id.
        if (workspace.Rundown is null
            || workspace.Draft?.Id != payload.Draft.Id
            || workspace.Rundown.Id != payload.Draft.RundownId)
        {
            throw new ScheduleVersionNotFoundException(payload.Draft.Id);
        }

        var domainDraft = ScheduleContractMapper.ToDraft(payload.Draft);
        // Static free edition limits are product rules: the host refuses them even when
        // a stale or modified client still asks for the extra material.
        if (IsFreeEdition)
        {
            // When no draft is stored, the previous count is zero.
            if (FreeEditionPolicy.RefusesGraphics(
                domainDraft.SecondaryEvents.Count,
                workspace.Draft?.SecondaryEvents.Count ?? 0))
            {
                return Failure(
                    request.RequestId,
                    "entitlement.free.graphics",
                    "The free edition has one graphics layer per day.");
            }
        }

        if (IsFreeEdition)
        {
            // Compare final counts instead of the added difference. Dragging or cloning a
            // block may retain the same armed count while still adding more clips.
            var proposedArmedCount = domainDraft.Blocks.Count(block => block.IsArmed);
            var previousArmedCount = workspace.Draft?.Blocks.Count(block => block.IsArmed) ?? 0;
            if (FreeEditionPolicy.RefusesArmedBlocks(proposedArmedCount, previousArmedCount))
            {
                return Failure(
                    request.RequestId,
                    "entitlement.free.ad_markers",
                    "Blocks waiting for an ad mark need a paid licence.");
            }
        }

        // Both checks run after the free-edition limits and before SaveDraftAsync, so an exception
        // from either happens before anything is written.
        EnsureDraftEnvelopeIsCurrent(
            workspace.Draft,
            domainDraft,
            payload.ExpectedRevision);
        EnsureProtectedZoneAllowsEdit(
            payload.ChannelId,
            broadcastDate,
            workspace.Draft,
            domainDraft,
            actor,
            payload.UnlockToken);
        await _scheduleService.SaveDraftAsync(
            domainDraft,
            payload.ExpectedRevision,
            actor,
            request.RequestId,
            cancellationToken);
        // Categories are recorded only after the save returns, so a failed save skips this step.
        await RememberCategoriesAsync(
            domainDraft.Blocks.Select(block => block.Category),
            cancellationToken);
        // Validation runs on the draft that was just saved and does not undo it, so a draft with
        // problems is still stored and its findings go back in the response.
        var preflight = await _scheduleService.ValidateAsync(
            payload.ChannelId,
            broadcastDate,
            domainDraft,
            cancellationToken);
        var contractPayload = new SavePlayoutScheduleDraftResponse(
            ScheduleContractMapper.ToDto(domainDraft),
            ScheduleContractMapper.ToDto(preflight.Validation));
        return Success(
            request.RequestId,
            "schedule.draft.saved",
            JsonSerializer.SerializeToElement(
                contractPayload,
                PlayoutContractsJsonContext.Default.SavePlayoutScheduleDraftResponse));
        }
        catch (Exception error) when (IsScheduleRequestError(error))
        {
            return ScheduleFailure(request.RequestId, error);
        }
    }
}
