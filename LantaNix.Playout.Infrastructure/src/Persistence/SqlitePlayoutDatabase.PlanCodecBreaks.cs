using System.Data;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Abstractions.Media;

namespace LantaNix.Playout.Infrastructure.Persistence;

/// <summary>SQLite Persistence-Adapter (WAL, Trigger, STRICT, Migrationen).</summary>
public sealed partial class SqlitePlayoutDatabase : IPlayoutChannelRepository, IChannelGroupRepository,
    IOperatorAuditRepository,
    IAtomicLiveInputRepository, IAtomicOutputSecretRepository, IPlayoutDatabaseInitializer, IRundownScheduleRepository, IScheduleSourceCatalog,
    IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository, ILiveInputSaveReceiptRepository,
    IJournalRetentionRepository, IPlayoutInstallationRepository, ILiveInputCertificateAuthorityStore, ILiveInputAuthenticationRepository,
    IPlayoutSecretStore
{
    /// <summary>JSON-Kodierung für den vollständigen persistierten Ausführungsplan (Write-Once, ADR-008).
    /// Eigenes Snapshot-DTO, weil <see cref="ExecutionPlan"/> und seine Bausteine keine öffentlichen
    /// Parameterless-Konstruktoren/Settable-Properties haben (eher immutables Domain-Design).
    /// </summary>
    private static partial class PlanCodec {
        /// <summary>
        /// Holds the break's block id, name and trigger name as plain strings, with its actions as
        /// an ActionDto array.
        /// </summary>
        private sealed record ArmedBreakDto(
            string BlockId,string Name,string TriggerName,ActionDto[] Actions)
        {
            /// <summary>
            /// Converts each domain action with ActionDto.From in source order. The collection
            /// expression builds the array right away, so the DTO keeps no lazy query over the
            /// domain list.
            /// </summary>
            public static ArmedBreakDto From(ExecutionPlanArmedBreak armed)=>
                new(armed.BlockId,armed.Name,armed.TriggerName,
                    [.. armed.Actions.Select(ActionDto.From)]);

            /// <summary>
            /// Reverses From: each ActionDto is converted back in array order, so a round trip
            /// keeps the action order. An empty array gives a break with no actions.
            /// </summary>
            public ExecutionPlanArmedBreak ToDomain()=>new(
                BlockId,Name,TriggerName,
                [.. Actions.Select(item=>item.ToDomain())]);
        }

        /// <summary>
        /// The date, time-zone id and day start describe the local broadcast day. StartsAt and
        /// EndsAt carry their own offsets.
        /// </summary>
        private sealed record WindowDto(
            DateOnly BroadcastDate,string TimeZoneId,TimeOnly BroadcastDayStart,
            DateTimeOffset StartsAt,DateTimeOffset EndsAt);

        private sealed partial record ActionDto(string Id,ExecutionActionKind Kind,string EventId,ScheduleSourceKind SourceKind,
            string SourceReferenceId,string ImmutableRevisionId,string IntegrityHash,string ResolvedUri,
            long StartFrame,long EndFrameExclusive,DateTimeOffset StartsAt,DateTimeOffset EndsAt,long SourceOffsetFrames,
            EventTransitionKind Transition,EventOverrunPolicy OverrunPolicy,MissingSourcePolicy MissingPolicy,
            ExecutionActionEndBehavior EndBehavior,double? IntegratedLufs=null,double? TruePeakDbtp=null,
            bool IsHardTime=false,string? WaitsForEventId=null,DateTimeOffset? PrepareAt=null,
            string? QuickHash=null,MediaAgeRating AgeRating=default,HardTimeOverrunPolicy? HardTimeOverrun=null,
            long? PlaybackEndFrameExclusive=null);
    }

}
