/*
 * Converts execution plans to and from JSON text for storage through intermediate DTO records, and
 * declares row records for rundown blocks and versions. Serialize copies each plan field into a
 * PlanDto, with the broadcast-day window, actions, graphics layers and armed breaks mapped through
 * their own DTOs. Deserialize reverses that mapping into a new ExecutionPlan. Both directions use
 * the same Options, so enum values are written and read as names. GraphicsLayers and ArmedBreaks
 * default to null on PlanDto, so JSON that lacks those properties still deserializes and yields
 * null for them.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase
    : IPlayoutChannelRepository, IChannelGroupRepository, IOutputProfileRepository, ILiveInputRepository,
        IPlayoutInstallationRepository, IMediaLibraryRepository, IRundownScheduleRepository, IScheduleSourceCatalog,
        IScheduleExecutionReadRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore,
        IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IJournalRetentionRepository,
        IAtomicOutputSecretRepository, IOperatorAuditRepository, IPlayoutDatabaseInitializer, IPlayoutSecretStore
{
    /// <summary>
    /// Immutable value record grouping one block's fields, including its Revision counter; record
    /// equality compares all of its members.
    /// </summary>
    private sealed record BlockRow(
        string Id,
        string Name,
        string OrderKey,
        string Category,
        ScheduledLocalTime TargetStart,
        long? TargetDurationFrames,
        BlockHardEndPolicy HardEndPolicy,
        string? FillerPolicyOverride,
        BlockStartTrigger StartTrigger,
        string? TriggerName,
        long Revision);

    private sealed partial record VersionRow(
        string Id,
        string RundownId,
        int VersionNumber,
        string? BasedOnVersionId,
        RundownVersionState State,
        string CreatedBy,
        DateTimeOffset CreatedAt,
        string? PublishedBy,
        DateTimeOffset? PublishedAt,
        string? ValidationSummaryJson,
        string? ContentHash,
        string? DraftContentHash,
        long Revision,
        int ContentHashVersion);

    private static partial class PlanCodec
    {
        /// <summary>
        /// Shared by Serialize and Deserialize; JsonStringEnumConverter stores enum members by
        /// name, so renaming an enum member stops stored plans that use the old name from reading
        /// back, while reordering members does not affect them.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Materializes every sequence with ToArray so the DTO holds fixed arrays at serialization
        /// time. Decisions and output reservations are written as they are, while actions, graphics
        /// layers and armed breaks go through their DTO From mappers.
        /// </summary>
        public static string Serialize(ExecutionPlan plan) => JsonSerializer.Serialize(new PlanDto(
            plan.Id,
            plan.ChannelId,
            plan.RundownVersionId,
            plan.RundownContentHash,
            plan.BroadcastDate,
            new WindowDto(
                plan.BroadcastDay.BroadcastDate,
                plan.BroadcastDay.TimeZoneId,
                plan.BroadcastDay.BroadcastDayStart,
                plan.BroadcastDay.StartsAt,
                plan.BroadcastDay.EndsAt),
            plan.ChannelFormatHash,
            plan.MinimumProtocolVersion,
            plan.Actions.Select(ActionDto.From).ToArray(),
            plan.Decisions.ToArray(),
            plan.RequiredOutputReservations.ToArray(),
            plan.IntegrityHash,
            plan.GraphicsLayers.Select(GraphicsLayerDto.From).ToArray(),
            plan.ArmedBreaks.Select(ArmedBreakDto.From).ToArray()), Options);

        public static ExecutionPlan Deserialize(string json)
        {
            // Deserialize returns null for the JSON literal null, which is turned into an
            // InvalidDataException here. Malformed JSON raises the library's JsonException before
            // this point.
            var payload = JsonSerializer.Deserialize<PlanDto>(json, Options)
                ?? throw new InvalidDataException("Execution plan payload is empty.");
            // The null-conditional operators pass null to the constructor when the payload has no
            // graphics layers or armed breaks, rather than an empty array.
            return new ExecutionPlan(
                payload.Id,
                payload.ChannelId,
                payload.RundownVersionId,
                payload.RundownContentHash,
                payload.BroadcastDate,
                new BroadcastDayWindow(
                    payload.BroadcastDay.BroadcastDate,
                    payload.BroadcastDay.TimeZoneId,
                    payload.BroadcastDay.BroadcastDayStart,
                    payload.BroadcastDay.StartsAt,
                    payload.BroadcastDay.EndsAt),
                payload.ChannelFormatHash,
                payload.MinimumProtocolVersion,
                payload.Actions.Select(item => item.ToDomain()).ToArray(),
                payload.Decisions,
                payload.RequiredOutputReservations,
                payload.IntegrityHash,
                payload.GraphicsLayers?.Select(item => item.ToDomain()).ToArray(),
                payload.ArmedBreaks?.Select(item => item.ToDomain()).ToArray());
        }

        private sealed partial record PlanDto(
            string Id,
            string ChannelId,
            string RundownVersionId,
            string RundownContentHash,
            DateOnly BroadcastDate,
            WindowDto BroadcastDay,
            string ChannelFormatHash,
            int MinimumProtocolVersion,
            ActionDto[] Actions,
            ExecutionPlanDecision[] Decisions,
            string[] RequiredOutputReservations,
            string IntegrityHash,
            GraphicsLayerDto[]? GraphicsLayers = null,
            ArmedBreakDto[]? ArmedBreaks = null);
    }
}
