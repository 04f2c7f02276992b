/*
 * Drives the pet's autonomous roaming: a den visit ending in random grass actions, floor strolls,
 * jumps or climbs onto window tops, following the foreground window, perching on and leaving
 * windows, hops between tree perches, the tree ball play, and the drop when a perched window is
 * minimized or gone. Almost every sequence captures _desk.Epoch before it starts and checks it
 * again in each callback, so once the epoch changes, older callbacks return without acting. Most
 * sequences set _desk.InSequence at the start and clear it on their normal end. Perch state is
 * built by OnLanded or AttachPerchWithoutSettle and torn down by ClearPerch, and both paths call
 * ResetPerchHang.
 */
using FenvoLia.App.Platform;
using FenvoLia.Core.Motion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    /// <summary>
    /// Yard to look, sniff, and pee in, right after the bowl: walk the floor to the
    /// base of the tree farthest off-screen (tight heading jitter so it doesn't read
    /// as the tree popping back and forth), then one autonomous do06/do07/do08 pick;
    /// when it ends, on to the usual wandering and window hopping. Falls
    /// back to a plain floor walk on sofa-less skins or under reduced motion.
    /// </summary>
    private void VisitDen()
    {
        // Skins without a den skip the visit entirely and stroll instead.
        if (!_f.HasDen) { Stroll(); return; }
        ProbeLog.Write("play den");
        // Each nested callback below compares against this captured epoch and stops when a newer
        // sequence has replaced this one.
        var epoch = _desk.Epoch;
        // InSequence stays set through the walk, greet, grass picks and rest, and is cleared only
        // in the rest timer, just before PlayHomeReturn.
        _desk.InSequence = true;
        _desk.GoToFloorThen(() =>
        {
            // Waits a randomized dwell built by Dwell.Seconds around 5 seconds, then clears
            // InSequence and heads home; the timer stops on its first tick, so it fires once.
            void RestAfterGrass()
            {
                if (_desk.Epoch != epoch) return;
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Dwell.Seconds(_rng, 5d)) };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    if (_desk.Epoch != epoch)
                        return;
                    _desk.InSequence = false;
                    PlayHomeReturn();
                };
                t.Start();
            }

            // Each clip's completion calls this again with i + 1, and the chain rests once i
            // reaches Skin.GrassHopCount. With a count of 3, clips play at i = 0, 1 and 2, and i =
            // 3 rests; a count of 0 or less rests immediately.
            void RunGrassHop(int i)
            {
                if (_desk.Epoch != epoch) return;
                if (i >= Skin.GrassHopCount)
                {
                    RestAfterGrass();
                    return;
                }

                // Four equally likely picks: cases 0 and 1 pass the stage's back and front
                // approach values, while 2 and 3 pass no facing and play at Ambient interrupt
                // level.
                switch (_rng.Next(4))
                {
                    case 0:
                        _stage.Play(_stage.ResolveV5ClipId("act.cwb", "do06"), () => RunGrassHop(i + 1), 1d, _stage.ApproachBack, null);
                        break;
                    case 1:
                        _stage.Play(_stage.ResolveV5ClipId("act.cwf", "do07"), () => RunGrassHop(i + 1), 1d, _stage.ApproachFront, null);
                        break;
                    case 2:
                        _stage.Play(_stage.ResolveV5ClipId("act.pee", "do08"), () => RunGrassHop(i + 1), 1d, default(bool?), null,
                                    InterruptLevel.Ambient);
                        break;
                    default:
                        _stage.Play(_stage.ResolveV5ClipId("act.smell", "do09"), () => RunGrassHop(i + 1), 1d, default(bool?), null,
                                    InterruptLevel.Ambient);
                        break;
                }
            }

            // Far tree end only — near end (sleep/mid) stays out of this pass.
            var targetX = Skin.TreeGrassBaseX(_stage.FootX, Screens.Primary(Scale));
            // A point between the current foot and the target at fraction
            // VisitInstantAnimationProgress, read each time it is called. Foot 100, target 500 and
            // progress 0.25 give 200.
            double dispX() => _stage.FootX + (targetX - _stage.FootX) * MotionParams.VisitInstantAnimationProgress;
            // Blocked stays true through the 0.4 s wait and the walk, and is cleared when the walk
            // finishes or when the wait ends under a newer epoch.
            _stage.Blocked = true;
            _stage.Wait(0.4, () =>
            {
                if (_desk.Epoch != epoch) { _stage.Blocked = false; return; }
                _stage.WalkTo(targetX, () =>
                {
                    _stage.Blocked = false;
                    if (_desk.Epoch != epoch) return;
                    // The turn toward dispX runs only for a positive progress; its flag is true
                    // when at least 4 DIP separate foot and point.
                    if (MotionParams.VisitInstantAnimationProgress > 0)
                    {
                        _stage.FaceTowards(Math.Abs(_stage.FootX - dispX()) >= 4d, dispX());
                    }
                    // The greet clip runs once before the first grass pick.
                    _stage.Play(_stage.ResolveV5ClipId("act.greet", "do05"), () =>
                    {
                        if (_desk.Epoch != epoch) return;
                        RunGrassHop(0);
                    });
                }, true);
            }, p =>
            {
                if (_desk.Epoch != epoch) return;
                // The flag flips to true past the halfway point, and the look point slides from 16
                // DIP beyond targetX at p = 0 to targetX at p = 1.
                _stage.FaceTowards(p > 0.5, targetX + (1 - p) * 16);
            });
        });
    }

    // ---- window tops -----------------------------------------------------

    /// <summary>
    /// If there's a window top within reach, queue the jump (or, when allowed,
    /// a climb along text lines) and return true.
    /// </summary>
    private bool TryJumpOnWindow()
    {
        var foot = new Point(_stage.FootX, _stage.FootY);
        // Text-line climbing is gated by the upgrade policy on pro status, dev commands and owned
        // items.
        var hopAllowed = ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems());
        var spot = Surfaces.JumpableWindow(foot.X, foot.Y, Scale, _rng);
        // With no jumpable window, the result is the climb attempt when climbing is allowed, and
        // false otherwise.
        if (spot == null)
        {
            if (hopAllowed)
                return _lineHopper.TryClimbAnyUi();
            return false;
        }

        // With a window found and climbing allowed, half the time a climb is tried first. If it
        // turns out too short, the direct jump runs instead, but only while the epoch is unchanged
        // and the pet is Free.
        if (hopAllowed && _rng.NextDouble() < 0.5)
        {
            var jumpEpoch = _desk.Epoch;
            if (_lineHopper.TryClimbAnyUi(onTooShortJump: () =>
            {
                if (_desk.Epoch != jumpEpoch || !Free) return;
                JumpDirectlyToWindowSpot(spot.Value);
            }))
                return true;
        }

        // True here means a move was queued, not that the pet has landed.
        JumpDirectlyToWindowSpot(spot.Value);
        return true;
    }

    private void JumpDirectlyToWindowSpot(Surfaces.Spot spot)
    {
        ProbeLog.Write($"play perch window at {spot.At.X:F0},{spot.At.Y:F0}");
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        // On landing under the same epoch, InSequence is cleared and the spot becomes the perch
        // through OnLanded. Under a newer epoch, the perch is attached without settling only while
        // typing preempts or holds the stage; otherwise nothing is kept.
        _stage.JumpTo(spot.At.X, spot.At.Y, () =>
        {
            if (_desk.Epoch != epoch)
            {
                if (_typingPreempting || _typing.HoldsStage)
                    AttachPerchWithoutSettle(spot);
                return;
            }
            _desk.InSequence = false;
            OnLanded(spot);
        }, true, false, null, true, false, false, null);
    }

    private void TryFollowForegroundWindow(nint hwnd, Rect bounds)
    {
        // Captured once so both the cooldown commit and the abandon record use the same timestamp.
        var nowSeconds = _clock.Elapsed.TotalSeconds;
        var body = MainWindow.PetSizeDip;
        var area = Screens.At(bounds.Left + bounds.Width * 0.5, Scale);
        var hopAllowed = ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems());
        // Without a perchable span on that screen, both jump paths are skipped and only the
        // text-line climb is tried.
        if (Surfaces.PerchSpan(bounds, area) is { } span)
        {
            // Span 300 to 700 with the foot at 250 gives footX 300 and dx 50.
            var footX = Math.Clamp(_stage.FootX, span.Item1, span.Item2);
            var windowSpot = new Surfaces.Spot(Surfaces.Kind.Window, new Point(footX, bounds.Top), hwnd);
            // Positive when the window top is above the feet, since screen Y grows downward.
            var gapUp = _stage.FootY - bounds.Top;
            var dx = Math.Abs(footX - _stage.FootX);
            // The up-leap limit applies when the top is more than 4 DIP above, otherwise the
            // down-leap limit; either is counted in body widths and scaled by the pet size.
            var maxDx = (gapUp > 4 ? FenvoLia.Core.Motion.MotionParams.MaxLeapUpDXBodies : FenvoLia.Core.Motion.MotionParams.MaxLeapDownDXBodies) * body;
            // Direct jump: any window perch and any row perch are dropped first, and the follow
            // cooldown is committed before jumping.
            if (gapUp <= Surfaces.MaxJumpUp && dx <= maxDx)
            {
                if (_perch != null)
                    ClearPerch();
                if (_lineHopper.IsRowPerched)
                    _lineHopper.Cancel(landOnTop: false);
                _followWindowPlanner.CommitTriggered(nowSeconds, MotionParams.FollowWindowCooldownSeconds);
                ProbeLog.Write($"follow window: direct jump to {hwnd} at {footX:F0},{bounds.Top:F0}");
                JumpDirectlyToWindowSpot(windowSpot);
                return;
            }

            // Too far for a direct jump, but the window top is within jump height of the screen
            // floor, so the pet walks underneath and then jumps.
            if (area.Bottom - bounds.Top <= Surfaces.MaxJumpUp)
            {
                if (_perch != null)
                    ClearPerch();
                if (_lineHopper.IsRowPerched)
                    _lineHopper.Cancel(landOnTop: false);
                _followWindowPlanner.CommitTriggered(nowSeconds, MotionParams.FollowWindowCooldownSeconds);
                var epoch = _desk.Epoch;
                _desk.InSequence = true;
                // The pet stops 1.15 bodies short of footX on its approach side, kept 0.6 bodies
                // inside the screen edges. Foot 100, footX 500 and body 80 give sign 1 and underX
                // 408.
                var approachSign = footX >= _stage.FootX ? 1d : -1d;
                var underX = Math.Clamp(footX - approachSign * body * 1.15, area.Left + body * 0.6, area.Right - body * 0.6);
                ProbeLog.Write($"follow window: walk to {underX:F0} then jump to {hwnd}");
                _desk.GoToFloorThen(() =>
                {
                    if (_desk.Epoch != epoch) return;
                    _stage.WalkTo(underX, () =>
                    {
                        if (_desk.Epoch != epoch) return;
                        // Cleared just before JumpDirectlyToWindowSpot, which sets it again for
                        // the jump.
                        _desk.InSequence = false;
                        JumpDirectlyToWindowSpot(windowSpot);
                    }, run: true);
                });
                return;
            }
        }

        // Last option is a text-line climb to this window. A successful climb commits the full
        // cooldown, while an unreachable target records an abandon with a 30 s backoff.
        if (hopAllowed && _lineHopper.TryClimbSpecificWindow(
            hwnd,
            bounds,
            onLand: () =>
            {
                if (_perch != null)
                    ClearPerch();
                _followWindowPlanner.CommitTriggered(_clock.Elapsed.TotalSeconds, MotionParams.FollowWindowCooldownSeconds);
                ProbeLog.Write($"follow window: text-line climb started for {hwnd}");
            },
            onUnreachable: () =>
            {
                _followWindowPlanner.RecordAbandoned(_clock.Elapsed.TotalSeconds, 30);
                ProbeLog.Write($"follow window: target {hwnd} unreachable, abandoned with short backoff");
            }))
            return;

        // No route at all: a 30 s abandon is recorded and the follow cooldown is not committed.
        _followWindowPlanner.RecordAbandoned(nowSeconds, 30);
        ProbeLog.Write($"follow window: target {hwnd} unreachable, abandoned without burning cooldown");
    }

    /// <summary>Attach perch without stage jump — used when jump cleared but typing should hug the window edge.</summary>
    private void AttachPerchWithoutSettle(Surfaces.Spot spot)
    {
        // Only window spots whose bounds can still be read are attached; anything else leaves
        // state untouched.
        if (spot.Kind != Surfaces.Kind.Window || WindowGeometry.BoundsOf(spot.Window, Scale) is not { } bounds)
            return;
        ResetPerchHang();
        _perch = spot;
        _perchBounds = bounds;
        _perchSince = DateTime.Now;
        var now = _clock.Elapsed.TotalSeconds;
        _perchLastPollAt = now;
        // Stores the foot's horizontal offset from the window's left edge at attach time.
        _perchTargetOffsetX = _stage.FootX - bounds.Left;
        _perchSpring.SnapTo(_stage.FootX, bounds.Top);
        _perchFollowActive = false;
        _perchSlept = false;
        // Next paw comes in 20 to 40 seconds, since the upper bound of Next is exclusive.
        _nextPaw = DateTime.Now + TimeSpan.FromSeconds(_rng.Next(20, 41));
        // Matches OnLanded's setup, but without SettleAt, so no nap or direct sleep starts here.
        _perchMax = TimeSpan.FromSeconds(Dwell.Seconds(_rng, PerchMax.TotalSeconds));
        _perchHook.Attach(spot.Window);
        _perchWatch.Start();
    }

    private void ClearPerch()
    {
        // Diagnostics are flushed while the perch fields still hold their values.
        FlushPerchDragDiag("clear");
        _perch = null;
        _perchFollowActive = false;
        _wandDraggingPerch = false;
        _perchHook.Detach();
        _perchWatch.Stop();
        // Drops the "wh" clip from the stage as part of leaving the window, then resets the hang
        // state.
        _stage.EvictWholeClip("wh");
        ResetPerchHang();
    }

    private void ResetPerchHang()
    {
        _perchHang = PerchHangState.Perched;
        // Each reset gives the hang state a new generation number alongside the zeroed timers and
        // drag totals.
        _perchHangEpoch++;
        _perchHangStartedAt = 0;
        _perchDragAccum = 0;
        _perchLastMoveAt = 0;
        _perchLastPollAt = 0;
        _perchShake.Reset();
        // Clears any leftover tilt from hanging or pawing.
        _stage.Tilt(0);
    }

    // ---- strolling -------------------------------------------------------

    /// <summary>
    /// Walk the floor to a random spot, hop down off the window if there was one,
    /// then stand and face the user for a while. With no safe floor to walk to,
    /// stroll in place instead.
    /// </summary>
    private void Stroll()
    {
        // The screen is chosen by the foot position before the pet goes down to the floor.
        var area = Screens.At(_stage.FootX, Scale);
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _desk.GoToFloorThen(() =>
        {
            void Pace()
            {
                // When a newer sequence took over, Blocked is released so it does not stay stuck
                // on.
                if (_desk.Epoch != epoch)
                {
                    _stage.Blocked = false;
                    return;
                }

                var x = Skin.StrollingX(_rng, _stage.FootX, area);
                // No usable floor spot: the pet wanders in place, and InSequence is cleared when
                // that finishes.
                if (x == null)
                {
                    _desk.Wander(() => { if (_desk.Epoch != epoch) return; _desk.InSequence = false; });
                    return;
                }

                _stage.Blocked = true; // fences would cancel the edge walk
                // The walk runs half the time, and after it Wander gets a second callback that
                // backs the block off through the skin.
                _stage.WalkTo(x.Value, () =>
                {
                    _stage.Blocked = false;
                    _desk.Wander(() =>
                    {
                        if (_desk.Epoch != epoch) return;
                        _desk.InSequence = false;
                    }, () => Skin.BackOffBlock(ref _stage.Blocked));
                }, run: _rng.NextDouble() < 0.5);
            }

            Pace();
        });
    }

    /// <summary>
    /// A short rest, then the walk home.
    /// </summary>
    private void RestThenHome()
    {
        var epoch = _desk.Epoch;
        // Rests for a randomized dwell around 18 seconds, then walks home and clears InSequence on
        // arrival.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Dwell.Seconds(_rng, 18)) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            if (_desk.Epoch != epoch)
                return;
            _desk.GoHome(() =>
            {
                _desk.InSequence = false;
            });
        };
        t.Start();
    }

    /// <summary>
    /// Called once the pet is planted on a surface; a window top becomes the
    /// current perch and is watched from then on.
    /// </summary>
    private void OnLanded(Surfaces.Spot spot)
    {
        ResetPerchHang();
        // Only window tops become a perch; any other surface clears _perch and stops the watch
        // below.
        _perch = spot.Kind == Surfaces.Kind.Window ? spot : null;
        // The else branch also runs when the window's bounds can no longer be read.
        if (_perch is { } w && WindowGeometry.BoundsOf(w.Window, Scale) is { } b)
        {
            _perchBounds = b;
            _perchSince = DateTime.Now;
            var now = _clock.Elapsed.TotalSeconds;
            _perchLastPollAt = now;
            _perchTargetOffsetX = _stage.FootX - b.Left;
            _perchSpring.SnapTo(_stage.FootX, b.Top);
            _perchFollowActive = false;
            _perchSlept = false;
            // Pawing starts 20 to 40 seconds after landing, and the total stay is randomized
            // around PerchMax.
            _nextPaw = DateTime.Now + TimeSpan.FromSeconds(_rng.Next(20, 41));
            _perchMax = TimeSpan.FromSeconds(Dwell.Seconds(_rng, PerchMax.TotalSeconds));
            _perchHook.Attach(w.Window);
            _perchWatch.Start();
            // A sleepy pet may drift to sleep there directly.
            _perchSlept = _desk.SettleAt(Surfaces.PerchSpan(b, Screens.At(_stage.FootX, Scale)),
                napFor: TimeSpan.FromMinutes(2 + 2 * _rng.NextDouble()), woke: LeavePerch).SleepDirectly;
        }
        else
            _perchWatch.Stop();
    }

    // ---- leaving the perch -------------------------------------------------

    /// <summary>
    /// Leave the window top: sometimes climb down along text lines, otherwise
    /// jump to a tree perch within reach, or walk home.
    /// </summary>
    private void LeavePerch()
    {
        // Nothing happens when no window perch is held.
        if (_perch is not { } p) return;
        var left = p.Window;
        var bounds = _perchBounds;
        // Climbing down along text lines needs the upgrade, a nonzero window handle, a roll under
        // UiHopDownChance, and the line hopper accepting the descent. A fall to the floor still
        // clears the perch and continues with the direct leave.
        if (ActionUpgradePolicy.CanUseTextLineHop(_isPro(), _devCommands, _ownedItems()) &&
            left != IntPtr.Zero && _rng.NextDouble() < FenvoLia.Core.Motion.MotionParams.UiHopDownChance &&
            _lineHopper.TryDescendFromWindow(
                left,
                bounds,
                onLand: () => ClearPerch(),
                onFallToFloor: () =>
                {
                    if (_perch != null)
                        ClearPerch();
                    LeavePerchDirect();
                }))
            return;

        // Any other case clears the perch first and then leaves directly.
        ClearPerch();
        LeavePerchDirect();
    }

    private void LeavePerchDirect()
    {
        var body = MainWindow.PetSizeDip;
        // Holds up to two candidates: the tree top and, on skins with a mid tier, the mid perch.
        var candidates = new List<Point>(2);
        if (_f.TreeTop is { } treeTop)
            candidates.Add(treeTop);
        if (_f.HasMidTier && _f.MidPerch is { } midPerch)
            candidates.Add(midPerch);

        // Keeps points more than 4 DIP above or below the feet and within the up-leap reach
        // horizontally, then sorts the highest on screen first. Tree top at Y 200 and mid at Y
        // 400, both in reach, pick the top.
        var ordered = candidates
            .Where(p => Math.Abs(p.Y - _stage.FootY) > 4 &&
                        Math.Abs(p.X - _stage.FootX) < FenvoLia.Core.Motion.MotionParams.MaxLeapUpDXBodies * body)
            .OrderBy(p => p.Y)
            .ToList();

        // With no perch in reach, the pet walks home instead.
        if (ordered.Count == 0)
        {
            ProbeLog.Write("play winleave: walk home");
            _desk.GoHome();
            return;
        }

        var t = ordered[0];
        ProbeLog.Write($"play winleave: jump to tree {(t == _f.TreeTop ? "top" : "mid")}");
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _stage.JumpTo(t.X, t.Y, () =>
        {
            if (_desk.Epoch != epoch) return;
            _desk.InSequence = false;
            _stage.Idle();
        }, true, false, null, false, false, false, null);
    }

    /// <summary>
    /// Hop between the tree top and the mid perch when sitting on one of them,
    /// then settle there.
    ///
    /// Returns false when the pet isn't sitting on either.
    /// </summary>
    private bool PerchHop()
    {
        if (_f.TreeTop is not { } top || !_f.HasMidTier || _f.MidPerch is not { } mid)
            return false;
        // Sitting counts as within 2 DIP vertically of a perch; the horizontal position is not
        // checked.
        var atTop = Math.Abs(_stage.FootY - top.Y) < 2;
        var atMid = Math.Abs(_stage.FootY - mid.Y) < 2;
        if (!atTop && !atMid) return false;
        // Always jumps to the other perch.
        var target = atTop ? mid : top;
        ProbeLog.Write($"play perchhop {(atTop ? "top->mid" : "mid->top")}");
        var epoch = _desk.Epoch;
        _desk.InSequence = true;
        _stage.JumpTo(target.X, target.Y, () =>
        {
            // The ball kick runs even under a newer epoch; only the settle is skipped. Its
            // direction is 1 from the top and -1 from the mid perch.
            _f.KickBallFromRecoil(0.9, atTop ? 1 : -1);
            if (_desk.Epoch == epoch)
                _desk.SettleAt(null, () => { if (_desk.Epoch == epoch) _desk.InSequence = false; });
        }, true, false, () =>
        {
            if (_desk.Epoch != epoch) return;
            ProbeLog.Write("play perchhop: gave up");
            _desk.InSequence = false;
            _stage.Idle();
        }, false, false, true, null);
        return true;
    }

    private void OnTreeBallClicked()
    {
        // Ignored while hidden, dragged, or in a system sequence.
        if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny || _desk.InSystemSequence)
            return;
        if (_perch != null || _typing.HoldsStage)
            return;
        // When the pet is busy, a user-level interrupt of the current play must be allowed.
        if (!Free && !InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop)) return;
        // Reacts only within 4 DIP vertically and 36 DIP horizontally of the mid perch.
        if (_f.HasMidTier && _f.MidPerch is { } mid && Math.Abs(_stage.FootY - mid.Y) < 4 && Math.Abs(_stage.FootX - mid.X) < 36)
            PlayTreeBall(userInitiated: true);
    }

    private void OnTreeBallBrushed()
    {
        // Unlike a click, a brush is also ignored while sleeping.
        if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny || _desk.Sleeping || _desk.InSystemSequence)
            return;
        if (_perch != null || _typing.HoldsStage)
            return;
        if (!Free && !InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop)) return;
        var now = _clock.Elapsed.TotalSeconds;
        // Brushes are throttled to one play per 4 seconds; the timestamp updates only when a play
        // is actually requested.
        if (now - _lastBallBrushAutoPlaySeconds < 4)
            return;
        if (_f.HasMidTier && _f.MidPerch is { } mid && Math.Abs(_stage.FootY - mid.Y) < 4 && Math.Abs(_stage.FootX - mid.X) < 36)
        {
            _lastBallBrushAutoPlaySeconds = now;
            PlayTreeBall(userInitiated: true);
        }
    }
    
    private void PlayTreeBall(bool userInitiated)
    {
        if (!(_f.HasMidTier && _f.MidPerch != null))
        {
            ProbeLog.Write("play treeball: no mid perch");
            return;
        }
        if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny || _desk.InTransition)
        {
            ProbeLog.Write("play treeball: blocked by state/transition");
            return;
        }
        // A user request cancels autonomy, wakes the pet, drops perch and row state, and stops
        // cursor play and typing before starting.
        if (userInitiated)
        {
            _desk.CancelAutonomous();
            if (_desk.Sleeping)
                _desk.Wake();
            ClearPerch();
            _lineHopper.Cancel(landOnTop: true);
            StopCursorPlay("treeball");
            InterruptTyping("treeball");
        }
        else if (!Free)
            return;
        var epoch = _desk.Epoch;
        var level = userInitiated ? InterruptLevel.User : InterruptLevel.Ambient;
        _desk.InSequence = true;
        var mid = _f.MidPerch!.Value;
        // Already at the mid perch, using the same 4 and 36 DIP tolerance as the input handlers,
        // so the clip starts at once.
        if (Math.Abs(_stage.FootY - mid.Y) < 4 && Math.Abs(_stage.FootX - mid.X) < 36)
        {
            StartTreeBallClip(epoch, level);
            return;
        }

        // The floor is the primary screen's bottom; being within 6 DIP of it counts as on the
        // floor.
        var floorY = Screens.Primary(Scale).Bottom;
        var onFloor = Math.Abs(_stage.FootY - floorY) < 6;
        // Farther than 2.2 bodies from the mid perch horizontally (176 DIP for an 80 DIP body),
        // the pet runs to the tree base first, going down to the floor if needed.
        if (Math.Abs(_stage.FootX - mid.X) > 2.2 * MainWindow.PetSizeDip)
        {
            if (onFloor)
                _stage.WalkTo(_f.BaseX(), () => StartTreeBallClip(epoch, level), run: true);
            else
                _desk.GoToFloorThen(() => _stage.WalkTo(_f.BaseX(), () => StartTreeBallClip(epoch, level), run: true));
            return;
        }

        StartTreeBallClip(epoch, level);
    }

    private void StartTreeBallClip(int epoch, InterruptLevel level = InterruptLevel.Ambient)
    {
        // Skins without tb1 just kick the ball at 4.8 and end the sequence under the same epoch.
        if (!_stage.HasClip("tb1"))
        {
            ProbeLog.Write("play treeball: tb1 clip missing, kick only");
            _f.KickBall(4.8);
            if (_desk.Epoch == epoch) _desk.InSequence = false;
            return;
        }
        ProbeLog.Write("play treeball: play tb1");
        // Runs on tb1's first frame: marks the play active for this epoch, resets hit impulses,
        // starts the composite track and applies the first tick.
        void OnHit()
        {
            if (_desk.Epoch != epoch)
                return;
            _treeBallPlayActive = true;
            _treeBallPlayEpoch = epoch;
            _ballHits.Reset();
            _stage.StartCompositeTrack("tb1");
            TickTreeBallPlay();
        }
        // The active flag is cleared in every case, but InSequence only under the same epoch.
        void OnCompleted()
        {
            _treeBallPlayActive = false;
            if (_desk.Epoch != epoch)
                return;
            _desk.InSequence = false;
        }
        if (level == InterruptLevel.User)
        {
            // A refused interrupt leaves any earlier tb1 play running, so its active flag is
            // restored. InSequence is cleared only when nothing was playing before.
            var wasPlaying = _treeBallPlayActive;
            _treeBallPlayActive = false;
            if (!_stage.InterruptAndPlay("tb1", InterruptLevel.User, onFirstFrame: OnHit, rate: 1.0, facingRight: true, done: OnCompleted))
            {
                ProbeLog.Write("play treeball: tb1 interrupt refused");
                _treeBallPlayActive = wasPlaying;
                if (!wasPlaying && _desk.Epoch == epoch)
                    _desk.InSequence = false;
            }
            return;
        }

        // Ambient plays start through the normal queue at Ambient level.
        _stage.Play("tb1", onFirstFrame: OnHit, rate: 1.0, facingRight: true, done: OnCompleted, level: InterruptLevel.Ambient);
    }

    /// <summary>
    /// While tb1 plays, kick the ball with the impulse queued for the current frame.
    /// </summary>
    private void TickTreeBallPlay()
    {
        // Stops driving kicks once a newer epoch has started.
        if (_desk.Epoch != _treeBallPlayEpoch)
        {
            _treeBallPlayActive = false;
            return;
        }
        // Also stops when the stage is no longer playing tb1.
        if (_stage.CurrentPlayback() is not { } playback || playback.ClipId != "tb1")
        {
            _treeBallPlayActive = false;
            return;
        }
        // Kicks only when an impulse is queued for exactly the current frame.
        if (_ballHits.ConsumeImpulse(playback.CurrentFrame) is { } impulse)
            _f.KickBall(impulse);
    }

    /// <summary>
    /// Paw at the window edge with the pat clip, or a short wiggle when the
    /// skin has none.
    /// </summary>
    private void PawEdge()
    {
        // Pawing is skipped unless the hang state is plain Perched.
        if (_perchHang != PerchHangState.Perched)
        {
            ProbeLog.Write($"play winpaw: skipped while perchHang={_perchHang}");
            return;
        }
        ProbeLog.Write("play winpaw");
        void StillWindow() => _stage.Idle();
        var greet = _stage.ResolveV5ClipId("act.pat", "wp");
        if (_stage.HasClip(greet))
            _stage.Play(greet, StillWindow);
        else
            _stage.Wait(0.92,
                        () => _stage.Tilt(0),
                        p => _stage.Tilt(Math.Sin(p * Math.PI * 4) * 3.5));
    }

    private void HandlePerchWindowLost(Surfaces.Spot p)
    {
        // A minimize starts a short mid-air pause, unless a pause is already running or typing
        // holds the stage; every other loss drops the pet at once.
        if (WindowGeometry.IsMinimized(p.Window) && !_minimizePauseActive && !_typing.HoldsStage)
        {
            _minimizePauseActive = true;
            _perchFollowActive = false;
            _perchHook.Detach();
            // The generation bump lets only the newest pause timer act.
            var pauseGen = ++_minimizePauseGen;
            var pauseEpoch = _desk.Epoch;
            _perchWatch.Stop();
            ProbeLog.Write("perch minimized: mid-air pause 0.38s before drop");
            _stage.Tilt(0);
            var fairId = _stage.ResolveV5ClipId("fall.air", "fallair");
            // Clip cascade: the whole fall.air, else frames 0 to min(45, hold) of fallair, else
            // the single hold frame of j06f, else airplane. A fallair hold of 30 gives 0 to 30,
            // and a missing hold gives 114, so 0 to 45.
            if (_stage.HasClip(fairId))
            {
                if (fairId == "fall.air")
                    _stage.Play(fairId, facingRight: _stage.FacingRight,
                                level: InterruptLevel.Physical);
                else
                {
                    // No v5 fall.air — play the opening of fallair, still untilted.
                    var fairHold = _stage.Clips["fallair"]?.HoldFrame ?? 114;
                    _stage.PlayRange("fallair", 0,
                                Math.Min(45, Math.Max(0, fairHold)), () => { },
                                rate: TypingStrikeRightRate, level: InterruptLevel.Physical);
                }
            }
            else if (_stage.HasClip("j06f"))
            {
                var jf = _stage.Clips["j06f"]?.HoldFrame ?? 228;
                _stage.PlayRange("j06f", jf, jf, () => { },
                                level: InterruptLevel.Physical);
            }
            else if (_stage.HasClip(_stage.ResolveV5ClipId("act.airplane", "airplane")))
            {
                _stage.Play(_stage.ResolveV5ClipId("act.airplane", "airplane"), facingRight: _stage.FacingRight,
                            level: InterruptLevel.Physical);
            }

            // Stops any earlier pause timer before this one replaces it.
            _minimizePauseTimer?.Stop();
            var pauseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
            _minimizePauseTimer = pauseTimer;
            pauseTimer.Tick += (_, _) =>
            {
                pauseTimer.Stop();
                // A newer pause has superseded this timer.
                if (_minimizePauseGen != pauseGen)
                    return;
                _minimizePauseActive = false;
                _minimizePauseTimer = null;
                if (!_stage.Dragging)
                    _stage.Tilt(0);
                // When the pet is hidden or dragged, the perch is just cleared, with no drop.
                if (!_stage.PetShown || _stage.Dragging || _stage.HiddenByAny)
                {
                    ClearPerch();
                    return;
                }

                // Under a newer epoch, the pet drops only if it is no longer standing on that
                // window; otherwise the perch is simply cleared.
                if (_desk.Epoch != pauseEpoch)
                {
                    if (Surfaces.StillOn(p.Window, _stage.FootX, Scale, out _) is null)
                        Drop("minimized");
                    else
                        ClearPerch();
                    return;
                }
                Drop("minimized");
            };
            pauseTimer.Start();
            return;
        }
        Drop("window gone");
    }
}
