using System.Diagnostics;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Infrastructure.Outputs;

namespace LantaNix.Playout.Infrastructure.Engine;

public sealed partial class FfmpegChannelProgramSession
{
    /// <summary>
    /// Runs the prepared programme on air from its starting frame. Each action plays its prepared
    /// source, or the looped fallback (the slate for a slate action) while that source is missing or
    /// failed; frames are paced on the programme clock, composed with graphics and written to every
    /// output. A handoff from the previous run continues its clock and takes over its outputs. The run
    /// ends at the end of the plan or at a requested rollover frame — leaving a handoff for the next
    /// run when the outputs stay open — or when it is stopped.
    /// </summary>
    public async Task RunAsync(ProgramRunHandoff handoff = null)
    {
        if (Interlocked.Exchange(ref _runStarted, 1) != 0)
            throw new InvalidOperationException("The programme run has already started.");
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        var stop = _lifetime.Token;
        // Outputs the previous run detached belong to this run from here on.
        if (handoff is not null) Volatile.Write(ref _ownsOutputs, 1);
        var clock = handoff?.Clock ?? Stopwatch.StartNew();
        var runFrame = handoff?.RunFrame ?? 0L;
        _clockAdjustment = handoff?.ClockAdjustment ?? TimeSpan.Zero;
        _programStartedAt = handoff?.ProgramStartedAt ?? DateTimeOffset.UtcNow;
        _outputInputStartedAt ??= _programStartedAt;

        var state = new RunState(_masterFormat, _silentAudio) { PlanFrame = _startingPlanFrame };
        var action = _plan.Actions[_firstActionIndex];
        Publish(ChannelProgramRuntimeState.Starting, state.PlanFrame, action);
        try
        {
            var rolledOver = false;
            EnsureArmedHeadHorizon(stop);
            for (var index = _firstActionIndex; index < _plan.Actions.Count && !rolledOver; index++)
            {
                action = _plan.Actions[index];
                EnsurePreparationHorizon(index, stop);
                rolledOver = await PlayActionAsync(index, action, state, clock, runFrame, stop);
                runFrame = state.RunFrame;
            }

            if (KeepOutputsOpenAtPlanEnd || rolledOver)
            {
                // The next run continues this clock on the same outputs.
                Volatile.Write(ref _handoff, new ProgramRunHandoff(clock, state.RunFrame, _programStartedAt.Value, _clockAdjustment));
                Publish(ChannelProgramRuntimeState.Ended, state.PlanFrame, action);
            }
            else
            {
                Publish(ChannelProgramRuntimeState.Ending, state.PlanFrame, action);
                await CompleteOutputsAsync();
                Publish(ChannelProgramRuntimeState.Stopped, state.PlanFrame, action);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            Publish(ChannelProgramRuntimeState.Stopped, state.PlanFrame, action);
        }
        catch (Exception failure)
        {
            Publish(ChannelProgramRuntimeState.Failed, state.PlanFrame, action,
                SourceFailureCode(failure, "engine.run_failed"), Sanitize(failure.Message));
            throw;
        }
    }

    /// <summary>Plays one action to its end frame; true when a requested rollover frame was reached.</summary>
    private async Task<bool> PlayActionAsync(
        int index, ExecutionPlanAction action, RunState state, Stopwatch clock, long runFrame, CancellationToken stop)
    {
        state.RunFrame = runFrame;
        var skipped = _skipRequests.ContainsKey(action.Id);
        if (skipped) lock (_skippedLock) _skippedActions.Add(action.Id);
        var preparation = skipped ? null : _preparations.GetValueOrDefault(index);
        IPreparedProgramSource source = null;
        var usedFallback = false;
        var aborted = false;
        var rolledOver = false;
        var actionStart = state.PlanFrame;
        var startedAt = DateTimeOffset.UtcNow;
        var playbackEnd = PlaybackEndFrame(action);
        var spare = action.Kind == ExecutionActionKind.Slate ? _slate : _fallback;
        try
        {
            while (state.PlanFrame < action.EndFrameExclusive)
            {
                if (RolloverDue(state.PlanFrame)) { rolledOver = true; break; }
                if (Interlocked.Exchange(ref _takeNextRequested, 0) != 0) { aborted = true; break; }
                var held = Volatile.Read(in _holdRequested) != 0;
                if (held) _interruptedActionEndFrames.TryAdd(action.Id, action.EndFrameExclusive);
                else
                {
                    // A source that becomes ready late (or returns) replaces the fallback.
                    if (source is null && preparation is { IsCompletedSuccessfully: true })
                    {
                        source = preparation.Result;
                        if (Interlocked.Exchange(ref _usingFallback, 0) != 0) Interlocked.Increment(ref _liveSourceReturns);
                    }
                    PreparedProgramFrame frame = null;
                    var sourceEnded = source is not null && source.GetSnapshot().FramesRead >= source.FrameCount;
                    if (state.PlanFrame < playbackEnd && !sourceEnded)
                    {
                        if (source is not null)
                        {
                            try { frame = await ReadProgramSourceAsync(source, FrameReadBudget(clock, state.RunFrame), state.RunFrame, stop); }
                            catch (Exception exception)
                                when (!stop.IsCancellationRequested && !AsyncResourceRelease.IsUnconfirmed(exception))
                            {
                                // The failed source leaves air; the fallback covers the rest of the action.
                                source = null;
                                preparation = null;
                            }
                        }
                        if (frame is null)
                        {
                            if (Interlocked.Exchange(ref _usingFallback, 1) == 0) Interlocked.Increment(ref _fallbackActivations);
                            usedFallback = true;
                            frame = await spare.ReadFrameAsync(stop);
                        }
                    }
                    if (frame is not null)
                    {
                        frame.Video.Span.CopyTo(state.Video);
                        state.Audio = frame.Audio;
                        FeedCueMonitors(source ?? spare, frame);
                    }
                    else state.Audio = _silentAudio;
                }
                if (held) state.Audio = _silentAudio;

                await PlayBreakFrameAsync(state, clock, stop);
                await DeliverFrameAsync(state, clock, stop);
                Publish(held ? ChannelProgramRuntimeState.Paused : ChannelProgramRuntimeState.Playing, state.PlanFrame, action);
                state.RunFrame++;
                // A hold keeps the plan where it is while the held frame stays on air.
                if (!held) state.PlanFrame++;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            _interruptedActionSpans[action.Id] = new InterruptedProgramSpan(actionStart, state.PlanFrame, startedAt, DateTimeOffset.UtcNow);
            _actionOutcomes[action.Id] = "aborted";
            throw;
        }

        _actionOutcomes[action.Id] = skipped ? "skipped" : aborted || rolledOver ? "aborted" : "aired";
        Volatile.Write(ref _lastProgramDelivery, new ProgramDeliveryTail(
            action.Id, actionStart, state.PlanFrame, startedAt, DateTimeOffset.UtcNow, usedFallback,
            action.Kind == ExecutionActionKind.Slate));
        if (source is not null && !usedFallback && source.GetSnapshot().FramesRead == source.FrameCount)
            await source.CompleteAsync(CancellationToken.None);
        await DiscardPreparationAsync(index);
        if (state.Break is null) EnsureArmedHeadHorizon(stop);
        return rolledOver;
    }

    private void FeedCueMonitors(IPreparedProgramSource source, PreparedProgramFrame frame)
    {
        if (_programmeDtmf is not null)
        {
            _programmeDtmf.SelectBeforeWrite(source, frame.SourceFrameIndex);
            _programmeDtmf.Feed(source, frame.SourceFrameIndex, frame.CueAudio.IsEmpty ? frame.Audio.Span : frame.CueAudio.Span);
        }
        if (_programmeScte is not null && _programmeScte.SelectBeforeWrite(source, frame.SourceFrameIndex))
            _programmeScte.FeedSelected(source, frame.SourceFrameIndex, frame.CueScte, frame.CueScteProblem);
    }

    /// <summary>
    /// While an ad break is on air its adverts replace the programme picture and sound (the programme
    /// keeps being read, so a live source stays in step); a requested return or the last advert ends it.
    /// </summary>
    private async Task PlayBreakFrameAsync(RunState state, Stopwatch clock, CancellationToken stop)
    {
        if (state.Break is null)
        {
            ExecutionPlanArmedBreak pending;
            lock (_adBreakGate)
            {
                pending = _pendingBreak;
                if (pending is null) return;
                _pendingBreak = null;
                Volatile.Write(ref _activeBreakBlockId, pending.BlockId);
                // The head prepared for this block becomes its first advert.
                if (_armedHeads.Remove(pending.BlockId, out var head)) _advertLookahead[0] = head;
            }
            state.Break = pending;
            state.Advert = -1;
            Interlocked.Increment(ref _adBreaksAired);
            ArmedAirings.Begin(pending, ArmedOnAirFrame);
            SignalSplice(pending, outOfNetwork: true);
            EnsureAdvertLookahead(pending, -1, stop);
        }

        var armed = state.Break;
        var now = DateTimeOffset.UtcNow;
        PreparedProgramFrame frame = null;
        if (Interlocked.Exchange(ref _breakReturnRequested, 0) == 0)
        {
            while (frame is null)
            {
                if (state.BreakSource is null)
                {
                    if (++state.Advert >= armed.Actions.Count) break;
                    EnsureAdvertLookahead(armed, state.Advert, stop);
                    state.BreakSource = await TakePreparedAdvertAsync(armed, state.Advert, FrameReadBudget(clock, state.RunFrame), stop);
                    continue;
                }
                if (state.BreakSource.GetSnapshot().FramesRead < state.BreakSource.FrameCount)
                    frame = await ReadBreakFrameAsync(state.BreakSource, stop);
                if (frame is null)
                {
                    ArmedAirings.FinishAction(armed.Actions[state.Advert], ArmedOnAirFrame, now);
                    await ReleaseAdvertResourceAsync(state.BreakSource.DisposeAsync);
                    state.BreakSource = null;
                }
            }
        }

        if (frame is null)
        {
            if (state.BreakSource is not null && state.Advert < armed.Actions.Count)
                ArmedAirings.FinishAction(armed.Actions[state.Advert], ArmedOnAirFrame, now, "engine.break.returned");
            await EndAdBreakAsync(armed, state.BreakSource, stop);
            ArmedAirings.End(ArmedOnAirFrame, now, "engine.break.ended");
            state.Break = null;
            state.BreakSource = null;
            return;
        }
        frame.Video.Span.CopyTo(state.Video);
        state.Audio = frame.Audio;
        ArmedAirings.Written(armed.Actions[state.Advert], ArmedOnAirFrame, now,
            TimeSpan.FromMilliseconds(FrameDurationMilliseconds(_masterFormat.FrameRate)), slate: false);
    }

    private async Task DeliverFrameAsync(RunState state, Stopwatch clock, CancellationToken stop)
    {
        var rate = _masterFormat.FrameRate;
        var now = DateTimeOffset.UtcNow;
        // Graphics are drawn on a copy, so a held frame is not drawn over again and again.
        state.Video.CopyTo(state.Composed, 0);
        if (_graphics is not null)
        {
            if (state.PlanFrame % GraphicsRefreshIntervalFrames(rate) == 0)
                await _graphics.RefreshAsync(state.PlanFrame, now, stop);
            _graphics.Compose(state.Composed, state.PlanFrame, now);
        }

        await WaitForFrameDeadlineAsync(clock, _clockAdjustment, state.RunFrame, rate, stop);
        var lateness = -FrameReadBudget(clock, state.RunFrame).TotalMilliseconds;
        if (lateness > FrameDurationMilliseconds(rate))
        {
            Interlocked.Increment(ref _lateFrames);
            if (lateness > _maximumLateness) _maximumLateness = lateness;
        }

        var written = Stopwatch.GetTimestamp();
        await Task.WhenAll(_outputs.Select(output => output.WriteFrameAsync(state.Composed, state.Audio, stop)));
        ReportFrameDelay("output write", state.PlanFrame, written);
        ThrowIfEveryRequiredOutputIsGone();
        Interlocked.Increment(ref _framesDelivered);
        _lastFrameWasProgramme = state.Break is null;

        _audioMeter.Consume(state.Audio.Span, AudioChannelCount(_masterFormat.AudioLayout),
            TimeSpan.FromMilliseconds(FrameDurationMilliseconds(rate)), now);
        if (state.PlanFrame % PreviewIntervalFrames(rate) == 0)
            _preview?.TrySubmit(state.Composed, _masterFormat.Width, _masterFormat.Height, state.PlanFrame);
        if (state.RunFrame % FramesPerSecond(rate) == 0) DisciplineClock(clock);
    }

    private sealed class RunState(FfmpegRawInputFormat format, byte[] silence)
    {
        public long PlanFrame { get; set; }
        public long RunFrame { get; set; }
        public byte[] Video { get; } = new byte[checked(format.Width * format.Height * 3 / 2)];
        public byte[] Composed { get; } = new byte[checked(format.Width * format.Height * 3 / 2)];
        public ReadOnlyMemory<byte> Audio { get; set; } = silence;
        public ExecutionPlanArmedBreak Break { get; set; }
        public IPreparedProgramSource BreakSource { get; set; }
        public int Advert { get; set; } = -1;
    }
}
