/*
 * Continuation callbacks for the pet's desktop behaviour: each runs when a walk, jump, wait, clip
 * segment, fade or timer tick ends, and starts the next step of a longer sequence (resting on a
 * step, jumping after a tree, tree ball play, sitting for the wand, and typing come, switch, leave
 * and wrap). Most take the epoch captured when their sequence began and return at once if
 * _desk.Epoch or _typingEpoch has since moved on, so callbacks from an abandoned sequence do
 * nothing. The typing leave runs RetractTypingPaws, then AfterTypingRetract, then
 * FinishTypingLeave; the wrap runs RetractForTypingWrap, then AfterTypingWrapRetract, then
 * FinishTypingWrap. The DispatcherTimer tick handlers keep polling until the pet is on the ground,
 * and stop their timer once they act or their epoch is stale.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using FenvoLia.Core.Reminders;
using WpfApp = System.Windows.Application;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    private void RestThenHomeIfCurrent(int epoch)
    {
        if (_desk.Epoch == epoch)
            RestThenHome();
    }

    private void WalkOntoRestStep(int epoch, Rect next, Action onArrived)
    {
        if (_desk.Epoch != epoch)
            return;
        // The walk target is a random point in the middle 40% of the step: with Left 100 and Width
        // 200 it falls between 160 and just under 240, so the pet does not stop at the step's
        // edge.
        _stage.WalkTo(next.Left + next.Width * (0.3 + 0.4 * _rng.NextDouble()), onArrived, true, false);
    }

    private void JumpToRestStep(int epoch, Rect area, Rect next, int dirRand, double edge, Action onArrived)
    {
        if (_desk.Epoch != epoch)
            return;

        // A step level with the bottom of the area needs no jump.
        if (Math.Abs(next.Bottom - area.Bottom) < 2)
        {
            WalkOntoRestStep(epoch, next, onArrived);
            return;
        }

        // The takeoff point is one pet size from the edge, in the direction of dirRand, and the
        // landing height is the step's bottom; the walk onto the step follows the landing.
        _stage.JumpTo(edge + dirRand * MainWindow.PetSizeDip, next.Bottom,
            () => WalkOntoRestStep(epoch, next, onArrived), true, false);
    }

    /// <summary>
    /// A ball counts as fast to reach when one leap gets there: it is no more than MaxJumpUp above
    /// the feet and within a horizontal reach measured in body lengths.
    /// </summary>
    private bool IsFastBall(Point p, double body)
    {
        // Screen Y grows downward, so a ball more than 4 units above the feet uses the leap-up
        // reach and any other ball uses the leap-down reach; with body 80, reach is that limit
        // times 80.
        double reach = (p.Y < _stage.FootY - 4 ? MotionParams.MaxLeapUpDXBodies : MotionParams.MaxLeapDownDXBodies) * body;
        // A ball below the feet gives a negative height difference, so only the horizontal reach
        // can rule it out.
        return _stage.FootY - p.Y <= Surfaces.MaxJumpUp && Math.Abs(p.X - _stage.FootX) <= reach;
    }

    private void FinishTreeJump(Point t, int epoch, Action? settleFallback)
    {
        if (_desk.Epoch != epoch)
            return;

        // The tree moved while the pet was in the air: follow it to its new top.
        if (t != _f.TreeTop && _f.TreeTop is { } treeTop)
        {
            // A random step-stone gap comes before the second jump, and every nested callback
            // checks the epoch again because each one runs later.
            _stage.Wait(JumpPlanner.StepStoneGap(_rng), () =>
            {
                if (_desk.Epoch != epoch) return;
                _stage.JumpTo(treeTop.X, treeTop.Y, () =>
                {
                    if (_desk.Epoch != epoch) return;
                    _desk.SettleAt(null, () =>
                    {
                        if (_desk.Epoch == epoch) _desk.InSequence = false;
                    }, null, null);
                }, true, false, null, false, false, true, null);
            });
            return;
        }

        // Only this direct path passes settleFallback on; the follow-the-tree path settles with
        // null.
        _desk.SettleAt(null, () =>
        {
            if (_desk.Epoch == epoch) _desk.InSequence = false;
        }, null, settleFallback);
    }

    private void PlayTreeBallFromBase(int epoch, Point mid, InterruptLevel level)
    {
        if (_desk.Epoch != epoch)
            return;
        // Walk to the tree's base, jump to the mid point, kick the ball, then start the ball clip.
        _stage.WalkTo(_f.BaseX(), () =>
        {
            if (_desk.Epoch != epoch) return;
            FenvoLia.App.Platform.ProbeLog.Write("play treeball: jump to mid");
            _stage.JumpTo(mid.X, mid.Y, () =>
            {
                // The kick comes before the epoch check, so the ball is still kicked when the
                // sequence was dropped during the jump; only the clip is skipped.
                _f.KickBallFromRecoil(0.85, 1);
                if (_desk.Epoch != epoch) return;
                StartTreeBallClip(epoch, level);
            }, true, false, null, false, false, true, null);
        }, true, true);
    }

    private void BeginTreeBallPlay(int epoch)
    {
        if (_desk.Epoch != epoch)
            return;
        // Resets the hit counter and records which epoch owns the play, so EndTreeBallPlay can
        // tell whether it ends the current play.
        _ballHits.Reset();
        _treeBallPlayEpoch = epoch;
        _treeBallPlayActive = true;
    }

    private void EndTreeBallPlay(int epoch)
    {
        // Only the epoch that started the play may clear the active flag, so a late end from an
        // older play cannot stop a newer one; the desk is freed only if its epoch still matches.
        if (_treeBallPlayEpoch == epoch)
            _treeBallPlayActive = false;
        if (_desk.Epoch == epoch)
        {
            _desk.InSequence = false;
            _stage.Idle();
        }
    }

    private void SitDownForWand(bool facingRight)
    {
        _stage.PlaySitDown(null, facingRight, null, 1.85, InterruptLevel.None, true, true);
    }

    private void FaceCursorForWand(Point cursor, double body)
    {
        // A dead zone of a quarter body (20 with body 80) keeps the pet from flipping back and
        // forth while the cursor hovers near its feet.
        if (Math.Abs(cursor.X - _stage.FootX) > 0.25 * body)
            _stage.Face(cursor.X > _stage.FootX);
    }

    /// <summary>
    /// Settling is allowed when no interrupt is playing and the pet is walking, not busy, already
    /// in one of the listed sit-down clips, or still within the stand grace period.
    /// </summary>
    private bool CanSettleForWand(bool inStandGrace)
    {
        if (_stage.IsInterrupting)
            return false;
        string clip = _stage.ActiveClipId;
        bool settling = _stage.IsWalking || !_stage.Busy ||
                        clip == "t5" || clip == "standtosit" || clip == "tr.standRToSit" || clip == "tr.standLToSit";
        return settling || inStandGrace;
    }

    private void SitDownAfterWandStand(DateTime now)
    {
        // Facing is read before the walk is retargeted, and the sit-down uses that side.
        bool walkRight = _stage.FacingRight;
        // The grace deadline lets CanSettleForWand accept the pet while it is standing back up.
        _wandStandGraceUntil = now + TimeSpan.FromSeconds(MotionParams.PostureTransitionGraceSeconds);
        // Retargeting the walk to the current foot position ends any walk where the pet stands.
        _stage.RetargetWalk(_stage.FootX, () =>
        {
            // With the wand off the pet sits at once; with it on, it waits out the grace period
            // and sits only if it is still grounded, not walking and not interrupting.
            if (!_wandOn)
            {
                SitDownForWand(walkRight);
                return;
            }
            _stage.Wait(MotionParams.PostureTransitionGraceSeconds, () =>
            {
                if (!_stage.IsWalking && !_stage.InAir && !_stage.IsInterrupting)
                    SitDownForWand(walkRight);
            });
        });
    }

    private void FinishWandClimb(Surfaces.Spot spot)
    {
        // Only window spots need the perch attached, and no settle step is run for it.
        if (spot.Kind == Surfaces.Kind.Window)
            AttachPerchWithoutSettle(spot);
        ReturnToIdleAfterWandTransition();
    }

    private void OnTypingPreemptAirTick(DispatcherTimer waitAir, int waitEpoch, int preemptEpoch)
    {
        // A newer typing or preempt epoch, or a cleared preempt flag, makes this tick stale.
        if (waitEpoch != _typingEpoch || preemptEpoch != _typingPreemptEpoch || !_typingPreempting)
        {
            waitAir.Stop();
            return;
        }
        // Any of these states rules typing out, so the preempt is dropped as well as the timer.
        if (!_stage.PetShown || _stage.Dragging || _wandOn || _stage.HiddenByAny || _desk.Sleeping || _desk.InTransition)
        {
            waitAir.Stop();
            _typingPreempting = false;
            return;
        }
        // The timer keeps running until the pet has landed and has foot support for typing.
        if (_stage.InAir || !HasTypingFootSupport(true))
            return;

        waitAir.Stop();
        _typingGatedAirborneLogged = false;
        _desk.CancelAutonomous();
        StopCursorPlay("typing");
        // Bumping the preempt epoch makes any earlier ForceTypingAfterPreempt callback stale.
        int exitEpoch = ++_typingPreemptEpoch;
        if (!_stage.IsIdleLoop && !_stage.IsInterrupting)
        {
            _typingPreempting = true;
            // If an exit interrupt started, its callback forces typing later and this tick is
            // done.
            if (_stage.InterruptToExit(InterruptLevel.Ambient, () => ForceTypingAfterPreempt(exitEpoch)))
                return;
            // The interrupt was refused; the flag is cleared only if no newer preempt began during
            // the call.
            if (exitEpoch == _typingPreemptEpoch)
                _typingPreempting = false;
        }
        else
        {
            _typingPreempting = false;
        }
        // Without an exit animation the pet is stopped and idled at once, then typing is forced.
        _stage.StopMotion();
        _stage.Idle();
        ForceTypingAfterPreempt(exitEpoch);
    }

    private void ForceTypingAfterPreempt(int preemptEpoch)
    {
        if (preemptEpoch != _typingPreemptEpoch)
            return;
        _typingPreempting = false;
        if (!_stage.IsIdleLoop)
            _stage.Idle();
        _typingForced = true;
        _lastForcedBlockReason = null;
        _typing.ForceCome();
        _stage.EnsureRendering();
        // The poll interval is one second divided by TypingActiveHz; a rate of 20 would give 50
        // ms. PollTyping(0) runs once now instead of waiting for the first tick.
        _typingPoll.Interval = TimeSpan.FromMilliseconds(1000.0 / MotionParams.TypingActiveHz);
        PollTyping(0);
    }

    private void OnTypingPawDone(int epoch, int seq)
    {
        if (epoch != _typingEpoch)
            return;
        // The paw-done event goes to the typing model first; the rest pose is held only when no
        // paw is busy and no blink is running, in the pose for the current mode.
        Handle(_typing.NotifyPawDone(_clock.Elapsed.TotalSeconds, seq));
        if (_typing.PawBusy || _typingBlinking)
            return;
        TypingPhase phase = _typing.Phase;
        if (phase == TypingPhase.Keys || phase == TypingPhase.Rest || phase == TypingPhase.Mouse)
            HoldTypingRest(_typing.Mode == TypingMode.Mouse);
    }

    private void FinishTypingSwitch(int epoch, bool useNoTailSwitch)
    {
        if (epoch != _typingEpoch)
            return;
        if (useNoTailSwitch)
        {
            _typingLayeredActive = false;
            _stage.HideTypingLayers(false);
        }
        Handle(_typing.NotifySwitched());
        double now = _clock.Elapsed.TotalSeconds;
        // A NaN start means no switch was timed, so the logged duration is 0.
        double durMs = double.IsNaN(_diagSwitchStart) ? 0 : (now - _diagSwitchStart) * 1000;
        FenvoLia.App.Platform.ProbeLog.Write($"typing: mode={_typing.Mode}" +
            (_devCommands ? $" dur={durMs:F0}ms pawBusy={_typing.PawBusy}" : ""));
        if (_typing.Mode == TypingMode.Mouse)
        {
            // Entering mouse mode records the time and arms the wait for the first scrub, both for
            // diagnostics.
            _diagModeEnteredAt = now;
            _diagWaitFirstScrub = true;
        }
        HoldTypingRest(_typing.Mode == TypingMode.Mouse);
        ScheduleNextTypingBlink(now);
    }

    private void PlayTypingSwitch(int epoch, bool useNoTailSwitch, string seg)
    {
        if (epoch != _typingEpoch)
            return;
        Action onSwitched = () => FinishTypingSwitch(epoch, useNoTailSwitch);
        // On the no-tail path, onSwitched is stored in the _typingNoTailPlayback tuple rather than
        // passed to a play call, and the transition is shown beside a live tail starting at the
        // tail cursor's whole frame.
        if (useNoTailSwitch && _stage.GetSegment("k4", "toMouse") is { } toMouse)
        {
            _typingNoTailPlayback = ("k4", (double)toMouse.From, toMouse.From, toMouse.To, false, 2.5, epoch, onSwitched);
            _stage.PresentTypingTransitionWithLiveTail("k4", toMouse.From, _activeKeysClip,
                (int)Math.Floor(_typingLayerClocks.TailCursor));
            return;
        }
        _stage.PlaySegment("k4", seg, onSwitched, 2.5, false);
    }

    private void FinishTypingWrap(int wrapEpoch, string why)
    {
        // The _typingWrapping check makes the wrap finish once, even if both the fade and the
        // landing timer reach it.
        if (wrapEpoch != _typingEpoch || !_typingWrapping)
            return;
        _typingWrapping = false;
        RestoreTypingFloorIfRaised();
        ClearMouseScrubState();
        _stage.SetTypingOverlay(false, false);
        _stage.HideTypingProps();
        _desk.InSequence = false;
        double now = _clock.Elapsed.TotalSeconds;
        _typing.Interrupt(now, why);
        SyncTypingDriver();
        FenvoLia.App.Platform.ProbeLog.Write(
            $"typing: wrap done ({why}) paws={_typingPawCount} cooldown={_typing.CooldownRemaining(now):0}s");
        _deferredNudge = null;
        _nudgeAfterLeave = null;
        // The release callback and the queue are taken and cleared before any of them run, so
        // anything queued during these calls stays for the next wrap; the release callback runs
        // first, then the queued actions in order.
        Action? onReleased = _typingWrapOnReleased;
        _typingWrapOnReleased = null;
        var queued = _typingWrapQueue.ToList();
        _typingWrapQueue.Clear();
        onReleased?.Invoke();
        foreach (var entry in queued)
            entry.Item3();
    }

    private void AfterTypingWrapRetract(int wrapEpoch, string why)
    {
        if (wrapEpoch != _typingEpoch)
            return;
        // If a typing clip is still on screen, the props fade only after the idle transition ends;
        // otherwise the pet idles and the fade starts at once.
        if (MainWindow.IsTypingClipId(_stage.ClipId))
        {
            _stage.Idle(() =>
            {
                if (wrapEpoch != _typingEpoch) return;
                _stage.FadeTypingProps(false, MotionParams.InterruptNoticeSeconds, () => FinishTypingWrap(wrapEpoch, why));
            });
            return;
        }
        _stage.Idle();
        _stage.FadeTypingProps(false, MotionParams.InterruptNoticeSeconds, () => FinishTypingWrap(wrapEpoch, why));
    }

    private void RetractForTypingWrap(int wrapEpoch, string why, PlaybackSlice? slice, TypingMode mode, int? exitFrame)
    {
        if (wrapEpoch != _typingEpoch)
            return;

        // Paws already fully retracted: nothing left to play.
        if (slice is { ClipId: "k2" } && exitFrame == 0)
        {
            AfterTypingWrapRetract(wrapEpoch, why);
            return;
        }

        double retract = _stage.SegmentDurationSeconds("k2", "retract");
        ClipSegment? toMouse = _stage.GetSegment("k4", "toMouse");
        // If the k4 toMouse segment is missing, frames 30 and 154 stand in for its start and end.
        int mouseFrom = toMouse?.From ?? 30;
        int mouseTo = toMouse?.To ?? 154;
        // Paws are on the mouse in mouse mode or when a k4 slice stopped at the end of toMouse;
        // for instance, mode Keys with a k4 slice at 154 needs the toKeys segment, while mode
        // Mouse with a k4 slice at 30 does not.
        bool onMouse = mode == TypingMode.Mouse || (slice is { ClipId: "k4" } && exitFrame == mouseTo);
        bool needToKeys = onMouse && !(slice is { ClipId: "k4" } && exitFrame == mouseFrom);
        double total = (needToKeys ? _stage.SegmentDurationSeconds("k4", "toKeys") : 0) + retract;
        // The retract rate comes from the total time to play, the interrupt notice time, and the
        // bounds 1.5 and 2.5.
        double rate = InterruptPlanner.WrapRetractRate(total, MotionParams.InterruptNoticeSeconds, 1.5, 2.5);
        FenvoLia.App.Platform.ProbeLog.Write($"typing: wrap retract mode={mode} needToKeys={needToKeys} rate={rate:0.00}");

        void Retract()
        {
            if (wrapEpoch != _typingEpoch) return;
            _stage.PlaySegment("k2", "retract", () => AfterTypingWrapRetract(wrapEpoch, why), rate, false);
        }

        if (needToKeys)
        {
            _stage.PlaySegment("k4", "toKeys", Retract, Math.Min(2.5, Math.Max(rate, 2.5)), false);
            return;
        }
        Retract();
    }

    private void FinishTypingWrapOnLanding(DispatcherTimer waitAir, int wrapEpoch, string why)
    {
        if (wrapEpoch != _typingEpoch)
        {
            waitAir.Stop();
            return;
        }
        // The timer polls until the pet lands; motion is then stopped before the wrap finishes.
        if (!_stage.InAir)
        {
            waitAir.Stop();
            _stage.StopMotion();
            FinishTypingWrap(wrapEpoch, why);
        }
    }

    private void BeginTypingCome(int comeEpoch, Action come)
    {
        if (comeEpoch != _typingEpoch)
            return;
        // A walking pet or an interruptible ambient clip is interrupted, with come as the exit
        // callback; in any other case, or if the interrupt is refused, come runs now.
        if (!_stage.IsIdleLoop && !_stage.InAir && !_stage.IsInterrupting &&
            (_stage.IsWalking || InterruptPlanner.IsInterruptibleAmbientClip(_stage.ActiveClipId)) &&
            _stage.InterruptToExit(InterruptLevel.Ambient, come))
            return;
        come();
    }

    private void OnTypingPawsOn(int onEpoch)
    {
        if (onEpoch != _typingEpoch)
            return;
        _typingPawsOn = false;
        // A switch asked for while the paws were going on runs now in place of the rest pose.
        if (_typingSwitchAfterPawsOn is { } pending)
        {
            _typingSwitchAfterPawsOn = null;
            RunTypingSwitch(pending);
            return;
        }
        HoldTypingRest(false);
        ScheduleNextTypingBlink(_clock.Elapsed.TotalSeconds);
    }

    private void LeaveTypingFromMouse(int leaveEpoch, bool useNoTailRetract)
    {
        if (leaveEpoch != _typingEpoch)
            return;
        // Leaving from mouse mode first brings the paws back to the keys, then retracts them.
        _stage.PlaySegment("k4", "toKeys", () => RetractTypingPaws(leaveEpoch, useNoTailRetract), 2.5, false);
    }

    private void RetractTypingPaws(int leaveEpoch, bool useNoTailRetract)
    {
        if (leaveEpoch != _typingEpoch)
            return;
        Action onRetracted = () => AfterTypingRetract(leaveEpoch, useNoTailRetract);
        if (useNoTailRetract && _stage.GetSegment("k2", "retract") is { } retract)
        {
            // The no-tail retract starts from the retract segment's last frame and stores
            // onRetracted in the tuple instead of passing it to a play call.
            _typingNoTailPlayback = ("k2", (double)retract.To, retract.From, retract.To, true, 2.5, leaveEpoch, onRetracted);
            _stage.PresentTypingTransitionWithLiveTail("k2", retract.To, _activeKeysClip,
                (int)Math.Floor(_typingLayerClocks.TailCursor));
            return;
        }
        _stage.PlaySegment("k2", "retract", onRetracted, 2.5, false);
    }

    private void AfterTypingRetract(int leaveEpoch, bool useNoTailRetract)
    {
        if (leaveEpoch != _typingEpoch)
            return;
        if (useNoTailRetract)
        {
            _typingLayeredActive = false;
            // The tail fades out unless it already sits at its rejoin exit; start and duration are
            // recorded for that fade.
            bool fadeTail = !_typingLayerClocks.IsTailAtRejoinExit;
            _typingTailFadeActive = fadeTail;
            _typingTailFadeStart = _clock.Elapsed.TotalSeconds;
            _typingTailFadeDur = MotionParams.TypingPropsFadeSeconds;
            _stage.HideTypingLayers(fadeTail);
        }
        _stage.Idle(() =>
        {
            if (leaveEpoch != _typingEpoch) return;
            _stage.FadeTypingProps(false, MotionParams.TypingPropsFadeSeconds, () => FinishTypingLeave(leaveEpoch));
        });
    }

    private void FinishTypingLeave(int leaveEpoch)
    {
        if (leaveEpoch != _typingEpoch)
            return;
        _typingTailFadeActive = false;
        _stage.HideTypingLayers(false);
        RestoreTypingFloorIfRaised();
        _stage.SetTypingOverlay(false, false);
        _desk.InSequence = false;
        double now = _clock.Elapsed.TotalSeconds;
        var events = _typing.NotifyGone(now);
        FenvoLia.App.Platform.ProbeLog.Write(
            $"typing: gone (in-place) pos={_stage.FootX:F0},{_stage.FootY:F0} cooldown={_typing.CooldownRemaining(now):0}s");
        Handle(events);

        // The window the pet sat on has gone away meanwhile.
        if (_perch is { } perch && WindowGeometry.BoundsOf(perch.Window, Scale) is null)
        {
            ClearPerch();
            _desk.GoHome(null);
        }

        // A nudge held back during typing runs once the pet has fully left.
        if (_nudgeAfterLeave is { } nudge)
        {
            _nudgeAfterLeave = null;
            _desk.RunDeferredNudge(nudge);
        }
    }

    private void AfterTypingClimb(int climbEpoch)
    {
        // The sequence flag is cleared even when the climb is stale or blocked.
        _desk.InSequence = false;
        // Typing is forced only if this climb is still current and nothing else holds the pet:
        // typing holding the stage, wand, drag, hiding, sleep or a transition.
        if (climbEpoch != _typingEpoch || _typing.HoldsStage || _wandOn || _stage.Dragging ||
            _stage.HiddenByAny || _desk.Sleeping || _desk.InTransition)
            return;
        _typingForced = true;
        _typing.ForceCome();
    }

    private void ComeForTypingOnLanding(DispatcherTimer waitAir, int comeEpoch, Action come)
    {
        if (comeEpoch != _typingEpoch)
        {
            waitAir.Stop();
            return;
        }
        if (!_stage.InAir)
        {
            waitAir.Stop();
            // Once landed, ambient behaviour is cancelled and the sequence flag set before the
            // come begins.
            _desk.CancelAmbientForTyping();
            _desk.InSequence = true;
            BeginTypingCome(comeEpoch, come);
        }
    }
}
