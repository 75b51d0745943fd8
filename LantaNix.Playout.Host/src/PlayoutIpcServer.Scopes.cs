/*
 * Holds the small state objects that the PlayoutIpcServer request handlers use to share values
 * across helper methods and awaits. They cover an operations-export filter, the ownership-transfer
 * and channel-binding contexts, a support-bundle writer, and a holder of selector delegates and
 * simple projections. Transfer handling layers a TransferTargetScope over a TransferScope, reading
 * and updating the DurableOutputReleaseJournal while querying the target host and the local
 * channel runtime. Binding handling layers a BindingPeerScope over a BindingScope in the same way.
 * It resolves or accepts a binding intent in the journal, and a Revoked state from either the
 * local or the remote preparation raises a binding conflict.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using LantaNix.Playout.Application.Demo;
using LantaNix.Playout.Application.Inputs;
using LantaNix.Playout.Application.Media;
using LantaNix.Playout.Application.Outputs;
using LantaNix.Playout.Application.Schedules;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Demo;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Reporting;

namespace LantaNix.Playout.Host;

internal sealed partial class PlayoutIpcServer
{
    /// <summary>
    /// Carries one export request together with the channel, frame rate and optional date bounds,
    /// so that row and audit filters can be applied without passing these values to each call.
    /// </summary>
    private sealed class OperationsExportScope
    {
        public LantaNix.Playout.Contracts.Host.ExportPlayoutOperationsRequest payload;

        public LantaNix.Playout.Domain.Channels.PlayoutChannel channel;

        public LantaNix.Playout.Domain.Media.Rational frameRate;

        /// <summary>
        /// The bounds stay nullable and are handed unchanged to WithinRange, so any handling of a
        /// missing bound is decided there.
        /// </summary>
        public System.Nullable<System.DateOnly> from;

        public System.Nullable<System.DateOnly> to;

        /// <summary>
        /// Keeps audit entries that have no target at all, or whose target matches the requested
        /// channel id exactly. The match is ordinal, so ids that differ only in case are excluded.
        /// </summary>
        public bool IsChannelAuditEntry(LantaNix.Playout.Abstractions.Persistence.OperatorAuditEntry entry)
        {
            return entry.TargetId == null || string.Equals(entry.TargetId, payload.ChannelId, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Converts an instant to the channel's broadcast date, using its time zone and
        /// broadcast-day start rather than the calendar day. An instant shortly after local
        /// midnight but before the day-start can therefore fall on the previous date. The result is
        /// formatted with the invariant culture so the yyyy-MM-dd text does not depend on the host
        /// locale.
        /// </summary>
        public string FormatBroadcastDate(System.DateTimeOffset instant)
        {
            return LantaNix.Playout.Domain.Schedule.BroadcastClock.GetBroadcastDate(instant, channel.Configuration.TimeZoneId, channel.Configuration.BroadcastDayStart).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a frame count into wall-clock time at the scope's frame rate; frameRate must be
        /// set before this is called.
        /// </summary>
        public System.TimeSpan FramesToDuration(long frames)
        {
            return LantaNix.Playout.Domain.Schedule.FrameMath.Duration(frames, frameRate);
        }

        /// <summary>
        /// Compares the row's already-formatted broadcast date against the optional from/to bounds.
        /// </summary>
        public bool IsWithinRange(LantaNix.Playout.Infrastructure.Reporting.OperationsExportRow row)
        {
            return PlayoutIpcServer.WithinRange(row.BroadcastDate, from, to);
        }
    }

    /// <summary>
    /// Shared context for a single ownership-transfer operation: the owning server, the
    /// cancellation token, and both the internal request and its contract-level form.
    /// </summary>
    private sealed class TransferScope
    {
        public PlayoutIpcServer server;

        public System.Threading.CancellationToken token;

        public OwnershipTransferRequest request;

        public LantaNix.Playout.Contracts.Host.PlayoutOwnershipTransferRequest operation;
    }

    /// <summary>
    /// Adds the journal and the client for the target host to a TransferScope, so the helpers below
    /// can check the target's view against the local durable record.
    /// </summary>
    private sealed class TransferTargetScope
    {
        public DurableOutputReleaseJournal journal;

        public LantaNix.Playout.Contracts.Host.PlayoutHostClient target;

        public PlayoutIpcServer.TransferScope transfer;

        /// <summary>
        /// Single throws when there is no matching accepted command and also when there are
        /// several. A command matches only when its OperationId is equal and the whole request also
        /// compares equal with ==.
        /// </summary>
        public AcceptedTransferCommand FindAcceptedCommand()
        {
            return System.Linq.Enumerable.Single<AcceptedTransferCommand>(journal.ReadTransferCommands(), (AcceptedTransferCommand c) => c.Request.OperationId == transfer.request.OperationId && c.Request == transfer.request);
        }

        /// <summary>
        /// Returns false without touching the journal unless the target reports its admission as
        /// Withdrawn or an operator stop was requested. Both remote queries run first, in sequence,
        /// with the transfer's token.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HandleTargetRefusalAsync()
        {
            LantaNix.Playout.Contracts.Host.PlayoutTransferTargetAdmission admission = await target.GetChannelTransferTargetAdmissionAsync(transfer.operation, transfer.token);
            LantaNix.Playout.Contracts.Host.PlayoutOwnershipTransferStatus status = await target.GetChannelTransferStatusAsync(transfer.operation, transfer.request.TargetHostId, transfer.token);
            if (admission.State != "Withdrawn" && !status.OperatorStopRequested)
            {
                return false;
            }
            // The local journal state decides the outcome. Reserved always rolls back. Aborted
            // rolls back only while the local channel is still delivering, and the runtime is
            // queried only in that case. Any other state revokes the source's resume instead.
            string journalState = journal.ReadTransferStatus(transfer.operation).State;
            bool rollBack = journalState == "Reserved" || (journalState == "Aborted" && await IsLocalChannelDeliveringAsync());
            if (rollBack)
            {
                journal.RequestTransferCommandRollback(transfer.request);
            }
            else
            {
                journal.RevokeTransferCommandSourceResume(transfer.request);
            }
            // True means the refusal was recognised and the journal was updated one way or the
            // other.
            return true;
        }

        /// <summary>
        /// Reports whether this host is still actually putting the channel on air for the
        /// transfer's channel.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> IsLocalChannelDeliveringAsync()
        {
            // While the journal holds a current transfer run for this operation, the channel
            // counts as not delivering and the runtime is never asked.
            if (journal.ReadCurrentTransferRun(transfer.request.OperationId) is not null)
            {
                return false;
            }
            LantaNix.Playout.Contracts.Host.PlayoutChannelRuntimeDto snapshot = await transfer.server.RequireChannelRuntime().GetSnapshotAsync(transfer.request.ChannelId, transfer.token);
            string state = snapshot.State;
            // Both conditions are needed: an OnAir or Degraded state together with at least one
            // delivered frame. For example, Degraded with FramesDelivered 0 gives false, and OnAir
            // with 120 frames gives true.
            return (state == "OnAir" || state == "Degraded") && snapshot.FramesDelivered > 0;
        }

        /// <summary>
        /// Finishes a transfer whose target-side proof shows it was superseded, but only if
        /// CanCompleteSupersededTargetProof accepts the given status and run.
        /// </summary>
        public async System.Threading.Tasks.Task CompleteSupersededTransferAsync(LantaNix.Playout.Contracts.Host.PlayoutOwnershipTransferStatus status, LantaNix.Playout.Contracts.Host.PlayoutOwnershipTransferRunStatus run)
        {
            if (!PlayoutIpcServer.CanCompleteSupersededTargetProof(transfer.operation, status, run))
            {
                return;
            }
            // The journal is read again under the transfer's local gate, so the state checked
            // below cannot change between the check and the commit. The lease is released in
            // finally, even on cancellation or failure.
            IDisposable lease = await transfer.server.AcquireTransferLocalGateAsync(transfer.operation, transfer.token);
            try
            {
                LantaNix.Playout.Contracts.Host.PlayoutOwnershipTransferStatus journalStatus = journal.ReadTransferStatus(transfer.operation);
                // Proceeds only in two journal states. One is Released, still owned by the source
                // at the expected epoch. The other is Committed, owned by the target at the next
                // epoch. With ExpectedEpoch 4, Released/source/4 and Committed/target/5 continue,
                // while Committed/target/4 or any other state returns.
                if (!(journalStatus.State == "Released" && journalStatus.CurrentOwnerHostId == transfer.request.SourceHostId && journalStatus.CurrentEpoch == transfer.request.ExpectedEpoch) && (!(journalStatus.State == "Committed") || !(journalStatus.CurrentOwnerHostId == transfer.request.TargetHostId) || !(journalStatus.CurrentEpoch == transfer.request.ExpectedEpoch + 1)))
                {
                    return;
                }
                // The steps run in order: the runtime applies the Commit step first, then the
                // journal drops the source's resume right, then it records the command as
                // Superseded against the run id.
                await transfer.server.RequireChannelRuntime().ApplyOwnershipTransferStepAsync(transfer.request, OwnershipTransferStep.Commit, new ChannelOwnershipTransfer(transfer.request, OwnershipTransferState.Committed, DateTimeOffset.UtcNow), transfer.token);
                journal.RevokeTransferCommandSourceResume(transfer.request);
                journal.CompleteTransferCommand(transfer.request, TransferCommandState.Superseded, run.RunId, null);
            }
            finally
            {
                lease?.Dispose();
            }
        }
    }

    /// <summary>
    /// Shared context for one channel-binding request: the payload, whether an existing intent is
    /// being continued, the server, the token, and a cached predicate.
    /// </summary>
    private sealed class BindingScope
    {
        public LantaNix.Playout.Contracts.Host.PlayoutChannelBindingRequest payload;

        public bool continuingIntent;

        public PlayoutIpcServer server;

        public System.Threading.CancellationToken token;

        /// <summary>
        /// Starts out null and is filled in lazily by ResolveBindingIntent; after that, later calls
        /// on the same scope reuse the same delegate.
        /// </summary>
        public System.Func<ChannelBindingIntent, bool> matchesOperation;

        /// <summary>
        /// Matches intents by OperationId alone, using the string == comparison, which is ordinal.
        /// </summary>
        public bool IsSameOperation(ChannelBindingIntent intent)
        {
            return intent.OperationId == payload.OperationId;
        }

        public bool IsSameOperationForContinuation(ChannelBindingIntent intent)
        {
            return intent.OperationId == payload.OperationId;
        }
    }

    /// <summary>
    /// Adds the journal, the peer host client and the latest local and remote binding statuses to a
    /// BindingScope; the status fields are overwritten by the Prepare methods.
    /// </summary>
    private sealed class BindingPeerScope
    {
        public DurableOutputReleaseJournal journal;

        public LantaNix.Playout.Contracts.Host.PlayoutChannelBindingStatus local;

        public LantaNix.Playout.Contracts.Host.PlayoutHostClient peer;

        public LantaNix.Playout.Contracts.Host.PlayoutChannelBindingStatus remote;

        public PlayoutIpcServer.BindingScope binding;

        /// <summary>
        /// A new request accepts a fresh intent in the journal from the payload's operation,
        /// channel, initial owner and other host.
        /// </summary>
        public ChannelBindingIntent ResolveBindingIntent()
        {
            if (!binding.continuingIntent)
            {
                return journal.AcceptBindingIntent(binding.payload.OperationId, binding.payload.ChannelId, binding.payload.InitialOwnerHostId, binding.payload.OtherHostId);
            }
            // When an existing intent is being continued, every stored intent is read and the one
            // with the same OperationId is selected. SingleOrDefault throws if several match and
            // yields null if none do. That result, null included, goes to
            // RequirePendingBindingContinuation together with the payload.
            ChannelBindingIntent[] intents = journal.ReadBindingIntents();
            System.Func<ChannelBindingIntent, bool> matchesOperation = binding.matchesOperation;
            if (matchesOperation == null)
            {
                matchesOperation = (binding.matchesOperation = (ChannelBindingIntent candidate) => candidate.OperationId == binding.payload.OperationId);
            }
            return PlayoutIpcServer.RequirePendingBindingContinuation(System.Linq.Enumerable.SingleOrDefault<ChannelBindingIntent>(intents, matchesOperation), binding.payload);
        }

        /// <summary>
        /// The admitted local status is stored in local before the Revoked check, so the field
        /// still holds the revoked status when the conflict is thrown.
        /// </summary>
        public async System.Threading.Tasks.Task PrepareLocalBindingAsync()
        {
            local = await binding.server.AdmitLocalBindingStepAsync(IpcRequestKind.PrepareChannelBinding, binding.payload, binding.token);
            if (local.State == "Revoked")
            {
                throw PlayoutIpcServer.BindingError("channel.ownership.binding_conflict");
            }
        }

        /// <summary>
        /// The peer's reply is checked against the payload by ValidateBindingStatus before the
        /// Revoked check, so a mismatched reply fails validation first. As with the local step,
        /// remote keeps the last reply even when an error is thrown.
        /// </summary>
        public async System.Threading.Tasks.Task PrepareRemoteBindingAsync()
        {
            remote = await peer.PrepareChannelBindingAsync(binding.payload, binding.token);
            PlayoutIpcServer.ValidateBindingStatus(binding.payload, remote);
            if (remote.State == "Revoked")
            {
                throw PlayoutIpcServer.BindingError("channel.ownership.binding_conflict");
            }
        }
    }

    /// <summary>
    /// Gathers the text entries and files for a support bundle; WriteBundle writes them all to the
    /// destination path given in the request.
    /// </summary>
    private sealed class SupportBundleScope
    {
        public LantaNix.Playout.Contracts.Host.CollectPlayoutSupportBundleRequest payload;

        public System.Collections.Generic.List<LantaNix.Playout.Infrastructure.Reporting.SupportBundleText> texts;

        public System.Collections.Generic.List<LantaNix.Playout.Infrastructure.Reporting.SupportBundleFile> files;

        /// <summary>
        /// Both lists are passed as they stand when this is called, so every item must be added
        /// beforehand.
        /// </summary>
        public LantaNix.Playout.Infrastructure.Reporting.SupportBundleResult WriteBundle()
        {
            return LantaNix.Playout.Infrastructure.Reporting.SupportBundle.Write(payload.DestinationPath, texts, files);
        }
    }

    /// <summary>
    /// Holds one shared instance plus static delegate fields for selectors, filters and DTO
    /// projections. The instance methods below are the plain projections that can be bound to those
    /// fields.
    /// </summary>
    [Serializable]
    private sealed class Lambdas
    {
        /// <summary>
        /// A single shared instance, so the instance methods can be bound to delegates without
        /// creating a new object each time.
        /// </summary>
        public static readonly PlayoutIpcServer.Lambdas Instance = new PlayoutIpcServer.Lambdas();

        public static System.Func<System.Threading.Tasks.Task, System.AggregateException> TaskException;

        public static System.Func<FileInfo, DateTime> FileLastWriteTime;

        public static System.Func<ScheduleRuleNote, LantaNix.Playout.Contracts.Host.PlayoutScheduleRuleNoteDto> RuleNoteToDto;

        public static System.Func<ScheduleRulePlacement, long> PlacementStartFrame;

        public static System.Func<PlayoutBlock, ScheduleOrderKey> BlockOrderKey;

        public static System.Func<DayOfWeek, int> DayOfWeekToNumber;

        public static System.Func<int, DayOfWeek> NumberToDayOfWeek;

        public static System.Func<RundownVersion, bool> VersionIsPublished;

        public static System.Func<RundownVersion, int> VersionNumber;

        public static System.Func<PlayoutBlock, System.Collections.Generic.IEnumerable<PlayoutEvent>> BlockEvents;

        public static System.Func<PlayoutEvent, string> EventId;

        public static System.Func<PlayoutBlock, string> BlockId;

        public static System.Func<PlayoutBlock, string> BlockCategory;

        public static System.Func<PlayoutAsRunEntry, string> AsRunExecutionPlanId;

        public static System.Func<ExecutionPlanAction, bool> ActionFilter;

        public static System.Func<ExecutionPlanAction, string> ActionKey;

        public static System.Func<System.Linq.IGrouping<string, ExecutionPlanAction>, string> ActionGroupKey;

        public static System.Func<System.Linq.IGrouping<string, ExecutionPlanAction>, string> ActionGroupSummary;

        public static System.Func<ExecutionPlanGraphicsLayer, int> GraphicsLayerOrder;

        public static System.Func<OperationsExportRow, bool> ExportRowFilter;

        public static System.Func<OperationsExportRow, System.ValueTuple<string, string>> ExportRowGroupKey;

        public static System.Func<System.Linq.IGrouping<System.ValueTuple<string, string>, OperationsExportRow>, string> ExportRowGroupLabel;

        public static System.Func<OperationsExportRow, string> ExportRowOrder;

        public static System.Func<System.Collections.Generic.IReadOnlyList<PlayoutAlertRecord>, System.Collections.Generic.IEnumerable<PlayoutAlertRecord>> AlertPages;

        public static System.Func<System.DateOnly, string> FormatDate;

        public static System.Func<MediaInUse, LantaNix.Playout.Contracts.Host.PlayoutMediaInUseDto> MediaInUseToDto;

        public static System.Func<MediaIngestJob, string> IngestJobId;

        public static System.Func<MediaIngestJob, string> IngestJobGroupKey;

        public static System.Func<MediaIngestJob, string> IngestJobOrder;

        public static System.Func<System.Linq.IGrouping<string, MediaIngestJob>, string> IngestJobGroupKeySelector;

        public static System.Func<System.Linq.IGrouping<string, MediaIngestJob>, MediaIngestJob> IngestJobGroupLatest;

        public static System.Func<DemoClipSpec, string> DemoClipId;

        public static System.Func<DemoBlockSpec, string> DemoBlockId;

        public static System.Func<LiveInput, bool> LiveInputFilter;

        public static System.Func<PlayoutBlock, bool> BlockFilter;

        public static System.Func<PlayoutBlock, ScheduleOrderKey> BlockOrderKeyForSort;

        public static System.Func<PlayoutBlock, bool> BlockFilterForSchedule;

        public static System.Func<SecondaryEvent, bool> SecondaryEventFilter;

        public static System.Func<OutputEncoderCapability, LantaNix.Playout.Contracts.Host.PlayoutOutputEncoderCapabilityDto> EncoderCapabilityToDto;

        public static System.Func<OutputProtocolCapability, LantaNix.Playout.Contracts.Host.PlayoutOutputProtocolCapabilityDto> ProtocolCapabilityToDto;

        public static System.Func<OutputAudioCodec, string> AudioCodecName;

        public static System.Func<OutputVariantWorkspace, string> WorkspaceVariantId;

        public static System.Func<OutputVariantWorkspace, System.Collections.Generic.IReadOnlyList<OutputEndpoint>> WorkspaceEndpoints;

        public static System.Func<System.Collections.Generic.IReadOnlyList<OutputEndpoint>, System.Collections.Generic.IEnumerable<OutputEndpoint>> FlattenEndpoints;

        public static System.Func<OutputVariantWorkspace, OutputVariant> WorkspaceVariant;

        public static System.Func<OutputVariantWorkspace, OutputVariant> WorkspaceVariantForSave;

        public static System.Func<OutputPreflightIssue, LantaNix.Playout.Contracts.Host.PlayoutOutputPreflightIssueDto> PreflightIssueToDto;

        public static System.Func<OutputVariantWorkspace, int> WorkspaceOrder;

        public static System.Func<ChannelGroup, LantaNix.Playout.Contracts.Host.PlayoutChannelGroupSummary> ChannelGroupToSummary;

        public static System.Func<RundownVersion, bool> RundownVersionFilter;

        public static System.Func<RundownVersion, int> RundownVersionNumber;

        public static System.Func<PlayoutBlock, bool> ArmedBlock;

        public static System.Func<PlayoutBlock, bool> ArmedBlockForCopy;

        public static System.Func<PlayoutBlock, string> BlockCategoryForCopy;

        public static System.Func<ScheduleDayCopyNote, LantaNix.Playout.Contracts.Host.PlayoutScheduleCopyNoteDto> CopyNoteToDto;

        public static System.Func<ScheduleDayCopyNote, LantaNix.Playout.Contracts.Host.PlayoutScheduleCopyNoteDto> CopyNoteToDtoForWeek;

        public static System.Func<ScheduleWeekBlock, LantaNix.Playout.Contracts.Host.PlayoutScheduleWeekBlockDto> WeekBlockToDto;

        public static System.Func<ScheduleWeekDay, LantaNix.Playout.Contracts.Host.PlayoutScheduleWeekDayDto> WeekDayToDto;

        public static System.Func<ChannelGroup, int> ChannelGroupOrder;

        public static System.Func<PlayoutChannel, int> ChannelOrder;

        public static System.Func<PlayoutChannel, string> ChannelName;

        public static System.Func<PlayoutChannel, string> ChannelId;

        public static System.Func<ChannelGroup, int> ChannelGroupOrderForTree;

        public static System.Func<ChannelGroup, string> ChannelGroupName;

        public static System.Func<ChannelGroup, string> ChannelGroupId;

        public static System.Func<PlayoutChannel, int> ChannelOrderForTree;

        public static System.Func<OutputVariantWorkspace, LantaNix.Playout.Contracts.Host.PlayoutOutputVariantDto> WorkspaceToDto;

        public static System.Func<MediaQcIssueRecord, LantaNix.Playout.Contracts.Host.PlayoutMediaQcIssueDto> QcIssueToDto;

        public static System.Func<char, bool> CharFilter;

        public static System.Func<JsonProperty, bool> JsonPropertyFilter;

        public static System.Func<LantaNix.Playout.Contracts.Host.PlayoutChannelSummary, bool> ChannelSummaryIsOnAir;

        public static System.Func<LantaNix.Playout.Contracts.Host.PlayoutChannelSummary, string> ChannelSummaryId;

        public static System.Func<PlayoutChannel, bool> ChannelFilter;

        public static System.Func<PlayoutChannel, string> ChannelIdForLookup;

        public static System.Func<string, bool> StringFilter;

        public static System.Func<string, string> StringSelector;

        public static System.Func<string, System.Threading.SemaphoreSlim> CreateGate;

        public static System.Func<LantaNix.Playout.Contracts.Host.PlayoutEntitlementGrant, bool> EntitlementGrantFilter;

        public static System.Func<AcceptedTransferCommand, bool> TransferCommandFilter;

        public static System.Func<System.Collections.Generic.IReadOnlyList<PlayoutAlertRecord>, System.Collections.Generic.IEnumerable<PlayoutAlertRecord>> AlertPagesForSupport;

        internal long GetPlacementStartFrame(ScheduleRulePlacement item)
        {
            return item.StartFrame;
        }

        internal ScheduleOrderKey GetBlockOrderKey(PlayoutBlock block)
        {
            return block.OrderKey;
        }

        internal bool IsPublishedVersion(RundownVersion version)
        {
            return version.State == RundownVersionState.Published;
        }

        internal int GetVersionNumber(RundownVersion version)
        {
            return version.VersionNumber;
        }

        internal System.Collections.Generic.IEnumerable<PlayoutEvent> GetBlockEvents(PlayoutBlock block)
        {
            return block.Events;
        }

        internal string GetEventId(PlayoutEvent item)
        {
            return item.Id;
        }

        internal string GetBlockId(PlayoutBlock block)
        {
            return block.Id;
        }

        internal string GetBlockCategory(PlayoutBlock block)
        {
            return block.Category;
        }

        internal string GetAsRunExecutionPlanId(PlayoutAsRunEntry entry)
        {
            return entry.ExecutionPlanId;
        }

        internal string GetIngestJobId(MediaIngestJob job)
        {
            return job.Id;
        }

        internal bool IsArmedBlock(PlayoutBlock block)
        {
            return block.IsArmed;
        }

        internal bool IsArmedBlockForCopy(PlayoutBlock block)
        {
            return block.IsArmed;
        }

        internal string GetBlockCategoryForCopy(PlayoutBlock block)
        {
            return block.Category;
        }

        internal LantaNix.Playout.Contracts.Host.PlayoutMediaQcIssueDto ToQcIssueDto(MediaQcIssueRecord issue)
        {
            return new LantaNix.Playout.Contracts.Host.PlayoutMediaQcIssueDto(issue.Severity, issue.Code, issue.DetailsJson);
        }

        /// <summary>
        /// On-air status is decided by IsOnAirState applied to the summary's State text.
        /// </summary>
        internal bool IsChannelOnAir(LantaNix.Playout.Contracts.Host.PlayoutChannelSummary channel)
        {
            return PlayoutIpcServer.IsOnAirState(channel.State);
        }

        internal string GetChannelSummaryId(LantaNix.Playout.Contracts.Host.PlayoutChannelSummary channel)
        {
            return channel.Id;
        }

        /// <summary>
        /// Returns a new semaphore that admits one holder at a time. The key does not affect the
        /// result, so each call creates a separate gate.
        /// </summary>
        internal System.Threading.SemaphoreSlim CreateGateFor(string key)
        {
            return new System.Threading.SemaphoreSlim(1, 1);
        }
    }
}
