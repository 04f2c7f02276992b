/*
 * Drives the on-screen side of a typing session: it checks whether the pet's foot is supported,
 * plays paws, blinks and rest poses, switches between Keys and Mouse, and winds the session down
 * when something interrupts it. Events from the _typing machine come in through Handle, and each
 * finished paw goes back through NotifyPawDone with the seq captured when that paw was asked for.
 * Deferred callbacks capture _typingEpoch, and for blinks also _typingBlinkEpoch, then return
 * early if it has changed, so any bump cancels playback still in flight. A graceful interrupt
 * plans a stopping frame and then calls CompleteTypingInterrupt. Requests that arrive while a wrap
 * is already running either upgrade that wrap or wait in a queue.
 */
namespace FenvoLia.App.Desk;

using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using FenvoLia.Core.Reminders;
using Phase = FenvoLia.Core.Motion.TypingPhase;
using Mode = FenvoLia.Core.Motion.TypingMode;

sealed partial class Playground
{
    /// <summary>
    /// Collects four support flags and passes them, with the air and blocked state, to
    /// TypingFootSupport.Evaluate, returning its Show result. The flags are: floor, tree, window
    /// perch (atLeft) and row perch (onLine). With verifyLiveWindow set, it also refreshes
    /// _perchBounds, and it may call HandlePerchWindowLost as a side effect.
    /// </summary>
    private bool HasTypingFootSupport(bool verifyLiveWindow)
    {
        // Work area of the screen under the foot's X position, used for the 14-unit floor
        // tolerance.
        var work = Screens.At(_stage.FootX, Scale);
        // A raised typing floor still counts as floor while the session holds the stage.
        bool floor = Math.Abs(_stage.FootY - work.Bottom) <= 14 || (_typingRaised && _typing.HoldsStage);
        // Tree support is either the trunk hit test, or a straight-line distance of at most 28 to
        // the tree-top glow or the mid-tier perch. Example: a foot at (100, 200) and a glow at
        // (120, 215) are 25 apart, so this counts.
        bool tree = _f.OnTree(_stage.FootX, _stage.FootY)
              || (_f.TreeTop is { } glow && double.Hypot(_stage.FootX - glow.X, _stage.FootY - glow.Y) <= 28)
              || (_f.HasMidTier && _f.MidPerch is { } midGlow
                  && double.Hypot(_stage.FootX - midGlow.X, _stage.FootY - midGlow.Y) <= 28);
        // Set to true only by the window-perch branch below.
        bool atLeft = false;
        // Coarse test against cached bounds: the foot is within 24 of the perch top, and X lies
        // inside the bounds widened by 14 on each side. Example: Left 300 and Right 500 accept X
        // from 286 to 514.
        if (_perch is { } spot
            && Math.Abs(_stage.FootY - _perchBounds.Top) <= 24
            && _stage.FootX >= _perchBounds.Left - 14 && _stage.FootX <= _perchBounds.Right + 14)
        {
            // Coarse checks use the cached hit-test bounds, but when asked we verify the
            // live window. This drops the perch if its window moved or went away.
            if (verifyLiveWindow)
            {
                // Repeats the same tolerances against the window's current bounds.
                if (WindowGeometry.BoundsOf(spot.Window, Scale) is { } live
                    && Math.Abs(_stage.FootY - live.Top) <= 24
                    && _stage.FootX >= live.Left - 14 && _stage.FootX <= live.Right + 14)
                {
                    // Caches the live bounds so later coarse checks follow the window's new
                    // position.
                    _perchBounds = live;
                    atLeft = true;
                }
                else if (_typing.HoldsStage && WindowGeometry.IsCloakedOnOtherDesktop(spot.Window))
                {
                    // While typing holds the stage, a perch window cloaked on another
                    // desktop still counts as support.
                    atLeft = true;
                }
                else
                {
                    // The live check failed and the cloaked-desktop exception did not apply, so
                    // the perch is handed off and atLeft stays false.
                    HandlePerchWindowLost(spot);
                }
            }
            else
            {
                // Without verification, the cached bounds alone are enough.
                atLeft = true;
            }
        }
        // Row perch support comes straight from the line hopper.
        bool onLine = _lineHopper.IsRowPerched;
        // The second argument merges the reasons support is suspended: dragging, a hang state
        // other than Perched, or an active minimize pause. The final argument is always false
        // here.
        return TypingFootSupport.Evaluate(
            _stage.InAir,
            _stage.Dragging || _perchHang != PerchHangState.Perched || _minimizePauseActive,
            _stage.ActiveClipId ?? _stage.ClipId,
            floor,
            tree,
            atLeft,
            onLine,
            false).Show;
    }

    /// <summary>
    /// Logs a blocked reason only when it differs from the last one logged, so repeated ticks with
    /// the same blockers produce a single line.
    /// </summary>
    private void LogForcedBlocked(string reason)
    {
        if (reason == _lastForcedBlockReason) return;
        _lastForcedBlockReason = reason;
        ProbeLog.Write("typing: forced blocked (" + reason + ")");
    }

    /// <summary>
    /// Joins every active blocker with "+" in a fixed order, so sleeping plus dragging gives
    /// "sleeping+dragging". It returns "unknown" when none match. HiddenByAny adds one label,
    /// "dodging" or "user-hidden", depending on Dodging.
    /// </summary>
    private string ForcedBlockReason(bool quietBlocked)
    {
        var reasons = new System.Collections.Generic.List<string>(6);
        if (!_stage.PetShown) reasons.Add("hidden");
        if (_desk.Sleeping) reasons.Add("sleeping");
        if (_desk.InTransition) reasons.Add("transition");
        if (_typingWaking) reasons.Add("waking");
        if (_typingWrapping) reasons.Add("wrapping");
        if (_stage.Dragging) reasons.Add("dragging");
        if (_stage.HiddenByAny) reasons.Add(_stage.Dodging ? "dodging" : "user-hidden");
        if (_wandOn) reasons.Add("wand");
        if (quietBlocked) reasons.Add("quiet");
        return reasons.Count > 0 ? string.Join("+", reasons) : "unknown";
    }

    private void CountTypingPaw()
    {
        // Counts paws and logs on every 20th one (20, 40, ...).
        _typingPawCount++;
        if (_typingPawCount % 20 == 0)
            ProbeLog.Write($"typing: paws={_typingPawCount} mode={_typing.Mode}");
    }

    // A blink is legal only on the rested pose between paws, never while one is busy.
    private void TickTypingBlink(double now)
    {
        // No blink while paws-on runs, a blink is already playing, the scrub is returning, or a
        // paw is busy.
        if (!_typing.HoldsStage || _typingPawsOn || _typingBlinking || _typingScrubReturning || _typing.PawBusy)
            return;
        // In Keys mode, a positive loop rate means the typing loop is running, so there is no
        // blink.
        if (_typing.Mode == Mode.Keys && _typing.CurrentLoopRate > 0) return;
        // Blinks only happen in the three resting phases.
        if (_typing.Phase is not (Phase.Rest or Phase.Mouse or Phase.Keys)) return;
        // An infinite deadline is unset: seed the clock instead of blinking.
        if (double.IsInfinity(_nextTypingBlinkAt))
        { ScheduleNextTypingBlink(now); return; }
        // Not due yet.
        if (now < _nextTypingBlinkAt) return;
        var watching = _typing.Mode == Mode.Mouse;
        // A Keys blink that falls on the loop segment is pushed back 3 to 6 seconds, not retried
        // every tick.
        if (!watching && (_typingOnLoopSegment
            || _stage.IsOnLoopSegment(_activeKeysClip, "loop")))
        { ScheduleNextTypingBlink(now); return; }
        // A Mouse blink during the scrub needs at least 1.5 seconds of idle time and
        // IsNearCenter(0.22) to hold. Otherwise the blink is rescheduled.
        if (watching && _typingScrubbing
            && (_typing.IdleFor(now) < 1.5
                || _mouseScrub is not null && !_mouseScrub.IsNearCenter(0.22)))
        { ScheduleNextTypingBlink(now); return; }
        // Mouse blinks always come from k4; Keys blinks come from the active keys clip.
        var blinkClip = watching
            ? "k4"
            : _activeKeysClip;
        var blinkSegment = watching
            ? "blinkMouse"
            : "blinkKeys";
        // Mouse blinks play only for the "o" persona.
        if (watching && _activePersonaKey != "o")
        { ScheduleNextTypingBlink(now); return; }
        // If the segment is missing, the blink is rescheduled so the lookup is not repeated on
        // every tick.
        if (!_stage.HasSegment(blinkClip, blinkSegment))
        { ScheduleNextTypingBlink(now); return; }
        // From here on, PlayTypingPaw stores any incoming paw in _typingAfterBlink and does not
        // play it.
        _typingBlinking = true;
        _typingScrubbing = false;
        _typingAfterBlink = null;
        // Both epochs are captured: a switch bumps _typingBlinkEpoch, and a wrap or interrupt
        // bumps _typingEpoch. Either one turns this completion into a no-op.
        var epoch = _typingEpoch;
        var blinkEpoch = ++_typingBlinkEpoch;
        _stage.PlaySegment(blinkClip, blinkSegment, () =>
        {
            if (epoch != _typingEpoch || blinkEpoch != _typingBlinkEpoch) return;
            _typingBlinking = false;
            // The deferred paw is played with the seq it was requested under, so NotifyPawDone
            // matches the right request.
            if (_typingAfterBlink is var (paw, pSeg, pSeq))
            {
                _typingAfterBlink = null;
                PlayTypingPawDirect(paw, pSeg, pSeq);
            }
            else if (_typing.Phase is Phase.Rest or Phase.Mouse or Phase.Keys
                && !_typing.PawBusy)
            {
                // With no paw waiting and still in a resting phase, it parks at rest and restarts
                // the blink clock from the current time.
                HoldTypingRest();
                ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
            }
        }, 1.0, hidePropsOnFirstFrame: false);
    }

    /// <summary>
    /// The next blink falls uniformly between 3 and 6 seconds after now. For example, NextDouble
    /// 0.5 gives now + 4.5.
    /// </summary>
    private void ScheduleNextTypingBlink(double now)
        => _nextTypingBlinkAt = now + 3.0 + _rng.NextDouble() * 3.0;

    /// <summary>
    /// Logs each event with its timestamp rebased to the session start, or to now if no session
    /// start is set, and clamped at 0. Example: a start of 10.0 and an event at 12.5 log 2.5.
    /// </summary>
    private void EmitTypingLayerEvents(IReadOnlyList<TypingLayerEvent> events, double now)
    {
        if (events.Count == 0) return;
        var start = double.IsNaN(_typingSessionStartedAt) ? now : _typingSessionStartedAt;
        foreach (var ev in events)
        {
            var rel = Math.Max(0, ev.Timestamp - start);
            var e = new TypingLayerEvent(ev.Kind, ev.Detail, rel);
            ProbeLog.Write(e.LogLine);
        }
    }

    // False when layers are disabled, when the persona's manifest has no layer set,
    // or when the set is still preparing.
    private bool TryActivateTypingLayers(string keysClipId, double now, bool initialTyping)
    {
        // A value below 0.5 is treated as disabled.
        if (MotionParams.TypingLayersEnabled < 0.5)
        {
            _typingLayeredActive = false;
            return false;
        }
        var set = _stage.GetTypingLayerSet(keysClipId);
        if (set is null)
        {
            // The fallback line is written at most once, because nothing in this code clears the
            // flag.
            if (!_typingLayersFallbackLogged)
            {
                _typingLayersFallbackLogged = true;
                ProbeLog.Write("typingLayer: fallback full-frame"
                    + " (missing manifest set " + keysClipId + ")");
            }
            _typingLayeredActive = false;
            return false;
        }
        // Still preparing: do NOT activate, do NOT record the fallback.
        if (!_stage.HasTypingLayersReady(keysClipId)) return false;

        // The session start is set only once, and EmitTypingLayerEvents rebases its timestamps on
        // it.
        if (double.IsNaN(_typingSessionStartedAt)) _typingSessionStartedAt = now;
        // Params are refreshed from MotionParams on every activation, before the clocks are reset.
        _typingLayerClocks.Params = TypingLayerParams.FromMotionParams();
        _typingLayerClocks.Reset(set.Tail.Frames, set.Tail.Fps, set.Head.LayerSpec, now, initialTyping);
        _typingLayeredActive = true;
        // For the first typing entry there is no hover wait. On a rest return, the hover-wait
        // clock starts now and the previous loop phase becomes HoverWait.
        _typingHoverWaitStartedAt = initialTyping ? double.NaN : now;
        _typingPrevLoopPhase = initialTyping ? TypingLoopPhase.Typing : TypingLoopPhase.HoverWait;
        ProbeLog.Write($"typingLayer: active set={set.Set} tail={set.Tail.Frames}f head={set.Head.Frames}f p2={set.Head.LayerSpec.HasP2Acting}");
        return true;
    }

    /// <summary>
    /// Park at rest between paws: Mouse watches through its scrub (or its rest pose),
    /// Keys returns to the keys loop.
    /// </summary>
    private void HoldTypingRest(bool snapMouseToCursor = false)
    {
        _stage.Face(true);
        if (_typing.Mode == Mode.Mouse)
        {
            // The Mouse watch pose is not drawn through layers, so they are switched off and
            // hidden.
            if (_typingLayeredActive)
            {
                _typingLayeredActive = false;
                _stage.HideTypingLayers();
            }
            // Mouse's watch pose is the continuous scrub whenever the clip has one.
            if (_stage.HasSegment(_activeMouseClip, "scrub")
                && EnterMouseScrub(!snapMouseToCursor))
                return;
            // Rest-pose fallback: the active mouse clip's restMouse if it has one, otherwise k4's.
            if (_stage.HasSegment(_activeMouseClip, "restMouse"))
                _stage.PlaySegment(_activeMouseClip, "restMouse", null);
            else
                _stage.PlaySegment("k4", "restMouse", null);
        }
        else
        {
            // Return to the keys loop rather than freezing on the last frame.
            if (_stage.IsOnLoopSegment(_activeKeysClip, "loop"))
                return;
            // The loop is used only if it spans at least two frames and is already cached.
            // Otherwise restKeys plays.
            var loop = _stage.GetSegment(_activeKeysClip, "loop");
            if (loop is not null && loop.To > loop.From &&
                _stage.IsSegmentCached(_activeKeysClip, "loop"))
            {
                // TickTypingBlink reads _typingOnLoopSegment to skip Keys blinks. The loop cursor
                // starts at the loop's first frame.
                _typingOnLoopSegment = true;
                _typingLoopCursorFrame = loop.From;
                var now = _clock.Elapsed.TotalSeconds;
                if (TryActivateTypingLayers(_activeKeysClip, now, initialTyping: false))
                {
                    // Layered loop: present the first loop frame through the layers.
                    _stage.PresentTypingLayeredFrame(_activeKeysClip, (int)loop.From, 0, 0);
                    return;
                }
                // Without layers, the cached first loop frame is shown directly.
                _stage.PresentCachedSegmentFrame(_activeKeysClip, "loop", loop.From,
                    isLoopSegment: true);
            }
            else
                _stage.PlaySegment(_activeKeysClip, "restKeys", null);
        }
    }

    /// <summary>
    /// Plays one typing paw, deferring it while a blink plays; the blink's end plays the
    /// deferred paw with its seq stamp.
    /// </summary>
    private void PlayTypingPaw(string clipId, string segment)
    {
        // The seq is read first, so a paw deferred behind a blink keeps the seq of this request.
        var seq = _typing.PawSeq;
        // While paws-on runs, the request is dropped without playing anything or reporting it
        // done.
        if (_typingPawsOn) return;
        if (_typingBlinking)
        {
            _typingAfterBlink = (clipId, segment, seq);
            return;
        }
        PlayTypingPawDirect(clipId, segment, seq);
    }

    /// <summary>
    /// Playback rate for each segment. The loop uses its current rate clamped to 0 through 2.5, so
    /// 3.1 becomes 2.5. strikeRight uses 2.2 when another paw is queued and TypingStrikeRightRate
    /// otherwise. strikeLeft uses 2.5 queued and 2.2 otherwise. mouseClick and tapKey use 2.5, and
    /// anything else uses 1.0.
    /// </summary>
    private double TypingPawRate(string clipId, string segment)
    {
        var requestedRate = segment switch
        {
            "loop" => Math.Clamp(_typing.CurrentLoopRate, 0, 2.5),
            "strikeRight" => _typing.PawQueued ? 2.2 : TypingStrikeRightRate,
            "strikeLeft" => _typing.PawQueued ? 2.5 : 2.2,
            "mouseClick" => 2.5,
            "tapKey" => 2.5,
            _ => 1.0,
        };
        return requestedRate;
    }

    // Direct playback for a typing paw.
    private void PlayTypingPawDirect(string clipId, string segment, int seq)
    {
        // PawDone reports completion only if no switch, wrap or interrupt has bumped the epoch
        // since this paw started.
        var epoch = _typingEpoch;
        void PawDone()
        {
            if (epoch != _typingEpoch) return;
            Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, seq));
        }
        // A paw ends the scrub, and restarting the blink clock keeps a blink from following
        // straight after the paw.
        _typingScrubbing = false;
        ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
        // The loop runs continuously at the machine's rate and is reported done at once, so the
        // machine does not wait for it to end.
        if (segment == "loop")
        {
            _stage.TryEnterContinuousLoopSegment(clipId, "loop", _typing.CurrentLoopRate);
            PawDone();
            return;
        }
        _stage.PlaySegment(clipId, segment, PawDone,
            TypingPawRate(clipId, segment), hidePropsOnFirstFrame: false);
    }

    /// <summary>
    /// Falls back to the k3 paw when it has the segment; otherwise rests and reports
    /// the paw done.
    /// </summary>
    private void PlayMouseFallbackOrK3(string k3Segment)
    {
        // If k3 lacks the segment, it parks at rest (unless paws-on, a blink or the scrub is
        // active) and reports the paw done right away so the machine does not stall.
        if (_stage.HasSegment("k3", k3Segment))
            PlayTypingPaw("k3", k3Segment);
        else
        {
            var seq = _typing.PawSeq;
            if (!_typingPawsOn && !_typingBlinking && !_typingScrubbing)
                HoldTypingRest();
            Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, seq));
        }
    }

    private void FlushDroppedBlinkPaw(double now)
    {
        // If a paw was deferred behind a blink that is being dropped, its seq is reported done so
        // the machine is not left waiting on a paw that will never play.
        if (_typingAfterBlink is not var (_, _, seq)) return;
        _typingAfterBlink = null;
        Handle(_typing.NotifyPawDone(now, seq));
    }

    // Switch between Keys and Mouse: drop any blink and pending paw, then play the
    // switch segment.
    private void RunTypingSwitch(TypingEvent ev)
    {
        // Bumping the blink epoch turns any in-flight blink completion into a no-op, and the
        // pending paw is flushed just below.
        _typingBlinking = false;
        _typingBlinkEpoch++;
        _typingOnLoopSegment = false;
        var switchNow = _clock.Elapsed.TotalSeconds;
        FlushDroppedBlinkPaw(switchNow);
        _diagSwitchStart = switchNow;
        var seg = ev == TypingEvent.ToMouse ? "toMouse" : "toKeys";
        // Switching to Mouse while layered rejoins the layer clocks; the layers stay up
        // only when the no-tail set is ready.
        var useNoTailSwitch = _typingLayeredActive
            && ev == TypingEvent.ToMouse
            && _stage.HasTypingNoTailReady("k4");
        if (_typingLayeredActive && ev == TypingEvent.ToMouse)
        {
            _typingLayerClocks.BeginRejoin(switchNow);
            // The rejoin is logged relative to the session start.
            EmitTypingLayerEvents(new[]
            {
                new TypingLayerEvent("rejoin", "reason=toMouse", switchNow),
            }, switchNow);
            if (!useNoTailSwitch)
            {
                _typingLayeredActive = false;
                _stage.HideTypingLayers();
            }
        }
        ProbeLog.Write("typing: switch -> " + (ev == TypingEvent.ToMouse ? "Mouse" : "Keys"));
        // The callback below checks this epoch, so a wrap or interrupt during the scrub return
        // cancels the switch segment.
        var epoch = _typingEpoch;
        if (ev == TypingEvent.ToKeys)
            // Switching to Keys first returns the scrub to center.
            ReturnScrubToCenterThen(() => { if (epoch == _typingEpoch) PlayTypingPersonaSegment(seg); });
        else
        {
            // A switch to Mouse starts at once, with the scrub marked off.
            _typingScrubbing = false;
            PlayTypingPersonaSegment(seg);
        }
    }

    private void InterruptTyping(string why)
    {
        // Only "picked" counts as a physical interrupt.
        var physical = why == "picked";
        // Each pending stage (wake, preempt wait, wrap) is cancelled by bumping _typingEpoch, so
        // callbacks already in flight do nothing.
        if (_typingWaking)
        {
            _typingWaking = false;
            _typingEpoch++;
            ProbeLog.Write("typing: natural wake aborted (" + why + ")");
        }
        if (_typingPreempting)
        {
            _typingPreempting = false;
            _typingPreemptEpoch++;
            _typingEpoch++;
            ProbeLog.Write("typing: preempt wait aborted (" + why + ")");
        }
        // A hard interrupt cancels any wrap in flight and drops its queue.
        if (_typingWrapping)
        {
            ProbeLog.Write($"typing: wrap preempted by {why} (physical={physical})");
            _typingWrapping = false;
            _typingWrapOnReleased = null;
            _typingWrapQueue.Clear();
            _typingEpoch++;
        }
        // Capture the pre-interrupt state before the machine handles the interrupt.
        var wasActive = _typing.HoldsStage;
        // The phase is read before Interrupt changes it, because the props fade below depends on
        // the phase before the interrupt.
        var preState = _typing.Phase;
        // The machine returns events for the interrupt, and Handle runs them.
        var evs = _typing.Interrupt(_clock.Elapsed.TotalSeconds, why);
        Handle(evs);
        // A picked-up active session gets a quick props fade, unless it had not started
        // or was already fading out.
        if (physical && wasActive && preState != Phase.Off && preState != Phase.Approach
            && preState != Phase.Leaving)
            _stage.FadeOutTypingPropsQuick(MotionParams.InterruptNoticeSeconds);
    }

    /// <summary>
    /// Returns false only when typing does not hold the stage. Starting a wrap, upgrading one in
    /// flight, or queueing behind one all return true. An upgrade replaces the release callback,
    /// and the one it replaces is not invoked here.
    /// </summary>
    private bool BeginGracefulTypingInterrupt(string why, InterruptLevel level, Action onReleased)
    {
        if (!_typing.HoldsStage) return false;
        if (_typingWrapping)
        {
            // A higher-priority event preempts the in-flight wrap; equal/lower queue.
            if (InterruptPlanner.Outranks(level, _typingWrapLevel))
            {
                ProbeLog.Write($"typing: wrap upgraded by {why} ({level} > {_typingWrapLevel})");
                _typingWrapLevel = level;
                _typingWrapOnReleased = onReleased;
            }
            else
            {
                // Requests of equal or lower rank wait in _typingWrapQueue with their own
                // callbacks.
                ProbeLog.Write($"typing: wrap queued {why} ({level})");
                _typingWrapQueue.Enqueue((why, level, onReleased));
            }
            return true;
        }
        // Phase and mode are captured before the wrap state below changes anything.
        var startPhase = _typing.Phase;
        var startMode = _typing.Mode;
        _typingWrapping = true;
        _typingWrapLevel = level;
        _typingWrapOnReleased = onReleased;
        _typingPawsOn = false;
        _typingBlinking = false;
        _typingAfterBlink = null;
        _typingSwitchAfterPawsOn = null;
        // An infinite deadline marks the blink clock as unset.
        _nextTypingBlinkAt = double.PositiveInfinity;
        // The bump cancels callbacks from pending paws and blinks. wrapEpoch then lets this wrap's
        // own callbacks detect any later interrupt.
        _typingEpoch++;
        var wrapEpoch = _typingEpoch;
        // During Approach there is no clip to plan from. Motion stops and the interrupt completes,
        // after landing if the pet is still in the air.
        if (startPhase == Phase.Approach)
        {
            if (_stage.InAir)
            {
                ProbeLog.Write("typing: wrap (" + why + ") waiting for landing");
                // Polls every 30 ms until the pet has landed.
                var waitAir = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                // Wait for landing before stopping motion.
                waitAir.Tick += (_, _) =>
                {
                    // A newer epoch or a cancelled wrap stops the timer without completing
                    // anything.
                    if (wrapEpoch != _typingEpoch || !_typingWrapping) { waitAir.Stop(); return; }
                    if (_stage.InAir) return;
                    waitAir.Stop();
                    _stage.StopMotion();
                    CompleteTypingInterrupt();
                };
                waitAir.Start();
            }
            else
            {
                _stage.StopMotion();
                CompleteTypingInterrupt();
            }
            return true;
        }
        // During Settle only the props are faded before release.
        if (startPhase == Phase.Settle)
        {
            ProbeLog.Write($"typing: wrap ({why}) settle -> fade props 0.15s");
            FadeTypingPropsForWrap();
            return true;
        }
        // A leaving walk that is not on a typing clip is treated like Approach: it stops once
        // landed.
        if (startPhase == Phase.Leaving && !MainWindow.IsTypingClipId(_stage.ClipId))
        {
            // A leaving walk off the typing clips is stopped once the pet has landed.
            if (_stage.InAir)
            {
                ProbeLog.Write("typing: wrap (" + why + ") leaving-walk waiting for landing");
                var waitAir = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                waitAir.Tick += (_, _) =>
                {
                    if (wrapEpoch != _typingEpoch || !_typingWrapping) { waitAir.Stop(); return; }
                    if (_stage.InAir) return;
                    waitAir.Stop();
                    _stage.StopMotion();
                    CompleteTypingInterrupt();
                };
                waitAir.Start();
            }
            else
            {
                _stage.StopMotion();
                CompleteTypingInterrupt();
            }
            return true;
        }
        // Otherwise the planner chooses how to reach an exit frame from the current playback. With
        // no playback, the interrupt completes immediately at rate 1.0.
        var slice = _stage.CurrentPlayback();
        var exits = slice is { } s ? _stage.ExitsOf(s.ClipId) : null;
        var decision = slice is { } ss
            ? InterruptPlanner.Plan(ss, exits, level, screenHidden: false)
            : new InterruptDecision(InterruptAction.Immediate, null, 1.0);
        ProbeLog.Write($"typing: wrap ({why}) level={level} clip={slice?.ClipId}.{slice?.Segment} f={slice?.CurrentFrame} -> {decision.Action} target={decision.TargetFrame} rate={decision.Rate:0.00}");
        // A scrubbing mouse clip always returns to center before release, whatever the planner
        // decided.
        if (_stage.ClipId == _activeMouseClip && _typingScrubbing)
        {
            var center = _mouseScrub?.CenterFrame ?? _stage.ScrubCenterOf(_activeMouseClip);
            ProbeLog.Write($"typing: wrap {_activeMouseClip} scrub return-to-center f={_mouseScrub?.CurrentFrame} -> {center}");
            ReturnScrubToCenterThen(() => { if (wrapEpoch == _typingEpoch) CompleteTypingInterrupt(); });
            return true;
        }
        // The scrub state is cleared before any other path runs.
        ClearMouseScrubState();
        switch (decision.Action)
        {
            case InterruptAction.Immediate:
                CompleteTypingInterrupt(decision.TargetFrame);
                break;
            case InterruptAction.FinishSmall:
            case InterruptAction.WaitUntil:
            case InterruptAction.FastForward:
                {
                    // The target is the planner's frame if it gave one. Otherwise it is the
                    // slice's end in playback direction (FromFrame when reversed, ToFrame
                    // otherwise), or 0 with no slice.
                    var target = decision.TargetFrame ?? (slice is { } sf
                        ? (sf.Reverse ? sf.FromFrame : sf.ToFrame)
                        : 0);
                    _stage.ContinueUntilFrame(target, decision.Rate,
                        () => { if (wrapEpoch == _typingEpoch) CompleteTypingInterrupt(); });
                    break;
                }
            case InterruptAction.Rewind:
                {
                    var rewindTarget = decision.TargetFrame ?? 0;
                    // If the rewind cannot start, a forward plan is made instead, ending either
                    // immediately or by continuing to its target (or the rewind target when none
                    // is given).
                    if (!_stage.TryRewindToFrame(rewindTarget, decision.Rate,
                        () => { if (wrapEpoch == _typingEpoch) CompleteTypingInterrupt(); }))
                    {
                        // When the rewind cannot run, plan a forward fallback instead.
                        var fb = slice is { } fs ? InterruptPlanner.PlanForwardFallback(fs, exits)
                            : new InterruptDecision(InterruptAction.Immediate, null, 1.0);
                        ProbeLog.Write($"typing: wrap stream-rewind fallback -> {fb.Action} target={fb.TargetFrame} rate={fb.Rate:0.00}");
                        if (fb.Action == InterruptAction.Immediate)
                            CompleteTypingInterrupt(fb.TargetFrame);
                        else
                            _stage.ContinueUntilFrame(fb.TargetFrame ?? rewindTarget, fb.Rate,
                                () => { if (wrapEpoch == _typingEpoch) CompleteTypingInterrupt(); });
                    }
                    break;
                }
        }
        return true;
    }

    /// <summary>
    /// In Approach or Settle, the nudge waits behind a System-level wrap. In Leaving, it is stored
    /// to run after the leave. Otherwise it needs the machine's reminder slot. It returns false
    /// when typing does not hold the stage or the slot is refused.
    /// </summary>
    private bool DeferTypingNudge(Nudge n)
    {
        if (!_typing.HoldsStage) return false;
        var phase = _typing.Phase;
        if (phase is Phase.Approach or Phase.Settle)
            return BeginGracefulTypingInterrupt("nudge", InterruptLevel.System,
                () => _desk.RunDeferredNudge(n));
        if (phase == Phase.Leaving)
        {
            _nudgeAfterLeave = n;
            return true;
        }
        // Otherwise hand the nudge to the machine's reminder slot.
        if (!_typing.RequestReminder(_clock.Elapsed.TotalSeconds)) return false;
        _deferredNudge = n;
        return true;
    }

    // Drop a raised typing floor back to its saved height, unless the pet is being
    // dragged, is in the air, or sits on a window perch.
    private void RestoreTypingFloorIfRaised()
    {
        // The raised state is cleared before the checks, so a restore skipped because of dragging,
        // flight or a perch is not retried later.
        var restore = _typingFloorRestoreY;
        var wasRaised = _typingRaised;
        _typingRaised = false;
        _typingFloorRestoreY = null;
        if (wasRaised && restore is { } y && !_stage.Dragging && !_stage.InAir && _perch is null)
            _stage.MoveFootSmooth(_stage.FootX, y, 0.22);
    }
}
