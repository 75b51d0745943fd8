/*
 * Prepares and runs one channel's execution plan through ffmpeg. PrepareAsync checks the routes in
 * a preflight, starts or reuses the output encoders, prepares looping fallback and slate sources,
 * builds the session and starts preparing each action's source a few actions ahead of the cursor.
 * Operator and ad-break requests are stored as interlocked flags and gated fields, and each
 * accepted operator command is recorded with a rising sequence number. Snapshots are published
 * under a lock and topped up with live counters when read. Advert decoders (armed heads, lookahead
 * and retirements) are guarded by one gate. Disposal runs once and releases everything in a fixed
 * order, including the outputs only while the session still owns them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using LantaNix.Playout.Abstractions.Media;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Inputs;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

public sealed partial class FfmpegChannelProgramSession : IAsyncDisposable
{
    /// <summary>
    /// Exposed in every snapshot as LastProgramDelivery, read with a volatile read.
    /// </summary>
    private ProgramDeliveryTail _lastProgramDelivery;
    private bool _lastFrameWasProgramme;

    // Decode, probe and connect this many items ahead of the one on air.
    private const int PreparationLookaheadActions = 3;
    /// <summary>
    /// 1 while this session must dispose its outputs. It starts as 1 only when PrepareAsync started
    /// the encoders itself, is cleared by DetachOutputs, and is checked by DisposeResourcesAsync.
    /// It is an int so Volatile reads and writes can be used on it.
    /// </summary>
    private int _ownsOutputs;
    /// <summary>
    /// Taken at most once with Interlocked.Exchange, by either DetachOutputs or
    /// CloseKeptOutputsAsync; null means nothing is left to hand over or close.
    /// </summary>
    private ProgramRunHandoff _handoff;
    private readonly string _ffmpegPath;
    private readonly ExecutionPlan _plan;
    private readonly FfmpegRawInputFormat _masterFormat;
    private readonly TimeSpan _preparationTimeout;
    /// <summary>
    /// Running total of ClockDiscipline corrections. It is added to the stopwatch's elapsed time in
    /// FrameReadBudget and DisciplineClock, so every later deadline shifts by it.
    /// </summary>
    private TimeSpan _clockAdjustment;
    /// <summary>
    /// Counts only the Jump corrections; the snapshot reports it next to the adjustment in
    /// milliseconds.
    /// </summary>
    private int _clockJumps;
    private readonly ProgramSourceCatalog _sources;
    private readonly ResolvedScheduleSource _fallbackSource;

    public bool KeepOutputsOpenAtPlanEnd { get; set; }

    // Fires once for each unexpected failure of a background task. Planned cancellation is ignored;
    // anything else is a fault the caller must be able to react to rather than leaking an unobserved task.
    public Action<Exception> OnBackgroundError { get; set; }

    /// <summary>
    /// Null unless at least one armed break has a trigger name; StartProgrammeDtmf then does
    /// nothing.
    /// </summary>
    private readonly ProgrammeDtmfMonitor _programmeDtmf;
    /// <summary>
    /// Created whenever the plan has any armed break, with or without a trigger name.
    /// </summary>
    private readonly ProgrammeScteMonitor _programmeScte;
    private readonly IPreparedProgramSource _fallback;
    private readonly IPreparedProgramSource _slate;
    /// <summary>
    /// Zero-filled buffer exactly one fallback audio block long.
    /// </summary>
    private readonly byte[] _silentAudio;
    private readonly IReadOnlyDictionary<string, string> _liveSecrets;
    private readonly IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> _liveAuthentication;
    private readonly IReadOnlyDictionary<string, LiveInputCertificateAuthorities> _liveCertificateAuthorities;
    private readonly AudioNormalisationPolicy _audioNormalisation;
    /// <summary>
    /// Either the caller's reused encoders or the ones PrepareAsync started; whether disposal
    /// closes them depends on _ownsOutputs.
    /// </summary>
    private readonly IReadOnlyList<FfmpegOutputVariantSession> _outputs;
    private readonly ProgramPreviewWriter _preview;
    /// <summary>
    /// One preparation task per action index. EnsurePreparationHorizon adds entries,
    /// DiscardPreparationAsync removes them, and PreparationReadiness reads them to compute the
    /// ready-through frame and the upcoming risk.
    /// </summary>
    private readonly ConcurrentDictionary<int, Task<IPreparedProgramSource>> _preparations = new();
    /// <summary>
    /// Each live source gets at most one frame reader. The Lazy uses ExecutionAndPublication, so
    /// racing GetOrAdd calls still build a single reader, and the reader is created only on first
    /// use.
    /// </summary>
    private readonly ConcurrentDictionary<FfmpegPreparedLiveSource, Lazy<LiveProgramFrameReader>> _liveReaders = new();
    private readonly ProgramAudioMeter _audioMeter = new();
    /// <summary>
    /// Cancelled by RequestStop and by disposal; its token is handed to every live frame reader, so
    /// those readers stop with the session.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _disposal and _boundaryRelease. TryRetireBoundaryResources takes _adBreakGate inside
    /// it, so that lock order must be kept.
    /// </summary>
    private readonly object _disposeGate = new();
    private readonly object _snapshotLock = new();

    /// <summary>
    /// Index of the first action whose end lies after the starting plan frame, as found by
    /// FindFirstActionIndex.
    /// </summary>
    private readonly int _firstActionIndex;
    private readonly long _startingPlanFrame;
    private Task _disposal;
    private ChannelProgramRuntimeSnapshot _snapshot;
    /// <summary>
    /// Added to _startingPlanFrame to give ArmedOnAirFrame, and reported in snapshots.
    /// </summary>
    private long _framesDelivered;
    private long _lateFrames;
    private double _maximumLateness;
    /// <summary>
    /// DisciplineClock does nothing until this holds the wall-clock start of the programme.
    /// </summary>
    private DateTimeOffset? _programStartedAt;
    /// <summary>
    /// EvaluateOutputPolicy uses the current time when this is still null.
    /// </summary>
    private DateTimeOffset? _outputInputStartedAt;
    private int _fallbackActivations;
    private int _liveSourceReturns;
    /// <summary>
    /// Nonzero while fallback is on air. It feeds CanReturnToLive, the snapshot flag and the
    /// readiness of a recovered live action.
    /// </summary>
    private int _usingFallback;
    /// <summary>
    /// Hold, take-next and return-to-live flags are 0 or 1 and are set with compare-exchange, so a
    /// repeat request is refused until the flag is cleared.
    /// </summary>
    private int _holdRequested;
    private int _takeNextRequested;
    private int _returnToLiveRequested;
    private int _currentLiveReturnIsManual;
    /// <summary>
    /// Non-null while a break is on air. RequestAdBreak refuses new breaks and
    /// EnsureArmedHeadHorizon stops refilling while it is set.
    /// </summary>
    private string _activeBreakBlockId;
    /// <summary>
    /// Set to 1 by RequestAdReturn and reset to 0 when a break is admitted, ended or retired.
    /// </summary>
    private int _breakReturnRequested;
    private int _adBreaksAired;
    private ProgramGraphicsCompositor _graphics;
    /// <summary>
    /// Rises by one with each accepted operator command; RecordOperatorControl writes the command
    /// fields before this number.
    /// </summary>
    private long _operatorControlSequence;
    private string _lastOperatorCommand;
    private string _lastOperatorActionId;
    /// <summary>
    /// -1 means no operator command yet; snapshots turn any negative value into null.
    /// </summary>
    private long _lastOperatorPlanFrame = -1;
    private int _runStarted;
    private int _disposed;
    /// <summary>
    /// Stopwatch timestamp of the last delay report, used to allow at most one report per second.
    /// </summary>
    private long _lastDelayReportTick;
    /// <summary>
    /// -1 means no rollover is requested; RolloverDue treats every negative value as none.
    /// </summary>
    private long _rolloverAtPlanFrame = -1;
    /// <summary>
    /// -1 means no live action has been recovered; PreparationTaskReadiness compares action indices
    /// against it.
    /// </summary>
    private int _recoveredLiveActionIndex = -1;
    /// <summary>
    /// Used as a concurrent set of action ids; the byte value carries no meaning. TryAdd refuses
    /// duplicate skips, and NextAfter passes over every id in it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _skipRequests = new(StringComparer.Ordinal);
    // How each action ended, recorded as it ends — so a finished day can be told apart from one
    // that was still running when it stopped.
    private readonly ConcurrentDictionary<string, string> _actionOutcomes = new(StringComparer.Ordinal);
    // Where an action was when it was stopped short of its planned end.
    private readonly ConcurrentDictionary<string, long> _interruptedActionEndFrames = new(StringComparer.Ordinal);
    /// <summary>
    /// Copied into each snapshot with ordinal keys, like the end frames above.
    /// </summary>
    private readonly ConcurrentDictionary<string, InterruptedProgramSpan> _interruptedActionSpans = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _pendingBreak, _advertPreparation, _armedHeads, _armedHeadCandidates,
    /// _advertLookahead, _advertRetirements and _advertAdmissionClosed, and orders the writes to
    /// the active block id.
    /// </summary>
    private readonly object _adBreakGate = new();
    /// <summary>
    /// Block id mapped to the preparation of that block's first advert.
    /// </summary>
    private readonly Dictionary<string, PendingAdvertSource> _armedHeads = new();
    /// <summary>
    /// The blocks whose first advert should be kept prepared: at most three, with the preferred
    /// block first when there is one.
    /// </summary>
    private IReadOnlyList<ExecutionPlanArmedBreak> _armedHeadCandidates = [];
    /// <summary>
    /// Preparations for adverts after the current one in the block on air, keyed by the advert's
    /// index inside that block.
    /// </summary>
    private readonly Dictionary<int, PendingAdvertSource> _advertLookahead = new();
    /// <summary>
    /// Background release tasks. ReapAdvertRetirements removes finished ones and rethrows their
    /// failures, and both retirement and disposal wait for any still listed.
    /// </summary>
    private readonly List<Task> _advertRetirements = [];
    /// <summary>
    /// Guarded by _skippedLock; snapshots get a copy.
    /// </summary>
    private readonly List<string> _skippedActions = [];
    private readonly Lock _skippedLock = new();
    /// <summary>
    /// Timing trace holding up to 512 entries.
    /// </summary>
    internal ProgramTimingTrace Timing { get; } = new(capacity: 512);

    // The programme's planned time: where it was told to start, plus every frame aired
    // since.
    private long ArmedOnAirFrame => checked(_startingPlanFrame +
        Interlocked.Read(in _framesDelivered));

    /// <summary>
    /// Journal of armed break airings with room for 4096 entries; breaks and actions are begun,
    /// finished and ended in it at ArmedOnAirFrame.
    /// </summary>
    internal ArmedAiringJournal ArmedAirings { get; } = new(capacity: 4096);
    /// <summary>
    /// Zero turns off the time-based widening in EnsurePreparationHorizon, leaving only the fixed
    /// lookahead.
    /// </summary>
    private readonly TimeSpan _preparationWindow;
    /// <summary>
    /// Set by RequestAdBreak and cleared by retirement, always under _adBreakGate; volatile so
    /// reads outside the gate see the latest block.
    /// </summary>
    private volatile ExecutionPlanArmedBreak _pendingBreak;
    private PendingAdvertSource _advertPreparation;
    /// <summary>
    /// Set by RequestAdBreak so EnsureArmedHeadHorizon puts this block first among the candidates.
    /// </summary>
    private ExecutionPlanArmedBreak _preferredArmedBlock;
    private Task _boundaryRelease;
    // Set once the run is being retired: no later request may admit a break into it.
    private bool _advertAdmissionClosed;
    /// <summary>
    /// Up to three adverts after the current one are prepared at a time.
    /// </summary>
    private const int AdvertLookaheadCount = 3;

    /// <summary>
    /// Only stores its arguments, creates the cue monitors the plan needs and publishes the first
    /// Ready snapshot. PrepareAsync does all validation and starts the resources passed in here.
    /// </summary>
    private FfmpegChannelProgramSession(
        string ffmpegPath,
        ExecutionPlan plan,
        FfmpegRawInputFormat masterFormat,
        TimeSpan preparationTimeout,
        ProgramSourceCatalog sources,
        ResolvedScheduleSource fallbackSource,
        IReadOnlyList<FfmpegOutputVariantSession> outputs,
        IPreparedProgramSource fallback,
        IPreparedProgramSource slate,
        ProgramPreviewWriter preview,
        int firstActionIndex,
        long startingPlanFrame,
        IReadOnlyDictionary<string, string> liveSecrets,
        AudioNormalisationPolicy audioNormalisation,
        bool ownsOutputs,
        TimeSpan preparationWindow,
        IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> liveAuthentication,
        IReadOnlyDictionary<string, LiveInputCertificateAuthorities> liveCertificateAuthorities)
    {
        _preparationWindow = preparationWindow;
        _ffmpegPath = ffmpegPath;
        _plan = plan;
        _masterFormat = masterFormat;
        // DTMF detection needs the master audio sample rate and layout, and is built only if some
        // armed break listens for a named trigger.
        if (plan.ArmedBreaks.Any(item => item.TriggerName is not null))
            _programmeDtmf = new ProgrammeDtmfMonitor(masterFormat.AudioSampleRate, masterFormat.AudioLayout) { Timing = Timing };
        // Any armed break at all needs SCTE monitoring, even one with no trigger name.
        if (plan.ArmedBreaks.Count != 0)
            _programmeScte = new ProgrammeScteMonitor { Timing = Timing };
        _preparationTimeout = preparationTimeout;
        _sources = sources;
        _fallbackSource = fallbackSource;
        _outputs = outputs;
        _fallback = fallback;
        _slate = slate;
        // The silent buffer takes its size from the prepared fallback, so the fallback must be
        // ready before the session is built.
        _silentAudio = new byte[fallback.AudioBlockBytes];
        _preview = preview;
        _firstActionIndex = firstActionIndex;
        _startingPlanFrame = startingPlanFrame;
        _liveSecrets = liveSecrets;
        _liveAuthentication = liveAuthentication;
        _liveCertificateAuthorities = liveCertificateAuthorities;
        _audioNormalisation = audioNormalisation;
        // Held as an int so DetachOutputs and disposal can use Volatile on it.
        _ownsOutputs = ownsOutputs ? 1 : 0;
        // Must stay last: Snapshot reads _plan, _preview, _outputs and the preparations, so every
        // field it touches has to be assigned already.
        _snapshot = Snapshot(ChannelProgramRuntimeState.Ready, startingPlanFrame);
    }

    /// <summary>
    /// The same list the session writes to and, while it owns them, disposes.
    /// </summary>
    public IReadOnlyList<FfmpegOutputVariantSession> Outputs => _outputs;

    /// <summary>
    /// The error lambda reads OnBackgroundError only when an error happens, so a handler assigned
    /// after Start is still used.
    /// </summary>
    internal void StartProgrammeDtmf(
        Func<AdMark, Func<bool>, Task> onMark,
        Func<string, Task> diagnostic)
        => _programmeDtmf?.Start(onMark, diagnostic, error => OnBackgroundError?.Invoke(error));

    /// <summary>
    /// Does nothing when the plan has no armed breaks and so no SCTE monitor exists.
    /// </summary>
    internal void StartProgrammeScte(
        Func<AdMark, Func<bool>, Task> onMark,
        Func<string, Task> diagnostic)
        => _programmeScte?.Start(onMark, diagnostic, error => OnBackgroundError?.Invoke(error));

    /// <summary>
    /// Gets the stage name, the plan frame and the elapsed time. ReportFrameDelay calls it only for
    /// delays of 250 ms or more and at most once per second, and ignores any exception it throws.
    /// </summary>
    internal Action<string, long, TimeSpan> OnFrameDelay { get; set; }

    /// <summary>
    /// When set, it replaces the default ffmpeg preparation for every advert decoder.
    /// </summary>
    internal Func<ExecutionPlanAction, CancellationToken, Task<IPreparedProgramSource>> PrepareAdvertSourceAsync { get; set; }

    /// <summary>
    /// When null, advert preparations skip the admission check altogether.
    /// </summary>
    public Func<ResolvedScheduleSource, TimeSpan, CancellationToken, Task> BeforeSourceUseAsync { get; set; }

    public Func<ResolvedScheduleSource, CancellationToken, ValueTask<string>> CheckFramePermissionAsync { get; set; }

    public Func<bool, CancellationToken, ValueTask<string>> CheckStandbyPermissionAsync { get; set; }

    /// <summary>
    /// Becomes null once DetachOutputs or CloseKeptOutputsAsync has taken it.
    /// </summary>
    public ProgramRunHandoff Handoff => Volatile.Read(in _handoff);

    public ProgramRunHandoff DetachOutputs()
    {
        // Exchanging out the handoff ensures only one caller detaches; afterwards disposal leaves
        // the outputs running for the new owner.
        var handoff = Interlocked.Exchange(ref _handoff, null);
        if (handoff is null) return null;
        Volatile.Write(ref _ownsOutputs, 0);
        return handoff;
    }

    public async Task CloseKeptOutputsAsync()
    {
        // Closing kept outputs only if no one detached them, so a taken handoff is never closed
        // twice.
        if (Interlocked.Exchange(ref _handoff, null) is null) return;
        // Whether the lifetime was already cancelled is passed to every output as allowEmptyStop.
        await CompleteOutputsAsync(_lifetime.IsCancellationRequested);
    }

    /// <summary>
    /// Returns a fresh ordinal copy, so a snapshot keeps its outcomes even as later actions record
    /// theirs; with no outcomes yet it returns an empty dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, string> OutcomesSoFar()
    {
        if (!_actionOutcomes.IsEmpty)
            return new Dictionary<string, string>(_actionOutcomes, StringComparer.Ordinal);
        return new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the event id that the given action waits for; null when there is no current action
    /// or its id is not in the plan.
    /// </summary>
    private string WaitingFor(string currentActionId)
    {
        if (currentActionId is null) return null;
        return _plan.Actions
            .FirstOrDefault(item => string.Equals(item.Id, currentActionId, StringComparison.Ordinal))
            ?.WaitsForEventId;
    }

    /// <summary>
    /// Manual return to live is offered only while fallback is on air and the current live return
    /// is flagged manual.
    /// </summary>
    private bool CanReturnToLiveNow()
        => Volatile.Read(in _usingFallback) != 0 && Volatile.Read(in _currentLiveReturnIsManual) != 0;

    public bool RequestReturnToLive()
    {
        var snapshot = GetSnapshot();
        // Return to live needs a running state, a manually returnable fallback, and no return
        // already pending.
        if (snapshot.State is not (ChannelProgramRuntimeState.Starting or ChannelProgramRuntimeState.Playing) ||
            !snapshot.CanReturnToLive ||
            Interlocked.CompareExchange(ref _returnToLiveRequested, 1, 0) != 0) return false;
        // Recorded only after the compare-exchange has won, so a refused request leaves the
        // operator fields as they were.
        RecordOperatorControl("ReturnToLive", snapshot.CurrentActionId, snapshot.PlanFrame);
        return true;
    }

    /// <summary>
    /// Finds the current action by ordinal id, then returns the first later action not marked for
    /// skipping. With actions A, B and C, current A and a skip on B, it returns C. It returns null
    /// when the current id is null or unknown, or when no action is left.
    /// </summary>
    private ExecutionPlanAction NextAfter(string currentActionId)
    {
        if (currentActionId is null) return null;
        var current = -1;
        for (var index = 0; index < _plan.Actions.Count; index++)
        {
            if (string.Equals(_plan.Actions[index].Id, currentActionId, StringComparison.Ordinal))
            {
                current = index;
                break;
            }
        }
        if (current < 0) return null;
        for (var index = current + 1; index < _plan.Actions.Count; index++)
            if (!_skipRequests.ContainsKey(_plan.Actions[index].Id)) return _plan.Actions[index];
        return null;
    }

    /// <summary>
    /// Replaces any earlier compositor. The three graphics readers below return empty lists while
    /// none is attached.
    /// </summary>
    public void AttachGraphics(ProgramGraphicsCompositor compositor) => _graphics = compositor;

    public IReadOnlyList<GraphicsLayerRuntimeSnapshot> GetGraphicsSnapshot()
        => _graphics?.GetSnapshot(GetSnapshot().PlanFrame) ?? Array.Empty<GraphicsLayerRuntimeSnapshot>();

    public IReadOnlyList<GraphicsLayerRuntimeSnapshot> DrainGraphicsFailures()
        => _graphics?.DrainNewFailures() ?? Array.Empty<GraphicsLayerRuntimeSnapshot>();

    public IReadOnlyList<GraphicsLayerRuntimeSnapshot> DrainGraphicsWarnings()
        => _graphics?.DrainNewWarnings() ?? Array.Empty<GraphicsLayerRuntimeSnapshot>();

    /// <summary>
    /// About half a second of frames, rounded down by integer division and never below 1: 25/1
    /// gives 25/2 = 12, and 30000/1001 gives 30000/2002 = 14.
    /// </summary>
    private static long GraphicsRefreshIntervalFrames(Rational frameRate)
        => Math.Max(1L, frameRate.Numerator / (frameRate.Denominator * 2L));

    private IReadOnlyList<string> SkippedActionsSoFar()
    {
        // Copied under the lock, so a caller never iterates the list while another thread adds to
        // it.
        lock (_skippedLock)
            return _skippedActions.Count != 0 ? [.. _skippedActions] : [];
    }

    /// <summary>
    /// Needs a running state and a current action; the compare-exchange makes a second hold fail
    /// while one is in place.
    /// </summary>
    public bool RequestHold()
    {
        var snapshot = GetSnapshot();
        if (snapshot.State is not (ChannelProgramRuntimeState.Starting or ChannelProgramRuntimeState.Playing) ||
            snapshot.CurrentActionId is null ||
            Interlocked.CompareExchange(ref _holdRequested, 1, 0) != 0) return false;
        RecordOperatorControl("Hold", snapshot.CurrentActionId, snapshot.PlanFrame);
        return true;
    }

    /// <summary>
    /// Succeeds only if a hold is in place, and clears it in the same atomic step, so two resumes
    /// cannot both succeed.
    /// </summary>
    public bool RequestResume()
    {
        var snapshot = GetSnapshot();
        if (snapshot.State is not (ChannelProgramRuntimeState.Starting or ChannelProgramRuntimeState.Playing) ||
            Interlocked.CompareExchange(ref _holdRequested, 0, 1) != 1) return false;
        RecordOperatorControl("Resume", snapshot.CurrentActionId, snapshot.PlanFrame);
        return true;
    }

    /// <summary>
    /// Refused at the last action, since there is no next one to take.
    /// </summary>
    public bool RequestTakeNext()
    {
        var snapshot = GetSnapshot();
        if (snapshot.State is not (ChannelProgramRuntimeState.Starting or ChannelProgramRuntimeState.Playing) ||
            snapshot.CurrentActionId is null || snapshot.NextActionId is null ||
            Interlocked.CompareExchange(ref _takeNextRequested, 1, 0) != 0) return false;
        // Take next overrides any hold so the next action actually starts.
        Volatile.Write(ref _holdRequested, 0);
        RecordOperatorControl("TakeNext", snapshot.CurrentActionId, snapshot.PlanFrame);
        return true;
    }

    public ExecutionPlanArmedBreak RequestAdBreak(string markName)
    {
        // A named trigger picks its matching block first; a block with no trigger answers any
        // mark.
        var block = _plan.ArmedBreaks.FirstOrDefault(item => item.TriggerName is not null && item.Answers(markName))
            ?? _plan.ArmedBreaks.FirstOrDefault(item => item.TriggerName is null);
        // A block with no adverts has nothing to air, so the request is refused before the gate is
        // taken.
        if (block is null || block.Actions.Count == 0) return null;

        lock (_adBreakGate)
        {
            // Admission refuses a break once disposal, retirement or stop has begun, or while
            // another break is pending or on air.
            if (_disposed != 0 || _advertAdmissionClosed || _lifetime.IsCancellationRequested ||
                Volatile.Read(in _activeBreakBlockId) is not null || _pendingBreak is not null) return null;
            // A return left over from an earlier break must not end the new one at once.
            Interlocked.Exchange(ref _breakReturnRequested, 0);
            // The block becomes both the preferred armed head and the pending break in one step
            // under the gate.
            _preferredArmedBlock = block;
            _pendingBreak = block;
            return block;
        }
    }

    /// <summary>
    /// Accepted while a break is pending or on air; setting the flag again when it is already 1
    /// changes nothing.
    /// </summary>
    public bool RequestAdReturn()
    {
        lock (_adBreakGate)
        {
            if (Volatile.Read(in _activeBreakBlockId) is null && _pendingBreak is null) return false;
            Interlocked.Exchange(ref _breakReturnRequested, 1);
            return true;
        }
    }

    public string ActiveAdBreakBlockId => Volatile.Read(in _activeBreakBlockId);

    /// <summary>
    /// Refuses a blank id, a session that is not starting or playing, the action now on air, an
    /// unknown id, and any action that has already ended at the current plan frame.
    /// </summary>
    public bool RequestSkip(string actionId)
    {
        if (string.IsNullOrWhiteSpace(actionId)) return false;
        var snapshot = GetSnapshot();
        if (snapshot.State is not (ChannelProgramRuntimeState.Starting or ChannelProgramRuntimeState.Playing) ||
            string.Equals(snapshot.CurrentActionId, actionId, StringComparison.Ordinal)) return false;

        // An action whose end frame is at or before the current plan frame has already finished
        // and cannot be skipped.
        var action = _plan.Actions.FirstOrDefault(item => string.Equals(item.Id, actionId, StringComparison.Ordinal));
        if (action is null || action.EndFrameExclusive <= snapshot.PlanFrame) return false;
        // Repeat skips of the same action are refused.
        if (!_skipRequests.TryAdd(actionId, 0)) return false;
        RecordOperatorControl("Skip", actionId, snapshot.PlanFrame);
        return true;
    }

    private void RecordOperatorControl(string command, string actionId, long planFrame)
    {
        // The sequence number is bumped last so a reader seeing the new number also sees the
        // command fields.
        Volatile.Write(ref _lastOperatorActionId, actionId);
        Volatile.Write(ref _lastOperatorPlanFrame, planFrame);
        Volatile.Write(ref _lastOperatorCommand, command);
        Interlocked.Increment(ref _operatorControlSequence);
    }

    /// <summary>
    /// Validates every argument and the output preflight before starting anything. It then starts
    /// or reuses encoders, prepares fallback and slate, builds the session, starts the preparation
    /// horizon and waits a bounded time for the first action. On failure it releases whatever was
    /// created before rethrowing.
    /// </summary>
    public static async Task<FfmpegChannelProgramSession> PrepareAsync(
        string ffmpegPath,
        string ffprobePath,
        ExecutionPlan plan,
        ChannelFormat channelFormat,
        IReadOnlyList<OutputVariantRoute> routes,
        OutputCapabilitySnapshot capabilities,
        ResolvedScheduleSource fallbackSource,
        TimeSpan preparationTimeout,
        CancellationToken cancellationToken = default,
        long startingPlanFrame = 0,
        ResolvedScheduleSource slateSource = null,
        string previewImagePath = null,
        IReadOnlyDictionary<string, string> liveInputSecrets = null,
        AudioNormalisationPolicy audioNormalisation = default,
        IReadOnlyList<FfmpegOutputVariantSession> reuseOutputs = null,
        TimeSpan? preparationWindow = null,
        IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> liveInputAuthentication = null,
        IReadOnlyDictionary<string, LiveInputCertificateAuthorities> liveInputCertificateAuthorities = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ffprobePath);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(channelFormat);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(capabilities);
        ArgumentNullException.ThrowIfNull(fallbackSource);
        // A plan with no actions has no frames to air, and FindFirstActionIndex would index an
        // empty list.
        if (plan.Actions.Count == 0)
            throw new ArgumentException("The execution plan contains no actions.", nameof(plan));
        if (routes.Count == 0)
            throw new ArgumentException("At least one output route is required.", nameof(routes));
        // Preparation timeout must be positive and no more than five minutes.
        if (preparationTimeout <= TimeSpan.Zero || preparationTimeout > TimeSpan.FromMinutes(5))
            throw new ArgumentOutOfRangeException(nameof(preparationTimeout));
        // An empty reuse list would leave the run with no encoder, so it is refused rather than
        // treated as none.
        if (reuseOutputs is { Count: 0 })
            throw new ArgumentException("Reused outputs must contain at least one running encoder.", nameof(reuseOutputs));

        // Checked before any process starts, so a starting frame outside the plan throws without
        // anything to release.
        var firstActionIndex = FindFirstActionIndex(plan.Actions, startingPlanFrame);
        // Keyed by variant id; two routes for the same variant make ToDictionary throw an
        // ArgumentException.
        var endpoints = routes.ToDictionary(
            item => item.Variant.Id,
            item => item.Endpoints,
            StringComparer.Ordinal);
        // Only passphrase references this route actually resolves are passed to the preflight
        // check as available.
        var resolvedSecretReferences = routes
            .SelectMany(route => route.Endpoints
                .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint.PassphraseSecretReference) &&
                    (route.EndpointSecrets?.ContainsKey(endpoint.Id) ?? false))
                .Select(endpoint => endpoint.PassphraseSecretReference))
            .ToHashSet(StringComparer.Ordinal);
        // Checked against the current UTC time, with only the variants, endpoints, capabilities
        // and resolved secret references.
        var preflight = OutputPreflightValidator.Validate(
            routes.Select(item => item.Variant).ToArray(), endpoints, capabilities,
            DateTimeOffset.UtcNow, resolvedSecretReferences, null);
        if (!preflight.CanStart) throw new OutputProgramPreflightException(preflight.BlockingIssues);

        // Throws for any scan mode other than the three supported ones, before any encoder is
        // started.
        var master = ToRawFormat(channelFormat);
        var outputSessions = new List<FfmpegOutputVariantSession>(routes.Count);
        // Shared by every preparation of this run, so each file path and hash pair is hashed and
        // probed only once.
        var sources = new ProgramSourceCatalog(ffprobePath);
        IPreparedProgramSource fallback = null;
        IPreparedProgramSource slate = null;
        ProgramPreviewWriter preview = null;
        FfmpegChannelProgramSession session = null;
        try
        {
            // With reused outputs no encoder is started here, and outputSessions stays empty for
            // the failure cleanup.
            if (reuseOutputs is null)
            {
                foreach (var route in routes)
                    outputSessions.Add(await FfmpegOutputVariantSession.StartAsync(
                        ffmpegPath, route.Variant, master, route.Endpoints, route.EndpointSecrets,
                        cancellationToken, route.BurnIn));
            }

            // Fallback and slate are sized to cover the rest of the day from the starting frame,
            // and are looped.
            var totalFrames = checked(plan.Actions[^1].EndFrameExclusive - startingPlanFrame);
            // With the last action ending at frame 90000 and a start at frame 1000, fallback and
            // slate are each prepared for 89000 looped frames from source offset 0.
            fallback = await PrepareSourceAsync(
                ffmpegPath, sources, fallbackSource, master, 0, totalFrames, true,
                preparationTimeout, liveInputSecrets, cancellationToken, null,
                liveInputAuthentication, liveInputCertificateAuthorities);
            // Without a slate source the slate is a second preparation of the fallback source.
            slate = await PrepareSourceAsync(
                ffmpegPath, sources, slateSource ?? fallbackSource, master, 0, totalFrames, true,
                preparationTimeout, liveInputSecrets, cancellationToken, null,
                liveInputAuthentication, liveInputCertificateAuthorities);
            // A preview writer exists only when a preview path is given; GetSnapshot then leaves
            // the preview fields null.
            if (!string.IsNullOrWhiteSpace(previewImagePath))
                preview = new ProgramPreviewWriter(previewImagePath);

            // ownsOutputs is true only when the encoders were started here, so reused encoders are
            // never disposed by this session.
            session = new FfmpegChannelProgramSession(
                Path.GetFullPath(ffmpegPath), plan, master, preparationTimeout, sources, fallbackSource,
                reuseOutputs ?? outputSessions, fallback, slate, preview, firstActionIndex, startingPlanFrame,
                liveInputSecrets, audioNormalisation, reuseOutputs is null, preparationWindow ?? TimeSpan.Zero,
                liveInputAuthentication, liveInputCertificateAuthorities);
            // Starts preparing the first action and the lookahead after it, storing each task in
            // _preparations.
            session.EnsurePreparationHorizon(firstActionIndex, cancellationToken);

            // A live first action that starts in 10 s with a 3000 ms preroll adds 7 s of waiting
            // to its connect budget.
            var firstBudget = SourcePreparationBudget(plan.Actions[firstActionIndex].Source, preparationTimeout) +
                LiveConnectDelay(plan.Actions[firstActionIndex]);
            try
            {
                // The first action's preparation gets its own budget plus any wait until live
                // preroll; a failure here is swallowed so the session still starts and the fault
                // surfaces at airtime, but cancellation and unconfirmed releases still propagate.
                await session._preparations[firstActionIndex].WaitAsync(firstBudget, cancellationToken);
            }
            catch (Exception exception)
                when (exception is not OperationCanceledException &&
                    !AsyncResourceRelease.IsUnconfirmed(exception)) { }
            // Returned even if the first action failed to prepare; that task stays faulted in
            // _preparations and shows up as the upcoming risk in snapshots.
            return session;
        }
        catch (Exception preparationFailure)
        {
            // Once the session exists it owns the fallback, slate, preview and outputs, so
            // disposing it releases them; before that each is released here.
            if (session is not null)
            {
                // The session's own disposal releases the fallback, slate, preview and owned
                // outputs, so they are not listed again here.
                await AsyncResourceRelease.AfterFailureAsync(preparationFailure, [session.DisposeAsync]);
                throw;
            }

            // Each resource is listed only if it was created before the failure.
            var releases = new List<Func<ValueTask>>();
            if (fallback is not null) releases.Add(fallback.DisposeAsync);
            if (slate is not null) releases.Add(slate.DisposeAsync);
            if (preview is not null) releases.Add(preview.DisposeAsync);
            foreach (var output in outputSessions) releases.Add(output.DisposeAsync);
            await AsyncResourceRelease.AfterFailureAsync(preparationFailure, releases);
            throw;
        }
    }

    /// <summary>
    /// Zero for a non-live source, an unparsable descriptor, or a start time already inside the
    /// preroll. Otherwise it is the time until the start minus the preroll.
    /// </summary>
    private static TimeSpan LiveConnectDelay(ExecutionPlanAction action)
    {
        if (action.Source.RequestedSource.Kind != ScheduleSourceKind.Live ||
            !LiveInputExecutionDescriptor.TryParse(action.Source.ResolvedUri, out var descriptor) ||
            descriptor is null) return TimeSpan.Zero;

        var delay = action.StartsAt - TimeSpan.FromMilliseconds(descriptor.PrerollMilliseconds) - DateTimeOffset.UtcNow;
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    /// <summary>
    /// A live source gets its connect timeout, plus the loudnorm lookahead and one second when
    /// decoded audio is normalised. It never gets less than the file budget: a 2000 ms connect
    /// timeout with a 5 s file budget yields 5 s.
    /// </summary>
    internal static TimeSpan SourcePreparationBudget(ResolvedScheduleSource source, TimeSpan filePreparationBudget)
    {
        if (source.RequestedSource.Kind != ScheduleSourceKind.Live ||
            !LiveInputExecutionDescriptor.TryParse(source.ResolvedUri, out var descriptor) ||
            descriptor is null) return filePreparationBudget;

        var budget = TimeSpan.FromMilliseconds(descriptor.ConnectTimeoutMilliseconds);
        if (descriptor.NormaliseLoudness && descriptor.AudioMode == LiveInputAudioMode.Decode)
            budget += FfmpegPreparedLiveSource.LoudnormLookahead + TimeSpan.FromSeconds(1);
        return budget > filePreparationBudget ? budget : filePreparationBudget;
    }

    private async Task CompleteOutputsAsync(bool allowEmptyStop = false)
    {
        // One 25-second timeout covers all outputs together, not each one separately.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        await Task.WhenAll(_outputs.Select(output => output.CompleteAsync(timeout.Token, allowEmptyStop)));
    }

    /// <summary>
    /// Hands every resource held at an action boundary to a single background task stored in
    /// _boundaryRelease, which disposal later awaits. It closes ad admission, ends any break in the
    /// journal, cancels advert lookahead and armed heads, and returns false without doing anything
    /// once disposal or stop has begun.
    /// </summary>
    private bool TryRetireBoundaryResources(
        ExecutionPlanArmedBreak opening,
        ExecutionPlanArmedBreak running,
        IPreparedProgramSource advertSource,
        Task openingReturnRelease,
        string exitCode,
        ActionReconnectLifetime reconnect,
        Task<IPreparedProgramSource> reconnectTask,
        IPreparedProgramSource source,
        bool usingFallback,
        CancellationToken stop)
    {
        lock (_disposeGate)
        {
            // No cleanup is handed off once disposal or stop has begun; disposal then releases
            // everything itself.
            if (_disposal is not null || _disposed != 0 || stop.IsCancellationRequested) return false;
            // Only one boundary cleanup can exist; a second call for the same programme is a usage
            // error.
            if (_boundaryRelease is not null)
                throw new InvalidOperationException("Only one terminal cleanup may belong to a programme.");

            PendingAdvertSource preparation;
            lock (_adBreakGate)
            {
                // Closing admission under the gate means no break can be requested after this
                // point.
                _advertAdmissionClosed = true;
                // A break that was requested but never opened is recorded as begun here so the
                // journal can end it at this frame.
                if (opening is null && running is null && _pendingBreak is { } pending)
                {
                    opening = pending;
                    ArmedAirings.Begin(pending, ArmedOnAirFrame);
                }
                // Read under the same gate that closes admission, so this is the last preparation
                // that can exist.
                preparation = _advertPreparation;
                _pendingBreak = null;
                Interlocked.Exchange(ref _activeBreakBlockId, null);
                Interlocked.Exchange(ref _breakReturnRequested, 0);
            }
            // Ends the journal entry at the current on-air frame whether or not a break was open,
            // using the boundary's exit code or schedule.action_ended.
            ArmedAirings.End(ArmedOnAirFrame, DateTimeOffset.UtcNow, exitCode ?? "schedule.action_ended", false);
            // A break still out of network gets its return splice before the run is retired.
            if (running is not null) SignalSplice(running, outOfNetwork: false);
            // Manual return and any pending return request are cleared, since neither can act on
            // the retired run.
            Volatile.Write(ref _currentLiveReturnIsManual, 0);
            Volatile.Write(ref _returnToLiveRequested, 0);
            CancelAdvertLookahead();
            CancelArmedHeads();

            // Advert releases are gathered first so they can run as one release step inside the
            // cleanup.
            var adverts = new List<Func<ValueTask>>();
            if (openingReturnRelease is not null)
                adverts.Add(() => new ValueTask(openingReturnRelease));
            if (preparation is not null)
                adverts.Add(preparation.DisposeAsync);
            if (advertSource is not null)
                adverts.Add(() => new ValueTask(ReleaseAdvertResourceAsync(advertSource.DisposeAsync)));
            lock (_adBreakGate)
            {
                // Retirement tasks are copied under the gate because QueueAdvertRelease can still
                // add to the list.
                foreach (var retirement in _advertRetirements)
                    adverts.Add(() => new ValueTask(retirement));
            }

            // Captured once so every timing entry from this cleanup names the same frame.
            var frame = ArmedOnAirFrame;
            // The advert releases come first, then cancelling the reconnect token, then the
            // reconnect preparation, then the action's source.
            var releases = new List<Func<ValueTask>>
            {
                () => Timing.ReleaseAsync("advert-retirements-release",
                    () => AsyncResourceRelease.RunAsync(adverts), frame),
                () => Timing.ReleaseAsync("reconnect-cancel",
                    () => new ValueTask(reconnect.Source.CancelAsync()), frame),
            };
            if (reconnectTask is not null)
                releases.Add(() => Timing.ReleaseAsync("reconnect-release",
                    () => AsyncResourceRelease.ReleasePreparedAsync(reconnectTask, DisposeProgramSourceAsync), frame));
            if (source is not null)
                releases.Add(() => Timing.ReleaseAsync("action-source-release", async () =>
                {
                    var sourceReleases = new List<Func<ValueTask>>();
                    // A source read to its last frame is completed before disposal; a partly read
                    // or fallback source is only disposed.
                    if (!usingFallback && source.GetSnapshot().FramesRead == source.FrameCount)
                        sourceReleases.Add(() => new ValueTask(source.CompleteAsync(CancellationToken.None)));
                    sourceReleases.Add(() => DisposeProgramSourceAsync(source));
                    await AsyncResourceRelease.RunAsync(sourceReleases);
                }, frame));

            // The reconnect token source now belongs to the background cleanup, which disposes it
            // after its releases run.
            reconnect.Transfer();
            // Runs on the thread pool so the caller does not wait for decoder and process
            // shutdown; disposal awaits this task.
            _boundaryRelease = Task.Run(async () =>
            {
                try
                {
                    using (Timing.Measure("action-cleanup", frame))
                        await AsyncResourceRelease.RunAsync(releases);
                }
                finally
                {
                    // Disposed even when a release throws, as this task now owns the source.
                    reconnect.Source.Dispose();
                }
            });
            return true;
        }
    }

    /// <summary>
    /// Reports whether any output has permanently failed, together with every endpoint policy and
    /// the time since output input started.
    /// </summary>
    private OutputPolicyDecision EvaluateOutputPolicy()
    {
        var now = DateTimeOffset.UtcNow;
        var anyPermanentlyFailed = _outputs.Any(output => output.IsPermanentlyFailed);
        return OutputPolicyRule.Evaluate(
            anyPermanentlyFailed,
            [.. _outputs.SelectMany(item => item.GetEndpointPolicies())],
            now,
            _outputInputStartedAt ?? now);
    }

    public void RequestStop()
    {
        // A second stop after disposal is ignored; a finished or failed state is never overwritten
        // with stopping.
        if (_disposed != 0) return;
        // Checked and published under the snapshot lock, so a Stopped or Failed state published at
        // the same moment is not replaced.
        lock (_snapshotLock)
        {
            if (_snapshot.State is not (ChannelProgramRuntimeState.Stopped or ChannelProgramRuntimeState.Failed))
                Publish(ChannelProgramRuntimeState.Stopping, _snapshot.PlanFrame);
        }
        // Cancelled after publishing, so readers see Stopping before the work that observes the
        // token stops.
        _lifetime.Cancel();
    }

    private static async Task ReleaseAdvertResourceAsync(
        Func<ValueTask> release)
    {
        try
        {
            // Advert release must be confirmed; any other failure is wrapped so callers know the
            // resources may still be held.
            await OwnedProcessShutdown.DrainAsync(release().AsTask());
        }
        catch (Exception exception) when (!AsyncResourceRelease.IsUnconfirmed(exception))
        {
            throw new RuntimeResourceReleaseException(
                new IOException("Advert resource release was not confirmed."),
                exception);
        }
    }

    /// <summary>
    /// Rethrows on the calling thread any cleanup failure from armed heads, lookahead preparations
    /// or finished retirement tasks. It walks the list backwards, so RemoveAt does not shift
    /// entries not yet visited.
    /// </summary>
    private void ReapAdvertRetirements()
    {
        lock (_adBreakGate)
        {
            foreach (var preparation in _armedHeads.Values)
                preparation.ThrowIfCleanupFailed();
            foreach (var preparation in _advertLookahead.Values)
                preparation.ThrowIfCleanupFailed();
            // Only finished retirements are removed, and awaiting one rethrows its cleanup failure
            // on this thread.
            for (var index = _advertRetirements.Count - 1; index >= 0; index--)
            {
                var release = _advertRetirements[index];
                if (!release.IsCompleted) continue;
                // A faulted task throws here before RemoveAt, so it stays in the list and is
                // rethrown on the next reap.
                release.GetAwaiter().GetResult();
                _advertRetirements.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Each lookahead preparation is released in the background and the map is emptied at once, so
    /// new lookahead can start for a later block.
    /// </summary>
    private void CancelAdvertLookahead()
    {
        lock (_adBreakGate)
        {
            foreach (var preparation in _advertLookahead.Values)
                QueueAdvertRelease(preparation.DisposeAsync);
            _advertLookahead.Clear();
        }
    }

    /// <summary>
    /// The preparation runs the advert decoder and, only when BeforeSourceUseAsync is set, an
    /// admission check for the same action.
    /// </summary>
    private PendingAdvertSource NewAdvertPreparation(
        ExecutionPlanAction action,
        CancellationToken token) => new(
            stop => PrepareAdvertDecoderAsync(action, stop),
            token,
            BeforeSourceUseAsync is null
                ? null
                : stop => CheckAdvertAdmissionAsync(action, stop));

    /// <summary>
    /// Admission may wait at most one frame and never past the deadline; e.g. 25 fps caps it at 40
    /// ms.
    /// </summary>
    private TimeSpan AdvertAdmissionBudget(TimeSpan untilDeadline) => TimeSpan.FromMilliseconds(
        Math.Clamp(untilDeadline.TotalMilliseconds, 0,
            FrameDurationMilliseconds(_masterFormat.FrameRate)));

    /// <summary>
    /// Keeps the first advert of up to three armed blocks prepared while no break is in progress.
    /// It rebuilds the candidate list when empty or when a newly preferred block is not first,
    /// releases heads for blocks that dropped out, and adds heads for new candidates.
    /// </summary>
    private void EnsureArmedHeadHorizon(CancellationToken token)
    {
        lock (_adBreakGate)
        {
            // Armed heads are refilled only when no break is pending, on air, being prepared or
            // being retired.
            if (_activeBreakBlockId is not null || _pendingBreak is not null ||
                _advertPreparation is not null || _advertRetirements.Count != 0 ||
                _advertLookahead.Count != 0) return;

            // Checked after the early return, so a busy break state never throws for cancellation
            // or disposal here.
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed != 0, this);

            // With blocks A, B, C and D and a preferred block C, the candidates become C, A and B;
            // without a preference they are A, B and C.
            if (_armedHeadCandidates.Count == 0 ||
                _preferredArmedBlock is not null &&
                _armedHeadCandidates[0].BlockId != _preferredArmedBlock.BlockId)
            {
                // A requested insertion outranks merely filling the next arm slots.
                _armedHeadCandidates = (_preferredArmedBlock is { } first
                    ? new[] { first }.Concat(_plan.ArmedBreaks.Where(
                        block => block.BlockId != first.BlockId &&
                            block.Actions.Count > 0).Take(2))
                    : _plan.ArmedBreaks.Where(
                        block => block.Actions.Count > 0).Take(3))
                        .ToArray();
            }
            var candidateIds = _armedHeadCandidates.Select(block => block.BlockId)
                .ToHashSet(StringComparer.Ordinal);
            // Keys are copied to an array first, because the loop removes entries from the
            // dictionary it iterates.
            foreach (var id in _armedHeads.Keys.ToArray())
            {
                if (candidateIds.Contains(id)) continue;
                var preparation = _armedHeads[id];
                QueueAdvertRelease(preparation.DisposeAsync);
                _armedHeads.Remove(id);
            }
            // New heads wait until replaced heads finish retiring, so decoders do not pile up.
            if (_advertRetirements.Count != 0) return;

            // A block that already has a head keeps its existing preparation.
            foreach (var block in _armedHeadCandidates)
            {
                if (_armedHeads.ContainsKey(block.BlockId)) continue;
                _armedHeads.Add(block.BlockId, NewAdvertPreparation(
                    block.Actions[0], token));
            }
        }
    }

    /// <summary>
    /// Heads are released in the background and the map is cleared straight away.
    /// </summary>
    private void CancelArmedHeads()
    {
        lock (_adBreakGate)
        {
            foreach (var preparation in _armedHeads.Values)
                QueueAdvertRelease(preparation.DisposeAsync);
            _armedHeads.Clear();
        }
    }

    /// <summary>
    /// The outcome map always records source.missing, while the journal gets the more specific code
    /// that the exception carries, if any.
    /// </summary>
    private void RecordAdvertPreparationFailure(
        ExecutionPlanAction action,
        Exception error)
    {
        _actionOutcomes[action.Id] = "source.missing";
        ArmedAirings.FinishAction(
            action,
            ArmedOnAirFrame,
            DateTimeOffset.UtcNow,
            SourceFailureCode(error, "source.missing"),
            failed: false);
    }

    private void EnsureAdvertLookahead(ExecutionPlanArmedBreak armed, int current, CancellationToken token)
    {
        lock (_adBreakGate)
        {
            token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            // Lookahead pauses while two or more retirements are outstanding.
            if (_advertRetirements.Count >= 2) return;

            // Prepare up to three adverts after the current one; e.g. current index 2 in a 4
            // advert block adds only index 3.
            for (var index = current + 1;
                index < Math.Min(armed.Actions.Count, current + AdvertLookaheadCount + 1);
                index++)
            {
                if (_advertLookahead.ContainsKey(index)) continue;
                _advertLookahead.Add(index, NewAdvertPreparation(armed.Actions[index], token));
            }
        }
    }

    /// <summary>
    /// Takes the prepared advert at the given index of the block on air from the lookahead, waiting
    /// for it at most one frame or until the deadline. It returns null after recording the failure
    /// when the advert is missing, fails or is not ready, and rethrows cancellation and unconfirmed
    /// releases.
    /// </summary>
    private async Task<IPreparedProgramSource> TakePreparedAdvertAsync(
        ExecutionPlanArmedBreak armed,
        int index,
        TimeSpan untilDeadline,
        CancellationToken token)
    {
        var action = armed.Actions[index];
        var usedArmedHead = false;
        PendingAdvertSource preparation;
        // Only the lookahead map is consulted; a block's first advert has to be placed there under
        // its index to be found.
        lock (_adBreakGate) _advertLookahead.TryGetValue(index, out preparation);

        try
        {
            try
            {
                if (preparation is null) throw NewAdvertPreparationException();
                // Admission is requested before waiting, so the permission check can run while the
                // decoder finishes.
                preparation.RequestAdmission();
                var admissionBudget = AdvertAdmissionBudget(untilDeadline);
                if (!await preparation.WaitUntilReadyAsync(
                    admissionBudget, token)) throw NewAdvertPreparationException();
                // After Take the source belongs to the caller, and disposing the preparation
                // afterwards does not dispose this source.
                var source = preparation.Take();
                usedArmedHead = true;
                return source;
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException &&
                !AsyncResourceRelease.IsUnconfirmed(exception))
            {
                // A missing advert is recorded and returns null so the break can carry on without
                // it.
                RecordAdvertPreparationFailure(action, exception);
                return null;
            }
        }
        finally
        {
            if (preparation is not null)
            {
                // A taken source belongs to the caller, so disposing the preparation wrapper here
                // is awaited; an unused one is released in the background.
                if (usedArmedHead)
                {
                    await preparation.DisposeAsync();
                }
                else
                {
                    QueueAdvertRelease(preparation.DisposeAsync);
                }
                // The entry is removed in every case, so a failed index is not retried from the
                // lookahead.
                lock (_adBreakGate)
                    _advertLookahead.Remove(index);
            }
        }
    }

    private static PreparedMediaSourceException NewAdvertPreparationException()
        => new("engine.break.prepare_failed",
            "The next advertisement was not ready at its output frame deadline.", null);

    /// <summary>
    /// Each release runs on the thread pool and is listed in _advertRetirements, so reaping,
    /// retirement and disposal can wait for it and see its failure.
    /// </summary>
    private void QueueAdvertRelease(Func<ValueTask> release)
    {
        lock (_adBreakGate)
        {
            _advertRetirements.Add(Task.Run(async () => await
                ReleaseAdvertResourceAsync(release)));
        }
    }

    /// <summary>
    /// Prepares one advert with the custom delegate when set, otherwise with ffmpeg at the advert's
    /// own offset and duration, without looping and with its loudness gain. The time taken is
    /// reported as a frame delay either way.
    /// </summary>
    private async Task<IPreparedProgramSource> PrepareAdvertDecoderAsync(
        ExecutionPlanAction action,
        CancellationToken cancellationToken)
    {
        var decoderStarted = Stopwatch.GetTimestamp();
        try
        {
            return PrepareAdvertSourceAsync is { } prepareAdvert
                ? await prepareAdvert(action, cancellationToken)
                : await PrepareSourceAsync(
                    _ffmpegPath, _sources, action.Source, _masterFormat,
                    action.SourceOffsetFrames, action.DurationFrames,
                    false, _preparationTimeout, _liveSecrets,
                    cancellationToken, GainFor(action.Source),
                    _liveAuthentication, _liveCertificateAuthorities);
        }
        finally
        {
            ReportFrameDelay("advert decoder preparation", ArmedOnAirFrame, decoderStarted);
        }
    }

    /// <summary>
    /// The permission callback is told how long the advert will air: its frame count turned into
    /// time at the master frame rate.
    /// </summary>
    private async Task CheckAdvertAdmissionAsync(
        ExecutionPlanAction action,
        CancellationToken token)
    {
        if (BeforeSourceUseAsync is not { } beforeUse) return;
        var started = Stopwatch.GetTimestamp();
        try
        {
            await beforeUse(action.Source,
                FrameMath.Duration(action.DurationFrames, _masterFormat.FrameRate),
                token);
        }
        finally
        {
            ReportFrameDelay("advert source permission", ArmedOnAirFrame, started);
        }
    }

    /// <summary>
    /// A confirmed, non-cancellation read failure comes back as null instead of an exception.
    /// </summary>
    private static async Task<PreparedProgramFrame> ReadBreakFrameAsync(
        IPreparedProgramSource source,
        CancellationToken cancellationToken)
    {
        try
        {
            return await source.ReadFrameAsync(cancellationToken);
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException &&
                !AsyncResourceRelease.IsUnconfirmed(exception)) { return null; }
    }

    /// <summary>
    /// A null source gives null without reading; otherwise read failures are handled as in
    /// ReadBreakFrameAsync, with live sources read through their deadline-aware reader.
    /// </summary>
    private async Task<PreparedProgramFrame> DrainSuspendedSourceAsync(
        IPreparedProgramSource source,
        TimeSpan untilDeadline,
        long outputFrame,
        CancellationToken cancellationToken)
    {
        if (source is null) return null;
        try
        {
            return await ReadProgramSourceAsync(
                source, untilDeadline, outputFrame, cancellationToken);
        }
        catch (Exception exception)
            when (exception is not OperationCanceledException &&
                !AsyncResourceRelease.IsUnconfirmed(exception)) { return null; }
    }

    /// <summary>
    /// Releases the break's decoder, then clears the active block and any pending return under the
    /// gate and sends the return splice, even when the release throws.
    /// </summary>
    private async Task EndAdBreakAsync(
        ExecutionPlanArmedBreak armed,
        IPreparedProgramSource breakSource,
        CancellationToken cancellationToken)
    {
        try
        {
            if (breakSource is not null)
                await ReleaseAdvertResourceAsync(breakSource.DisposeAsync);
        }
        finally
        {
            // Reopen after the old decoder is released, even when its cleanup faults.
            lock (_adBreakGate)
            {
                Interlocked.Exchange(ref _activeBreakBlockId, null);
                Interlocked.Exchange(ref _breakReturnRequested, 0);
            }
            SignalSplice(armed, outOfNetwork: false);
        }
    }

    /// <summary>
    /// Queues a SCTE-35 splice insert on every output. The out signal carries the remaining break
    /// time in seconds: 750 frames left at 25/1 gives 30 s.
    /// </summary>
    private void SignalSplice(ExecutionPlanArmedBreak armed, bool outOfNetwork,
        long? remainingFrames = null)
    {
        // The splice id comes from the broadcast date and block id so the out and return signals
        // share one id.
        var spliceId = Scte35SpliceIds.ForBreak(_plan.BroadcastDate, armed.BlockId);
        // Only the out-of-network signal carries a duration; the return carries none.
        var duration = outOfNetwork
            ? FramesToSeconds(remainingFrames ?? armed.DurationFrames, _masterFormat.FrameRate)
            : (double?)null;
        foreach (var output in _outputs)
            output.EnqueueSpliceInsert(spliceId, outOfNetwork, duration);
    }

    /// <summary>
    /// TryRemove lets only one caller dispose a given preparation. A preparation that timed out,
    /// was cancelled or failed to prepare has no source, so those errors are ignored.
    /// </summary>
    private async Task DiscardPreparationAsync(int actionIndex)
    {
        if (!_preparations.TryRemove(actionIndex, out var preparation)) return;
        // A preparation that failed or was cancelled has nothing to release, so those failures are
        // ignored.
        try { await DisposeProgramSourceAsync(await preparation); }
        catch (Exception exception)
            when (exception is (OperationCanceledException or TimeoutException or
                PreparedMediaSourceException) &&
                !AsyncResourceRelease.IsUnconfirmed(exception)) { }
    }

    /// <summary>
    /// Time left before the given frame's deadline; negative once the frame is late.
    /// </summary>
    private TimeSpan FrameReadBudget(Stopwatch clock, long frame)
        => TimeSpan.FromSeconds(FramesToSeconds(frame, _masterFormat.FrameRate)) -
            (clock.Elapsed + _clockAdjustment);

    /// <summary>
    /// Always records slow stages in the timing trace, but calls OnFrameDelay only under the 250 ms
    /// and one-second throttle.
    /// </summary>
    private void ReportFrameDelay(string stage, long frame, long started)
    {
        Timing?.Slow(stage, started, frame);
        if (OnFrameDelay is not { } report) return;
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(started, now);
        var previous = Interlocked.Read(in _lastDelayReportTick);
        // Reports are sent only for stages of at least 250 ms and at most once per second; the
        // compare-exchange lets only one racing caller report.
        if (elapsed < TimeSpan.FromMilliseconds(250) ||
            now - previous < Stopwatch.Frequency ||
            Interlocked.CompareExchange(ref _lastDelayReportTick, now, previous) != previous) return;

        // A failing delay callback must not disturb the frame loop.
        try { report(stage, frame, elapsed); }
        catch (Exception) { }
    }

    /// <summary>
    /// File sources are read directly. Live sources go through their shared frame reader, which is
    /// given the time until the frame deadline and the output frame.
    /// </summary>
    private Task<PreparedProgramFrame> ReadProgramSourceAsync(
        IPreparedProgramSource source, TimeSpan untilDeadline, long outputFrame, CancellationToken cancellationToken)
    {
        if (source is not FfmpegPreparedLiveSource live) return source.ReadFrameAsync(cancellationToken);
        return GetLiveReader(live).ReadAsync(untilDeadline, outputFrame, cancellationToken);
    }

    /// <summary>
    /// HLS inputs get a buffer capacity computed from the master format and their frame and block
    /// sizes; other live inputs pass null.
    /// </summary>
    private LiveProgramFrameReader GetLiveReader(FfmpegPreparedLiveSource live)
        => _liveReaders.GetOrAdd(live, input => new Lazy<LiveProgramFrameReader>(
                () => new LiveProgramFrameReader(input, _masterFormat, _lifetime.Token,
                    input.IsHls ? LiveProgramFrameReader.HlsCapacity(_masterFormat, input.VideoFrameBytes,
                        input.AudioBlockBytes, input.HasCueAudio, input.HasCueScte) : null,
                    Timing, input.HasCueAudio, input.HasCueScte),
                LazyThreadSafetyMode.ExecutionAndPublication)).Value;

    /// <summary>
    /// Awaits the preparation first, so a failed preparation rethrows without anything to release.
    /// Only a failure while warming an HLS reader disposes the source.
    /// </summary>
    private async Task<IPreparedProgramSource> WarmLivePreparationAsync(
        Task<IPreparedProgramSource> preparation, TimeSpan budget, CancellationToken token)
    {
        var source = await preparation;
        try
        {
            // HLS readers are filled before airtime; on failure or timeout the source is released
            // before rethrowing.
            if (source is FfmpegPreparedLiveSource live && live.IsHls)
                await GetLiveReader(live).WarmAsync(token).WaitAsync(budget, token);
            return source;
        }
        catch (Exception failure)
        {
            await AsyncResourceRelease.AfterFailureAsync(failure,
                [() => DisposeProgramSourceAsync(source)]);
            throw;
        }
    }

    /// <summary>
    /// TryRemove makes sure a reader is disposed once even when several sources are released at the
    /// same time; a Lazy that never built its reader has nothing to dispose.
    /// </summary>
    private async ValueTask DisposeProgramSourceAsync(IPreparedProgramSource source)
    {
        var releases = new List<Func<ValueTask>>();
        // A live source's frame reader is disposed with it, but only if one was ever created.
        if (source is FfmpegPreparedLiveSource live &&
            _liveReaders.TryRemove(live, out var reader) && reader.IsValueCreated)
            releases.Add(reader.Value.DisposeAsync);
        releases.Add(source.DisposeAsync);
        await AsyncResourceRelease.RunAsync(releases);
    }

    /// <summary>
    /// Returns the first hard-time action after the given index, or null when none follows.
    /// </summary>
    private ExecutionPlanAction NextHardTimeAfter(int actionIndex)
    {
        for (var index = actionIndex + 1; index < _plan.Actions.Count; index++)
            if (_plan.Actions[index].IsHardTime) return _plan.Actions[index];
        return null;
    }

    /// <summary>
    /// Actions that do not hold their last frame play to their end. Holding ones stop at their cue
    /// if set, else at the earliest hold-previous gap strictly inside them. For an action over
    /// frames 100 to 200 with such decisions at 100, 150 and 180, playback ends at 150.
    /// </summary>
    private long PlaybackEndFrame(ExecutionPlanAction action)
    {
        if (action.EndBehavior != ExecutionActionEndBehavior.HoldLastFrame)
            return action.EndFrameExclusive;
        if (action.PlaybackEndFrameExclusive is { } cue) return cue;

        // Holding the last frame without a cue ends playback at the earliest hold-previous gap
        // decision strictly inside the action, or at the action's end when there is none.
        return _plan.Decisions
            .Where(item => item.Code == "gap.hold_previous" &&
                item.AtFrame > action.StartFrame && item.AtFrame < action.EndFrameExclusive)
            .Select(item => item.AtFrame)
            .DefaultIfEmpty(action.EndFrameExclusive)
            .Min();
    }

    private void EnsurePreparationHorizon(int cursor, CancellationToken cancellationToken)
    {
        // Prepare the current action plus the lookahead count; with a lookahead of 3, cursor 5
        // prepares indices 5 to 8 inclusive.
        var end = Math.Min(_plan.Actions.Count, checked(cursor + PreparationLookaheadActions + 1));
        // A positive preparation window extends the horizon to every later action whose start time
        // falls within that window from now, beyond the fixed lookahead.
        if (_preparationWindow > TimeSpan.Zero)
        {
            var horizon = DateTimeOffset.UtcNow + _preparationWindow;
            while (end < _plan.Actions.Count && _plan.Actions[end].StartsAt <= horizon) end++;
        }

        for (var index = cursor; index < end; index++)
        {
            // Existing entries are kept, so repeated calls only add newly reached actions and
            // never restart a preparation.
            if (_preparations.ContainsKey(index)) continue;
            var action = _plan.Actions[index];
            // A run started mid-action resumes at the starting plan frame rather than at the
            // action's own start.
            var resumeFrame = Math.Max(action.StartFrame, _startingPlanFrame);
            // This end is also the frame count limit: the source is prepared for playbackEnd minus
            // firstFrame frames.
            var playbackEnd = PlaybackEndFrame(action);
            // Clamp the first frame so at least one frame remains before the playback end; e.g. an
            // action spanning frames 100 to 200 with playback ending at 150 and a resume at 180
            // starts at 149, leaving one frame to hold.
            var firstFrame = Math.Min(resumeFrame, Math.Max(action.StartFrame, playbackEnd - 1));
            // Source offset example: an action with source offset 50 that starts at plan frame 100
            // and resumes at 130 opens its source at frame 80. Filler, fallback and slate actions
            // loop.
            _preparations[index] = WarmLivePreparationAsync(
                PrepareActionSourceAsync(
                    _ffmpegPath, _sources, action, action.Source, _masterFormat,
                    checked(action.SourceOffsetFrames + firstFrame - action.StartFrame),
                    playbackEnd - firstFrame,
                    action.Kind is ExecutionActionKind.Filler or ExecutionActionKind.Fallback or ExecutionActionKind.Slate,
                    _preparationTimeout, _liveSecrets, cancellationToken, GainFor(action.Source),
                    _liveAuthentication, _liveCertificateAuthorities,
                    _programmeDtmf is not null, _programmeScte is not null),
                SourcePreparationBudget(action.Source, _preparationTimeout),
                cancellationToken);
        }
    }

    /// <summary>
    /// Gain in dB from the normalisation policy and the source's measured integrated loudness and
    /// true peak.
    /// </summary>
    private double? GainFor(ResolvedScheduleSource source)
        => LoudnessNormalisation.GainDb(_audioNormalisation, source.IntegratedLufs, source.TruePeakDbtp);

    /// <summary>
    /// Same as PrepareSourceAsync, except that a live source with a valid descriptor first waits
    /// until its preroll before the action's start time.
    /// </summary>
    private static async Task<IPreparedProgramSource> PrepareActionSourceAsync(
        string ffmpegPath,
        ProgramSourceCatalog sources,
        ExecutionPlanAction action,
        ResolvedScheduleSource source,
        FfmpegRawInputFormat format,
        long sourceOffsetFrames,
        long frameCount,
        bool loop,
        TimeSpan preparationTimeout,
        IReadOnlyDictionary<string, string> liveSecrets,
        CancellationToken cancellationToken,
        double? audioGainDb = null,
        IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> liveAuthentication = null,
        IReadOnlyDictionary<string, LiveInputCertificateAuthorities> liveCertificateAuthorities = null,
        bool captureCueAudio = false,
        bool captureScte = false)
    {
        if (source.RequestedSource.Kind == ScheduleSourceKind.Live &&
            LiveInputExecutionDescriptor.TryParse(source.ResolvedUri, out var descriptor) &&
            descriptor is not null)
        {
            // Live inputs connect no earlier than their preroll before airtime; a start already
            // past gives no wait.
            var delay = action.StartsAt - TimeSpan.FromMilliseconds(descriptor.PrerollMilliseconds) - DateTimeOffset.UtcNow;
            // The wait honours cancellation, so stopping the session ends a pending live connect
            // early.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken);
        }
        return await PrepareSourceAsync(
            ffmpegPath, sources, source, format, sourceOffsetFrames, frameCount, loop,
            preparationTimeout, liveSecrets, cancellationToken, audioGainDb,
            liveAuthentication, liveCertificateAuthorities, captureCueAudio, captureScte);
    }

    /// <summary>
    /// Live sources are checked against their published hash, given their secrets, and connected
    /// within the live budget. File sources are resolved through the catalog, which checks their
    /// hash and probes them, and are then opened as ffmpeg media sources.
    /// </summary>
    private static async Task<IPreparedProgramSource> PrepareSourceAsync(
        string ffmpegPath,
        ProgramSourceCatalog sources,
        ResolvedScheduleSource source,
        FfmpegRawInputFormat format,
        long sourceOffsetFrames,
        long frameCount,
        bool loop,
        TimeSpan preparationTimeout,
        IReadOnlyDictionary<string, string> liveSecrets,
        CancellationToken cancellationToken,
        double? audioGainDb = null,
        IReadOnlyDictionary<string, LiveInputAuthenticationCredentials> liveAuthentication = null,
        IReadOnlyDictionary<string, LiveInputCertificateAuthorities> liveCertificateAuthorities = null,
        bool captureCueAudio = false,
        bool captureScte = false)
    {
        if (source.RequestedSource.Kind == ScheduleSourceKind.Live)
        {
            // The descriptor must parse and hash to the published integrity hash, so a descriptor
            // changed after publication is refused.
            if (!LiveInputExecutionDescriptor.TryParse(source.ResolvedUri, out var descriptor) ||
                descriptor is null ||
                !string.Equals(descriptor.IntegrityHash(), source.IntegrityHash, StringComparison.Ordinal))
                throw new InvalidDataException("The published live-input descriptor is invalid.");

            var passphraseReference = descriptor.PassphraseSecretReference;
            var passphrase = !string.IsNullOrEmpty(passphraseReference) &&
                liveSecrets is not null &&
                liveSecrets.TryGetValue(passphraseReference, out var secret)
                    ? secret
                    : null;
            // A referenced passphrase that this run cannot resolve is a hard failure rather than a
            // silent unauthenticated connect.
            if (!string.IsNullOrEmpty(descriptor.PassphraseSecretReference) && passphrase is null)
                throw new InvalidOperationException("The live input requires a passphrase, but none was resolved for this run.");

            // Authentication and certificate authorities are optional: a missing map or reference
            // gives null, not an error.
            var authentication = descriptor.AuthenticationSecretReference is { } authenticationReference
                ? liveAuthentication?.GetValueOrDefault(authenticationReference)
                : null;
            var certificateAuthorities = descriptor.CertificateAuthorityReference is { } authorityReference
                ? liveCertificateAuthorities?.GetValueOrDefault(authorityReference)
                : null;
            return await FfmpegPreparedLiveSource.PrepareAsync(
                ffmpegPath, descriptor, format, frameCount,
                SourcePreparationBudget(source, preparationTimeout), passphrase, cancellationToken,
                authentication, certificateAuthorities, captureCueAudio, captureScte);
        }

        // Only file URIs get this far; the catalog throws NotSupportedException for anything else.
        var resolved = await sources.ResolveAsync(source, cancellationToken);
        // Looping sources wrap the offset into one source length; e.g. a 10 second file at 25 fps
        // is 250 frames, so an offset of 600 becomes 100.
        if (loop && sourceOffsetFrames > 0 && resolved.Duration is { } duration && duration > TimeSpan.Zero)
        {
            // Floored, so a part frame at the end of the file does not count.
            var sourceFrames = (long)Math.Floor(duration.TotalSeconds * format.FrameRate.AsDouble);
            if (sourceFrames > 0) sourceOffsetFrames %= sourceFrames;
        }
        return await FfmpegPreparedMediaSource.PrepareAsync(
            ffmpegPath,
            new PreparedMediaSourceOptions(resolved.Path, format, sourceOffsetFrames, frameCount,
                resolved.HasAudio, loop, audioGainDb, resolved.IsStill),
            preparationTimeout,
            cancellationToken);
    }

    /// <summary>
    /// Copies the channel's size, rate and audio into the raw format, mapping only the three known
    /// scan modes.
    /// </summary>
    private static FfmpegRawInputFormat ToRawFormat(ChannelFormat format)
    {
        var scanMode = format.ScanMode switch
        {
            VideoScanModeSetting.Progressive => VideoScanMode.Progressive,
            VideoScanModeSetting.InterlacedTopFieldFirst => VideoScanMode.InterlacedTopFieldFirst,
            VideoScanModeSetting.InterlacedBottomFieldFirst => VideoScanMode.InterlacedBottomFieldFirst,
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
        return new FfmpegRawInputFormat(format.Width, format.Height, format.FrameRate, scanMode,
            format.AudioSampleRate, format.AudioLayout);
    }

    /// <summary>
    /// For actions over frames 0 to 100 and 100 to 250, a starting frame of 100 resumes at index 1,
    /// and 99 at index 0.
    /// </summary>
    private static int FindFirstActionIndex(IReadOnlyList<ExecutionPlanAction> actions, long startingPlanFrame)
    {
        // The starting frame must lie in [first start, last end); the first action not yet ended
        // is the one to resume.
        if (startingPlanFrame < actions[0].StartFrame ||
            startingPlanFrame >= actions[actions.Count - 1].EndFrameExclusive)
            throw new ArgumentOutOfRangeException(nameof(startingPlanFrame),
                "The starting frame must be inside the execution plan.");

        for (var index = 0; index < actions.Count; index++)
            if (actions[index].EndFrameExclusive > startingPlanFrame) return index;
        throw new ArgumentOutOfRangeException(nameof(startingPlanFrame));
    }

    /// <summary>
    /// Compares wall-clock time since the start with the adjusted stopwatch time and applies the
    /// correction ClockDiscipline decides on.
    /// </summary>
    private void DisciplineClock(Stopwatch clock)
    {
        // Discipline runs only once the programme has a wall-clock start to compare the stopwatch
        // with.
        if (_programStartedAt is not { } startedAt) return;
        var decision = ClockDiscipline.Evaluate(
            DateTimeOffset.UtcNow - startedAt,
            clock.Elapsed + _clockAdjustment,
            _masterFormat.FrameRate);
        if (decision.Kind == ClockDiscipline.Kind.None) return;
        // The adjustment accumulates and shifts every later deadline; jumps are also counted for
        // the snapshot.
        _clockAdjustment += decision.Adjustment;
        if (decision.Kind == ClockDiscipline.Kind.Jump) Interlocked.Increment(ref _clockJumps);
    }

    /// <summary>
    /// Rounded to the nearest whole number and never below 1: 30000/1001 gives 30.
    /// </summary>
    private static long FramesPerSecond(Rational rate)
        => Math.Max(1L, (long)Math.Round((double)rate.Numerator / rate.Denominator));

    /// <summary>
    /// Waits until the adjusted stopwatch reaches the frame's absolute due time, checking
    /// cancellation before each wait. It returns at once when the frame is already late.
    /// </summary>
    private static async Task WaitForFrameDeadlineAsync(
        Stopwatch clock, TimeSpan adjustment, long frame, Rational rate, CancellationToken cancellationToken)
    {
        // Deadlines are absolute offsets from the clock start, so a late frame does not push back
        // later ones.
        var target = TimeSpan.FromSeconds(FramesToSeconds(frame, rate));
        while (true)
        {
            var remaining = target - (clock.Elapsed + adjustment);
            if (remaining <= TimeSpan.Zero) return;
            cancellationToken.ThrowIfCancellationRequested();
            // Sleep to within about a millisecond of the deadline and spin the rest, because timer
            // sleeps overshoot by more than a frame allows.
            if (remaining > TimeSpan.FromMilliseconds(2))
                await Task.Delay(remaining - TimeSpan.FromMilliseconds(1), cancellationToken);
            else
                Thread.SpinWait(64);
        }
    }

    /// <summary>
    /// Done in double: 300 frames at 30000/1001 is 10.01 s.
    /// </summary>
    private static double FramesToSeconds(long frames, Rational rate)
        => (double)frames * rate.Denominator / rate.Numerator;

    /// <summary>
    /// 25/1 gives 40 ms per frame, which is also the cap on advert admission waits.
    /// </summary>
    private static double FrameDurationMilliseconds(Rational rate)
        => 1000d * rate.Denominator / rate.Numerator;

    /// <summary>
    /// Half a second of frames, rounded to the nearest integer with ties to even: 25/1 gives 12,
    /// and 30000/1001 gives 15.
    /// </summary>
    internal static long PreviewIntervalFrames(Rational rate)
        => Math.Max(1L, (long)Math.Round((double)rate.Numerator / rate.Denominator / 2d));

    /// <summary>
    /// Does nothing when there are no outputs at all.
    /// </summary>
    private void ThrowIfEveryRequiredOutputIsGone()
    {
        if (_outputs.Count == 0) return;
        var required = _outputs.Where(output => output.IsRequired).ToArray();
        // With no output marked required, every output counts as required.
        if (required.Length == 0) required = _outputs.ToArray();
        // Throw only when every required output has permanently failed; one surviving output keeps
        // the run on air.
        if (!required.All(output => output.IsPermanentlyFailed)) return;
        throw new InvalidOperationException(
            "Every output variant this channel cannot do without has stopped and could not be restarted.");
    }

    /// <summary>
    /// Trimmed and lower-cased first, so " Stereo " counts as 2 channels; any other layout throws.
    /// </summary>
    private static int AudioChannelCount(string layout) => layout.Trim().ToLowerInvariant() switch
    {
        "mono" => 1,
        "stereo" => 2,
        "5.1" => 6,
        "7.1" => 8,
        _ => throw new ArgumentException(
            "Unsupported channel master audio layout '" + layout + "'.", nameof(layout)),
    };

    /// <summary>
    /// Trimmed first, so surrounding whitespace does not count towards the 2000-character limit.
    /// </summary>
    private static string Sanitize(string value)
    {
        var trimmed = value.Trim();
        // Detail is capped at 2000 characters with an ellipsis.
        return trimmed.Length > 2000 ? trimmed.Substring(0, 2000) + "…" : trimmed;
    }

    /// <summary>
    /// Returns the code a PreparedMediaSourceException carries, else the generic code.
    /// AggregateExceptions with more than one inner exception are not unwrapped and get the generic
    /// code.
    /// </summary>
    internal static string SourceFailureCode(Exception exception, string genericCode)
    {
        // Single-exception aggregates are unwrapped so a wrapped source failure keeps its own
        // code.
        while (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
            exception = aggregate.InnerExceptions[0];
        return exception is PreparedMediaSourceException failure && !string.IsNullOrWhiteSpace(failure.Code)
            ? failure.Code
            : genericCode;
    }

    /// <summary>
    /// A later request overwrites an earlier one, and only a starting or playing session accepts
    /// it; a negative frame throws, since negative values mean no rollover.
    /// </summary>
    public bool RequestRolloverAt(long planFrame)
    {
        if (planFrame < 0) throw new ArgumentOutOfRangeException(nameof(planFrame));
        var phase = GetSnapshot().State;
        switch (phase)
        {
            case ChannelProgramRuntimeState.Starting:
            case ChannelProgramRuntimeState.Playing:
                break;
            default:
                return false;
        }
        Volatile.Write(ref _rolloverAtPlanFrame, planFrame);
        return true;
    }

    public void CancelRollover() => Volatile.Write(ref _rolloverAtPlanFrame, -1L);

    /// <summary>
    /// With a rollover requested at 9000, frame 8999 is not due, while 9000 and every later frame
    /// are.
    /// </summary>
    private bool RolloverDue(long nextPlanFrame)
    {
        var due = Volatile.Read(in _rolloverAtPlanFrame);
        // A negative value means no rollover is due.
        return due >= 0 && nextPlanFrame >= due;
    }

    /// <summary>
    /// Copies the published snapshot under the lock, then fills readiness, next action, preview,
    /// audio, operator, output, skip and interruption fields outside it from current state. The
    /// state and error fields therefore come from the last Publish, and the rest from this moment.
    /// </summary>
    public ChannelProgramRuntimeSnapshot GetSnapshot()
    {
        ChannelProgramRuntimeSnapshot snapshot;
        lock (_snapshotLock) snapshot = _snapshot;

        // Readiness is computed afresh from the published plan frame, not taken from the stored
        // snapshot.
        var (readyThrough, upcomingRisk, upcomingRiskCode) = PreparationReadiness(snapshot.PlanFrame);
        var preview = _preview?.GetSnapshot();
        var audio = _audioMeter.GetSnapshot();
        var next = NextAfter(snapshot.CurrentActionId);
        return snapshot with
        {
            NextActionId = next?.Id,
            NextEventId = next?.EventId,
            ReadyThroughPlanFrame = readyThrough,
            UpcomingRiskActionId = upcomingRisk?.Id,
            UpcomingRiskEventId = upcomingRisk?.EventId,
            UpcomingRiskCode = upcomingRiskCode,
            ProgramPreviewPath = preview?.CapturedAt == null ? null : preview.DestinationPath,
            ProgramPreviewCapturedAt = preview?.CapturedAt,
            ProgramPreviewPlanFrame = preview?.PlanFrame,
            ProgramPreviewErrorCode = preview?.ErrorCode,
            AudioLevelLeftDbfs = audio.CapturedAt == null ? null : audio.LeftLevelDbfs,
            AudioLevelRightDbfs = audio.CapturedAt == null ? null : audio.RightLevelDbfs,
            AudioPeakLeftDbfs = audio.CapturedAt == null ? null : audio.LeftPeakDbfs,
            AudioPeakRightDbfs = audio.CapturedAt == null ? null : audio.RightPeakDbfs,
            AudioIsClipping = audio.IsClipping,
            AudioCapturedAt = audio.CapturedAt,
            IsHeld = Volatile.Read(in _holdRequested) != 0,
            OperatorControlSequence = Interlocked.Read(in _operatorControlSequence),
            LastOperatorCommand = Volatile.Read(in _lastOperatorCommand),
            LastOperatorActionId = Volatile.Read(in _lastOperatorActionId),
            LastOperatorPlanFrame = Volatile.Read(in _lastOperatorPlanFrame) is var operatorPlanFrame and >= 0
                ? operatorPlanFrame : null,
            Outputs = _outputs.Select(item => item.GetSnapshot()).ToArray(),
            SkippedActionIds = SkippedActionsSoFar(),
            CanReturnToLive = CanReturnToLiveNow(),
            ActionOutcomes = OutcomesSoFar(),
            InterruptedActionEndFrames =
                new Dictionary<string, long>(_interruptedActionEndFrames, StringComparer.Ordinal),
            InterruptedActionSpans =
                new Dictionary<string, InterruptedProgramSpan>(_interruptedActionSpans, StringComparer.Ordinal),
            LastProgramDelivery = Volatile.Read(in _lastProgramDelivery),
            WaitingForEventId = WaitingFor(snapshot.CurrentActionId)
        };
    }

    /// <summary>
    /// Replaces the whole stored snapshot under the lock; readers only ever see one complete
    /// snapshot.
    /// </summary>
    private void Publish(
        ChannelProgramRuntimeState state,
        long planFrame,
        ExecutionPlanAction action = null,
        string errorCode = null,
        string errorDetail = null)
    {
        lock (_snapshotLock)
            _snapshot = Snapshot(state, planFrame, action, errorCode, errorDetail);
    }

    /// <summary>
    /// Builds a complete snapshot for the given state and frame. The next action is found from the
    /// given action, and counters are read with interlocked or volatile reads.
    /// </summary>
    private ChannelProgramRuntimeSnapshot Snapshot(
        ChannelProgramRuntimeState state,
        long planFrame,
        ExecutionPlanAction action = null,
        string errorCode = null,
        string errorDetail = null)
    {
        // With no action given the next action is null as well, since NextAfter returns null for a
        // null id.
        var next = NextAfter(action?.Id);
        var (readyThrough, upcomingRisk, upcomingRiskCode) = PreparationReadiness(planFrame);
        var preview = _preview?.GetSnapshot();
        var audio = _audioMeter.GetSnapshot();
        return new ChannelProgramRuntimeSnapshot(
            _plan.ChannelId, state, action?.Id, action?.EventId, next?.Id, next?.EventId,
            planFrame, readyThrough, upcomingRisk?.Id, upcomingRisk?.EventId, upcomingRiskCode,
            preview?.CapturedAt == null ? null : preview.DestinationPath,
            preview?.CapturedAt, preview?.PlanFrame, preview?.ErrorCode,
            audio.CapturedAt == null ? null : audio.LeftLevelDbfs,
            audio.CapturedAt == null ? null : audio.RightLevelDbfs,
            audio.CapturedAt == null ? null : audio.LeftPeakDbfs,
            audio.CapturedAt == null ? null : audio.RightPeakDbfs,
            audio.IsClipping, audio.CapturedAt, Volatile.Read(in _holdRequested) != 0,
            Interlocked.Read(in _operatorControlSequence),
            Volatile.Read(in _lastOperatorCommand), Volatile.Read(in _lastOperatorActionId),
            Volatile.Read(in _lastOperatorPlanFrame) is var operatorPlanFrame and >= 0
                ? operatorPlanFrame : null,
            Interlocked.Read(in _framesDelivered), Interlocked.Read(in _lateFrames),
            _maximumLateness, Volatile.Read(in _fallbackActivations),
            Volatile.Read(in _liveSourceReturns), Volatile.Read(in _usingFallback) != 0,
            errorCode, errorDetail, DateTimeOffset.UtcNow,
            _outputs?.Select(item => item.GetSnapshot()).ToArray() ?? Array.Empty<OutputVariantRuntimeSnapshot>(),
            SkippedActionsSoFar(),
            Volatile.Read(in _activeBreakBlockId), Volatile.Read(in _adBreaksAired), CanReturnToLiveNow(), OutcomesSoFar(),
            action?.WaitsForEventId, _clockAdjustment.TotalMilliseconds, Volatile.Read(in _clockJumps),
            null, null, null);
    }

    /// <summary>
    /// Finds the action on air at the frame, then walks its preparations in plan order until one is
    /// missing. Example: actions end at 100, 200 and 300, the frame is 50, and preparations 0 and 2
    /// are ready while 1 is still running. The ready-through frame is then 100, because action 1
    /// breaks the run.
    /// </summary>
    private (long ReadyThrough, ExecutionPlanAction UpcomingRisk, string UpcomingRiskCode) PreparationReadiness(long planFrame)
    {
        var readyThrough = planFrame;
        ExecutionPlanAction upcomingRisk = null;
        string upcomingRiskCode = null;
        var contiguous = true;
        var current = -1;
        for (var index = 0; index < _plan.Actions.Count; index++)
        {
            if (_plan.Actions[index].EndFrameExclusive > planFrame)
            {
                current = index;
                break;
            }
        }
        if (current < 0) return (readyThrough, null, null);

        // Readiness stops at the first action with no preparation; a failed or unready action
        // breaks the ready run, and only the first risk found is reported.
        for (var index = current; index < _plan.Actions.Count; index++)
        {
            if (!_preparations.TryGetValue(index, out var preparation)) break;
            var (ready, failureCode) = PreparationTaskReadiness(
                preparation, index, current,
                Volatile.Read(in _recoveredLiveActionIndex),
                Volatile.Read(in _usingFallback) != 0);
            if (failureCode is not null)
            {
                upcomingRisk ??= _plan.Actions[index];
                upcomingRiskCode ??= failureCode;
                contiguous = false;
            }
            else if (!ready)
            {
                contiguous = false;
            }
            else if (contiguous)
            {
                // Ready-through advances only across an unbroken run of ready actions from the
                // current one.
                readyThrough = Math.Max(readyThrough, _plan.Actions[index].EndFrameExclusive);
            }
        }
        return (readyThrough, upcomingRisk, upcomingRiskCode);
    }

    /// <summary>
    /// Reports whether one preparation is ready and, if it failed, the code to show as a risk. A
    /// task still running is not ready and has no failure code.
    /// </summary>
    internal static (bool Ready, string FailureCode) PreparationTaskReadiness(
        Task preparation,
        int actionIndex,
        int currentIndex,
        int recoveredLiveActionIndex,
        bool isUsingFallback)
    {
        // A current live action recovered after a fallback is ready only while fallback is no
        // longer in use, whatever its original preparation task reports.
        if (actionIndex == currentIndex && actionIndex == recoveredLiveActionIndex)
            return (!isUsingFallback, null);
        if (preparation.IsFaulted)
            return (false, SourceFailureCode(preparation.Exception, "engine.source.prepare_failed"));
        if (preparation.IsCanceled)
            return (false, "engine.source.prepare_cancelled");
        return (preparation.IsCompletedSuccessfully, null);
    }

    /// <summary>
    /// OnceAsync under the dispose gate makes every call share one disposal task.
    /// </summary>
    public ValueTask DisposeAsync()
        => AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);

    private async Task DisposeResourcesAsync()
    {
        // Disposed is set first so requests made during teardown are refused.
        Volatile.Write(ref _disposed, 1);
        // Cancelling the lifetime first stops live readers and any work tied to it before the
        // resources they use are released.
        var releases = new List<Func<ValueTask>>
        {
            () => OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()),
        };
        if (_programmeDtmf is not null) releases.Add(_programmeDtmf.DisposeAsync);
        if (_programmeScte is not null) releases.Add(_programmeScte.DisposeAsync);
        var boundaryRelease = _boundaryRelease;
        // The boundary cleanup is awaited, not run again, since it already owns its resources.
        if (boundaryRelease is not null) releases.Add(() => new ValueTask(boundaryRelease));

        lock (_adBreakGate)
        {
            var preparation = _advertPreparation;
            if (preparation is not null) releases.Add(preparation.DisposeAsync);
            foreach (var head in _armedHeads.Values) releases.Add(head.DisposeAsync);
            foreach (var lookahead in _advertLookahead.Values) releases.Add(lookahead.DisposeAsync);
            foreach (var retirement in _advertRetirements) releases.Add(() => new ValueTask(retirement));
        }

        // Distinct makes sure a task stored under more than one index is released only once.
        foreach (var task in _preparations.Values.Distinct())
            releases.Add(() => AsyncResourceRelease.ReleasePreparedAsync(task, DisposeProgramSourceAsync));
        // Fallback and slate are always released, since the session owns them from construction.
        releases.Add(_fallback.DisposeAsync);
        releases.Add(_slate.DisposeAsync);
        if (_preview is not null) releases.Add(_preview.DisposeAsync);
        // Outputs are disposed only while still owned; after detach they belong to the next run.
        if (Volatile.Read(in _ownsOutputs) != 0)
        {
            foreach (var output in _outputs) releases.Add(output.DisposeAsync);
        }
        // The lifetime source is disposed last, after every release that may still observe its
        // token.
        releases.Add(() =>
        {
            _lifetime.Dispose();
            return ValueTask.CompletedTask;
        });
        await AsyncResourceRelease.RunAsync(releases);
    }

    /// <summary>
    /// Owns a reconnect token source linked to the given token. Dispose frees it unless Transfer
    /// was called, in which case the boundary cleanup task disposes it after its releases.
    /// </summary>
    private sealed class ActionReconnectLifetime : IDisposable
    {
        private bool _transferred;

        public ActionReconnectLifetime(CancellationToken token)
        {
            Source = CancellationTokenSource.CreateLinkedTokenSource(token);
        }

        internal CancellationTokenSource Source { get; }

        internal void Transfer() => _transferred = true;

        public void Dispose()
        {
            // Once transferred, the cleanup task disposes the source instead.
            if (!_transferred) Source.Dispose();
        }
    }

    private sealed class RequiredOutputsLostException : IOException
    {
        public RequiredOutputsLostException()
            : base("All required Playout destinations were lost beyond their reconnect window.")
        {
        }
    }

    /// <summary>
    /// Resolves file sources to checked, probed descriptors and caches each lookup as a task keyed
    /// by full path and hash, so concurrent preparations of one file share the work.
    /// </summary>
    private sealed class ProgramSourceCatalog(string ffprobePath)
    {
        /// <summary>
        /// Keys compare without case, so paths that differ only in letter case share a cache entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task<ProgramSourceDescriptor>> _cache =
            new(StringComparer.OrdinalIgnoreCase);

        public Task<ProgramSourceDescriptor> ResolveAsync(ResolvedScheduleSource source, CancellationToken cancellationToken)
        {
            // Anything other than an absolute file URI is refused before the cache is touched.
            if (!Uri.TryCreate(source.ResolvedUri, UriKind.Absolute, out var uri) || !uri.IsFile)
                throw new NotSupportedException("The file playout engine requires a resolved file URI.");
            var path = Path.GetFullPath(uri.LocalPath);
            // The cache key holds both path and hash, so a changed published hash is verified
            // again.
            var key = path + "|" + source.IntegrityHash;
            return ResolveAndEvictFailedAsync(key, path, source.IntegrityHash, source.QuickHash, cancellationToken);
        }

        private async Task<ProgramSourceDescriptor> ResolveAndEvictFailedAsync(
            string key, string path, string expectedHash, string expectedQuickHash, CancellationToken cancellationToken)
        {
            // A lookup already cached is shared even if its caller cancels; WaitAsync lets only
            // this caller stop waiting.
            var task = _cache.GetOrAdd(key, _ => InspectAsync(path, expectedHash, expectedQuickHash, cancellationToken));
            try
            {
                return await task.WaitAsync(cancellationToken);
            }
            catch
            {
                // Failed lookups are evicted so the next attempt inspects the file again; only
                // this exact task is removed.
                _cache.TryRemove(new KeyValuePair<string, Task<ProgramSourceDescriptor>>(key, task));
                throw;
            }
        }

        /// <summary>
        /// Checks that the file exists and that its content matches the published hash, then probes
        /// it with ffprobe. It needs at least one video stream and returns the path, audio
        /// presence, still-image flag and duration.
        /// </summary>
        private async Task<ProgramSourceDescriptor> InspectAsync(
            string path, string expectedHash, string expectedQuickHash, CancellationToken cancellationToken)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Execution-plan media source is offline.", path);

            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // A matching quick hash skips the full SHA-256; otherwise the whole file is hashed
                // from the start.
                var quickHashMatches = expectedQuickHash is not null &&
                    string.Equals(await MediaQuickHash.ComputeAsync(stream, cancellationToken),
                        expectedQuickHash, StringComparison.OrdinalIgnoreCase);
                if (!quickHashMatches)
                {
                    stream.Position = 0;
                    var hash = await SHA256.HashDataAsync(stream, cancellationToken);
                    // The computed hash is lower-case hex compared ordinally, so the published
                    // hash must also be lower-case to match.
                    if (!string.Equals(Convert.ToHexString(hash).ToLowerInvariant(), expectedHash, StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "Execution-plan media content hash no longer matches the published revision.");
                }
            }

            // The probe is limited to 20 seconds and 8 MiB.
            var probe = await new FfprobeMediaProbe(ffprobePath).ProbeAsync(
                new MediaProbeRequest(path, TimeSpan.FromSeconds(20), false, 8L * 1024 * 1024),
                cancellationToken);
            if (!probe.Succeeded || probe.Metadata is null)
                throw new InvalidDataException(probe.ErrorMessage ?? "Execution-plan media probe failed.");
            if (probe.Metadata.VideoStreams.Count == 0)
                throw new InvalidDataException("Execution-plan media has no video stream.");

            // Duration comes from the container, or from the first video stream when the container
            // gives none.
            return new ProgramSourceDescriptor(
                path,
                probe.Metadata.AudioStreams.Count > 0,
                IsStillImage(probe.Metadata),
                probe.Metadata.Duration ?? probe.Metadata.VideoStreams[0].Duration);
        }

        /// <summary>
        /// The image2 format, formats ending in _pipe, and a silent single-frame video of at most
        /// 0.1 s count as still images.
        /// </summary>
        private static bool IsStillImage(MediaTechnicalMetadata metadata)
        {
            var formatName = metadata.FormatName ?? string.Empty;
            if (formatName.Equals("image2", StringComparison.OrdinalIgnoreCase) ||
                formatName.EndsWith("_pipe", StringComparison.OrdinalIgnoreCase)) return true;
            // A single-frame, silent, near-zero-length video is treated as a still image.
            if (metadata.VideoStreams[0].FrameCount is <= 1 && metadata.AudioStreams.Count == 0)
                return (metadata.Duration ?? TimeSpan.Zero) <= TimeSpan.FromSeconds(0.1);
            return false;
        }
    }

    /// <summary>
    /// Result of a catalog lookup; Duration is null when neither the container nor the first video
    /// stream reports one.
    /// </summary>
    private sealed record ProgramSourceDescriptor(string Path, bool HasAudio, bool IsStill, TimeSpan? Duration);
}
