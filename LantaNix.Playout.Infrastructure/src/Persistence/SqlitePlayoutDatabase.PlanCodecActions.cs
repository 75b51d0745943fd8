using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Abstractions.Schedule;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Persistence;

public sealed partial class SqlitePlayoutDatabase : IJournalRetentionRepository, ILiveInputAuthenticationRepository, ILiveInputCertificateAuthorityStore, IAtomicLiveInputRepository, ILiveInputSaveReceiptRepository, IAtomicOutputSecretRepository, IPlayoutDatabaseInitializer, IPlayoutChannelRepository, IChannelGroupRepository, IOperatorAuditRepository, IRundownScheduleRepository, IScheduleSourceCatalog, IMediaLibraryRepository, IOutputProfileRepository, ILiveInputRepository, IPlayoutInstallationRepository, IPlayoutSecretStore
{
    private static partial class PlanCodec {
        private sealed partial record ActionDto
        {
            /// <summary>
            /// Arguments are positional, so their order must track the record's primary constructor
            /// parameter order exactly. A swap between two fields of the same type, such as the
            /// frame numbers or the loudness doubles, would compile but store wrong values.
            /// </summary>
            public static ActionDto From(ExecutionPlanAction action)
                => new(
                    action.Id,
                    action.Kind,
                    action.EventId,
                    action.Source.RequestedSource.Kind,
                    action.Source.RequestedSource.ReferenceId,
                    action.Source.ImmutableRevisionId,
                    action.Source.IntegrityHash,
                    action.Source.ResolvedUri,
                    action.StartFrame,
                    action.EndFrameExclusive,
                    action.StartsAt,
                    action.EndsAt,
                    action.SourceOffsetFrames,
                    action.Transition,
                    action.OverrunPolicy,
                    action.MissingPolicy,
                    action.EndBehavior,
                    action.Source.IntegratedLufs,
                    action.Source.TruePeakDbtp,
                    action.IsHardTime,
                    action.WaitsForEventId,
                    null,
                    action.Source.QuickHash,
                    action.Source.AgeRating,
                    action.HardTimeOverrun,
                    action.PlaybackEndFrameExclusive);

            /// <summary>
            /// The source fields are regrouped here in a different order than in the DTO.
            /// `IntegratedLufs` and `TruePeakDbtp` follow `ResolvedUri`, and `QuickHash` and
            /// `AgeRating` come last. Edits to either constructor need matching changes in both
            /// `From` and this method.
            /// </summary>
            public ExecutionPlanAction ToDomain()
                => new(
                    Id,
                    Kind,
                    EventId,
                    new ResolvedScheduleSource(
                        new ScheduleSourceReference(SourceKind, SourceReferenceId),
                        ImmutableRevisionId,
                        IntegrityHash,
                        ResolvedUri,
                        IntegratedLufs,
                        TruePeakDbtp,
                        QuickHash,
                        AgeRating),
                    StartFrame,
                    EndFrameExclusive,
                    StartsAt,
                    EndsAt,
                    SourceOffsetFrames,
                    Transition,
                    OverrunPolicy,
                    MissingPolicy,
                    EndBehavior,
                    IsHardTime,
                    WaitsForEventId,
                    HardTimeOverrun,
                    PlaybackEndFrameExclusive);
        }
    }
    /// <summary>
    /// The media revision row's trailing parameters have defaults. Rows created without loudness or
    /// quick-hash data get nulls, and their age rating is `default(MediaAgeRating)`.
    /// </summary>
    private sealed record StoredRuleSource(IReadOnlyList<string> RevisionIds, string? Category, string? Tag);
    private sealed partial record MediaRevisionRow(string Id, string FullSha256, bool DoNotAir, DateTimeOffset? RightsStart, DateTimeOffset? RightsEnd, MediaTechnicalMetadata TechnicalMetadata, double? IntegratedLufs = null, double? TruePeakDbtp = null, string? QuickHash = null, MediaAgeRating AgeRating = default);
}
