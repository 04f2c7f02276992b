/*
 * Drives two pet behaviours tied to the mouse: cursor play, and a wand prop that the pet chases.
 * Cursor play is a phase machine kept in _cp. BeginStare and StepCursorPlay move it through
 * approach, stare, chase and pounce, and LoseInterest, Finish and StopCursorPlay bring it back to
 * Off, each rescheduling _cursorGate. PollWand runs cursor play only while the wand is put away.
 * It shows the wand while manual mode is active, or while Ctrl+Shift is held alone for 300 ms, and
 * moves the wand onto the cursor. WandOn and WandOff cancel competing play and choose how she
 * settles on release, and CurrentWandSurface and FindWandClimbTarget describe where she stands and
 * what she could jump up to.
 */
using System;
using System.Windows;
using FenvoLia.App.Platform;
using FenvoLia.Core.Desk;
using FenvoLia.Core.Motion;

namespace FenvoLia.App.Desk;

internal sealed partial class Playground
{
    /// <summary>Size, hand anchor and image of the wand prop.</summary>
    public void SetWandStyle(DesktopWandStyle style)
    {
        _wandSize = new Size(style.Width, style.Height);
        // PendantU/V are fractions of the wand size; PollWand uses them to place that point of the
        // image under the cursor.
        _wandPendant = new Point(style.PendantU, style.PendantV);
        _wand.Width = _wandSize.Width;
        _wand.Height = _wandSize.Height;
        _wandImage.Width = _wandSize.Width;
        _wandImage.Height = _wandSize.Height;
        if (TrayIconRenderer.LoadPropImage(style.AssetFile) is { } bmp)
            _wandImage.Source = bmp;
    }

    /// <summary>Face the cursor and watch it for a while.</summary>
    private void BeginStare()
    {
        // BeginStare is also the walk-completion callback, so a play that was stopped or is
        // leaving while she walked must not restart here.
        if (_cp is CursorPhase.Off or CursorPhase.Leaving) return;
        _cp = CursorPhase.Stare;
        _stage.Face(_cursor.X > _stage.FootX);
        _stareAt = new Point(_cursor.X, _cursor.Y);
        _stareUntil = _clock.Elapsed.TotalSeconds + CursorPlayTargets.StareSeconds(_rng);
    }

    /// <summary>Chase the cursor, stare at it, and pounce or give up on something out of reach.</summary>
    private void StepCursorPlay(double now, Point cursor)
    {
        // A changed desk epoch, a hidden pet or any hiding condition ends the play outright rather
        // than letting it finish gracefully.
        if (_desk.Epoch != _cpEpoch || _stage.HiddenByAny || !_stage.PetShown)
        {
            StopCursorPlay("interrupted");
            return;
        }
        // While leaving, the walk-away or groom callback owns the ending; while airborne, the
        // pounce landing does.
        if (_cp == CursorPhase.Leaving || _stage.InAir) return;

        // A fast move, or typing without moving the cursor: she loses interest.
        if (CursorPlayTargets.LosesInterest(_cursor.Speed, _cursor.InputWithoutMove))
        {
            LoseInterest(_cursor.InputWithoutMove ? "typing" : "fast");
            return;
        }

        var body = MainWindow.PetSizeDip;
        var screen = Screens.At(cursor.X, Scale);
        switch (_cp)
        {
            // Each tick while approaching, the stand spot is recomputed from the live cursor so
            // the walk tracks it; on arrival she sits down, then stares.
            case CursorPhase.Approach when _stage.IsWalking:
                _stage.RetargetWalk(CursorPlayTargets.StandX(_stage.FootX, cursor.X, body, screen.Left, screen.Right),
                    () => _stage.PlaySitDown(() => BeginStare(), _stage.FacingRight, null, 1.85,
                        InterruptLevel.Ambient, true, true));
                break;
            case CursorPhase.Stare:
                var drift = cursor - _stareAt;
                // With a body size of 100 DIP, a drift beyond 60 DIP from where the stare began
                // counts as a chase.
                if (drift.Length > 0.6 * body) // it moved: that is a chase, and she has a pride
                {
                    // The counter is decremented even on the final check, so it goes negative once
                    // the chase budget is spent.
                    if (_chaseLeft-- <= 0) { LoseInterest("chased enough"); break; }
                    ProbeLog.Write($"cursor play: chase ({_chaseLeft} left)");
                    _cp = CursorPhase.Chase;
                    _stage.WalkTo(CursorPlayTargets.StandX(_stage.FootX, cursor.X, body, screen.Left, screen.Right),
                        () => BeginStare(), true, true);
                    break;
                }
                // The stare lasts until _stareUntil, the random deadline set in BeginStare.
                if (now < _stareUntil || _stage.Busy) break; // a structural transit in flight: next tick
                var spot = Screens.At(_stage.FootX, Scale);
                var floor = spot.Bottom;
                // Pounce yields a jump target or nothing; on a hit she jumps there, falls back to
                // the floor of the screen under her feet, then grooms.
                if (CursorPlayTargets.Pounce(_stage.FootX, cursor.X, cursor.Y, floor, body, spot.Left, spot.Right) is var (px, py))
                {
                    ProbeLog.Write("cursor play: pounce");
                    _cp = CursorPhase.Pounce;
                    _stage.JumpTo(px, py, () => _stage.FallTo(floor, () => Finish(true)), true, true);
                }
                else if (floor - cursor.Y < 0.8 * body && _stage.HasClip(_stage.ResolveV5ClipId("act.pat", "po")))
                {
                    // Close to the floor but no leap: the ground pounce.
                    var id = _stage.ResolveV5ClipId("act.pat", "po");
                    // The ground pounce needs a cursor within 0.8 body heights above the floor and
                    // a resolvable "act.pat" clip, falling back to "po".
                    ProbeLog.Write($"cursor play: ground pounce ({id})");
                    _cp = CursorPhase.Pounce;
                    _stage.Play(id, () => Finish(true));
                }
                else
                {
                    // Out of reach with no ground pounce: end straight away with a groom.
                    ProbeLog.Write("cursor play: out of reach, watch then groom");
                    Finish(true);
                }
                break;
        }
    }

    /// <summary>Give up on the cursor: sometimes walk away first, otherwise groom.</summary>
    private void LoseInterest(string why)
    {
        ProbeLog.Write($"cursor play: lost interest ({why})");
        // Sometimes she walks off, away from the cursor, before finishing.
        if (_rng.NextDouble() < 0.5 && !_stage.InAir)
        {
            _cp = CursorPhase.Leaving;
            // She walks away from the cursor side; when her feet are exactly at the cursor X the
            // sign defaults to right. Example: foot 500, cursor 600, body 100, random 0.5 gives
            // 500 − 150 = 350.
            var away = _stage.FootX + Math.Sign(_stage.FootX - _cursor.X == 0 ? 1 : _stage.FootX - _cursor.X)
                                    * MainWindow.PetSizeDip * (1 + _rng.NextDouble());
            var screen = Screens.At(_stage.FootX, Scale);
            // The clamp keeps one body width inside the edges of the screen under her feet.
            _stage.WalkTo(Math.Clamp(away, screen.Left + MainWindow.PetSizeDip, screen.Right - MainWindow.PetSizeDip),
                () => Finish(false));
        }
        else Finish(true);
    }

    /// <summary>End the play: optionally groom, then idle and head home.</summary>
    private void Finish(bool groom)
    {
        // A late clip callback after StopCursorPlay has already set Off must not run End a second
        // time.
        if (_cp is CursorPhase.Off) return;
        // Marking Leaving before the groom makes StepCursorPlay ignore ticks while the groom clip
        // plays.
        _cp = CursorPhase.Leaving;
        void End()
        {
            _cp = CursorPhase.Off;
            // The gate is rescheduled from the moment play ends, whether by groom, walk-away or
            // stop.
            _cursorGate.Reschedule(_clock.Elapsed.TotalSeconds);
            _stage.Idle();
            RestThenHome();
        }
        if (groom) _stage.Play(_stage.ResolveV5ClipId("act.groom", "groom"), () => End());
        else End();
    }

    private void StopCursorPlay(string why)
    {
        if (_cp is CursorPhase.Off) return;
        ProbeLog.Write($"cursor play: stop ({why})");
        _cp = CursorPhase.Off;
        _cursorGate.Reschedule(_clock.Elapsed.TotalSeconds);
        // Only the hard stop clears InSequence; the graceful Finish path leaves it to
        // RestThenHome.
        _desk.InSequence = false;
    }

    private void PollWand()
    {
        // Cursor play is skipped entirely while the wand is shown.
        if (!_wandOn) TickCursorPlay(); // the wand owns the spot while it's pickd up

        var canRun = _stage.PetShown && !_stage.HiddenByAny && !_desk.InSystemSequence && !_stage.Dragging;
        var nowTime = DateTime.Now;
        var nowSeconds = _clock.Elapsed.TotalSeconds;
        // When the manual wand's tick reports a change, its escape registration is dropped and
        // listeners are told.
        if (_manualWand.Tick(nowSeconds, canRun))
        {
            UnregisterWandEscape();
            ManualWandStateChanged?.Invoke();
        }
        var manual = canRun && _manualWand.IsActive;

        // The high bit of GetAsyncKeyState is set while a key is down; any of these three held
        // disarms the chord.
        var armedMods = (GetAsyncKeyState(0x12) & 0x8000) != 0
                     || (GetAsyncKeyState(0x5B) & 0x8000) != 0
                     || (GetAsyncKeyState(0x5C) & 0x8000) != 0;
        // The wand stays up in manual mode, or when the pet can run and Ctrl+Shift are both down
        // with none of the disarming keys.
        if (!(manual
              || canRun && !armedMods
              && (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0
              && (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0))
        {
            // Releasing the chord resets the hold timer and the shortcut flag, so the next press
            // starts a fresh 300 ms wait.
            _modsSince = DateTime.MaxValue;
            _wandSuppressedByShortcut = false;
            if (_manualWand.Stop())
            {
                UnregisterWandEscape();
                ManualWandStateChanged?.Invoke();
            }
            if (_wandOn)
            {
                WandOff();
                return;
            }
            // _wandOffAt is MinValue when no return is pending; three seconds after release, and
            // only when Free, she leaves a perch or goes home.
            if (_wandOffAt != DateTime.MinValue && nowTime - _wandOffAt > TimeSpan.FromSeconds(3) && Free)
            {
                _wandOffAt = DateTime.MinValue;
                if (_perch is not null) LeavePerch();
                else _desk.GoHome();
            }
            return;
        }
        // The arming checks apply only to the chord path while the wand is not yet shown; manual
        // mode shows it at once.
        if (!_wandOn && !manual)
        {
            if (_modsSince == DateTime.MaxValue)
            {
                _modsSince = nowTime;
                _wandSuppressedByShortcut = false;
                // The keyboard tick seen at chord start is the baseline for spotting other keys.
                _wandArmLastInputTick = Win32Signals.PollNonModifierKeyboardTick(nowSeconds);
            }
            else if (!_wandSuppressedByShortcut
                     && Win32Signals.PollNonModifierKeyboardTick(nowSeconds) != _wandArmLastInputTick)
            {
                // Any non-modifier key during the hold marks the chord as part of a shortcut, and
                // the wand stays off until the chord is released.
                _wandSuppressedByShortcut = true;
            }
            if (_wandSuppressedByShortcut || nowTime - _modsSince < TimeSpan.FromMilliseconds(300)) return;
        }
        if (!GetCursorPos(out var pt)) return;
        // Cursor coordinates are divided by Scale to turn pixels into the DIP units used for
        // layout.
        var cur = new Point(pt.X / Scale, pt.Y / Scale);
        if (!_wandOn) WandOn();
        // Example: width 40, PendantU 0.5 and cursor X 100 give Left 80, centring the wand
        // horizontally on the cursor.
        _wand.Left = cur.X - _wandPendant.X * _wandSize.Width;
        _wand.Top = cur.Y - _wandPendant.Y * _wandSize.Height;
        Chase(cur);
    }

    private void WandOn()
    {
        ProbeLog.Write("wand on");
        // Picking the wand up cancels every desktop play module. Owned typing alone
        // is allowed to finish gracefully under the wand target state.
        CancelDesktopPlayModules();
        // Cursor play is stopped after the other modules are cancelled, which also reschedules its
        // gate.
        StopCursorPlay("wand");
        _desk.Wake();
        _wandOn = true;
        _wandOffAt = DateTime.MinValue;
        // A perched pet keeps her perch; otherwise any hold is dropped.
        if (_perchHang != PerchHangState.Perched)
            Drop("wand");
        _wand.Show();
        if (_typing.HoldsStage)
        {
            // Typing that holds the stage is let to wind down, then
            // ReturnToIdleAfterWandTransition settles her.
            BeginGracefulTypingInterrupt("wand", InterruptLevel.User,
                ReturnToIdleAfterWandTransition);
        }
        else
        {
            _desk.CancelAutonomous();
            // Only a grounded, non-walking clip that the planner lets a user-level interrupt
            // preempt is cut short.
            if (_stage.Busy && !_stage.InAir && !_stage.IsWalking
                && InterruptPlanner.CanInterrupt(_stage.EffectivePlayLevel, InterruptLevel.User, _stage.IsIdleLoop))
            {
                _stage.InterruptToExit(InterruptLevel.User, ReturnToIdleAfterWandTransition);
            }
        }
    }

    /// <summary>
    /// Clean up after an interrupted wand-hold transition. A transition may settle just after
    /// the wand has already been put away, in which case it must not replace that decision.
    /// </summary>
    private void ReturnToIdleAfterWandTransition()
    {
        // Idle is applied while the wand is on, or once nothing else owns the stage: no walk,
        // flight, interrupt, typing or sleep.
        if (_wandOn || !_stage.IsWalking && !_stage.InAir && !_stage.IsInterrupting
                       && !_typing.HoldsStage && !_desk.Sleeping)
        {
            _stage.Idle();
        }
    }

    private void WandOff()
    {
        ProbeLog.Write("wand off");
        _wandOn = false;
        // The manual-stop result is captured first so listeners hear of it only after the wand is
        // hidden.
        var manualStopped = _manualWand.Stop();
        UnregisterWandEscape();
        _wand.Hide();
        if (manualStopped) ManualWandStateChanged?.Invoke();
        _wandOffAt = DateTime.Now;
        // Resetting _perchSince restarts the perch timer, giving her a grace period on the perch.
        if (_perch is not null) _perchSince = DateTime.Now; // grace before she walks off
        var screen = Screens.At(_stage.FootX, Scale);
        var floor = screen.Bottom;
        // The planner chooses from airborne state and foot height against the floor of the screen
        // under her feet.
        switch (WandChasePlanner.PlanWandRelease(_stage.InAir, _stage.FootY, floor))
        {
            case WandReleaseFallback.KeepStanding:
                // Mid-walk: stop where she is and sit down.
                if (_stage.IsWalking)
                {
                    // Retargeting the walk to her current X halts it in place before the sit-down.
                    _stage.RetargetWalk(_stage.FootX, () => _stage.PlaySitDown(null, _stage.FacingRight, null, 1.85,
                        InterruptLevel.Ambient, true, true));
                    break;
                }
                var clip = _stage.ActiveClipId;
                // Reversing a half-done stand either returns her to the start, so she idles, or
                // ends by sitting, facing the remembered walk direction.
                if (clip is "sittostand" or "tr.sitToStandR")
                {
                    // Snapshot before ReversePostureTransition can synchronously settle and
                    // clear the public direction that remembered this stand's intent.
                    var stoodWalkRight = _stage.PendingStandWalkRight;
                    _stage.ReversePostureTransition(returnedToOrigin =>
                    {
                        if (returnedToOrigin) _stage.Idle();
                        else _stage.PlaySitDown(null, stoodWalkRight, null, 1.85,
                            InterruptLevel.Ambient, true, true);
                    });
                    break;
                }
                // A paw or pounce clip still playing for the wand is cut short back to idle;
                // an interrupt exit already under way is left alone.
                var handBusy = _stage.Busy && !_stage.IsInterrupting
                    && _stage.ActiveClipId is "po" or "pat" or "wp" or "act.pat";
                // Any other clip, and a clip already exiting, is left to finish on its own.
                if (handBusy)
                    _stage.InterruptToExit(InterruptLevel.User, () => _stage.Idle());
                break;
            case WandReleaseFallback.ReturnToTree:
                ClearPerch();
                _stage.StopMotion();
                _stage.Tilt(0);
                // Her feet snap to the floor of the current screen at her present X, with no fall
                // animation.
                _stage.MoveFoot(_stage.FootX, floor);
                _stage.Idle();
                break;
            case WandReleaseFallback.FallWithGravity:
                ClearPerch();
                _stage.StopMotion();
                _stage.Tilt(0);
                // The surface search starts 2 DIP below her feet, and the landing handler receives
                // the surface found.
                var landed = Surfaces.Below(_stage.FootX, _stage.FootY + 2, _f, Scale, _stage);
                _stage.FallTo(landed.At.Y, () => OnLanded(landed));
                break;
        }
    }

    /// <summary>The surface she stands on while chasing the wand, with the span she may walk along.</summary>
    private WandSurface? CurrentWandSurface(Point cursor)
    {
        var body = MainWindow.PetSizeDip;
        // A window perch counts only while the window is still under her feet.
        if (_perch is { Kind: Surfaces.Kind.Window } perch
            && Surfaces.StillOn(perch.Window, _stage.FootX, Scale, out var edge) is not null)
        {
            var edgeScreen = Screens.At(_stage.FootX, Scale);
            if (Surfaces.PerchSpan(edge, edgeScreen) is var (left, right))
                return new WandSurface(WandSurfaceKind.Window, edge.Top, left, right, true);
            // A window with no usable span loses the perch, and she has no surface for the wand.
            Drop("wand-edge");
            return null;
        }
        // Tree spots match within 6 DIP vertically and 0.9 body widths sideways, and their span is
        // a single point.
        if (_f.TreeTop is { } top
            && Math.Abs(_stage.FootY - top.Y) < 6 && Math.Abs(_stage.FootX - top.X) < body * 0.9)
            return new WandSurface(WandSurfaceKind.TreeTop, top.Y, top.X, top.X, false);
        if (_f.HasMidTier && _f.MidPerch is { } mid
            && Math.Abs(_stage.FootY - mid.Y) < 6 && Math.Abs(_stage.FootX - mid.X) < body * 0.9)
            return new WandSurface(WandSurfaceKind.TreeMid, mid.Y, mid.X, mid.X, false);

        var here = Screens.At(_stage.FootX, Scale);
        // Feet more than 6 DIP above the screen floor mean she is on no known surface.
        if (_stage.FootY < here.Bottom - 6) return null;
        // With a 100 DIP body, the margin keeps her 72 DIP inside each screen edge.
        var margin = 0.72 * body;
        var minX = here.Left + margin;
        var maxX = here.Right - margin;
        var there = Screens.At(cursor.X, Scale);
        // A neighbouring screen whose floor is within 2 DIP extends the walkable span across both
        // screens.
        if (there != here && Math.Abs(there.Bottom - here.Bottom) < 2)
        {
            // A neighbouring screen with the same floor line: she may walk across.
            minX = Math.Min(minX, there.Left + margin);
            maxX = Math.Max(maxX, there.Right - margin);
        }
        return new WandSurface(WandSurfaceKind.Floor, here.Bottom, minX, maxX, true);
    }

    /// <summary>The best spot to jump up to toward a high wand, and where to take off from.</summary>
    private (Surfaces.Spot Spot, double TakeoffX)? FindWandClimbTarget(Point cursor, WandSurface current)
    {
        var body = MainWindow.PetSizeDip;
        (Surfaces.Spot Spot, double TakeoffX, double Score)? best = null;
        // Consider keeps the lowest-scoring candidate and drops worse ones.
        void Consider(Surfaces.Spot spot, double takeoffX, double distX)
        {
            // Near the wand sideways counts most; landing far below it counts against.
            var score = distX + Math.Max(0, spot.At.Y - cursor.Y) * 0.35;
            if (best is null || score < best.Value.Score)
                best = (spot, takeoffX, score);
        }

        if (Surfaces.WandClimbWindow(_stage.FootX, current.Y, cursor.X, cursor.Y, Scale) is { } climbWindow)
            Consider(climbWindow, climbWindow.At.X, Math.Abs(climbWindow.At.X - cursor.X));

        // The tree top is skipped when she already stands on it; from the mid tier she takes off
        // where she is, otherwise from the tree base.
        if (current.Kind != WandSurfaceKind.TreeTop && _f.TreeTop is { } top)
        {
            var rise = current.Y - top.Y;
            // The rise must be between half a body and MaxJumpUp. Screen Y grows downward, so the
            // spot may sit at most 0.35 body above the cursor.
            if (rise >= body * 0.5 && rise <= Surfaces.MaxJumpUp && top.Y >= cursor.Y - body * 0.35)
            {
                var dist = Math.Abs(top.X - cursor.X);
                if (dist <= 2.2 * body)
                    Consider(new Surfaces.Spot(Surfaces.Kind.TreeTop, top, 0),
                        current.Kind == WandSurfaceKind.TreeMid ? _stage.FootX : _f.BaseX(), dist);
            }
        }

        if (current.Kind is not (WandSurfaceKind.TreeTop or WandSurfaceKind.TreeMid)
            && _f.HasMidTier && _f.MidPerch is { } mid)
        {
            var rise = current.Y - mid.Y;
            if (rise >= body * 0.5 && rise <= Surfaces.MaxJumpUp && mid.Y >= cursor.Y - body * 0.35)
            {
                // Distance to the tree top also counts, so the mid tier serves as a step toward a
                // wand near the top.
                var dist = Math.Min(Math.Abs(mid.X - cursor.X),
                    _f.TreeTop is { } treeTop ? Math.Abs(treeTop.X - cursor.X) : double.MaxValue);
                if (dist <= 2.2 * body)
                    Consider(new Surfaces.Spot(Surfaces.Kind.TreeMid, mid, 0), _f.BaseX(), dist);
            }
        }

        // The score is dropped from the result; null means no candidate qualified.
        return best is { } found ? (found.Spot, found.TakeoffX) : null;
    }
}
