/*
 * Converts an execution plan's resolved schedule sources and graphics layers into flat records and
 * back again. A graphics layer record holds its optional source as a nested source record. It also
 * holds its secondary-event payload as a JSON string.
 */
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Abstractions.Security;
using System.Text.Json;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using Microsoft.Data.Sqlite;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOutputProfileRepository, ILiveInputRepository, ILiveInputAuthenticationRepository, IPlayoutInstallationRepository, ILiveInputCertificateAuthorityStore, IPlayoutSecretStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository,
    IMediaLibraryRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IOperatorAuditRepository, IJournalRetentionRepository
{
    private static partial class PlanCodec
    {
        /// <summary>
        /// The source reference is flattened into SourceKind and SourceReferenceId. The trailing
        /// members have defaults, so a record can be built without loudness, quick-hash or
        /// age-rating values.
        /// </summary>
        private sealed record SourceDto(ScheduleSourceKind SourceKind, string SourceReferenceId, string ImmutableRevisionId, string IntegrityHash, string ResolvedUri,
            double? IntegratedLufs = null, double? TruePeakDbtp = null, string? QuickHash = null, MediaAgeRating AgeRating = default)
        {
            public static SourceDto From(ResolvedScheduleSource source) => new(source.RequestedSource.Kind, source.RequestedSource.ReferenceId, source.ImmutableRevisionId, source.IntegrityHash, source.ResolvedUri, source.IntegratedLufs, source.TruePeakDbtp, source.QuickHash, source.AgeRating);
            /// <summary>
            /// Rebuilds the ScheduleSourceReference from the two flattened fields before building
            /// the domain source.
            /// </summary>
            public ResolvedScheduleSource ToDomain() => new(new ScheduleSourceReference(SourceKind, SourceReferenceId), ImmutableRevisionId, IntegrityHash, ResolvedUri, IntegratedLufs, TruePeakDbtp, QuickHash, AgeRating);
        }

        private sealed partial record GraphicsLayerDto(string Id, string EventId, SecondaryEventKind Kind, int Layer, long StartFrame, long EndFrameExclusive,
            string DataJson, SecondaryFailurePolicy FailurePolicy, SourceDto? Source, int FadeInFrames = 0, int FadeOutFrames = 0)
        {
            /// <summary>
            /// The layer payload is serialised to text through SecondaryEventJson. A layer with no
            /// source keeps a null Source rather than an empty record.
            /// </summary>
            public static GraphicsLayerDto From(ExecutionPlanGraphicsLayer layer)
                => new(layer.Id, layer.EventId, layer.Kind, layer.Layer, layer.StartFrame, layer.EndFrameExclusive, SecondaryEventJson.Serialise(layer.Data), layer.FailurePolicy, layer.Source is null ? null : SourceDto.From(layer.Source), layer.FadeInFrames, layer.FadeOutFrames);
            /// <summary>
            /// Deserialise is given Kind alongside DataJson, so Kind must be stored with the
            /// payload for the round trip to work. A null Source stays null.
            /// </summary>
            public ExecutionPlanGraphicsLayer ToDomain() => new(Id, EventId, Kind, Layer, StartFrame, EndFrameExclusive, SecondaryEventJson.Deserialise(Kind, DataJson), FailurePolicy, Source?.ToDomain(), FadeInFrames, FadeOutFrames);
        }
    }

}
