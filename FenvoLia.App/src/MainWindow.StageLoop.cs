/*
 * Runs the pet stage once per render tick. StepStage brackets StepStageCore in a commit-dispatcher
 * tick. StepStageCore eases the foot, advances the current clip from sprite frames or the _mf
 * path, fires stop-frame and completion callbacks, and moves the foot for guided jumps, walks,
 * waits, prop fades and airborne arcs or falls. FallTo and BeginSimulatedPick set up motion by
 * choosing a pose and writing shared fields such as _air, _airFrom, _airTo and _airDone, which the
 * stepper reads and Land clears. EnsureRendering hooks CompositionTarget.Rendering, and
 * StopRenderingIfIdle unhooks it once none of the flags that NeedsRenderingLoop checks is set.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenvoLia.App.Desk;
using FenvoLia.App.Platform;
using FenvoLia.Core.Clips;
using FenvoLia.Core.Motion;
using WinForms = System.Windows.Forms;

namespace FenvoLia.App;

public partial class MainWindow
{
    /// <summary>
    /// Starts a gravity fall to floorY, landing at targetX (or the current FootX) after
    /// ClampSafeFootX. If the foot is already within 1 DIP above the floor, it snaps there, idles
    /// and runs done at once. Otherwise it picks an air pose, arms the _air fields read by
    /// StepStageCore, and DismountWithStand(done) runs on landing.
    /// </summary>
    public void FallTo(double floorY, Action? done = null, double? targetX = null, bool fromStartle = false)
    {
        StopMotion();
        // Restores PetImage opacity and hides the pick photo, so the air pose chosen below is what
        // shows.
        HideScruffPhoto();
        double safeX = ClampSafeFootX(targetX ?? FootX);
        // Example: with floorY 500 and FootY 499.2, 499.2 >= 499 holds, so the foot snaps and no
        // fall is animated.
        if (FootY >= floorY - 1.0)
        {
            MoveFoot(safeX, floorY);
            Idle();
            done?.Invoke();
            return;
        }

        // Prefer the named v5 fall id when present; otherwise hold an air pose.
        var fall = Clips.ResolveV5("fall.air", "fallair", ProbeLog.Write);
        // Only a resolved clip marked IsV5 takes this branch. Otherwise the chain falls back to
        // fallair, then j06f, then j02, then the last frame of the sit-to-stand clip.
        if (fall is { IsV5: true })
        {
            PlayClip(
                fall.Id,
                null,
                fall.EffectiveV5Rate,
                true,
                0,
                int.MaxValue,
                null,
                false,
                null,
                null,
                false,
                null,
                InterruptLevel.Physical,
                true,
                null,
                false
            );
        }
        else if (HasClip("fallair"))
        {
            // The hold frame falls back to 114 when Clips returns no info for the id.
            int held = Clips["fallair"]?.HoldFrame ?? 114;
            // On a startle whose hold frame lies past 45, frames 45 through the hold frame play at
            // rate 2.2. A hold frame of 45 or less uses the static hold below.
            if (fromStartle && held > 45)
            {
                // Startle: play fast from frame 45 to the hold frame.
                PlayRange(
                    "fallair",
                    from: 45,
                    to: held,
                    done: () => { },
                    rate: 2.2,
                    level: InterruptLevel.Physical
                );
            }
            else
            {
                // Equal from and to values freeze the clip on the single hold frame for the whole
                // fall.
                PlayRange(
                    "fallair",
                    from: held,
                    to: held,
                    done: () => { },
                    level: InterruptLevel.Physical
                );
            }
        }
        else if (HasClip("j06f"))
        {
            int held = Clips["j06f"]?.HoldFrame ?? 228;
            PlayRange(
                "j06f",
                from: held,
                to: held,
                done: () => { },
                level: InterruptLevel.Physical
            );
        }
        else if (HasClip("j02"))
        {
            PlayRange(
                "j02",
                from: 70,
                to: 70,
                done: () => { },
                level: InterruptLevel.Physical
            );
        }
        else
        {
            HoldLastFrameOf(ResolveV5ClipId("tr.sitToStandR", "sittostand"), InterruptLevel.Physical);
        }
        // These fields are what the airborne branch of StepStageCore reads. _airFall selects
        // gravity over an arc, _airVy starts the fall from rest, and _airFrom/_airTo bound the
        // path. Land invokes _airDone.
        _air = true;
        _airFall = true;
        _airVy = 0;
        _airFrom = new Point(FootX, FootY);
        _airTo = new Point(safeX, floorY);
        _airDone = () => DismountWithStand(done);
        // Resetting _lastStep stops the first fall tick from using a stale wall-clock delta when
        // no renderDt is passed.
        _lastStep = DateTime.UtcNow;
        UpdatePetShadow();
        StageVisualChanged?.Invoke();
    }

    /// <summary>
    /// Freezes on the clip's EffectiveActiveEnd frame. Does nothing when the id has no clip info.
    /// </summary>
    private void HoldLastFrameOf(string id, InterruptLevel level = InterruptLevel.None)
    {
        ClipInfo? clip = Clips[id];
        if (clip == null) return;
        int last = clip.EffectiveActiveEnd;
        PlayRange(
            id,
            from: last,
            to: last,
            done: () => { },
            level: level
        );
    }

    // ---- Frame stepper ----

    /// <summary>
    /// Advance the stage one CompositionTarget.Rendering tick. Without renderDt the
    /// wall-clock delta since the last step is used, capped at 50 ms.
    /// </summary>
    private void StepStage(double? renderDt = null)
    {
        DateTime now = DateTime.UtcNow;
        // Example: 120 ms since the last step clamps dt to 0.05. A negative delta from a clock
        // change becomes 0.
        double dt = renderDt
            ?? Math.Clamp((now - _lastStep).TotalSeconds, 0, 0.05);
        _lastStep = now;

        // The tick is flushed only when StepStageCore returns normally. After a throw, the finally
        // block ends the tick without flushing and the exception still propagates.
        _commitDispatcher.BeginStepTick();
        bool flushMfCommits = false;
        try
        {
            StepStageCore(dt);
            flushMfCommits = true;
        }
        finally
        {
            // Even if a sub-step throws, always end the step tick.
            if (flushMfCommits)
                _commitDispatcher.EndStepTickAndFlush();
            else
                _commitDispatcher.EndStepTickWithoutFlush();
        }
    }

    /// <summary>
    /// Runs in a fixed order: render callback, shadow and scruff dangle, foot ease, pending commit,
    /// frame advance and frame effects, walk, prop fade, wait, air motion, then completion
    /// callbacks and the idle check. The stop-frame, walk-arrival, no-clip and air branches return
    /// early, which skips every later step for that tick.
    /// </summary>
    private void StepStageCore(double dt)
    {
        if (_petVisible)
            RenderTick?.Invoke(dt);
    StepSmoothShadow(dt);
    StepScruffDangle(dt);

        // Step the stage-position easer first so any walk/drag/fall physics
        // this frame can overwrite intentionally (they run later in this tick)
        // while everything else reads the eased foot.
        if (_footEaseActive)
        {
            _footEaseElapsed += dt;
            double p = Math.Clamp(_footEaseElapsed / _footEaseDur, 0, 1);
            // Smoothstep easing. Example: p 0.25 gives s = 0.0625 × 2.5 = 0.15625, so the foot
            // starts slowly and settles gently at p 1.
            double s = p * p * (3 - 2 * p);
            FootX = _footEaseFrom.X + ((_footEaseTo.X - _footEaseFrom.X) * s);
            FootY = _footEaseFrom.Y + ((_footEaseTo.Y - _footEaseFrom.Y) * s);
            if (p >= 1)
            {
                _footEaseActive = false;
            }

            PlaceWindow();
        }

        // TryCommitPending runs only when a clip is pending. When it succeeds, the branch below
        // reads the committed state without advancing it this tick.
        bool committed = _pending != null && TryCommitPending();
        // With no clip, or with neither frame source, the walk, fade, wait and air steps below are
        // also skipped for this tick.
        if (_clip == null || (_mf == null && _spriteFrames == null))
        {
            StopRenderingIfIdle();
            return;
        }

        // Clips whose Fps is 0 or less step at 60. advance is measured in frames: rate 1, dt 0.016
        // and fps 30 give 0.48.
        double fps = _clip.Fps > 0 ? _clip.Fps : 60;
        double advance = _rate * dt * fps;

        int shown;
        int frame;
        bool reversed;
        bool finished;
        // shown/frame/reversed/finished come from one of four cases. A just-committed clip reports
        // shown 1 so frame effects apply once. A waiting pending clip is either kept running or
        // frozen. Otherwise the values come from the sprite frames or from the _mf path.
        if (committed && _mf != null)
        {
            shown = 1;
            frame = _mf.ShownFrame;
            reversed = _mf.IsReversed;
            finished = _mf.Finished;
        }
        else if (_pending != null)
        {
            // While a clip is pending, the current one keeps presenting only on the _mf path for
            // an idle-loop clip. finished is forced false so completion waits for the commit.
            if (_spriteFrames == null && _mf != null && !_mf.Finished && IsIdleLoopClipId(_clip.Id))
            {
                shown = _mf.Present(advance);
                frame = _mf.ShownFrame;
                reversed = _mf.IsReversed;
                finished = false;
            }
            else
            {
                shown = 0;
                frame = _spriteFrames != null ? _spriteShownFrame : _mf!.ShownFrame;
                reversed = _spriteFrames != null ? _spriteReverse : _mf!.IsReversed;
                finished = false;
            }
        }
        else if (_spriteFrames != null)
        {
            shown = StepSprite(_rate, fps, dt);
            frame = _spriteShownFrame;
            reversed = _spriteReverse;
            finished = _spriteFinished;
        }
        else
        {
            shown = _mf!.Present(advance);
            frame = _mf.ShownFrame;
            reversed = _mf.IsReversed;
            finished = _mf.Finished;
        }
        // Frame-driven effects run only on ticks that actually showed a frame with a valid index.
        if (shown > 0 && frame >= 0)
        {
            // Frame-driven per-clip scale: rescale before the jump/walk/fall
            // placement below reads it.
            if (_clip.FrameScale != null)
                ApplyFrameTransform(frame);
            if (_clip.HasLandingFloorClamp)
            {
                UpdateLandingFloorLift(frame);
                UpdatePetShadow();
            }
            else if (_landingLiftDip > 0)
            {
                _landingLiftDip = 0;
                PlaceWindow();
            }

            if (_stopAtFrame is { } stop && _clipDone != null)
            {
                // Stepping past the exact stop index (a wrap) still counts as
                // arrival so the clip's done callback fires.
                bool overshot = _lastFrame >= 0
                    && (reversed ? frame > _lastFrame : frame < _lastFrame);
                // Forward example: stop is 40, _lastFrame is 58, and the new frame is 3 after a
                // wrap. 3 < 58 counts as overshot, so the callback fires even though 3 < 40.
                if (reversed ? frame <= stop || overshot : frame >= stop || overshot)
                {
                    _stopAtFrame = null;
                    Action reached = _clipDone;
                    _clipDone = null;
                    // _clipDone is cleared before the call, so a callback that starts a clip with
                    // its own done callback keeps it. The return skips the rest of this tick.
                    reached();
                    return;
                }
            }

            if (_guided is { } g)
            {
                // frame is relative to the trimmed clip, and sourceFrame adds TrimStart back. When
                // LiftoffFrame is set, progress uses the trimmed frame; otherwise it uses the
                // source frame.
                int sourceFrame = frame + g.TrimStart;
                double footProgress = g.LiftoffFrame is { } _
                    ? frame
                    : sourceFrame;
                (double px, double py) = JumpGeometry.GuidedProgress(
                    g.IsClimbUp,
                    footProgress,
                    g.LiftoffFrame,
                    g.TouchdownFrame,
                    g.FootTrack
                );
                // The foot moves from Start toward Target less the clip's own end offset, scaled
                // by JumpGeometry's progress. Example: Start.X 100, Target.X 300, ClipEndX 40 and
                // px 0.5 give 100 + 160 × 0.5 = 180.
                FootX = g.Start.X + ((g.Target.X - g.Start.X - g.ClipEndX) * px);
                FootY = g.Start.Y + ((g.Target.Y - g.Start.Y - g.ClipEndY) * py);
                PlaceWindow();

                if (!_guidedTouchdownFired)
                {
                    // Without a TouchdownFrame, touchdown falls 18 frames before the clip end. It
                    // is shifted by TrimStart when progress counts source frames. Example: 90
                    // frames, TrimStart 10 and no liftoff give 10 + 72 = 82.
                    double touchdown = g.TouchdownFrame
                        ?? (g.LiftoffFrame is not null
                            ? Math.Max(0, _clip.Frames - 18)
                            : g.TrimStart + Math.Max(0, _clip.Frames - 18));
                    if (footProgress >= touchdown)
                    {
                        // The flag is set before OnTouchdown runs, so the callback fires at most
                        // once while the flag stays set.
                        _guidedTouchdownFired = true;
                        ProbeLog.Write($"touchdown clip={_clip.Id} foot=({FootX:F1},{FootY:F1})");
                        g.OnTouchdown?.Invoke();
                    }
                }

                // DyBodies is the rise in pet sizes. Start.Y 400, Target.Y 200 and PetSizeDip 100
                // give 2.
                MotionDebug.Record(
                    new MotionDebugSnapshot(
                        g.KindLabel,
                        "guided",
                        _clip.Id,
                        sourceFrame,
                        g.Start.X,
                        g.Start.Y,
                        Math.Min(g.Start.Y, g.Target.Y),
                        g.Target.X,
                        g.Target.Y,
                        FootX,
                        FootY,
                        DyBodies: (g.Start.Y - g.Target.Y) / PetSizeDip,
                        py,
                        FacingRight,
                        Array.Empty<DebugPoint>()
                    ),
                    _debugClock.Elapsed.TotalSeconds
                );
            }
            // Kept for the next tick's overshoot test against _stopAtFrame.
            _lastFrame = frame;
        }

        // V5 walk locomotion: incremental per-frame dx from the clip's walk table.
        if (!double.IsNaN(_walkTarget) && ClipIndex.IsWalkClipId(_clip.Id) && _pending == null)
        {
            double step;
            // V5 clips with a dx table of two or more entries move by the table delta between the
            // previous and current frame. The delta is scaled by Dip and _walkTravelGain and
            // honours the loop window when one exists. Other clips, or frame -1, move at
            // _walkSpeedDipPerSec × dt.
            if (_clip.IsV5 && _clip.Walk is { Dx: { Length: > 1 } dx } w && frame >= 0)
            {
                if (_walkLastDxFrame < 0)
                {
                    // First walk frame establishes the baseline.
                    _walkLastDxFrame = frame;
                    step = 0;
                }
                else if (frame != _walkLastDxFrame)
                {
                    step = TypingSpot.WalkFrameDeltaDip(
                        dx, _walkLastDxFrame, frame, Dip, _walkTravelGain,
                        w.HasLoopWindow ? w.LoopFrom : null,
                        w.HasLoopWindow ? w.LoopTo : null);
                    _walkLastDxFrame = frame;
                }
                else
                {
                    step = 0;
                }
            }
            else
            {
                step = Math.Max(0, _walkSpeedDipPerSec * dt);
            }

            double toGoDip = _walkTarget - FootX;
            // Arrival comes when the remaining distance is no more than this tick's step, e.g.
            // target 500, FootX 497, step 4. The foot snaps to the target, walk state is cleared,
            // _walkDone is cleared and invoked, and the tick returns.
            if (Math.Abs(toGoDip) <= step)
            {
                FootX = _walkTarget;
                if (_walkRampDist > 0) FootY = _walkTargetY;
                _walkTarget = double.NaN;
                _walkRampDist = 0;
                _walkLastDxFrame = -1;
                PlaceWindow();
                Action? arrived = _walkDone;
                _walkDone = null;
                arrived?.Invoke();
                return;
            }
            if (step > 0)
            {
                // The direction comes from the sign of toGoDip, so step is applied as a distance
                // toward the target.
                FootX += Math.Sign(toGoDip) * step;
                if (_walkRampDist > 0)
                {
                    // Y ramps only over the last _walkRampDist of travel. With a ramp of 50 and
                    // togo 20, FootY is 60% of the way from _walkStartY to _walkTargetY.
                    double togo = Math.Abs(_walkTarget - FootX);
                    if (togo < _walkRampDist)
                    {
                        FootY = _walkStartY + ((_walkTargetY - _walkStartY) * (1.0 - (togo / _walkRampDist)));
                    }
                }
                PlaceWindow();
            }
        }

        if (_propsFadeActive)
        {
            _propsFadeElapsed += dt;
            // The opacity fade is linear. A fade ending at 0 or below also collapses PropsImage
            // and re-lays out the clip before the done callback runs.
            double pProp = Math.Min(1.0, _propsFadeElapsed / _propsFadeDur);
            PropsImage.Opacity = _propsFadeFrom + ((_propsFadeTo - _propsFadeFrom) * pProp);
            if (pProp >= 1.0)
            {
                _propsFadeActive = false;
                if (_propsFadeTo <= 0)
                {
                    _propsShown = false;
                    PropsImage.Visibility = Visibility.Collapsed;
                    LayoutClip();
                }
                Action? onPropsDone = _propsFadeDone;
                _propsFadeDone = null;
                onPropsDone?.Invoke();
            }
        }

        // Advance a pending wait each stepped frame and report its progress.
        if (_waitDone != null)
        {
            _waitLeft -= dt;
            // Example: _waitTotal 2 and _waitLeft 0.5 report 0.75. An overshoot below zero reports
            // exactly 1.
            _waitProgress?.Invoke(1 - (Math.Max(0, _waitLeft) / _waitTotal));
            if (_waitLeft <= 0)
            {
                Action arrived = _waitDone;
                _waitDone = null;
                _waitProgress = null;
                arrived();
            }
        }

        if (_air)
        {
            if (_airFall)
            {
                // Velocity is updated before position, and position is capped at the floor. X
                // follows the vertical progress, so from Y 100 to 400, FootY 250 puts X halfway.
                // The span is at least 1, which avoids dividing by zero.
                _airVy += Gravity * dt;
                FootY = Math.Min(_airTo.Y, FootY + (_airVy * dt));
                double fallSpan = Math.Max(1, _airTo.Y - _airFrom.Y);
                double pf = Math.Clamp((FootY - _airFrom.Y) / fallSpan, 0, 1);
                FootX = _airFrom.X + ((_airTo.X - _airFrom.X) * pf);
                if (FootY >= _airTo.Y)
                {
                    Land();
                }
            }
            else
            {
                // The arc uses normalized time: _airT grows by dt/_airDur and stops at 1.
                _airT = Math.Min(1, _airT + (dt / _airDur));
                double t = _airT;
                FootX = _airFrom.X + ((_airTo.X - _airFrom.X) * t);
                // Linear in X, sampled arc in Y.
                FootY = JumpGeometry.SampleArcY(_airFrom.Y, _airTo.Y, _airArcHeight, t);
                MotionDebug.Record(
                    new MotionDebugSnapshot(
                        _airKindLabel,
                        "air",
                        _clip.Id,
                        frame < 0 ? null : frame,
                        _airFrom.X,
                        _airFrom.Y,
                        _airApex,
                        _airTo.X,
                        _airTo.Y,
                        FootX,
                        FootY,
                        DyBodies: (_airFrom.Y - _airTo.Y) / PetSizeDip,
                        t,
                        FacingRight,
                        _airArcPoints
                    ),
                    _debugClock.Elapsed.TotalSeconds
                );
                if (_airT >= 1)
                {
                    // Snaps exactly to the target height before landing, whatever the arc sample
                    // gave.
                    FootY = _airTo.Y;
                    Land();
                }
            }

            // Airborne ticks always return here. Error logging, completion callbacks, breath sync
            // and the idle check therefore wait until the tick after landing.
            PlaceWindow();
            return;
        }

        // _loggedPlayError keeps the same error from being logged on every later tick.
        if (_mf != null && _mf.Finished && _mf.Error != null && !_loggedPlayError)
        {
            _loggedPlayError = true;
            ProbeLog.Write("mf play error " + _clip.Id + " " + _mf.Error);
        }

        if (finished && _clip != null)
        {
            RecordTransitionEndIfEligible(_clip, reversed);
        }

        if (finished && _clipDone != null)
        {
            _stopAtFrame = null;
            Action done = _clipDone;
            _clipDone = null;
            // When the commit dispatcher still holds queued callbacks, done goes through
            // EnqueuePostTick instead of running inline. _clipDone is cleared first either way.
            if (_commitDispatcher.HasQueuedCallbacks)
                _commitDispatcher.EnqueuePostTick(done);
            else
                done();
        }
        SyncLivingBreath();
        // This runs last, so this tick's own state changes decide whether the render hook stays.
        StopRenderingIfIdle();
    }

    /// <summary>Advance the sprite range by elapsed real time.
    /// Returns 1 when the shown frame changed, otherwise 0.</summary>
    private int StepSprite(double rate, double fps, double dt)
    {
        // Scrubbed or finished sprites are not advanced and report no new frame.
        if (_spriteFrames == null || _spriteScrub || _spriteFinished)
        {
            return 0;
        }

        if (rate <= 0 || fps <= 0 || dt <= 0)
        {
            return 0;
        }
        double advance = rate * fps * dt;
        if (advance <= 0 || !double.IsFinite(advance))
        {
            return 0;
        }
        int count = _spriteFrames.Length;
        int max = count - 1;
        int idx;
        bool finished;
        int? loopingStop = _spriteStopIdx;
        // Example: 10 frames, cursor 9.6 and advance 0.7 give 10.3 % 10 = 0.3, so index 0 shows.
        if (_spriteContinuousLoop && !_spriteReverse && loopingStop == null)
        {
            // Continuous loop: one wrapped cursor over the whole range.
            _spriteFramePos = (_spriteFramePos + advance) % count;
            if (_spriteFramePos < 0) _spriteFramePos += count;
            _loopFramePos = _spriteFramePos;
            idx = Math.Clamp((int)Math.Floor(_spriteFramePos), 0, max);
            finished = false;
        }
        else if (_spriteLooping && !_spriteReverse && loopingStop == null)
        {
            // Looping: wrap within the declared segment.
            int lo = Math.Clamp(_segFrom - _spriteFirstFrame, 0, max);
            int hi = Math.Clamp(_segTo - _spriteFirstFrame, lo, max);
            int seg = Math.Max(1, hi - lo + 1);
            double segPos = _spriteFramePos - lo + advance;
            segPos = segPos % seg;
            if (segPos < 0) segPos += seg;
            _spriteFramePos = lo + segPos;
            idx = Math.Clamp((int)Math.Floor(_spriteFramePos), lo, hi);
            finished = false;
        }
        else if (_spriteStepBudget > 0 && !_spriteReverse && loopingStop == null)
        {
            // Step budget: the float cursor accumulates across ticks while at
            // most `_spriteStepBudget` frames are shown.
            double before = _spriteFramePos;
            _spriteFramePos += advance;
            // crossed counts the integer boundaries passed. Cursor 2.8 plus 1.5 gives 4.3, so
            // crossed is 2; with a budget of 1 only one frame advances. The fractional part is
            // kept, and the sprite finishes when the budget reaches 0.
            int crossed = (int)Math.Floor(_spriteFramePos) - (int)Math.Floor(before);
            if (crossed <= 0)
            {
                return 0;
            }

            int capped = Math.Min(crossed, _spriteStepBudget);
            _spriteStepBudget -= capped;
            int next = (_spritePos + capped) % count;
            _spriteFramePos = next + (_spriteFramePos - Math.Floor(_spriteFramePos));
            _loopFramePos = _spriteFramePos;
            idx = next;
            finished = _spriteStepBudget <= 0;
        }
        else if (_spriteReverse)
        {
            // Reverse play runs down to _spriteStopIdx, or 0 when there is none. Ceiling keeps a
            // frame shown until the cursor has fully passed it, so cursor 3.4 shows index 4.
            int end0 = _spriteStopIdx ?? 0;
            _spriteFramePos = Math.Max(end0, _spriteFramePos - advance);
            idx = Math.Clamp((int)Math.Ceiling(_spriteFramePos), end0, max);
            finished = _spriteFramePos <= end0 + 1e-6;
            if (finished)
            {
                idx = end0;
            }
        }
        else
        {
            // Forward play stops at _spriteStopIdx or the last frame. The 1e-6 tolerance makes a
            // cursor within rounding error count as arrived.
            int stopIdx = _spriteStopIdx ?? max;
            _spriteFramePos = Math.Min(stopIdx, _spriteFramePos + advance);
            idx = Math.Clamp((int)Math.Floor(_spriteFramePos), 0, stopIdx);
            finished = _spriteFramePos >= stopIdx - 1e-6;
            if (finished)
            {
                idx = stopIdx;
            }
        }

        // Publish the bitmap only when the frame index changes.
        int drew = 0;
        // A tick can set _spriteFinished while returning 0 when the final index was already on
        // screen.
        if (idx != _spritePos)
        {
            _spritePos = idx;
            _spriteShownFrame = _spriteFirstFrame + idx;
            PetImage.Source = _spriteFrames[idx];
            drew = 1;
        }
        if (finished)
        {
            _spriteFinished = true;
        }
        return drew;
    }

    /// <summary>
    /// Clears the airborne state, resets the playback rate to 1, and runs _airDone (cleared before
    /// the call). After that, the InterruptPlanner can trigger deferred work.
    /// </summary>
    private void Land()
    {
        _air = false;
        _rate = 1;
        PlaceWindow();
        ProbeLog.Write($"touchdown clip={_clip?.Id ?? "none"} foot=({FootX:F1},{FootY:F1})");
        Action? done = _airDone;
        _airDone = null;
        if (done != null)
        {
            done();
        }
        if (InterruptPlanner.ShouldConsumeDeferredImmediatelyAfterLand(Busy, IsWalking))
        {
            TryConsumeDeferredAfterLand();
        }
    }

    /// True while any timed/keyframed motion still needs CompositionTarget.Rendering.
    private bool NeedsRenderingLoop()
    {
        // Outside app mode, rendering is tied only to players, a pending clip and the visible stages.
        if (!_appMode)
        {
            // Outside app mode, only these players, a pending clip and the two stages keep the
            // hook alive.
            return _player != null
                || _mf != null
                || _pending != null
                || BarStage.Visibility == Visibility.Visible
                || VideoStage.Visibility == Visibility.Visible;
        }
        // A hidden pet keeps the loop only for a prop fade or a foot ease.
        if (!_petVisible && !_propsFadeActive && !_footEaseActive)
        {
            return false;
        }
        if (_pending != null
            || _air
            || _guided != null
            || IsWalking
            || _propsFadeActive
            || _waitDone != null
            || _footEaseActive
            || _shadowSettling
            || (Dragging && ScruffImage.Visibility == Visibility.Visible))
        {
            return true;
        }

        if (NeedsRenderTick?.Invoke() ?? false)
        {
            return true;
        }

        // A continuous-loop sprite with a rate of 0 or less does not hold the loop. Any other
        // unscrubbed, unfinished sprite does.
        if (_spriteFrames != null
            && !_spriteScrub
            && !_spriteFinished
            && (!_spriteContinuousLoop || _rate > 0))
        {
            return true;
        }

        if (_mf != null && !_mf.Finished)
        {
            return true;
        }

        return false;
    }

    public void EnsureRendering()
    {
        // Calling this while already hooked changes nothing. Resetting _lastStep stops the first
        // tick from counting the idle gap.
        if (_renderingHooked) return;
        _renderingHooked = true;
        _lastStep = DateTime.UtcNow;
        _hasLastRenderingTime = false;
        CompositionTarget.Rendering += OnRendering;
    }

    /// <summary>Drop per-frame work when nothing is playing.</summary>
    public void StopRenderingIfIdle()
    {
        // Unhooks only when nothing remaining needs a tick, and resets the render-time tracking
        // for the next EnsureRendering.
        if (!_renderingHooked || NeedsRenderingLoop()) return;
        CompositionTarget.Rendering -= OnRendering;
        _renderingHooked = false;
        _hasLastRenderingTime = false;
        _lastRenderMs = -1;
    }

    // ---- Drag-to-pick ----
    private static double DragThreshold => MotionParams.DragThresholdPt;

    public event Action<bool>? PetTapped;
    public event Action? PetPicked;
    public event Action? PetDropped;
    public event Action? PetRightClicked;

    /// <summary>True while Mochi is lifted by a drag (simulated pick also true).</summary>
    public bool Dragging => _dragging || _simulatedPick;

    /// <summary>True from press-down until release (drag arm counts).</summary>
    public bool PointerPressed => _pressAt != null || _dragging || _simulatedPick;

    public Func<bool>? CanPick { get; set; }

    /// <summary>Show Props/scruff.png in ScruffImage. Returns false if missing or unreadable.</summary>
    private bool ShowScruffPhotoIfAvailable()
    {
        // The load is attempted once. A missing file or a decode failure leaves _scruffBitmap
        // null, and later calls return false without retrying.
        if (!_scruffLoaded)
        {
            _scruffLoaded = true;
            string path = Path.Combine(AppContext.BaseDirectory, "Props", "scruff.png");
            if (File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit so it is not held open. Freeze
                    // makes the bitmap read-only and shareable across threads.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(path);
                    bmp.EndInit();
                    bmp.Freeze();
                    _scruffBitmap = bmp;
                }
                catch
                {
                    _scruffBitmap = null;
                }
            }
        }
        if (_scruffBitmap == null)
        {
            return false;
        }

        // Size the pick pose to Mochi and grow the canvas so it fits around
        // the anchor.
        double side = PetSizeDip * 1.18;
        double needLeft = side * 0.65;
        double needAbove = side * 1.02;
        double needBelow = side * 0.22;
        // The canvas grows only when the anchor lacks room. With PetSizeDip 100, side is 118 and
        // needs 76.7 left, 120.36 above and 25.96 below. The new width is twice the left room so
        // the anchor stays centred.
        if (_canvasAnchor.X < needLeft
            || _canvasAnchor.Y < needAbove
            || PetCanvas.Height - _canvasAnchor.Y < needBelow)
        {
            double nl = Math.Max(_canvasAnchor.X, needLeft);
            double na = Math.Max(_canvasAnchor.Y, needAbove);
            double nb = Math.Max(PetCanvas.Height - _canvasAnchor.Y, needBelow);
            PetCanvas.Width = nl * 2;
            PetCanvas.Height = na + nb;
            SizeToContent = SizeToContent.Manual;
            Width = PetCanvas.Width;
            Height = PetCanvas.Height;
            _canvasAnchor = new Point(nl, na);
        }

        ScruffImage.Source = _scruffBitmap;
        ScruffImage.Width = side;
        ScruffImage.Height = side;
        // The origin near the top centre makes tilt and breath pivot from where the pet is held.
        ScruffImage.RenderTransformOrigin = new Point(0.5, 0.08);
        _scruffPhase = 0;
        _scruffDragTilt = 0;
        _scruffTilt.Angle = 0;
        _scruffBreath.ScaleX = 1;
        _scruffBreath.ScaleY = 1;
        if (_scruffTransformGroup == null)
        {
            _scruffTransformGroup = new TransformGroup();
            _scruffTransformGroup.Children.Add(_scruffBreath);
            _scruffTransformGroup.Children.Add(_scruffTilt);
        }
        ScruffImage.RenderTransform = _scruffTransformGroup;
        // The photo is centred on the anchor horizontally, with 92% of its height above it.
        System.Windows.Controls.Canvas.SetLeft(ScruffImage, _canvasAnchor.X - (side * 0.5));
        System.Windows.Controls.Canvas.SetTop(ScruffImage, _canvasAnchor.Y - (side * 0.92));
        ScruffImage.Visibility = Visibility.Visible;
        PetImage.Opacity = 0;
        // Queued commits and any pending clip are dropped before the photo takes over from
        // PetImage, which is hidden by opacity.
        _commitDispatcher.DiscardAll();
        if (_pending != null)
        {
            _pending.Mf.DisposeAsync();
            _pending = null;
        }

        UpdatePetShadow();
        PlaceWindow();
        EnsureRendering();
        return true;
    }

    /// <summary>
    /// Resets the dangle state and restores PetImage, whether or not the photo was showing.
    /// </summary>
    private void HideScruffPhoto()
    {
        _scruffPhase = 0;
        _scruffDragTilt = 0;
        _scruffTilt.Angle = 0;
        _scruffBreath.ScaleX = 1;
        _scruffBreath.ScaleY = 1;
        if (ScruffImage.Visibility != Visibility.Collapsed)
        {
            ScruffImage.Visibility = Visibility.Collapsed;
        }
        if (PetImage.Opacity < 1)
        {
            PetImage.Opacity = 1;
        }
    }

    private void StepScruffDangle(double dt)
    {
        if (!Dragging || ScruffImage.Visibility != Visibility.Visible)
        {
            return;
        }

        _scruffPhase += Math.Max(0, dt);
        // Decay the drag tilt toward rest.
        _scruffDragTilt *= Math.Pow(0.02, Math.Max(0, dt));
        const double freq = 0.68;
        // Two sines, at 0.68 Hz with amplitude 2.6 and at 1.15 Hz with amplitude 0.7, added to the
        // decaying drag tilt. The total is clamped to ±16.
        double osc = (Math.Sin(_scruffPhase * Math.PI * 2 * freq) * 2.6)
            + (Math.Sin(_scruffPhase * Math.PI * 2 * 1.15) * 0.7);
        _scruffTilt.Angle = Math.Clamp(_scruffDragTilt + osc, -16, 16);

        // The breath at 0.42 Hz stretches Y by up to 1.6% while X narrows half as much.
        double breath = Math.Sin(_scruffPhase * Math.PI * 2 * 0.42);
        _scruffBreath.ScaleY = 1 + (breath * 0.016);
        _scruffBreath.ScaleX = 1 - (breath * 0.008);
    }

    /// <summary>Show the pick pose and lift the foot by liftDip, kept below the screen top.</summary>
    public void BeginSimulatedPick(double liftDip)
    {
        StopMotion();
        // _clipDone is cleared so no earlier completion fires during the pick.
        _clipDone = null;
        _simulatedPick = true;
        // Without the photo, the pick pose is held from j06f or j06. If neither clip exists, the
        // current pose stays.
        if (!ShowScruffPhotoIfAvailable())
        {
            if (HasClip("j06f"))
            {
                int dip = Clips["j06f"]?.HoldFrame ?? 228;
                PlayRange(
                    "j06f",
                    from: dip,
                    to: dip,
                    done: () => { },
                    level: InterruptLevel.Physical
                );
            }
            else if (HasClip("j06"))
            {
                // No hold frame: hold the clip's last frame.
                InterruptAndPlay(
                    "j06",
                    level: InterruptLevel.Physical,
                    done: () => { }
                );
                // This overrides the just-started play so the pose freezes on j06's last frame.
                HoldLastFrameOf("j06", InterruptLevel.Physical);
            }
        }

        // The lift is limited to keep the foot at least 1.15 pet sizes below the screen top. Top
        // 0, PetSizeDip 100, FootY 300 and liftDip 250 give max(115, 50) = 115.
        Rect screen = Desk.Screens.At(FootX, Desk.Screens.Scale(this));
        double floor = screen.Top + (PetSizeDip * 1.15);
        double liftedY = Math.Max(floor, FootY - liftDip);
        MoveFoot(FootX, liftedY);
    }

    /// <summary>
    /// Returns false when no simulated pick was active. The foot is not moved back down here.
    /// </summary>
    public bool EndSimulatedPick()
    {
        if (!_simulatedPick)
        {
            return false;
        }

        _simulatedPick = false;
        HideScruffPhoto();
        Tilt(0);
        return true;
    }

    /// <summary>
    /// Does nothing when no press, drag or simulated pick is active. Mouse capture is released only
    /// if PetImage holds it.
    /// </summary>
    private void AbortDrag()
    {
        if (_pressAt == null && !_dragging && !_simulatedPick)
        {
            return;
        }

        _pressAt = null;
        _dragging = false;
        _simulatedPick = false;
        HideScruffPhoto();
        Tilt(0);
        if (PetImage.IsMouseCaptured)
        {
            PetImage.ReleaseMouseCapture();
        }

        UpdatePetShadow();
        StageVisualChanged?.Invoke();
    }

    private void OnPetMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Outside app mode the press moves the whole window through DragMove.
        if (!_appMode)
        {
            // Normal mode: native window drag.
            DragMove();
            return;
        }

        // Pet mode: arm a drag, don't move yet; remember where the press began.
        _pressAt = PointToScreenDip(e);
        _lastDragX = _pressAt.Value.X;
        _lastDragTicks = Stopwatch.GetTimestamp();
        PetImage.CaptureMouse();
        e.Handled = true;
    }
}
