/*
 * Holds the nested state types the supervisor keeps for each running channel and for a pending
 * host shutdown. ActiveChannelRuntime combines the fixed inputs of one broadcast day (plan,
 * routes, session, handoff, policies) with mutable bookkeeping: continuations into the next day,
 * slate or a joined plan, as-run progress, alert deduplication, journal health and cue previews.
 * ActiveAsRunAction records when, and at which frame, a plan action actually started.
 * ShutdownAdmission is a reservation held in the supervisor's _shutdownAdmission slot. Under
 * _disposeGate, Commit resolves its decision to true and Dispose resolves it to false.
 */
using System.Security.Cryptography;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Engine;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Outputs;
using LantaNix.Playout.Infrastructure.Persistence;
using Sentry;
using System.Collections.Concurrent;

namespace LantaNix.Playout.Host;

internal sealed partial class ChannelRuntimeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Pairs a start context with its prepared session. NextDayPlan reads the plan from Context.
    /// </summary>
    private sealed record ContinuationCandidate(
        ChannelStartContext Context,
        FfmpegChannelProgramSession Session);

    /// <summary>
    /// The constructor arguments are stored as-is, so the deliveredEvents set is the caller's own
    /// instance, and changes through DeliveredEvents are visible to whoever passed it in.
    /// </summary>
    private sealed class ActiveChannelRuntime(
        string channelId,
        DateOnly broadcastDate,
        ExecutionPlan plan,
        IReadOnlyDictionary<string, string> eventTitles,
        IReadOnlyList<AdvertisingBlock> advertisingBlocks,
        HashSet<string> deliveredEvents,
        IReadOnlyList<OutputVariantRoute> routes,
        FfmpegChannelProgramSession session,
        ProgramRunHandoff handoff,
        bool waitsForPublishedPlan,
        string correlationId,
        TimeSpan preparationWindow,
        AudioNormalisationPolicy audioNormalisation,
        int? movingPreviewPort,
        DateTimeOffset onAirSince,
        Rational frameRate,
        IReadOnlyDictionary<string, ActiveEndpointPolicy> endpointPolicies,
        ChannelJournalHealth journalHealth)
    {
        public object ResourceReleaseGate { get; } = new();
        public string ChannelId { get; } = channelId;
        public OwnershipTransferRun? TransferRun { get; set; }
        public TaskCompletionSource<Exception?>? OutputRelease { get; set; }
        public ConcurrentBag<Task> PendingReleases { get; set; } = [];
        /// <summary>
        /// Keyed by the continuation task whose candidate is being released. The Lazy wrapper means
        /// a release only starts when its Value is first read.
        /// </summary>
        public ConcurrentDictionary<Task<ContinuationCandidate?>, Lazy<Task>> CandidateReleases { get; set; } = new();
        /// <summary>
        /// A public field rather than a property. It starts completed, so awaiting it before any
        /// release has been assigned returns at once.
        /// </summary>
        public Task ResourceRelease = Task.CompletedTask;
        public DateOnly BroadcastDate { get; } = broadcastDate;
        /// <summary>
        /// Derived on each read as one calendar day after BroadcastDate; DateOnly.AddDays rolls
        /// over month and year ends.
        /// </summary>
        public DateOnly NextBroadcastDate => BroadcastDate.AddDays(1);
        public ExecutionPlan Plan { get; } = plan;
        public string ExecutionPlanId => Plan.Id;
        public IReadOnlyDictionary<string, string> EventTitles { get; } = eventTitles;
        public IReadOnlyList<AdvertisingBlock> AdvertisingBlocks { get; } = advertisingBlocks;
        public HashSet<string> DeliveredEvents { get; } = deliveredEvents;
        public HashSet<string> AiredArmedBreaks { get; } = [];
        public IReadOnlyList<OutputVariantRoute> Routes { get; } = routes;
        public FfmpegChannelProgramSession Session { get; } = session;
        public ProgramRunHandoff Handoff { get; } = handoff;
        public bool WaitsForPublishedPlan { get; } = waitsForPublishedPlan;
        public Task<ContinuationCandidate?>? DayContinuation { get; set; }
        public Task<ContinuationCandidate?>? SlateContinuation { get; set; }
        public string? NextDayOnSlateBecause { get; set; }
        public string? OnSlateBecause { get; set; }
        public string? JoinPlanId { get; set; }
        public string? FailedJoinPlanId { get; set; }
        public DateTimeOffset FailedJoinAt { get; set; }
        public Task<ContinuationCandidate?>? JoinContinuation { get; set; }
        public long? JoinAtPlanFrame { get; set; }
        public bool JoinRequested { get; set; }
        public DateTimeOffset LastPlanWatchAt { get; set; } = DateTimeOffset.MinValue;
        public string? NextDayAlertSeverity { get; set; }
        public ExecutionPlan? NextDayPlan
        {
            get
            {
                // Copied to a local so the completion check and the Result read use the same task,
                // even if DayContinuation is replaced meanwhile. Result is only read once the task
                // has completed successfully, so it neither blocks nor throws. The getter yields
                // null while the task is pending, faulted or cancelled, or when the candidate
                // itself is null.
                Task<ContinuationCandidate?>? continuation = DayContinuation;
                return continuation is { IsCompletedSuccessfully: true }
                    ? continuation.Result?.Context.Plan
                    : null;
            }
        }

        public AdMarkMonitor? MarkMonitor { get; set; }
        public string CorrelationId { get; } = correlationId;
        public TimeSpan PreparationWindow { get; } = preparationWindow;
        public AudioNormalisationPolicy AudioNormalisation { get; } = audioNormalisation;
        public int? MovingPreviewPort { get; } = movingPreviewPort;
        public DateTimeOffset OnAirSince { get; } = onAirSince;
        public Rational FrameRate { get; } = frameRate;
        public IReadOnlyDictionary<string, ActiveEndpointPolicy> EndpointPolicies { get; } = endpointPolicies;
        public HashSet<string> OpenOutages { get; } = [];
        public HashSet<string> Scte35UnsupportedReported { get; } = [];
        public HashSet<string> HlsCleanupObserved { get; } = [];
        public Dictionary<string, string> HlsCleanupWarnings { get; } = [];
        public Dictionary<string, int> ReportedVariantRestarts { get; } = [];
        public int ReportedClockJumps { get; set; }
        public HashSet<string> ReportedVariantFailures { get; } = [];
        public ActiveAsRunAction? CurrentAction { get; set; }
        public string? LastClosedProgrammeActionId { get; set; }
        public long LastClosedProgrammeEnd { get; set; }
        public int LastFallbackActivations { get; set; }
        public bool SourceFallbackAlertOpen { get; set; }
        public string? ProgramAlertCode { get; set; }
        public string? UpcomingRiskActionId { get; set; }
        public Task RunTask { get; set; } = Task.CompletedTask;

        public DateTimeOffset LastCheckpointAt { get; set; }
        public long LastOperatorControlSequence { get; set; }
        public int RecordedSkippedActions { get; set; }
        public ChannelJournalHealth JournalHealth { get; } = journalHealth;
        public AsRunBacklog? HistoryBacklog { get; set; }
        public object AdvertisingJournalTransferGate { get; } = new();
        public bool AdvertisingJournalTransferred { get; set; }

        public JournalWriteFailure? ReadJournalFailure()
        {
            // The backlog contributes only its operational failure, and nothing when no backlog is
            // attached.
            JournalWriteFailure? journal = JournalHealth.Read();
            JournalWriteFailure? backlog = HistoryBacklog?.Read().OperationalFailure;
            // Returns the older of the two failures. If the journal failure began at 12:05 and the
            // backlog failure at 12:02, the backlog one is returned. When the Since values are
            // equal the journal failure wins, and when both are null so is the result.
            return journal switch
            {
                null => backlog,
                _ when backlog is not null && backlog.Since < journal.Since => backlog,
                _ => journal
            };
        }

        /// <summary>
        /// Each of these getters calls ReadJournalFailure again. If health changes between two
        /// reads, Since and Detail may describe different failures.
        /// </summary>
        public DateTimeOffset? JournalFailureSince => ReadJournalFailure()?.Since;
        public string? JournalFailureDetail => ReadJournalFailure()?.Detail;
        public long ReportedArmedJournalLoss { get; set; }
        public string? CuePreviewPath { get; set; }
        public DateTimeOffset? CuePreviewCapturedAt { get; set; }
        public string? CuePreviewActionId { get; set; }
        public string? CuePreviewErrorCode { get; set; }
        public string? CuePreviewRequestedActionId { get; set; }
        /// <summary>
        /// Returns null both for a null id and for an id missing from EventTitles.
        /// </summary>
        public string? EventTitle(string? eventId)
            => eventId is not null && EventTitles.TryGetValue(eventId, out string? title)
                ? title
                : null;
    }

    private sealed record ActiveEndpointPolicy(string VariantId, OutputEndpoint Endpoint);

    /// <summary>
    /// The start values are fixed when the action begins. UsedSlate and the Manual fields are
    /// settable for later updates. FallbackActivationsAtStart is a count snapshot taken at that
    /// moment.
    /// </summary>
    private sealed class ActiveAsRunAction(
        ExecutionPlanAction action,
        DateTimeOffset actualStartAt,
        long actualStartFrame,
        int fallbackActivationsAtStart)
    {
        public ExecutionPlanAction Action { get; } = action;
        public DateTimeOffset ActualStartAt { get; } = actualStartAt;
        public long ActualStartFrame { get; } = actualStartFrame;
        public int FallbackActivationsAtStart { get; } = fallbackActivationsAtStart;
        public bool UsedSlate { get; set; }
        public string? ManualResult { get; set; }
        public string? ManualCode { get; set; }
        public long? ManualEndFrame { get; set; }
    }

    /// <summary>
    /// Both members are nullable and settable, so either may still be unset when the registration
    /// is read.
    /// </summary>
    private sealed class TransferRunRecoveryRegistration
    {
        internal OwnershipTransferRun? Attempt { get; set; }
        internal PlayoutEngineCheckpoint? Checkpoint { get; set; }
    }
    /// <summary>
    /// Resolves Decision exactly once: true through Commit or false through Dispose. Each path runs
    /// under the owner's _disposeGate, so it cannot interleave with the other path or with changes
    /// to the slot made under the same lock.
    /// </summary>
    internal sealed class ShutdownAdmission(
        ChannelRuntimeSupervisor owner,
        HostShutdownVerdict verdict,
        string[] protectedChannels) : IDisposable
    {
        /// <summary>
        /// The result is set while _disposeGate is held. RunContinuationsAsynchronously keeps
        /// awaiters of Decision from running inline inside that lock.
        /// </summary>
        private readonly TaskCompletionSource<bool> _decision = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _committed;

        internal Task<bool> Decision => _decision.Task;
        internal HostShutdownVerdict Verdict { get; } = verdict;
        internal IReadOnlyList<string> ProtectedChannels { get; } = protectedChannels;

        /// <summary>
        /// Called only after the supervisor has published every protected runtime.
        /// The final gate check closes the race where shutdown wins after the
        /// reservation succeeded but before activation began.
        /// </summary>
        internal void Commit()
        {
            lock (owner._disposeGate)
            {
                // Fails if the verdict was not accepted, or if the owner's slot no longer points
                // at this reservation, for example after Dispose has cleared it.
                if (!Verdict.Accepted || !ReferenceEquals(owner._shutdownAdmission, this))
                    throw new InvalidOperationException("Shutdown reservation is not active.");
                // Set before the result so that a later Dispose sees the commit and returns
                // without clearing the owner's slot. The committed reservation therefore stays in
                // place.
                _committed = true;
                _decision.TrySetResult(true);
            }
        }

        public void Dispose()
        {
            lock (owner._disposeGate)
            {
                // Dispose after Commit, or after the slot has moved to another reservation, does
                // nothing. This makes repeated Dispose calls harmless.
                if (_committed || !ReferenceEquals(owner._shutdownAdmission, this))
                    return;
                // Clearing the slot frees it for a new reservation. TrySetResult then resolves
                // Decision to false without throwing if it was already set.
                owner._shutdownAdmission = null;
                _decision.TrySetResult(false);
            }
        }
    }
}
