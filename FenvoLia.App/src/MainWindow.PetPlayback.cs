using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;

namespace FenvoLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Entry point for playing a whole clip. With no done callback the clip loops; with one it runs
    /// to its natural end frame and then calls done. A null facingRight keeps the current facing.
    /// With allowWhileDragging false the request is dropped while she is held by a drag.
    /// </summary>
    public void Play(string id, Action? done = null, double rate = 1, bool? facingRight = null,
                     Action? onFirstFrame = null, InterruptLevel level = InterruptLevel.None,
                     bool preservePendingCallbacks = false, bool allowWhileDragging = true)
    {
        if (!allowWhileDragging && Dragging) return;
        var info = ResolveClipWithSameSkinFallback(id);
        // Idle loops started without a completion callback keep to their
        // authored active window when one is set.
        var useActiveWindow = done is null
                              && info is not null
                              && IsIdleLoopClipId(info.Id)
                              && info.ActiveStart is { } activeStart
                              && info.ActiveEnd is { } activeEnd
                              && activeEnd > activeStart;
        // Clamping keeps the window inside [0, Frames-1]. For a zero-frame clip both bounds
        // collapse to 0 instead of going negative.
        var fromFrame = useActiveWindow
            ? Math.Clamp(info!.ActiveStart!.Value, 0, Math.Max(0, info.Frames - 1))
            : 0;
        // The end frame is int.MaxValue when the clip cannot be resolved, so PlayClip receives an
        // open range. When done is set, the end is the clip's natural playback end taken from its
        // exits rather than its last frame.
        var toFrame = useActiveWindow
            ? Math.Clamp(info!.ActiveEnd!.Value, fromFrame, Math.Max(0, info.Frames - 1))
            : info is null
                ? int.MaxValue
                : done is not null
                    ? V5MotionCatalog.NaturalPlaybackEndFrame(
                        info.Id,
                        info.Frames,
                        info.Exits)
                    : Math.Max(0, info.Frames - 1);

        // Whole-clip route (sprite track): when the per-clip whole stream for
        // this id is loaded, play it through the sprite-segment pipeline.
        if (info is not null
            && done is null
            && SegmentCache.GetWholeClip(info.Id) is { Frames.Length: > 0 } wholeRoute)
        {
            // A Physical request never waits on an interrupt that is already in flight. Any other level
            // must outrank that interrupt, or it is deferred through InterruptToExit and replayed
            // from scratch once the exit is reached.
            var routeLevel = _interruptingLevel;
            if (routeLevel is { } activeLevel)
            {
                if (level != InterruptLevel.Physical)
                {
                    if (!InterruptPlanner.Outranks(level, activeLevel))
                    {
                        // Outranked by the interrupt in flight: drop the request.
                        return;
                    }

                    // The replay calls Play with a null done, so it comes back down this
                    // whole-clip route. By the time it runs, the exit has been reached.
                    InterruptToExit(level, () => Play(
                        id,
                        null,
                        rate,
                        facingRight,
                        onFirstFrame,
                        level,
                        preservePendingCallbacks));
                    return;
                }
            }

            if (level == InterruptLevel.Physical)
            {
                // A Physical request discards every queued commit callback, so callbacks from the
                // motion being replaced never fire afterwards.
                _commitDispatcher.DiscardAll();
            }

            // Every condition must hold for the running slice to be identical to the request. If
            // the check matched too loosely, a real change of clip or window would be swallowed.
            // If it matched too strictly, a repeated idle request would restart the loop at its
            // first frame.
            if (_pending is null
                && _spriteFrames is { } committedRoute
                && ReferenceEquals(committedRoute, wholeRoute.Frames)
                && !_spriteScrub
                && _spriteLooping
                && _clip?.Id == info.Id
                && _segFrom == fromFrame
                && _segTo == toFrame)
            {
                // The same looping slice is already committed: keep the current
                // frame and only mirror it when the facing changes.
                var flipSlice = facingRight is { } sameSliceFacing && sameSliceFacing != FacingRight;
                // FacingRight is set before LayoutClip so that the layout mirrors toward the new
                // side.
                if (flipSlice)
                {
                    FacingRight = facingRight!.Value;
                }

                _rate = rate;
                if (flipSlice)
                {
                    LayoutClip();
                }

                EnsureRendering();
                // onFirstFrame is still honoured on this early path. Outside a tick it is flushed
                // at once, because no new first frame will be shown.
                _commitDispatcher.EnqueuePostTick(onFirstFrame);
                _commitDispatcher.FlushIfNotInTick();
                return;
            }

            var flipped = facingRight is { } ff && ff != FacingRight;
            if (flipped)
            {
                FacingRight = facingRight!.Value;
            }

            // The full stream is played as the "__full" segment from frame 0 to the last frame.
            // fromFrame only sets the starting position, and _segFrom/_segTo record the looping
            // window used by the same-slice check above.
            var masked = wholeRoute;
            PlaySpriteSegment(
                info,
                "__full",
                0,
                Math.Max(0, info.Frames - 1),
                masked,
                false,
                null,
                rate,
                false,
                false,
                fromFrame,
                level,
                _interruptingLevel is null || level == InterruptLevel.Physical,
                false,
                preservePendingCallbacks && level != InterruptLevel.Physical);
            // These fields are set after PlaySpriteSegment, which may reset sprite state. They
            // must stay in this order so that a repeated request is seen as the same slice.
            _segFrom = fromFrame;
            _segTo = toFrame;
            // A Play() launch loops again.
            _spriteLooping = true;
            _spriteFinished = false;

            if (flipped)
            {
                LayoutClip();
            }

            // Airborne and hanging clips resync the pet's shadow to the
            // surface they start from.
            if (info.Id is "fallair" or "fall.air" or "j06f" or "j06" or "j02"
                or "wh" or "wc" or "hang.loop"
                or "hang.drop" or "hang.climb")
            {
                // Example: a fall clip that starts mid-air would otherwise keep a shadow snapped
                // to the previous surface.
                UpdatePetShadow();
            }

            _commitDispatcher.EnqueuePostTick(onFirstFrame);
            _commitDispatcher.FlushIfNotInTick();
            return;
        }

        int? resolvedHubEnter = null;

        // A walk clip with a loop window runs only up to LoopTo. When it restarts, it re-enters at
        // LoopFrom, so the authored lead-in plays once.
        if (done is null
            && info is { Walk: { } walk }
            && walk.HasLoopWindow
            && walk.LoopTo is { } loopOut)
        {
            toFrame = loopOut;
            resolvedHubEnter = walk.LoopFrom;
        }

        PlayClip(
            id,
            done,
            rate,
            loop: done is null,
            from: fromFrame,
            to: toFrame,
            onFirstFrame: onFirstFrame,
            facingRight: facingRight,
            level: level,
            loopWindowFrom: resolvedHubEnter,
            preservePendingCallbacks: preservePendingCallbacks);
    }

    public void PlayRange(string id, int from, int to, Action? done = null, double rate = 1,
                          bool? facingRight = null, Action? onFirstFrame = null,
                          InterruptLevel level = InterruptLevel.None,
                          bool preservePendingCallbacks = false)
    {
        // A single-frame range with a cached still image is shown as a one-frame sprite segment
        // and does not decode the clip.
        if (from == to && Clips[id] is { } singleFrameClip)
        {
            var stillFrame = SegmentCache.GetStillFrame(id, from);
            if (stillFrame is not null)
            {
                if (level == InterruptLevel.Physical)
                {
                    _commitDispatcher.DiscardAll();
                }

                var flipped = facingRight is { } flippedFacing && flippedFacing != FacingRight;
                if (flipped)
                {
                    FacingRight = facingRight!.Value;
                }

                PlaySpriteSegment(
                    singleFrameClip,
                    $"still#{from}",
                    from,
                    to,
                    stillFrame,
                    false,
                    done,
                    rate,
                    false,
                    false,
                    from,
                    level,
                    true,
                    false,
                    preservePendingCallbacks && level != InterruptLevel.Physical);
                if (flipped)
                {
                    LayoutClip();
                }

                _commitDispatcher.EnqueuePostTick(onFirstFrame);
                _commitDispatcher.FlushIfNotInTick();
                return;
            }

            // On a cache miss the still is warmed in the background and this call falls back to
            // PlayClip. A later request for the same frame can then take the still path.
            SegmentCache.WarmStillFrameAsync(
                id,
                from,
                Path.Combine(_clipsDir, singleFrameClip.File));
        }

        PlayClip(
            id,
            done,
            rate,
            loop: done is null && from == 0 && to == int.MaxValue,
            from: from,
            to: to,
            onFirstFrame: onFirstFrame,
            facingRight: facingRight,
            level: level,
            preservePendingCallbacks: preservePendingCallbacks);
    }

    /// <summary>Hub owned by the current sprite stream; sit.* holds until a walk/stand commit.</summary>
    public MotionHub CurrentMotionHub => ClipIndex.InferMotionHub(ActiveClipId, FacingRight);

    /// <summary>
    /// Chain <c>tr.*</c> bridge clips from the current hub to <paramref name="to"/> when a bridge exists.
    /// Call <see cref="StopMotion"/> first for a clean first leg.
    /// </summary>
    public bool PlayHubTransition(MotionHub to, Action? done = null,
                                  MotionHub? fromOverride = null,
                                  InterruptLevel level = InterruptLevel.None,
                                  bool? finalFacingRight = null,
                                  bool clearInterrupt = true)
    {
        var from = fromOverride ?? CurrentMotionHub;
        // Returns false when no bridge is played, which includes being on the target hub already.
        // In that case done is not invoked, and the caller must handle it.
        if (from == to)
        {
            return false;
        }

        var steps = Clips.PlanHubTransitionSteps(from, to, false);
        if (steps.Count == 0)
        {
            return false;
        }

        PlayHubStepsChain(steps, 0, done, level, finalFacingRight, clearInterrupt);
        return true;
    }

    private void PlayHubStepsChain(
        IReadOnlyList<HubTransitionStep> steps,
        int index,
        Action? done,
        InterruptLevel level,
        bool? finalFacingRight,
        bool clearInterrupt)
    {
        if (index >= steps.Count)
        {
            done?.Invoke();
            return;
        }

        var step = steps[index];
        var isLast = index == steps.Count - 1;
        // The final facing override applies only to the last step. A "tr.turnR2L" last step keeps
        // its own facing, because that turn clip defines which side it ends on.
        var effectiveFacing = isLast && finalFacingRight is { } ff && step.ClipId != "tr.turnR2L"
            ? ff
            : step.FacingRight;

        // Each step's completion starts the next step. Only the first leg may clear a pending
        // interrupt; later legs pass false so they don't cancel an interrupt that arrived
        // mid-chain.
        PlayClip(
            step.ClipId,
            () => PlayHubStepsChain(steps, index + 1, done, level, finalFacingRight, false),
            step.Rate,
            loop: false,
            from: step.FromFrame,
            to: step.ToFrame,
            facingRight: effectiveFacing,
            level: level,
            clearInterrupt: index == 0 && clearInterrupt);
    }

    /// <summary>Arm decay on the first natural-direction tr.* stream-end tick.</summary>
    private void RecordTransitionEndIfEligible(ClipInfo? clip, bool isReversed)
    {
        // The flag is recorded once per transition, and only for forward "tr." clips whose full
        // end offset is non-zero, ignoring offsets within 1e-6.
        if (_transitionEndRecorded || isReversed || clip is null)
        {
            return;
        }

        if (!clip.Id.StartsWith("tr.", StringComparison.Ordinal))
        {
            return;
        }

        var fullEnd = clip.FullEndOffsetX;
        if (fullEnd is not { } endOffset || Math.Abs(endOffset) <= 1e-6)
        {
            return;
        }

        _transitionEndRecorded = true;
        _pendingTransitionEndShiftDip =
            MotionSeamShift.TransitionEndShiftPx(fullEnd, FacingRight) * Dip;
    }

    /// <summary>Apply seam decay once on the first settle-body commit tick (LateUpdate).</summary>
    private bool ConsumePendingTransitionEndShift()
    {
        // Values within 1e-6 of zero count as no shift and are zeroed, so floating-point residue
        // cannot trigger a move.
        if (Math.Abs(_pendingTransitionEndShiftDip) <= 1e-6)
        {
            _pendingTransitionEndShiftDip = 0;
            return false;
        }

        var shift = _pendingTransitionEndShiftDip;
        // The pending value is cleared before it is applied, so the shift is consumed at most once
        // even if the clamp absorbs it.
        _pendingTransitionEndShiftDip = 0;

        var before = FootX;
        FootX = ClampSafeFootX(FootX + shift);
        // applied can be smaller than shift when ClampSafeFootX limits the position. Example:
        // FootX 10, shift -15, clamped to 0, applied -10.
        var applied = FootX - before;

        // A guided jump's planned landing follows the seam shift too, so the
        // planner's impact prediction stays true and its overshoot retry
        // doesn't read a spurious miss.
        if (_guided is { } g && Math.Abs(applied) > 1e-6)
        {
            _guided = g with { Start = new Point(g.Start.X + applied, g.Start.Y) };
        }

        return Math.Abs(applied) > 1e-6;
    }

    public void PlayStandUp(bool walkRight, Action? done = null, double rate = 1.85,
                            InterruptLevel level = InterruptLevel.None)
    {
        // The walk direction is stored before any planning, so it holds even when a bridge
        // completes asynchronously.
        PendingStandWalkRight = walkRight;

        // v5: tr.* bridges on one canonical stream lead into the walk hub.
        if (MotionLibrarySwitch.IsV5 && Clips.V5AvailableIds.Count > 0)
        {
            var target = walkRight ? MotionHub.StandR : MotionHub.StandL;
            var from = CurrentMotionHub;
            if (from == target)
            {
                // Already on the target walk hub, so done runs synchronously with no clip.
                done?.Invoke();
                return;
            }

            // From a sitting root the planned stand-up steps take precedence
            // over the generic hub bridge.
            if (from == MotionHub.Sit)
            {
                var lyingSteps = Clips.PlanV5StandUpSteps(FacingRight, walkRight);
                if (lyingSteps.Count > 0)
                {
                    PlayHubStepsChain(
                        lyingSteps,
                        0,
                        done,
                        level,
                        null,
                        clearInterrupt: true);
                    return;
                }
            }

            if (PlayHubTransition(
                    target,
                    done,
                    from,
                    level,
                    finalFacingRight: walkRight,
                    clearInterrupt: true))
            {
                return;
            }
        }

        // This fallback runs when the v5 library is off or no v5 bridge applies. With no plan,
        // done still runs, so callers always get their completion.
        var plan = Clips.PlanStandUp(walkRight, rate);
        if (plan is not { } p)
        {
            done?.Invoke();
            return;
        }

        PlayClip(p.ClipId, done, p.Rate, loop: false,
                 from: p.FromFrame, to: p.ToFrame,
                 facingRight: p.FacingRight, level: level,
                 clearInterrupt: true);
    }

    /// <summary>
    /// Reverse the current posture-transition clip to its active start, or
    /// play on to its active end when rewinding is not possible.
    /// <paramref name="onSettled"/> receives the settle result.
    /// </summary>
    public void ReversePostureTransition(Action<bool> onSettled, bool isPhysical = false)
    {
        var playback = CurrentPlayback();
        if (playback is not { } pb)
        {
            onSettled(true);
            return;
        }
        var clip = Clips[pb.ClipId];
        if (clip is null)
        {
            onSettled(true);
            return;
        }
        // The active window is intersected with the playback's own range, so a reversal never
        // targets frames outside what was played.
        var activeStart = Math.Max(pb.FromFrame, clip.EffectiveActiveStart);
        var activeEnd = Math.Min(pb.ToFrame, clip.EffectiveActiveEnd);
        var decision = PostureTransitionRouter.PlanReversal(
            pb.CurrentFrame,
            activeStart,
            activeEnd,
            canReversePlayback: true,
            isPhysical: isPhysical);
        if (decision.Kind == PostureReversalKind.Immediate)
        {
            // Nothing to reverse: report whether the pose is at its source end.
            var atSource = isPhysical || pb.CurrentFrame <= activeStart + 1.5;
            onSettled(atSource);
            return;
        }

        // The generation bump invalidates callbacks from earlier interrupts; RewindDone and
        // FwdDone receive gen so they can detect being superseded.
        var gen = ++_interruptGen;
        _interruptingLevel = InterruptLevel.Ambient;
        if (decision.Kind == PostureReversalKind.ReverseToOrigin
            && TryRewindToFrame(decision.TargetFrame, decision.Rate,
                () => RewindDone(onSettled, pb, activeStart, gen)))
        {
            return;
        }

        // If the rewind cannot be done, the clip plays forward to the active end instead.
        ContinueUntilFrame(activeEnd, decision.Rate, () => FwdDone(onSettled, pb, activeEnd, gen));
    }

    /// <summary>Sit the pet down from its current walk or stand pose, then
    /// optionally enter the idle blink. <paramref name="rate"/> speeds up the
    /// fallback sit-down clip. <paramref name="bottomAlign"/> first sets the foot on the bottom
    /// of the work area under her.</summary>
    public void PlaySitDown(Action? done = null, bool? walkedRight = null,
                            bool? endFacingRight = null, double rate = 1.85,
                            InterruptLevel level = InterruptLevel.None,
                            bool idleAfter = true, bool clearInterrupt = true, bool bottomAlign = false)
    {
        if (bottomAlign) MoveFoot(FootX, Desk.Screens.At(FootX, Desk.Screens.Scale(this)).Bottom);
        var facing = walkedRight ?? FacingRight;

        // v5: bridge from the walk hub the pet is on (or faces) into the sit hub.
        if (MotionLibrarySwitch.IsV5 && Clips.V5AvailableIds.Count > 0)
        {
            var from = CurrentMotionHub;
            // An explicit walkedRight wins. Otherwise a walk hub in use is kept, and any
            // other hub falls back to the walk hub for the current facing.
            var walkHub = walkedRight is { } walkRight
                ? (walkRight ? MotionHub.StandR : MotionHub.StandL)
                : from is MotionHub.StandR or MotionHub.StandL
                    ? from
                    : facing
                        ? MotionHub.StandR
                        : MotionHub.StandL;

            if (PlayHubTransition(
                MotionHub.Sit,
                () =>
                {
                    if (idleAfter)
                    {
                        EnterIdleBlink(done, endFacingRight);
                        return;
                    }

                    if (endFacingRight is { } endRight)
                    {
                        Face(endRight);
                    }

                    done?.Invoke();
                },
                walkHub,
                level,
                finalFacingRight: null,
                clearInterrupt: clearInterrupt))
            {
                return;
            }
        }

        var plan = Clips.PlanSitDown(facing, endFacingRight, rate);
        if (plan is not { } p)
        {
            if (idleAfter)
            {
                EnterIdleBlink(done, endFacingRight);
                return;
            }

            if (endFacingRight is { } endFacing)
            {
                Face(endFacing);
            }

            done?.Invoke();
            return;
        }
        PlayClip(p.ClipId,
                 () =>
                 {
                     if (idleAfter)
                     {
                         // Unlike the other branches, this EnterIdleBlink does not receive
                         // endFacingRight. In this path the final facing comes from the plan's own
                         // clip.
                         EnterIdleBlink(done);
                         return;
                     }

                     done?.Invoke();
                 },
                 p.Rate, loop: false,
                 from: p.FromFrame, to: p.ToFrame,
                 facingRight: p.FacingRight,
                 level: level,
                 clearInterrupt: clearInterrupt);
    }

    /// <summary>
    /// Interrupt the playing clip at its current frame and play
    /// <paramref name="clipId"/>. Reject interrupt if outranked or outside the safe Base window.
    /// Until <paramref name="interruptibleUntilFrame"/> the clip holds no level, so any leveled
    /// request may still cancel it.
    /// </summary>
    public bool InterruptAndPlay(string clipId, InterruptLevel level,
                                 Action? done = null, double rate = 1,
                                 bool? facingRight = null, Action? onFirstFrame = null,
                                 int from = 0, int to = int.MaxValue, int interruptibleUntilFrame = 0)
    {
        if (Clips[clipId] is null)
        {
            ProbeLog.Write($"interrupt clip missing {clipId}");
            return false;
        }
        if (interruptibleUntilFrame > from)
        {
            var shown = onFirstFrame;
            onFirstFrame = () => { _interruptibleUntilFrame = interruptibleUntilFrame; shown?.Invoke(); };
        }

        // A Physical request stops whatever is playing and starts the clip at once.
        if (level == InterruptLevel.Physical)
        {
            StopMotion();
            PlayClip(clipId, done, rate, loop: done is null && from == 0 && to == int.MaxValue,
                     from: from, to: to, facingRight: facingRight,
                     onFirstFrame: onFirstFrame, level: level);
            return true;
        }

        // The `level != Physical` test always holds here, since Physical requests returned above.
        if (InAir && level != InterruptLevel.Physical)
        {
            // Airborne: defer the clip until landing. Unleveled requests are
            // dropped, and a queued request is only replaced by one that
            // outranks it.
            if (level == InterruptLevel.None)
            {
                return false;
            }

            // A queued request is replaced only by a higher-ranked one. An equal level keeps the
            // first request.
            if (_deferredAfterLand is (_, var deferredLevel, _, _, _, _, _, _)
                && !InterruptPlanner.Outranks(level, deferredLevel))
            {
                return false;
            }

            _deferredAfterLand = (
                clipId,
                level,
                done,
                rate,
                facingRight,
                onFirstFrame,
                from,
                to);
            ProbeLog.Write($"interrupt deferred until landed: {clipId} level={level}");
            return true;
        }

        return InterruptToExit(level, () => PlayClip(
            clipId,
            done,
            rate,
            loop: done is null && from == 0 && to == int.MaxValue,
            from: from,
            to: to,
            facingRight: facingRight,
            onFirstFrame: onFirstFrame,
            level: level));
    }

    /// <summary>Bring the current motion to a safe exit point, then run
    /// <paramref name="onExit"/>. False when the interrupt is outranked or not
    /// allowed right now.</summary>
    public bool InterruptToExit(InterruptLevel level, Action onExit)
    {
        if (level == InterruptLevel.Physical)
        {
            StopMotion();
            onExit();
            return true;
        }

        if (_interruptingLevel is { } activeLevel)
        {
            if (!InterruptPlanner.Outranks(level, activeLevel))
            {
                return false;
            }

            // An outranked in-flight interrupt is cancelled: bumping the generation makes its
            // pending completion see a stale gen.
            _interruptGen++;
            _interruptingLevel = null;
        }

        if (IsIdleLoop)
        {
            onExit();
            return true;
        }

        // This check runs before the airborne check. An interrupt that the current play level
        // forbids is rejected even on the ground.
        if (!InterruptPlanner.CanInterrupt(CurrentPlayLevel, level, false))
        {
            return false;
        }

        if (InAir)
        {
            return false;
        }

        // A silent hold with no clip and no pending callback: end it, reset
        // the held posture and exit right away.
        if (_waitDone is not null && !IsWalking && _clipDone is null && _pending?.Done is null)
        {
            _waitDone = null;
            _waitProgress = null;
            Squash(0);
            onExit();
            return true;
        }

        if (IsWalking)
        {
            var right = FacingRight;
            // NaN clears the walk target, and the walk's callbacks are dropped so that the
            // sit-down owns completion.
            _walkTarget = double.NaN;
            _walkRampDist = 0;
            _walkDone = null;
            _waitDone = null;
            _waitProgress = null;
            var gen0 = ++_interruptGen;
            _interruptingLevel = level;
            ProbeLog.Write($"interrupt walk -> sitDown right={right} level={level}");
            PlaySitDown(() => SitThenExit(gen0, onExit), right,
                        rate: Math.Min(2.5, 2.3),
                        level: level,
                        idleAfter: false,
                        clearInterrupt: false);
            return true;
        }

        // Settle phase proper: play this clip's own exits and interrupt at the cheapest one.
        if (CurrentPlayback() is not { } pb)
        {
            onExit();
            return true;
        }

        var exits = ExitsOf(pb.ClipId);
        var decision = InterruptPlanner.Plan(pb, exits, level, false);
        ProbeLog.Write($"interrupt clip={pb.ClipId} f={pb.CurrentFrame}/{pb.ToFrame} level={level} -> {decision.Action} target={decision.TargetFrame} rate={decision.Rate:0.00}");
        if (decision.Action == InterruptAction.Immediate)
        {
            onExit();
            return true;
        }

        var gen = ++_interruptGen;
        _interruptingLevel = level;
        if (decision.Action == InterruptAction.Rewind)
        {
            var rew = decision.TargetFrame ?? pb.FromFrame;
            if (TryRewindToFrame(rew, decision.Rate, () => GotoExitDone(gen, onExit)))
            {
                return true;
            }

            // Stream rewind isn't available (past frame, no pixels) -> only then hold forward.
            var fb = InterruptPlanner.PlanForwardFallback(pb, exits);
            ProbeLog.Write($"interrupt stream-rewind fallback -> {fb.Action} target={fb.TargetFrame} rate={fb.Rate:0.00}");
            if (fb.Action == InterruptAction.Immediate)
            {
                // On an immediate fallback, the interrupt level set above is cleared here, since
                // no GotoExitDone will run to clear it.
                _interruptingLevel = null;
                onExit();
                return true;
            }

            var fbTargetRewind = fb.TargetFrame ?? rew;
            ContinueUntilFrame(fbTargetRewind, fb.Rate, () => GotoExitDone(gen, onExit));
            return true;
        }

        // With no target frame, the motion plays forward to the end of the playback's current
        // direction: FromFrame when reversed, ToFrame otherwise.
        var fbTargetForward = decision.TargetFrame ?? (pb.Reverse ? pb.FromFrame : pb.ToFrame);
        ContinueUntilFrame(fbTargetForward, decision.Rate, () => GotoExitDone(gen, onExit));
        return true;
    }

    /// <summary>Play the clip deferred while airborne, once landed.</summary>
    private bool TryConsumeDeferredAfterLand()
    {
        if (InAir || _deferredAfterLand is not (var clipId, var level, var done, var rate,
                var facingRight, var onFirstFrame, var from, var to))
        {
            return false;
        }

        // The deferred request is cleared before PlayClip, so a re-entrant landing check cannot
        // replay it twice.
        _deferredAfterLand = null;
        PlayClip(
            clipId,
            done,
            rate,
            loop: done is null && from == 0 && to == int.MaxValue,
            from: from,
            to: to,
            facingRight: facingRight,
            onFirstFrame: onFirstFrame,
            level: level);
        return true;
    }

    /// <summary>
    /// Play a named sub-range of a clip.
    /// <paramref name="hidePropsOnFirstFrame"/> hides the props on the first frame.
    /// </summary>
    public void PlaySegment(string id, string segment, Action? done = null,
                            double rate = 1, bool hidePropsOnFirstFrame = false)
    {
        var info = Clips[id];
        // A missing clip or segment still invokes done, so chained callers are not stranded.
        var seg = info?.Segments is { } m && m.TryGetValue(segment, out var s) ? s : null;
        if (info is null || seg is null)
        {
            ProbeLog.Write($"segment missing {id}.{segment}");
            done?.Invoke();
            return;
        }

        // Prefer the cached sprite stream for the segment; otherwise play the
        // segment's range from the clip.
        var cached = SegmentCache.Get(id, segment);
        if (cached is not null)
        {
            PlaySpriteSegment(info, segment, seg.From, seg.To, cached, seg.Reverse, done, rate,
                              hidePropsOnFirstFrame, false, null, InterruptLevel.None, true, true, false);
            return;
        }

        PlayClip(id, done, rate, false, seg.From, seg.To, null, seg.Reverse,
                 segment, null, hidePropsOnFirstFrame, null, InterruptLevel.None, true, null, false);
    }

    /// <summary>
    /// True when the clip's stream carries this named segment.
    /// </summary>
    public bool HasSegment(string id, string segment) =>
        Clips[id]?.Segments?.ContainsKey(segment) == true;

    /// <summary>The named segment of a clip; null when the clip or segment is absent.</summary>
    public ClipSegment? GetSegment(string id, string segment) =>
        Clips[id]?.Segments is { } segments
        && segments.TryGetValue(segment, out var seg) ? seg : null;

    /// <summary>The authored scrub center for a clip, or null when none is set.</summary>
    public int? ScrubCenterOf(string id) => Clips[id]?.ScrubCenter;

    /// <summary>
    /// Enter the pointer-tracking scrub for a segment on its masked sprite
    /// stream with the initial pose held. False while the segment's stream
    /// is still warming up, so the caller can retry once it resolves.
    /// </summary>
    public bool EnterScrubSegment(string id, string segment, int initialFrame)
    {
        var seg = GetSegment(id, segment);
        if (seg is null || Clips[id] is not { } clip)
        {
            return false;
        }

        if (SegmentCache.Get(id, segment) is not { } masked)
        {
            // Warming is started here, and the false return lets the caller retry later.
            WarmSegments(id);
            return false;
        }

        // The starting frame is clamped into the segment, so an out-of-range pointer frame shows
        // the nearest end pose.
        var start = Math.Clamp(initialFrame, seg.From, seg.To);
        if (_pending is null
            && _spriteFrames is not null
            && _spriteScrub
            && _clip?.Id == id
            && _segmentName == segment)
        {
            // Already scrubbing this segment: re-centre without restarting
            // the stream.
            return ScrubToFrame(start);
        }

        PlaySpriteSegment(
            clip,
            segment,
            seg.From,
            seg.To,
            masked,
            false,
            null,
            1,
            false,
            true,
            start,
            InterruptLevel.None,
            true,
            true,
            false);
        return true;
    }

    /// <summary>
    /// Pointer-tracking scrub: re-show the absolute sprite frame on the
    /// current scrub segment's masked stream. False when no scrub segment
    /// is active.
    /// </summary>
    public bool ScrubToFrame(int frame)
    {
        if (_pending is not null || _spriteFrames is not { } frames || !_spriteScrub || _clip is not { } clip)
        {
            return false;
        }

        // The absolute frame is mapped to a position in the stream and clamped. Example: first
        // frame 40 with 10 frames gives frame 55 → position 9.
        var localPos = Math.Clamp(frame - _spriteFirstFrame, 0, frames.Length - 1);
        // The image is swapped only when the position changes, so repeated pointer moves over one
        // frame cost nothing.
        if (localPos != _spritePos)
        {
            _spritePos = localPos;
            _spriteShownFrame = _spriteFirstFrame + localPos;
            _lastFrame = _spriteShownFrame;
            PetImage.Source = frames[localPos];
            if (clip.FrameScale is not null)
            {
                ApplyFrameTransform(Math.Max(0, _lastFrame));
            }
        }

        return true;
    }

}
